/*
 * Describes how a provider response is read. It holds an ordered list of outcome rules, selectors
 * with fallbacks for the payment id, expiry, redirect and deeplink, the requisite rules and quote
 * plan, and lifetimes in minutes for redirects and requisites.
 */
namespace SYRENO.Providers.Universal.Runtime;
using SYRENO.ShardController.ProviderAdapter.Enums;
using SYRENO.Providers.Universal.Expressions;

sealed class ResponsePlan
{
    public required IReadOnlyList<OutcomeRule> Outcome { get; init; }
    public ValueSelector? PaymentId { get; init; }
    public ValueSelector? PaymentIdFallback { get; init; }
    public ValueTemplate? PaymentIdTemplate { get; init; }
    public required IReadOnlyList<RequisiteRule> Requisites { get; init; }
    public required QuotePlan Quote { get; init; }
    public ValueSelector? ExpiresAt { get; init; }
    public ValueSelector? ExpiresAtFallback { get; init; }
    /// <summary>
    /// Both lifetimes are plain ints and read as zero when a definition leaves them unset.
    /// </summary>
    public int RedirectTtlMinutes { get; init; }
    public int RequisitesTtlMinutes { get; init; }
    public ValueSelector? ErrorCode { get; init; }
    public ValueSelector? ErrorMessage { get; init; }
    public ValueSelector? Bank { get; init; }
    public ValueSelector? Holder { get; init; }
    public ValueSelector? Redirect { get; init; }
    public ValueSelector? RedirectQuery { get; init; }
    public ValueSelector? RedirectFallback { get; init; }
    public ValueSelector? DeeplinkFallback { get; init; }
    public ValueSelector? Deeplink { get; init; }
    /// <summary>
    /// EmptyCode defaults to an empty string rather than null, and EmptyResult takes the enum's
    /// zero value when unset.
    /// </summary>
    public string EmptyCode { get; init; } = string.Empty;
    public ProviderResultType EmptyResult { get; init; }
    public bool MergeRequisites { get; init; }
}
