/*
 * Serves payin callbacks by handing each one to a CallbackPipeline built once from the plan's
 * payin callback and signature settings. The pipeline works synchronously, so its result is
 * wrapped in a completed task.
 */
using Microsoft.Extensions.Logging;
using SYRENO.ShardController.ProviderAdapter.Models.Callback;
using SYRENO.ShardController.ProviderAdapter.PayinCallbackHandler;
using SYRENO.Providers.Universal.Runtime;
using SYRENO.Types.Codes;

namespace SYRENO.Providers.Universal.Callbacks;

internal sealed class UniversalPayinCallbackHandler : IPayinCallbackHandler
{
    private readonly CallbackPipeline _pipeline;
    private readonly ProviderCode _code;

    public UniversalPayinCallbackHandler(ProviderPlan plan, TimeProvider time, ILogger<UniversalPayinCallbackHandler> logger)
    {
        ArgumentNullException.ThrowIfNull(plan);
        ArgumentNullException.ThrowIfNull(time);
        ArgumentNullException.ThrowIfNull(logger);

        _code = plan.Code;
        _pipeline = new CallbackPipeline(plan, plan.Callback, time, logger, plan.CallbackSignature);
    }

    public ProviderCode ProviderCode => _code;

    /// <summary>
    /// Exceptions from Handle, such as a null callback or cancellation, are thrown here rather than
    /// stored in the task.
    /// </summary>
    public Task<CallbackEvent> HandleCallbackAsync(ProviderCallbackContext callback, CancellationToken cancellationToken)
        => Task.FromResult(_pipeline.Handle(callback, cancellationToken));
}
