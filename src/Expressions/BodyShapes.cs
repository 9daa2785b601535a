using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace SYRENO.Providers.Universal.Expressions;

/// <summary>
/// The forms a body takes inside a signature base: as is, base64, its SHA-256, or its top-level
/// fields laid out as sorted pairs, sorted values or a query string.
/// </summary>
internal static class BodyShapes
{
    /// <summary>The lower-case hex SHA-256 of the text's UTF-8 bytes.</summary>
    public static string Sha256(string text)
        => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(text)));

    /// <summary>The body in the shape its modifier names; as is without one.</summary>
    public static string Shape(string body, string? modifier) => modifier switch
    {
        "flat64" => Convert.ToBase64String(Encoding.UTF8.GetBytes(body)),
        "sha256" => Sha256(body),
        "kv" => string.Join('&', Sorted(body).Select(pair => pair.Key + "=" + pair.Value)),
        "values" => string.Concat(Sorted(body).Select(pair => pair.Value)),
        "query" => string.Join('&', Fields(body).Select(pair => Uri.EscapeDataString(pair.Key) + "=" + Uri.EscapeDataString(pair.Value))),
        _ => body,
    };

    /// <summary>One top-level field's value of a JSON or form body; empty when absent.</summary>
    public static string Field(string body, string field)
        => Fields(body).FirstOrDefault(pair => pair.Key == field).Value ?? string.Empty;

    /// <summary>The fields with a value, sorted by name (ordinal).</summary>
    private static IEnumerable<KeyValuePair<string, string>> Sorted(string body)
        => Fields(body).Where(pair => pair.Value.Length > 0).OrderBy(pair => pair.Key, StringComparer.Ordinal);

    /// <summary>
    /// The top-level fields in document order, values as text: a JSON object's members, or the
    /// decoded pairs of a form body. Other JSON has none.
    /// </summary>
    private static IEnumerable<KeyValuePair<string, string>> Fields(string body) => JsonBodies.Parse(body) switch
    {
        JsonObject members => members.Select(member => KeyValuePair.Create(member.Key, ValueSelector.Stringify(member.Value) ?? string.Empty)),
        null when !string.IsNullOrWhiteSpace(body) => body.Split('&', StringSplitOptions.RemoveEmptyEntries).Select(Pair),
        _ => [],
    };

    private static KeyValuePair<string, string> Pair(string pair)
    {
        var split = pair.IndexOf('=', StringComparison.Ordinal);
        return KeyValuePair.Create(
            Decode(split < 0 ? pair : pair[..split]),
            split < 0 ? string.Empty : Decode(pair[(split + 1)..]));
    }

    /// <summary>Form decoding: '+' is a space.</summary>
    private static string Decode(string text) => Uri.UnescapeDataString(text.Replace('+', ' '));
}
