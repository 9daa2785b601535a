/*
 * Turns a provider's payout reply into an execute response, using the plan's outcome rules and its
 * reads for the payment id and expiry.
 */
namespace SYRENO.Providers.Universal.Execution;

using SYRENO.Providers.Universal.Runtime;
using SYRENO.Providers.Universal.Services;
using SYRENO.ShardController.ProviderAdapter.Models;

internal sealed class PayoutResponseReader
{
    private readonly PayoutResponsePlan _response;

    public PayoutResponseReader(PayoutResponsePlan response)
    {
        ArgumentNullException.ThrowIfNull(response);

        _response = response;
    }

    /// <summary>
    /// A refusal, from a matching rule or from a status outside 2xx, is returned first. Otherwise
    /// the payment id comes from the message, and if that is blank, from the trimmed fallback. If
    /// neither exists, the accepted call is reported as a contract error. Expiry is parsed from
    /// whatever text the plan points at.
    /// </summary>
    public ExecuteResponse Read(ProviderCall call, string path, string? paymentIdFallback = null)
    {
        ArgumentNullException.ThrowIfNull(call);

        var message = call.ToMessage(path);
        var matched = OutcomeMatch.First(_response.Outcome, message);
        var refused = OutcomeMatch.Refusing(matched, call.StatusCode, MessageReads.ProviderText(_response.ErrorMessage, _response.ErrorCode, message), "Provider refused the payout");
        if (refused is not null)
        {
            return ExecuteResponses.Refused(refused.Value, call.Body);
        }

        var externalId = MessageReads.ReadText(_response.PaymentId, message);
        if (string.IsNullOrWhiteSpace(externalId))
        {
            externalId = string.IsNullOrWhiteSpace(paymentIdFallback) ? null : paymentIdFallback.Trim();
        }

        if (string.IsNullOrWhiteSpace(externalId))
        {
            return ExecuteResponses.Error(Errors.ApiContractError, "Accepted payout has no provider payment id", call.Body);
        }

        var expiresAt = Timestamps.ParseAny(MessageReads.ReadText(_response.ExpiresAt, message));

        return ExecuteResponses.Accepted(externalId, expiresAt, call.Body);
    }
}
