// Stand-in for the payment host's contract (SYRENO.ShardController.ProviderAdapter.Enums and
// .Errors). Written from the plug-in's callers only; not the host's code.
namespace SYRENO.ShardController.ProviderAdapter.Enums
{
    /// <summary>The kind of requisite a payer is shown.</summary>
    public enum PaymentDetailsType
    {
        Card,
        Phone,
        BankAccount,
        Iban,
        Qr,
    }

    /// <summary>What a provider made of a request.</summary>
    public enum ProviderResultType
    {
        Accepted,
        Declined,
        Error,
    }

    /// <summary>Whether a payer is new (first-time deposit) or trusted.</summary>
    public enum TrafficType
    {
        Ftd,
        Trust,
    }
}

namespace SYRENO.ShardController.ProviderAdapter.Errors
{
    /// <summary>The error a response or an event carries.</summary>
    public sealed record ProviderError(string Code, string Message);
}
