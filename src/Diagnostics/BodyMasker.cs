/*
 * Hides the values of chosen JSON keys in a body string before it is logged. Create turns two
 * key-name lists into case-insensitive regexes. Mask first re-masks string properties named in the
 * wrapped list when the body is a JSON object, then runs the partial pass, which keeps a short
 * tail, and then the full pass. A regex timeout turns the whole result into a fixed notice.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using SYRENO.Providers.Universal.@internal;
using SYRENO.Providers.Universal.Expressions;

namespace SYRENO.Providers.Universal.Diagnostics;

internal sealed class BodyMasker
{
    /// <summary>
    /// A value is a quoted string with escapes, a number, or an object or array that holds no
    /// further braces or brackets of its own kind.
    /// </summary>
    private const string ValuePattern = "(?:\"(?<value>(?:\\\\.|[^\"\\\\])*)\"|(?<value>-?[0-9]+(?:\\.[0-9]+)?(?:[eE][-+]?[0-9]+)?)|(?<value>\\{[^{}]*\\})|(?<value>\\[[^\\[\\]]*\\]))";

    private static readonly TimeSpan MatchTimeout = TimeSpan.FromMilliseconds(200);

    private readonly Regex? _partial;
    private readonly Regex? _full;
    private readonly IReadOnlyList<string> _wrapped;

    public static BodyMasker None { get; } = new(null, null, null);

    private BodyMasker(Regex? partial, Regex? full, IReadOnlyList<string>? wrapped = null)
    {
        _partial = partial;
        _full = full;
        _wrapped = wrapped ?? Array.Empty<string>();
    }

    public static BodyMasker Create(IReadOnlyCollection<string> partial, IReadOnlyCollection<string> full, IReadOnlyList<string>? wrapped = null)
    {
        if (partial is null) throw new ArgumentNullException(nameof(partial));
        if (full is null) throw new ArgumentNullException(nameof(full));

        return new BodyMasker(Build(partial), Build(full), wrapped);
    }

    [return: NotNullIfNotNull(nameof(body))]
    public string? Mask(string? body)
    {
        if (string.IsNullOrEmpty(body)) return body;

        string result = Unwrap(body!);
        // Partial runs first, so a key in both lists ends fully hidden: "secret123" becomes
        // "***t123", and the full pass then rewrites that to "***".
        if (_partial is not null) result = Replace(_partial, result, 4);
        if (_full is not null) result = Replace(_full, result, 0);
        return result;
    }

    private string Unwrap(string body)
    {
        if (_wrapped.Count is 0) return body;

        try
        {
            if (JsonBodies.Parse(body) is not JsonObject envelope) return body;

            bool changed = false;
            foreach (string name in _wrapped)
            {
                if (!envelope.TryGetPropertyValue(name, out JsonNode? node)) continue;
                if (node is not JsonValue value || !value.TryGetValue<string>(out string? text)) continue;
                if (string.IsNullOrWhiteSpace(text)) continue;

                // The inner string gets the whole Mask pipeline, including its own unwrapping, and
                // is stored back as a JSON string.
                envelope[name] = JsonValue.Create(Mask(text));
                changed = true;
            }

            // An untouched envelope returns the original text, so its formatting is not changed.
            return changed ? envelope.ToJsonString() : body;
        }
        catch (JsonException)
        {
            return body;
        }
    }

    private static Regex? Build(IReadOnlyCollection<string> names)
    {
        List<string> escaped = names
            .Where(static name => !string.IsNullOrWhiteSpace(name))
            .Select(static name => Regex.Escape(name.Trim()))
            .ToList();
        // Null means no usable names, and Mask then skips this pass.
        if (escaped.Count is 0) return null;

        return new Regex(
            "\"(?<key>" + string.Join('|', escaped) + ")\"" + "\\s*:\\s*" + ValuePattern,
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant,
            MatchTimeout);
    }

    private static string Replace(Regex pattern, string body, int keepTail)
    {
        try
        {
            return pattern.Replace(body, match => Rewrite(match, keepTail));
        }
        catch (RegexMatchTimeoutException)
        {
            // The whole body is replaced rather than returned unmasked.
            return "[masking timed out]";
        }
    }

    private static string Rewrite(Match match, int keepTail)
    {
        string key = match.Groups["key"].Value;
        string value = match.Groups["value"].Value;
        bool nested = value.Length > 0 && (value[0] is '{' or '[');
        // Keeps the last keepTail characters only for plain values longer than that, so "abc" with
        // 4 becomes "***". Output always uses the matched key casing, no spaces around the colon,
        // and a quoted value, even for numbers.
        string tail = keepTail <= 0 || nested || value.Length <= keepTail ? string.Empty : value[^keepTail..];

        return $"\"{key}\":\"***{tail}\"";
    }
}
