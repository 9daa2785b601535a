/*
 * Holds init-only options for one signature scheme: algorithm, signed-base template, output and
 * key encodings, key material, and which header, body field or query parameter carries the
 * signature, timestamp and nonce. Unset options fall back to the constants or to empty strings.
 */
namespace SYRENO.Providers.Universal.Configuration;

public sealed record SignatureSettings
{
    /// <summary>
    /// Fallbacks used by the property initializers when configuration leaves an option unset.
    /// </summary>
    const string DefaultAlgorithm = "None";
    const string DefaultBase = "{body}";
    const string DefaultEncoding = "HexLower";
    const string DefaultKeyEncoding = "Utf8";
    const string DefaultTimestampFormat = "unix";

    public string Algorithm { get; init; } = DefaultAlgorithm;
    public string Base { get; init; } = DefaultBase;
    public string Encoding { get; init; } = DefaultEncoding;
    public string Key { get; init; } = string.Empty;
    public string KeyEncoding { get; init; } = DefaultKeyEncoding;
    public string RsaKey { get; init; } = string.Empty;
    public string TokenHeader { get; init; } = string.Empty;
    public string AlgorithmHeader { get; init; } = string.Empty;
    public string PublicKey { get; init; } = string.Empty;
    public string Header { get; init; } = string.Empty;
    public string BodyField { get; init; } = string.Empty;
    public string QueryParameter { get; init; } = string.Empty;
    public string HeaderFormat { get; init; } = string.Empty;
    public string TimestampHeader { get; init; } = string.Empty;
    public string NonceHeader { get; init; } = string.Empty;
    public string TimestampFormat { get; init; } = DefaultTimestampFormat;
    public int FreshnessSeconds { get; init; }
    public bool AllAccounts { get; init; }
    /// <summary>
    /// Defaults to true, while AllAccounts and FreshnessSeconds default to false and 0.
    /// </summary>
    public bool Required { get; init; } = true;
}
