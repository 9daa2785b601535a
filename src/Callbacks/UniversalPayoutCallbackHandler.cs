/*
 * Serves payout callbacks through a CallbackPipeline built from the plan's payout callback
 * settings. It then copies the resulting CallbackEvent into a PayoutCallbackEvent, synchronously,
 * returning a completed task.
 */
using Microsoft.Extensions.Logging;
using SYRENO.ShardController.ProviderAdapter.Models.Callback;
using SYRENO.ShardController.ProviderAdapter.PayoutCallbackHandler;
using SYRENO.Providers.Universal.Runtime;
using SYRENO.Types.Codes;

namespace SYRENO.Providers.Universal.Callbacks;

internal sealed class UniversalPayoutCallbackHandler : IPayoutCallbackHandler
{
    private readonly CallbackPipeline _pipeline;
    private readonly ProviderCode _code;

    public UniversalPayoutCallbackHandler(ProviderPlan plan, TimeProvider time, ILogger<UniversalPayoutCallbackHandler> logger)
    {
        ArgumentNullException.ThrowIfNull(plan);
        // A plan without a payout section is refused at construction, since both the callback plan
        // and the signature come from it.
        ArgumentNullException.ThrowIfNull(plan.Payout);
        ArgumentNullException.ThrowIfNull(time);
        ArgumentNullException.ThrowIfNull(logger);

        _code = plan.Code;
        // A payout-specific signature plan wins, and the payin callback signature is used only
        // when none is set.
        _pipeline = new CallbackPipeline(plan, plan.Payout.Callback, time, logger, plan.Payout.Signature ?? plan.CallbackSignature);
    }

    public ProviderCode ProviderCode => _code;

    public Task<PayoutCallbackEvent> HandleCallbackAsync(ProviderCallbackContext callback, CancellationToken cancellationToken)
    {
        var handled = _pipeline.Handle(callback, cancellationToken);

        // A Confirmed status is reported as Unknown for payouts, so a status map shared with
        // payins cannot confirm a payout.
        var type = handled.Type == CallbackEventType.Confirmed ? CallbackEventType.Unknown : handled.Type;

        // Only the listed fields are carried into the payout event, so anything else on the
        // pipeline's event is dropped.
        return Task.FromResult(new PayoutCallbackEvent
        {
            ProviderCode = handled.ProviderCode,
            ProviderPaymentId = handled.ProviderPaymentId,
            AttemptId = handled.AttemptId,
            Type = type,
            EventId = handled.EventId,
            OccurredAtUtc = handled.OccurredAtUtc,
            Error = handled.Error,
            RawProviderPayload = handled.RawProviderPayload,
        });
    }
}
