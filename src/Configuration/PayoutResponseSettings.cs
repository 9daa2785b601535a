namespace SYRENO.Providers.Universal.Configuration;

/// <summary>
/// Payout-specific synchronous-reply configuration. In addition to the payment
/// id, outcome rules and error fields, payout YAMLs map <c>response.expires_at</c>
/// to an expiry value read from the provider's reply.
/// </summary>
public sealed record PayoutResponseSettings
{
    /// <summary>Expression yielding the payment id from the provider's success body.</summary>
    public string PaymentId { get; init; } = string.Empty;

    /// <summary>Fallback placeholder, e.g. <c>&lt;&lt;amount&gt;&gt;/&lt;&lt;from&gt;&gt;/&lt;&lt;to&gt;&gt;</c>.</summary>
    public string PaymentIdFallback { get; init; } = string.Empty;

    /// <summary>Expression naming the expiry value in the provider's success body.</summary>
    public string ExpiresAt { get; init; } = string.Empty;

    /// <summary>Outcome rules over the provider's business-status field.</summary>
    public IReadOnlyList<OutcomeRuleSettings> Outcome { get; init; } = [];

    /// <summary>Expression yielding the error code on an error reply.</summary>
    public string ErrorCode { get; init; } = string.Empty;

    /// <summary>Expression yielding the error message on an error reply.</summary>
    public string ErrorMessage { get; init; } = string.Empty;
}
