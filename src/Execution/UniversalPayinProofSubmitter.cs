/*
 * Submits a payer's proof of payment through the definition's proof call and turns the provider's
 * reply into an accepted or refused response. The request is checked before anything is sent. A
 * plan without a proof call gives a contract error, and a request without a provider payment id
 * gives its own error. The call is built from the plan's first account and an HTTP client under
 * the same name payins use. It goes through AuthorizedCall, which takes the plan's token cache and
 * is handed Read to interpret the reply and ProofSubmitResponses.Error to build error answers.
 */
using Microsoft.Extensions.Logging;

using SYRENO.ShardController.ProviderAdapter.PayinProofSubmitter;
using SYRENO.Types.Codes;
using SYRENO.Providers.Universal.Logging;
using SYRENO.Providers.Universal.Runtime;
using SYRENO.Providers.Universal.Services;

namespace SYRENO.Providers.Universal.Execution;

/// <summary>
/// One definition's proof-of-payment call. The request and the response read are both data;
/// a definition without a proof call answers with a contract error.
/// </summary>
internal sealed class UniversalPayinProofSubmitter(
    ProviderPlan plan,
    IHttpClientFactory clients,
    TokenCache tokens,
    TimeProvider time,
    IEntropy entropy,
    ILogger<UniversalPayinProofSubmitter> logger) : IPayinProofSubmitter
{
    /// <summary>
    /// Each dependency is checked for null here, as the primary constructor runs, so a missing one
    /// fails at construction rather than on the first submission.
    /// </summary>
    private readonly ProviderPlan _plan = plan ?? throw new ArgumentNullException(nameof(plan));
    private readonly IHttpClientFactory _clients = clients ?? throw new ArgumentNullException(nameof(clients));
    private readonly TokenCache _tokens = tokens ?? throw new ArgumentNullException(nameof(tokens));
    private readonly TimeProvider _time = time ?? throw new ArgumentNullException(nameof(time));
    private readonly IEntropy _entropy = entropy ?? throw new ArgumentNullException(nameof(entropy));
    private readonly ILogger<UniversalPayinProofSubmitter> _logger = logger ?? throw new ArgumentNullException(nameof(logger));

    /// <summary>The provider this serves.</summary>
    public ProviderCode ProviderCode => _plan.Code;

    /// <inheritdoc />
    public async Task<PayinProofSubmitResponse> SubmitProofAsync(PayinProofSubmitRequest request,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);

        // Both checks return before the log entry and before any client is created, so these error
        // answers never reach the provider.
        ProofPlan? proof = _plan.Proof;
        if (proof is null)
        {
            return ProofSubmitResponses.Error(Errors.ApiContractError, "Provider definition has no Proof call", null);
        }

        if (string.IsNullOrWhiteSpace(request.ProviderPaymentId))
        {
            return ProofSubmitResponses.Error(Errors.ProofProviderPaymentIdMissing,
                "Receipt submitted for a payment with no provider identifier", null);
        }

        EngineLogs.ProofSubmissionRequested(_logger, _plan.Code.Value, request.ProviderPaymentId, request.AttemptId);

        ProofValues values = new ProofValues(_plan, request, PlanAccounts.First(_plan), _time.GetUtcNow(), _entropy);
        // The client name comes from UniversalPayinExecutor.ClientNameFor, so proofs and payins of
        // one definition share one named HTTP client; for a code "abc" it is "universal:abc".
        ProviderCaller caller = new ProviderCaller(_clients.CreateClient(UniversalPayinExecutor.ClientNameFor(_plan.Code)), _entropy);

        // The first account supplies both the proof values and the account name AuthorizedCall
        // works with; the nested lambda hands over Read with the proof, values and payment id
        // already bound.
        return await AuthorizedCall.SendAsync(_plan, _tokens, _time, _logger, caller, proof.Request,
            PlanAccounts.FirstName(_plan), values, () => call => Read(proof, values, call, request.ProviderPaymentId),
            ProofSubmitResponses.Error, cancellationToken).ConfigureAwait(false);
    }

    private PayinProofSubmitResponse Read(ProofPlan proof, ProofValues values, ProviderCall call, string providerPaymentId)
    {
        string resolved = proof.Request.Path.Render(values);
        OutcomeMatch? matched = OutcomeMatch.First(proof.Outcome, call.ToMessage(resolved));

        // A reply counts as accepted when the first matched outcome is accepted or when
        // OutcomeMatch.Refusing returns no Refusal; otherwise the log shows the rule's message, or
        // "HTTP 500" for a 500 reply that no rule refused.
        if (matched is not { Accepted: true }
            && OutcomeMatch.Refusing(matched, call.StatusCode, null, $"Provider answered HTTP {call.StatusCode}") is Refusal refusal)
        {
            EngineLogs.CallFailed(_logger, _plan.Code.Value, refusal.Code,
                refusal.Rule is null ? $"HTTP {call.StatusCode}" : refusal.Message);
            return ProofSubmitResponses.Refused(refusal, call.Body);
        }

        EngineLogs.ProofSubmissionAccepted(_logger, _plan.Code.Value, providerPaymentId);
        return ProofSubmitResponses.Accepted(call.Body);
    }
}
