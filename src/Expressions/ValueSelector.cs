using System.Globalization;
using System.Text.Json.Nodes;

namespace SYRENO.Providers.Universal.Expressions;

/// <summary>
/// Reads one value off a message: a dotted body path with array indexes (<c>data.items[0].id</c>,
/// <c>[0].id</c>), or by prefix a header (<c>header.X</c>), a query parameter (<c>query.x</c>), a
/// fact of the method a create answers (<c>method.DetailsType</c>) or the path (<c>path</c>).
/// </summary>
internal sealed class ValueSelector
{
    private enum Part { Body, Header, Query, Method, Path }

    private static readonly Dictionary<string, Func<MethodFacts, string>> MethodFields = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Code"] = facts => facts.Code,
        ["ProviderMethod"] = facts => facts.ProviderMethod,
        ["Currency"] = facts => facts.Currency,
        ["DetailsType"] = facts => facts.DetailsType,
        ["Account"] = facts => facts.Account,
    };

    private readonly Part _part;
    private readonly string _name;
    /// <summary>The body path: a property name, or an array index when the name is null.</summary>
    private readonly (string? Name, int Index)[] _steps;

    private ValueSelector(string source, Part part, string name, (string?, int)[] steps)
    {
        Source = source;
        _part = part;
        _name = name;
        _steps = steps;
    }

    /// <summary>The selector as written, for messages.</summary>
    public string Source { get; }

    public static ValueSelector Parse(string text)
    {
        var source = text?.Trim();
        if (string.IsNullOrEmpty(source)) throw new TemplateFormatException("A selector is empty.");

        if (source == "path") return new(source, Part.Path, source, []);

        foreach (var (prefix, part) in new[] { ("header.", Part.Header), ("query.", Part.Query), ("method.", Part.Method) })
        {
            if (!source.StartsWith(prefix, StringComparison.Ordinal)) continue;

            var name = source[prefix.Length..];
            if (name.Length is 0) throw new TemplateFormatException($"'{source}' names no {prefix.TrimEnd('.')}.");
            if (part is Part.Method && !MethodFields.ContainsKey(name))
                throw new TemplateFormatException($"'{source}' is not a method fact. Known: {string.Join(", ", MethodFields.Keys)}.");
            return new(source, part, name, []);
        }

        return new(source, Part.Body, source, ParseSteps(source));
    }

    /// <summary>The value as text; null when the message does not hold it.</summary>
    public string? Read(in MessageContext message) => _part switch
    {
        Part.Header => Header(message.Headers, _name),
        Part.Query => message.Query is not null && message.Query.TryGetValue(_name, out var value) ? value : null,
        Part.Method => message.Method is { } facts ? MethodFields[_name](facts) : null,
        Part.Path => message.Path,
        _ => Stringify(ReadNode(message.Body)),
    };

    /// <summary>The node at the body path; null when it is absent or the selector is not a body path.</summary>
    public JsonNode? ReadNode(JsonNode? body)
    {
        if (_part is not Part.Body) return null;

        var node = body;
        foreach (var (name, index) in _steps)
        {
            node = name is not null
                ? node is JsonObject members && members.TryGetPropertyValue(name, out var member) ? member : null
                : node is JsonArray items && index < items.Count ? items[index] : null;
            if (node is null) return null;
        }
        return node;
    }

    /// <summary>Scalars as invariant text (a string as itself), objects and arrays as JSON.</summary>
    public static string? Stringify(JsonNode? node)
        => node is JsonValue value && value.TryGetValue(out string? text) ? text : node?.ToJsonString();

    private static string? Header(IReadOnlyDictionary<string, string>? headers, string name)
    {
        if (headers is null) return null;
        if (headers.TryGetValue(name, out var exact)) return exact;

        foreach (var (key, value) in headers)
        {
            if (string.Equals(key, name, StringComparison.OrdinalIgnoreCase)) return value;
        }
        return null;
    }

    /// <summary><c>a.b[0][1].c</c> into its steps; an empty name is allowed only before an index.</summary>
    private static (string?, int)[] ParseSteps(string source)
    {
        var steps = new List<(string?, int)>();
        foreach (var segment in source.Split('.'))
        {
            var open = segment.IndexOf('[', StringComparison.Ordinal);
            var name = open < 0 ? segment : segment[..open];
            if (name.Contains(']', StringComparison.Ordinal) || (name.Length is 0 && open < 0))
                throw new TemplateFormatException($"'{source}' is not a selector: '{segment}' is not a field.");
            if (name.Length > 0) steps.Add((name, 0));

            for (var at = open; at >= 0 && at < segment.Length;)
            {
                var close = segment.IndexOf(']', at);
                if (segment[at] != '[' || close < 0
                    || !int.TryParse(segment.AsSpan(at + 1, close - at - 1), NumberStyles.None, CultureInfo.InvariantCulture, out var index))
                    throw new TemplateFormatException($"'{source}' is not a selector: '{segment}' has a bad index.");
                steps.Add((null, index));
                at = close + 1;
            }
        }
        return [.. steps];
    }
}
