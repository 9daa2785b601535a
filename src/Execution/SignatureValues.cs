namespace SYRENO.Providers.Universal.Execution;

using SYRENO.Providers.Universal.Expressions;
using SYRENO.Providers.Universal.Runtime;

/// <summary>What a signature renders over: the request as sent, and the call's values for everything else.</summary>
internal sealed class SignatureValues : IPlaceholderSource
{
    public SignatureValues(ICallValues values, string body, string path, string url, string query, string verb, TimestampKind timestampFormat)
    {
        Values = values;
        Body = body;
        Path = path;
        Url = url;
        Query = query;
        Verb = verb;
        TimestampFormat = timestampFormat;
    }

    public ICallValues Values { get; }

    public string Body { get; }

    public string Path { get; }

    public string Url { get; }

    public string Query { get; }

    public string Verb { get; }

    public TimestampKind TimestampFormat { get; }

    /// <summary>Empty until the signature is computed.</summary>
    public string Signature { get; set; } = string.Empty;

    /// <summary>A name without a signature renderer (account., method., provider., nonce) goes to the call's values.</summary>
    public bool TryGet(Placeholder placeholder, out string value)
        => PlaceholderCatalog.TryResolve(this, placeholder, static entry => entry.Signature, out value)
            || Values.TryGet(placeholder, out value);
}
