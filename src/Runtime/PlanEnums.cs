namespace SYRENO.Providers.Universal.Runtime;

/// <summary>How a signature is produced.</summary>
internal enum SignatureAlgorithm
{
    /// <summary>No signature is produced.</summary>
    None,

    /// <summary>HMAC over SHA-256 — the usual gateway signature.</summary>
    HmacSha256,

    /// <summary>HMAC over SHA-512.</summary>
    HmacSha512,

    /// <summary>HMAC over MD5 — for providers still carrying MD5.</summary>
    HmacMd5,

    /// <summary>HMAC over SHA-1.</summary>
    HmacSha1,

    /// <summary>A plain SHA-256 digest of <c>Base</c>.</summary>
    Sha256,

    /// <summary>A plain SHA-1 digest of <c>Base</c>.</summary>
    Sha1,

    /// <summary>A plain MD5 digest of <c>Base</c>.</summary>
    Md5,

    /// <summary>RSA with SHA-256, PKCS#1 v1.5.</summary>
    RsaSha256,

    /// <summary>RSA with SHA-1, PKCS#1 v1.5.</summary>
    RsaPkcs1,

    /// <summary>An Ed25519 signature over <c>Base</c>.</summary>
    Ed25519,

    /// <summary>The key itself — no algorithm at all.</summary>
    Static,
}

/// <summary>How a timestamp is written.</summary>
internal enum TimestampKind
{
    /// <summary>Unix seconds.</summary>
    Unix,

    /// <summary>Unix milliseconds.</summary>
    UnixMilliseconds,

    /// <summary>An ISO-8601 instant.</summary>
    Iso,

    /// <summary>An ISO-8601 instant, to the second.</summary>
    IsoSeconds,

    /// <summary>An ISO-8601 instant carrying its own UTC offset.</summary>
    IsoOffset,

    /// <summary>A date and time in a fixed format.</summary>
    DateTime,
}

/// <summary>How a signing key's characters are read.</summary>
internal enum SigningKeyEncoding
{
    /// <summary>The key's characters, as UTF-8.</summary>
    Utf8,

    /// <summary>Hexadecimal characters, two of them a byte.</summary>
    Hex,
}

/// <summary>How an outgoing call carries its credential.</summary>
internal enum AuthKind
{
    /// <summary>No credential at all.</summary>
    None,

    /// <summary>An <c>Authorization: Bearer</c> header.</summary>
    Bearer,

    /// <summary>A named header.</summary>
    Header,

    /// <summary>Basic authentication.</summary>
    Basic,

    /// <summary><c>name=value</c> pairs in the request query.</summary>
    Query,

    /// <summary>A token an earlier step produced.</summary>
    Token,
}

/// <summary>How a call's body is carried.</summary>
internal enum PayloadFormat
{
    /// <summary>No body.</summary>
    None,

    /// <summary>JSON.</summary>
    Json,

    /// <summary><c>name=value</c> pairs joined with <c>&amp;</c>.</summary>
    Form,

    /// <summary>A multipart part.</summary>
    File,

    /// <summary>A callback's <c>name=value</c> query pairs.</summary>
    Query,
}

/// <summary>How a quoted amount is written.</summary>
internal enum QuoteAmountUnit
{
    /// <summary>A decimal major amount.</summary>
    Major,

    /// <summary>Integer minor units.</summary>
    Minor
}

/// <summary>How a signature's bytes are written.</summary>
internal enum SignatureEncoding
{
    /// <summary>Lowercase hex.</summary>
    HexLower,

    /// <summary>Uppercase hex.</summary>
    HexUpper,

    /// <summary>Base64.</summary>
    Base64,

    /// <summary>Base64 with the URL alphabet, unpadded.</summary>
    Base64Url,

    /// <summary>Base64 with the URL alphabet, padded.</summary>
    Base64UrlPad,
}

/// <summary>Which of a provider's abilities is meant.</summary>
internal enum ProviderCapabilityKind
{
    /// <summary>Pay-in request.</summary>
    PayinExecute,

    /// <summary>A pay-in callback.</summary>
    PayinCallback,

    /// <summary>A pay-in proof request and response.</summary>
    PayinProof,

    /// <summary>Payout request.</summary>
    PayoutExecute,

    /// <summary>A payout callback.</summary>
    PayoutCallback
}
