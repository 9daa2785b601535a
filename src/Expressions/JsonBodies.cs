using System.Text.Json;
using System.Text.Json.Nodes;

namespace SYRENO.Providers.Universal.Expressions;

/// <summary>JSON bodies read and built the same way everywhere.</summary>
internal static class JsonBodies
{
    private static readonly JsonNodeOptions CaseInsensitive = new() { PropertyNameCaseInsensitive = true };

    /// <summary>The body as JSON; null for blank or non-JSON text. Never throws.</summary>
    public static JsonNode? Parse(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;

        try
        {
            return JsonNode.Parse(text);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>An empty object whose property names match case-insensitively, like the form pairs it is filled from.</summary>
    public static JsonObject Object() => new(CaseInsensitive);
}
