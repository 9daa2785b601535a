/*
 * Groups response settings as an immutable sealed record whose init-only properties, including the
 * nested rule lists and quote settings, stay fixed once initialized. Unset strings stay empty,
 * flags false and minute counts zero, so an unset property is never null.
 */
namespace SYRENO.Providers.Universal.Configuration;

public sealed record ResponseSettings
{
    public string PaymentId { get; init; } = string.Empty;

    public string PaymentIdFallback { get; init; } = string.Empty;

    public string ExpiresAt { get; init; } = string.Empty;

    public string ExpiresAtFallback { get; init; } = string.Empty;

    public string Bank { get; init; } = string.Empty;

    public string Holder { get; init; } = string.Empty;

    public string Redirect { get; init; } = string.Empty;

    public string Deeplink { get; init; } = string.Empty;

    public string RedirectFallback { get; init; } = string.Empty;

    public string RedirectQuery { get; init; } = string.Empty;

    public string DeeplinkFallback { get; init; } = string.Empty;

    public string EmptyResult { get; init; } = string.Empty;

    public string EmptyCode { get; init; } = string.Empty;

    public bool MergeRequisites { get; init; }

    public int RedirectTtlMinutes { get; init; }

    public int RequisitesTtlMinutes { get; init; }

    public bool NormalizeIssuers { get; init; }

    /// <summary>
    /// Defaults to an empty array, so an unset list enumerates with zero items. Record equality
    /// compares these lists by reference, not by contents.
    /// </summary>
    public IReadOnlyList<OutcomeRuleSettings> Outcome { get; init; } = Array.Empty<OutcomeRuleSettings>();

    public IReadOnlyList<RequisiteRuleSettings> Requisites { get; init; } = Array.Empty<RequisiteRuleSettings>();

    /// <summary>
    /// Each instance gets its own default QuoteSettings rather than sharing one.
    /// </summary>
    public QuoteSettings Quote { get; init; } = new();

    public string ErrorCode { get; init; } = string.Empty;

    public string ErrorMessage { get; init; } = string.Empty;

}
