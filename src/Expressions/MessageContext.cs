using System.Text.Json.Nodes;

namespace SYRENO.Providers.Universal.Expressions;

/// <summary>
/// One message the selectors read: a provider's reply or a callback — its parsed body, raw text,
/// headers, query, path, status and, for a create reply, the method it answers.
/// </summary>
internal readonly struct MessageContext(
    JsonNode? body,
    string? rawBody,
    IReadOnlyDictionary<string, string>? headers,
    IReadOnlyDictionary<string, string>? query,
    string? path,
    int? statusCode = null,
    MethodFacts? method = null)
{
    /// <summary>The body as JSON (or the form pairs as an object); null when it is neither.</summary>
    public JsonNode? Body { get; } = body;

    /// <summary>The body text as carried.</summary>
    public string? RawBody { get; } = rawBody;

    public IReadOnlyDictionary<string, string>? Headers { get; } = headers;

    public IReadOnlyDictionary<string, string>? Query { get; } = query;

    public string? Path { get; } = path;

    /// <summary>The HTTP status of a reply; null for a callback.</summary>
    public int? StatusCode { get; } = statusCode;

    /// <summary>The method a create reply answers; null elsewhere.</summary>
    public MethodFacts? Method { get; } = method;
}
