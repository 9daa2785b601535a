using Microsoft.Extensions.Logging;

using SYRENO.ShardController.ProviderAdapter.Models;
using SYRENO.ShardController.ProviderAdapter.PayoutExecutor;
using SYRENO.Types.Codes;
using SYRENO.Providers.Universal.Runtime;
using SYRENO.Providers.Universal.Services;

namespace SYRENO.Providers.Universal.Execution;

/// <summary>
/// One provider's payout disbursement, written as data: where the request goes, what it carries,
/// and how the answer reads. The work order's bank is the provider's own id, which the issuer
/// catalogue maps from the bank code the recipient arrives with.
/// </summary>
internal sealed class UniversalPayoutExecutor : IPayoutExecutor
{
    private readonly ProviderPlan _plan;
    private readonly TimeProvider _time;
    private readonly IEntropy _entropy;
    private readonly ILogger<UniversalPayoutExecutor> _logger;
    private readonly PayoutResponseReader _reader;
    private readonly CreateCall _create;

    public UniversalPayoutExecutor(
        ProviderPlan plan,
        IHttpClientFactory clients,
        TokenCache tokens,
        TimeProvider time,
        IEntropy entropy,
        ILogger<UniversalPayoutExecutor> logger)
    {
        ArgumentNullException.ThrowIfNull(plan);
        // A definition with no payout section cannot build a payout executor at all.
        ArgumentNullException.ThrowIfNull(plan.Payout);
        ArgumentNullException.ThrowIfNull(clients);
        ArgumentNullException.ThrowIfNull(tokens);
        ArgumentNullException.ThrowIfNull(time);
        ArgumentNullException.ThrowIfNull(entropy);
        ArgumentNullException.ThrowIfNull(logger);

        _plan = plan;
        _time = time;
        _entropy = entropy;
        _logger = logger;
        _reader = new PayoutResponseReader(plan.Payout.Response);
        _create = new CreateCall(plan, clients, tokens, time, entropy, logger);
    }

    /// <summary>The provider this serves.</summary>
    public ProviderCode ProviderCode => _plan.Code;

    /// <inheritdoc />
    public async Task<ExecuteResponse> ExecutePayoutAsync(PayoutExecuteRequest request,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        cancellationToken.ThrowIfCancellationRequested();

        // The recipient is checked before the fixture branch, so fixtures are refused without one
        // as well.
        if (request.Recipient is null)
        {
            return ExecuteResponses.Error(Errors.RecipientMissing, "Request carries no recipient", null, null);
        }

        if (_plan.Fixture)
        {
            return FixtureReply.Payout(_plan, request, _logger);
        }

        // Not null here: the constructor refuses a plan without a payout section.
        PayoutPlan payout = _plan.Payout!;
        MethodPlan method = payout.FindMethod(request.PaymentMethodCode);

        // The bank mapping is checked only when the definition's requirements pass, and before any
        // token is fetched.
        if (_create.Refuses(method, request.PaymentMethodCode, request.RequestedAmount, request.AttemptId,
            configured => Requirements.Check(Requirements.Payout, payout.Require, request, configured, _plan)
                ?? UnmappedBank(configured, request.Recipient),
            out ExecuteResponse refusal, out decimal amount, out string? providerMethod))
        {
            return refusal;
        }

        PayoutRequestValues values = new PayoutRequestValues(_plan, method, request, amount, providerMethod,
            _time.GetUtcNow(), _entropy);

        return await _create.SendAsync(method, values, () =>
        {
            string? paymentIdFallback = payout.Response.PaymentIdFallback?.Render(values);
            return call => _reader.Read(call, method.Request.Path.Render(values), paymentIdFallback);
        }, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>A validation refusal when the method asks for the provider's bank id and there is
    /// none to give, judged before any token; <c>null</c> when there is.</summary>
    private ExecuteResponse? UnmappedBank(MethodPlan method, PayoutRecipientDto recipient)
    {
        // Only methods whose request uses the provider's bank id need the bank mapped; others pass
        // with any bank code.
        if (PayoutRequestValues.AsksProviderBank(method.Request)
            && _plan.Issuers.FindProviderId(recipient.BankCode.Value) is null)
        {
            return ExecuteResponses.Error(Errors.BankNotMapped,
                "Bank " + recipient.BankCode.Value + " has no provider id", null, null);
        }

        return null;
    }
}
