using SYRENO.Providers.Universal.Execution;
using SYRENO.ShardController.ProviderAdapter.Enums;
using SYRENO.ShardController.ProviderAdapter.Errors;
using SYRENO.ShardController.ProviderAdapter.PayinProofSubmitter;

namespace SYRENO.Providers.Universal.Services;

/// <summary>The answers a receipt submission hands the host.</summary>
internal static class ProofSubmitResponses
{
    /// <summary>The provider took the receipt.</summary>
    public static PayinProofSubmitResponse Accepted(string? raw) =>
        new() { Result = ProviderResultType.Accepted, RawProviderPayload = raw };

    /// <summary>The provider refused the receipt: declined when its rule declines, an error otherwise.</summary>
    public static PayinProofSubmitResponse Refused(Refusal refusal, string? raw) =>
        Answer(refusal.Declined ? ProviderResultType.Declined : ProviderResultType.Error, refusal.Code, refusal.Message, raw);

    /// <summary>The receipt could not be submitted.</summary>
    public static PayinProofSubmitResponse Error(string code, string message, string? raw) =>
        Answer(ProviderResultType.Error, code, message, raw);

    private static PayinProofSubmitResponse Answer(ProviderResultType result, string code, string message, string? raw) =>
        new() { Result = result, Error = new ProviderError(code, message), RawProviderPayload = raw };
}
