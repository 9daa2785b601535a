namespace SYRENO.Providers.Universal.Configuration;

/// <summary>
/// Parsed <c>payout</c> section. Same shape as <see cref="PayinSettings"/>
/// minus the <c>proof</c> block, and with a payout-specific response section.
/// </summary>
public sealed record PayoutSettings
{
    /// <summary>Outgoing-request configuration: method, path, scheme and the HTTP signature.</summary>
    public RequestSettings Create { get; init; } = new();

    /// <summary>Synchronous-reply (response-settings) configuration.</summary>
    public PayoutResponseSettings Response { get; init; } = new();

    /// <summary>Transaction-status callback (webhook) configuration.</summary>
    public CallbackSettings Callback { get; init; } = new();

    /// <summary>Configuration keys that must be present before the endpoint runs.</summary>
    public IReadOnlyList<string> Require { get; init; } = [];
}
