/*
 * Immutable plans for an outgoing provider call. RequestPlan holds the path template, the verb,
 * the payload format, and the header, query and body field templates. TokenPlan wraps a
 * RequestPlan used to obtain an access token and says where the token and its expiry are read.
 * SignaturePlan says how a request is signed and where the signature goes.
 */
namespace SYRENO.Providers.Universal.Runtime;
using SYRENO.Providers.Universal.Expressions;

sealed class RequestPlan
{
    public required ValueTemplate Path { get; init; }
    public required HttpMethod Verb { get; init; }
    public required PayloadFormat ContentType { get; init; }
    public required IReadOnlyDictionary<string, FieldTemplate> Headers { get; init; }
    public required IReadOnlyDictionary<string, FieldTemplate> Query { get; init; }
    public required IReadOnlyDictionary<string, FieldTemplate> Body { get; init; }
    /// <summary>
    /// Defaults to an empty list, so a plan built without it lists no names.
    /// </summary>
    public IReadOnlyList<string> Stringify { get; init; } = Array.Empty<string>();
}

sealed class TokenPlan
{
    public required RequestPlan Request { get; init; }
    public required ValueSelector Token { get; init; }
    public ValueSelector? ExpiresIn { get; init; }
    public required TimeSpan Lifetime { get; init; }
    public required bool RefreshOnUnauthorized { get; init; }
}

sealed class SignaturePlan
{
    /// <summary>
    /// The shared disabled plan: Algorithm None makes Enabled false and Required is false, while
    /// the other required members get values only because the initializer must set every required
    /// property.
    /// </summary>
    public static SignaturePlan None { get; } = new()
    {
        Algorithm = SignatureAlgorithm.None,
        Base = ValueTemplate.Parse("{body}"),
        Encoding = SignatureEncoding.HexLower,
        TimestampFormat = TimestampKind.Unix,
        Freshness = TimeSpan.Zero,
        AllAccounts = false,
        Required = false
    };

    /// <summary>
    /// Depends only on Algorithm, so a plan that sets Key but keeps Algorithm None still counts as
    /// disabled.
    /// </summary>
    public bool Enabled => Algorithm != SignatureAlgorithm.None;
    public required SignatureAlgorithm Algorithm { get; init; }
    public required ValueTemplate Base { get; init; }
    public required SignatureEncoding Encoding { get; init; }
    public ValueTemplate? Key { get; init; }
    public SigningKeyEncoding KeyEncoding { get; init; }
    public string? TokenHeader { get; init; }
    public string? AlgorithmHeader { get; init; }
    public ValueTemplate? PublicKey { get; init; }
    public string? Header { get; init; }
    public string? BodyField { get; init; }
    public ValueSelector? BodyFieldPath { get; init; }
    public string? QueryParameter { get; init; }
    public ValueTemplate? HeaderFormat { get; init; }
    public string? TimestampHeader { get; init; }
    public string? NonceHeader { get; init; }
    public required TimestampKind TimestampFormat { get; init; }
    public required TimeSpan Freshness { get; init; }
    public required bool AllAccounts { get; init; }
    public required bool Required { get; init; }
    /// <summary>
    /// Checked against the placeholders parsed from Base by exact name: a base of
    /// "{timestamp}.{body}" makes UsesTimestamp true and UsesNonce false, and the None plan's
    /// "{body}" makes both false.
    /// </summary>
    public bool UsesTimestamp => Base.Placeholders.Any(placeholder => placeholder.Name == "timestamp");
    public bool UsesNonce => Base.Placeholders.Any(placeholder => placeholder.Name == "nonce");
}
