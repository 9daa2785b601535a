/*
 * Holds one requisite rule as an immutable sealed record: init-only properties can be set only
 * during object initialization, and two instances with equal values compare equal.
 */
namespace SYRENO.Providers.Universal.Configuration;

public sealed record RequisiteRuleSettings
{
    public string When { get; init; } = string.Empty;

    public string Type { get; init; } = string.Empty;

    public string Value { get; init; } = string.Empty;

    public string Payload { get; init; } = string.Empty;

    public string Url { get; init; } = string.Empty;

    public bool AbsoluteUrl { get; init; }

    public string Holder { get; init; } = string.Empty;

    public string Bank { get; init; } = string.Empty;

    public string Deeplink { get; init; } = string.Empty;

    public bool AllSlots { get; init; }

    public bool RequireIssuer { get; init; }

    /// <summary>
    /// An unset rule keeps empty strings, false flags and zero for both digit bounds.
    /// </summary>
    public int MinDigits { get; init; }

    public int MaxDigits { get; init; }

    public bool Digits { get; init; }

    public string UrlFallback { get; init; } = string.Empty;

}
