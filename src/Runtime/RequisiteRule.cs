/*
 * Declares one requisite rule as init-only properties: a required When predicate, optional message
 * templates for the value, payload, URL, holder, bank and deeplink, and flag and digit-count
 * options.
 */
namespace SYRENO.Providers.Universal.Runtime;
using SYRENO.Providers.Universal.Expressions;
using SYRENO.ShardController.ProviderAdapter.Enums;

/// <summary>
/// The rule that turns a terminal response into the display-ready requisites.
/// </summary>
sealed class RequisiteRule
{
    public required Predicate When { get; init; }
    public PaymentDetailsType? Type { get; init; }
    public MessageTemplate? Value { get; init; }
    public MessageTemplate? Payload { get; init; }
    public MessageTemplate? Url { get; init; }
    public bool AbsoluteUrl { get; init; }
    public MessageTemplate? Holder { get; init; }
    public MessageTemplate? Bank { get; init; }
    public MessageTemplate? Deeplink { get; init; }
    public bool AllSlots { get; init; }
    public bool RequireIssuer { get; init; }
    /// <summary>
    /// MinDigits and MaxDigits are plain ints, so an unset bound reads as zero.
    /// </summary>
    public int MinDigits { get; init; }
    public int MaxDigits { get; init; }
    public bool Digits { get; init; }
    public MessageTemplate? UrlFallback { get; init; }
}
