namespace SYRENO.Providers.Universal.Configuration;

/// <summary>
/// Where each value of a callback sits (selectors) and how its status maps to an event type.
/// </summary>
public sealed record CallbackSettings
{
    /// <summary>A PayloadFormat name: Json (default), Form or Query.</summary>
    public string Format { get; init; } = "Json";

    /// <summary>The path used when the callback carries none.</summary>
    public string PathFallback { get; init; } = string.Empty;

    public string ProviderPaymentId { get; init; } = string.Empty;

    public string Status { get; init; } = string.Empty;

    public string SubStatus { get; init; } = string.Empty;

    public string AttemptId { get; init; } = string.Empty;

    public string OccurredAt { get; init; } = string.Empty;

    public string OccurredAtFallback { get; init; } = string.Empty;

    /// <summary>A TimestampKind name.</summary>
    public string OccurredAtFormat { get; init; } = "Unix";

    public string Amount { get; init; } = string.Empty;

    public string AmountFallback { get; init; } = string.Empty;

    /// <summary>Major or Minor.</summary>
    public string AmountUnit { get; init; } = "Major";

    public string Currency { get; init; } = string.Empty;

    /// <summary>The currency taken when the selector reads none.</summary>
    public string CurrencyLiteral { get; init; } = string.Empty;

    public string ErrorCode { get; init; } = string.Empty;

    /// <summary>The error code taken when the selector reads none.</summary>
    public string ErrorCodeLiteral { get; init; } = string.Empty;

    public string ErrorMessage { get; init; } = string.Empty;

    /// <summary>A template over the callback's values.</summary>
    public string EventId { get; init; } = string.Empty;

    public bool RequireProviderPaymentId { get; init; }

    public bool AllowPlainAttemptId { get; init; }

    /// <summary>Provider status (or <c>status/sub</c>) to a CallbackEventType name.</summary>
    public IReadOnlyDictionary<string, string> StatusMap { get; init; } = Empty.Strings;
}
