/*
 * Holds one provider HTTP reply: the status, the raw body, the headers and the body parsed as
 * JSON. ToMessage wraps these into the MessageContext that outcome rules and field reads evaluate,
 * adding the request path and optional method facts.
 */
namespace SYRENO.Providers.Universal.Execution;

using System.Collections.Generic;
using System.Text.Json.Nodes;
using SYRENO.Providers.Universal.Expressions;

internal sealed class ProviderCall
{
    private ProviderCall(int statusCode, string body, IReadOnlyDictionary<string, string> headers, JsonNode? json)
    {
        StatusCode = statusCode;
        Body = body;
        Headers = headers;
        Json = json;
    }

    public int StatusCode { get; }

    public string Body { get; }

    public IReadOnlyDictionary<string, string> Headers { get; }

    public JsonNode? Json { get; }

    public static ProviderCall Create(int statusCode, string body, IReadOnlyDictionary<string, string> headers)
    {
        // Parsing happens only here, so every message built from this call reuses the same JSON
        // tree.
        return new ProviderCall(statusCode, body, headers, JsonBodies.Parse(body));
    }

    public MessageContext ToMessage(string path, MethodFacts? method = null)
    {
        return new MessageContext(Json, Body, Headers, null, path, StatusCode, method);
    }
}
