using SYRENO.Providers.Universal.Execution;
using SYRENO.ShardController.ProviderAdapter.Enums;
using SYRENO.ShardController.ProviderAdapter.Errors;
using SYRENO.ShardController.ProviderAdapter.Models;
using SYRENO.ShardController.ProviderAdapter.Models.ProviderAction;

namespace SYRENO.Providers.Universal.Services;

/// <summary>The answers a payin or payout hands the host: accepted (with its action), declined or errored.</summary>
internal static class ExecuteResponses
{
    /// <summary>Accepted with no action to show.</summary>
    public static ExecuteResponse Accepted(string paymentId, DateTimeOffset? expiresAt = null, string? raw = null) =>
        new() { Result = ProviderResultType.Accepted, ProviderPaymentId = paymentId, ExpiresAtUtc = expiresAt, RawProviderPayload = raw };

    /// <summary>Accepted with requisites the payer pays to.</summary>
    public static ExecuteResponse AcceptedDetails(DisplayPaymentDetailsActionDto details, string paymentId,
        ProviderQuoteDto? quote, DateTimeOffset? expiresAt = null, string? raw = null) =>
        Accepted(paymentId, expiresAt, raw) with { Action = details, Quote = quote };

    /// <summary>Accepted with a checkout page the payer is sent to.</summary>
    public static ExecuteResponse AcceptedRedirect(string url, string paymentId, ProviderQuoteDto? quote,
        DateTimeOffset? expiresAt, string? raw) =>
        Accepted(paymentId, expiresAt, raw) with { Action = new RedirectActionDto(url), Quote = quote };

    /// <summary>A business refusal.</summary>
    public static ExecuteResponse Declined(string code, string message, string? raw = null) =>
        Refusing(ProviderResultType.Declined, code, message, raw, null);

    /// <summary>A failure that is not a business refusal.</summary>
    public static ExecuteResponse Error(string code, string message, string? raw = null, string? providerPaymentId = null) =>
        Refusing(ProviderResultType.Error, code, message, raw, providerPaymentId);

    /// <summary>A provider's refusal: declined when its rule declines, an error otherwise.</summary>
    public static ExecuteResponse Refused(in Refusal refusal, string? raw, string? providerPaymentId = null) =>
        Refusing(refusal.Declined ? ProviderResultType.Declined : ProviderResultType.Error,
            refusal.Code, refusal.Message, raw, providerPaymentId);

    private static ExecuteResponse Refusing(ProviderResultType result, string code, string message, string? raw,
        string? providerPaymentId) =>
        new() { Result = result, ProviderPaymentId = providerPaymentId, Error = new ProviderError(code, message), RawProviderPayload = raw };
}
