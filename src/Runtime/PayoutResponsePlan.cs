using SYRENO.Providers.Universal.Expressions;

namespace SYRENO.Providers.Universal.Runtime;

/// <summary>
/// How a provider's payout creation response reads back into the payout lifecycle.
/// </summary>
internal sealed class PayoutResponsePlan
{
    public ValueSelector PaymentId { get; init; }

    /// <summary>
    /// This is kept apart from PaymentId, which is a selector reading the response, while this is a
    /// template.
    /// </summary>
    public ValueTemplate PaymentIdFallback { get; init; }

    public ValueSelector ExpiresAt { get; init; }

    public ValueSelector ErrorCode { get; init; }

    public ValueSelector ErrorMessage { get; init; }

    /// <summary>
    /// The rules that decide the payout outcome read from the creation response.
    /// </summary>
    public required IReadOnlyList<OutcomeRule> Outcome { get; init; }
}
