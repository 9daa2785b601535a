namespace SYRENO.Providers.Universal.Configuration;

/// <summary>
/// Parsed `payin` section of a provider YAML.
///
/// Captures everything the runtime needs to execute a payin without re-reading
/// the raw mapping: how the request is signed and sent (<c>create</c>), how the
/// reply is read back (<c>response</c>), where status updates arrive
/// (<c>callback</c>), which configuration keys must be present (<c>require</c>),
/// and which telemetry frame type to post once the transaction has completed
/// (<c>proof</c>, optional).
/// </summary>
public sealed record PayinSettings
{
    /// <summary>Outgoing-request configuration: method, path, scheme and the HTTP signature.</summary>
    public RequestSettings Create { get; init; } = new();

    /// <summary>Synchronous-reply (response-settings) configuration.</summary>
    public ResponseSettings Response { get; init; } = new();

    /// <summary>Transaction-status callback (webhook) configuration.</summary>
    public CallbackSettings Callback { get; init; } = new();

    /// <summary>Transaction-proof (telemetry) configuration. Empty when the provider has none.</summary>
    public ProofSettings Proof { get; init; } = new();

    /// <summary>Configuration keys that must be present before the endpoint runs.</summary>
    public IReadOnlyList<string> Require { get; init; } = [];
}
