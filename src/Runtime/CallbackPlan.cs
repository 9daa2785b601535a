using SYRENO.Providers.Universal.Expressions;
using SYRENO.ShardController.ProviderAdapter.Models.Callback;

namespace SYRENO.Providers.Universal.Runtime;

/// <summary>
/// How a callback body is read into its pieces: where each value sits and how a status maps.
/// </summary>
internal sealed class CallbackPlan
{
    public PayloadFormat Format { get; init; }
    public string PathFallback { get; init; } = string.Empty;
    public ValueSelector? ProviderPaymentId { get; init; }
    public ValueSelector? Status { get; init; }
    public ValueSelector? SubStatus { get; init; }
    public ValueSelector? AttemptId { get; init; }
    public ValueSelector? OccurredAt { get; init; }
    public ValueSelector? OccurredAtFallback { get; init; }
    public TimestampKind OccurredAtFormat { get; init; }
    public ValueSelector? Amount { get; init; }
    public ValueSelector? AmountFallback { get; init; }
    public QuoteAmountUnit AmountUnit { get; init; }
    public ValueSelector? Currency { get; init; }
    public string? CurrencyLiteral { get; init; }
    public ValueSelector? ErrorCode { get; init; }
    public string? ErrorCodeLiteral { get; init; }
    public ValueSelector? ErrorMessage { get; init; }
    /// <summary>The event id, rendered over the callback's values.</summary>
    public ValueTemplate? EventId { get; init; }
    public bool RequireProviderPaymentId { get; init; }
    public bool AllowPlainAttemptId { get; init; }
    /// <summary>Provider status (or <c>status/sub</c>) to event type; keys ignore case.</summary>
    public required IReadOnlyDictionary<string, CallbackEventType> StatusMap { get; init; }
}
