// Stand-in for the payment host's contract: the services a provider plug-in registers and the
// host calls. Written from the plug-in's callers only; not the host's code.
using SYRENO.ShardController.ProviderAdapter.Enums;
using SYRENO.ShardController.ProviderAdapter.Errors;
using SYRENO.ShardController.ProviderAdapter.Models;
using SYRENO.ShardController.ProviderAdapter.Models.Callback;
using SYRENO.Types.Codes;

namespace SYRENO.ShardController.ProviderAdapter.PayinExecutor
{
    public interface IPayinExecutor
    {
        ProviderCode ProviderCode { get; }

        Task<ExecuteResponse> ExecuteAsync(ExecuteRequest request, CancellationToken cancellationToken);
    }
}

namespace SYRENO.ShardController.ProviderAdapter.PayoutExecutor
{
    public interface IPayoutExecutor
    {
        ProviderCode ProviderCode { get; }

        Task<ExecuteResponse> ExecutePayoutAsync(PayoutExecuteRequest request, CancellationToken cancellationToken);
    }
}

namespace SYRENO.ShardController.ProviderAdapter.PayinCallbackHandler
{
    public interface IPayinCallbackHandler
    {
        ProviderCode ProviderCode { get; }

        Task<CallbackEvent> HandleCallbackAsync(ProviderCallbackContext callback, CancellationToken cancellationToken);
    }
}

namespace SYRENO.ShardController.ProviderAdapter.PayoutCallbackHandler
{
    public interface IPayoutCallbackHandler
    {
        ProviderCode ProviderCode { get; }

        Task<PayoutCallbackEvent> HandleCallbackAsync(ProviderCallbackContext callback, CancellationToken cancellationToken);
    }
}

namespace SYRENO.ShardController.ProviderAdapter.PayinProofSubmitter
{
    public interface IPayinProofSubmitter
    {
        ProviderCode ProviderCode { get; }

        Task<PayinProofSubmitResponse> SubmitProofAsync(PayinProofSubmitRequest request, CancellationToken cancellationToken);
    }

    /// <summary>A receipt the payer uploaded, for a payment the provider knows.</summary>
    public sealed record PayinProofSubmitRequest
    {
        public Guid AttemptId { get; init; }
        public string? ProviderPaymentId { get; init; }
        public Url DocumentUrl { get; init; }
        public string? Name { get; init; }
    }

    /// <summary>What the provider made of the receipt.</summary>
    public sealed record PayinProofSubmitResponse
    {
        public ProviderResultType Result { get; init; }
        public ProviderError? Error { get; init; }
        public string? RawProviderPayload { get; init; }
    }
}
