/*
 * Sends one payin to a provider as its definition describes, or answers from a fixture reply when
 * the definition is marked as one. The constructor checks its dependencies and builds a
 * ResponseReader and a CreateCall once, and every ExecuteAsync call reuses them. A request first
 * resolves its method from the plan. CreateCall then decides whether to refuse it, and that step
 * also yields the amount and provider method. Those feed the RequestValues used to build the call,
 * and a deferred reader turns the provider's reply into an ExecuteResponse.
 */
using SYRENO.ShardController.ProviderAdapter.Models;
using SYRENO.ShardController.ProviderAdapter.PayinExecutor;

using Microsoft.Extensions.Logging;

using SYRENO.Finance;
using SYRENO.Providers.Universal.Runtime;
using SYRENO.Types.Codes;

namespace SYRENO.Providers.Universal.Execution;

/// <summary>
/// One provider's payin, written as data: where the request goes, what it carries, and how the
/// answer reads. No code knows any provider's dialect; one of these is built per definition.
/// </summary>
internal sealed class UniversalPayinExecutor : IPayinExecutor
{
    private readonly ProviderPlan _plan;
    private readonly TimeProvider _time;
    private readonly IEntropy _entropy;
    private readonly ILogger<UniversalPayinExecutor> _logger;
    private readonly ResponseReader _reader;
    private readonly CreateCall _create;

    public UniversalPayinExecutor(
        ProviderPlan plan,
        IHttpClientFactory clients,
        TokenCache tokens,
        TimeProvider time,
        IEntropy entropy,
        ILogger<UniversalPayinExecutor> logger)
    {
        ArgumentNullException.ThrowIfNull(plan);
        ArgumentNullException.ThrowIfNull(clients);
        ArgumentNullException.ThrowIfNull(tokens);
        ArgumentNullException.ThrowIfNull(time);
        ArgumentNullException.ThrowIfNull(entropy);
        ArgumentNullException.ThrowIfNull(logger);

        _plan = plan;
        _time = time;
        _entropy = entropy;
        _logger = logger;
        // Both helpers share the same plan and time, so the reader interprets replies against the
        // same definition CreateCall sends from.
        _reader = new ResponseReader(plan, time);
        _create = new CreateCall(plan, clients, tokens, time, entropy, logger);
    }

    /// <summary>The provider this serves.</summary>
    public ProviderCode ProviderCode => _plan.Code;

    /// <inheritdoc />
    public async Task<ExecuteResponse> ExecuteAsync(ExecuteRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        cancellationToken.ThrowIfCancellationRequested();

        // Fixture definitions are answered by FixtureReply before any method lookup, requirement
        // check or HTTP call.
        if (_plan.Fixture)
        {
            return FixtureReply.Payin(_plan, request, _logger);
        }

        MethodPlan method = _plan.FindMethod(request.PaymentMethodCode);
        CurrencyCode currency = request.RequestedAmount.Currency;

        // The lambda receives the method's configuration and runs the payin requirements against
        // the request; when Refuses returns true, its refusal is passed back unchanged, and
        // otherwise its amount and provider method are used below.
        if (_create.Refuses(method, request.PaymentMethodCode, request.RequestedAmount, request.AttemptId,
            configured => Requirements.Check(Requirements.Payin, _plan.Require, request, configured, _plan),
            out ExecuteResponse refusal, out decimal amount, out string? providerMethod))
        {
            return refusal;
        }

        RequestValues values = new RequestValues(_plan, method, request, amount, providerMethod,
            _time.GetUtcNow(), _entropy);

        // The outer lambda is only run through CreateCall; the fallback payment id and the request
        // path it passes to the reader are rendered from the same values the request was built
        // from, so both match what was sent.
        return await _create.SendAsync(method, values, () =>
        {
            string? paymentIdFallback = _plan.Response.PaymentIdTemplate?.Render(values);
            return call => _reader.Read(call, method, method.Request.Path.Render(values), currency,
                providerMethod, paymentIdFallback, request.RequestedAmount);
        }, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>The client name every payin of one definition shares.</summary>
    public static string ClientNameFor(ProviderCode code) => "universal:" + code.Value;
}
