using SYRENO.Finance;
using SYRENO.ShardController.ProviderAdapter.Errors;
using SYRENO.ShardController.ProviderAdapter.Models.Callback;
using SYRENO.Types.Codes;

namespace SYRENO.Providers.Universal.Services;

/// <summary>The events a callback is read into.</summary>
internal static class CallbackEvents
{
    /// <summary>A callback that could not be accepted or read, carrying why.</summary>
    public static CallbackEvent Unknown(ProviderCode provider, string code, string message, string? body,
        DateTimeOffset receivedAt) =>
        new()
        {
            ProviderCode = provider,
            ProviderPaymentId = string.Empty,
            Type = CallbackEventType.Unknown,
            OccurredAtUtc = receivedAt,
            Error = new ProviderError(code, message),
            RawProviderPayload = body,
        };

    /// <summary>
    /// A callback read in full. It occurred when it says, else when it arrived; it carries an error
    /// only when the provider named a code or a message.
    /// </summary>
    public static CallbackEvent Received(ProviderCode provider, string providerPaymentId, Guid attemptId,
        CallbackEventType type, string status, string? body, DateTimeOffset receivedAt, string? eventId,
        DateTimeOffset? occurredAt, Money? processed, string? errorCode, string? errorMessage) =>
        new()
        {
            ProviderCode = provider,
            ProviderPaymentId = providerPaymentId,
            AttemptId = attemptId,
            Type = type,
            EventId = eventId,
            OccurredAtUtc = occurredAt ?? receivedAt,
            Error = string.IsNullOrWhiteSpace(errorCode) && string.IsNullOrWhiteSpace(errorMessage)
                ? null
                : new ProviderError(errorCode ?? string.Empty, errorMessage ?? string.Empty),
            RawProviderPayload = body,
            ProcessedAmount = processed,
            ProviderStatus = status,
        };
}
