using System.Text.Json.Nodes;

namespace SYRENO.Providers.Universal.Expressions;

/// <summary>
/// One request field: a <see cref="ValueTemplate"/> and the kind of value it writes, marked by a
/// prefix of its text — <c>number:</c>, <c>bool:</c> or <c>raw:</c> (JSON as is); text otherwise.
/// </summary>
internal sealed class FieldTemplate
{
    private static readonly (string Marker, FieldKind Kind)[] Markers =
        [("number:", FieldKind.Number), ("bool:", FieldKind.Boolean), ("raw:", FieldKind.Raw)];

    private FieldTemplate(ValueTemplate template, FieldKind kind)
    {
        Template = template;
        Kind = kind;
    }

    public ValueTemplate Template { get; }

    public FieldKind Kind { get; }

    public static FieldTemplate Parse(string text)
    {
        ArgumentNullException.ThrowIfNull(text);

        foreach (var (marker, kind) in Markers)
        {
            if (text.StartsWith(marker, StringComparison.Ordinal))
                return new FieldTemplate(ValueTemplate.Parse(text[marker.Length..]), kind);
        }
        return new FieldTemplate(ValueTemplate.Parse(text), FieldKind.Text);
    }

    /// <summary>The rendered text; null when it is empty, which drops the field.</summary>
    public string? RenderText(IPlaceholderSource source)
    {
        var text = Template.Render(source);
        return text.Length is 0 ? null : text;
    }

    /// <summary>The rendered value as JSON of the field's kind; null when the field is dropped.</summary>
    public JsonNode? RenderNode(string name, IPlaceholderSource source)
    {
        var text = RenderText(source);
        if (text is null) return null;

        return Kind switch
        {
            FieldKind.Number => Amounts.TryParse(text, out var number) ? JsonValue.Create(number) : throw NotA(name, "number"),
            FieldKind.Boolean => bool.TryParse(text, out var flag) ? JsonValue.Create(flag) : throw NotA(name, "boolean"),
            FieldKind.Raw => JsonBodies.Parse(text) ?? throw NotA(name, "JSON value"),
            _ => JsonValue.Create(text),
        };
    }

    private static InvalidOperationException NotA(string name, string kind)
        => new($"Field '{name}' does not render a {kind}.");
}
