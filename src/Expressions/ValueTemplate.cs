using System.Text;

namespace SYRENO.Providers.Universal.Expressions;

/// <summary>
/// Text with <c>{name}</c> and <c>{name:modifier}</c> placeholders; <c>{{</c> and <c>}}</c> are
/// literal braces. A text without braces renders to itself.
/// </summary>
internal sealed class ValueTemplate
{
    /// <summary>The parts in order: literal text as a string, a placeholder as a <see cref="Placeholder"/>.</summary>
    private readonly List<object> _parts;

    private ValueTemplate(string source, List<object> parts)
    {
        Source = source;
        _parts = parts;
        Placeholders = [.. parts.OfType<Placeholder>()];
    }

    /// <summary>The template as written.</summary>
    public string Source { get; }

    /// <summary>Every placeholder, in the order written.</summary>
    public IReadOnlyList<Placeholder> Placeholders { get; }

    public static ValueTemplate Parse(string text)
    {
        ArgumentNullException.ThrowIfNull(text);

        var parts = new List<object>();
        var literal = new StringBuilder();
        for (var at = 0; at < text.Length; at++)
        {
            var symbol = text[at];
            // A doubled brace is one literal brace.
            if (symbol is '{' or '}' && at + 1 < text.Length && text[at + 1] == symbol)
            {
                literal.Append(symbol);
                at++;
                continue;
            }

            if (symbol == '}') throw new TemplateFormatException($"'{text}' has a '}}' that closes nothing.");
            if (symbol != '{')
            {
                literal.Append(symbol);
                continue;
            }

            var close = text.IndexOf('}', at + 1);
            var open = text.IndexOf('{', at + 1);
            if (close < 0 || (open >= 0 && open < close)) throw new TemplateFormatException($"'{text}' has a '{{' that is never closed.");

            var inside = text[(at + 1)..close];
            if (string.IsNullOrWhiteSpace(inside)) throw new TemplateFormatException($"'{text}' has an empty placeholder.");

            if (literal.Length > 0) parts.Add(literal.ToString());
            literal.Clear();
            var colon = inside.IndexOf(':', StringComparison.Ordinal);
            parts.Add(colon < 0 ? new Placeholder(inside, null) : new Placeholder(inside[..colon], inside[(colon + 1)..]));
            at = close;
        }

        if (literal.Length > 0) parts.Add(literal.ToString());
        return new ValueTemplate(text, parts);
    }

    /// <summary>The text with every placeholder filled; throws when the source has no value for one.</summary>
    public string Render(IPlaceholderSource source)
    {
        ArgumentNullException.ThrowIfNull(source);

        var text = new StringBuilder();
        foreach (var part in _parts)
        {
            if (part is not Placeholder placeholder)
                text.Append((string)part);
            else if (source.TryGet(placeholder, out var value))
                text.Append(value);
            else
                throw new InvalidOperationException($"{placeholder} has no value here.");
        }
        return text.ToString();
    }

    /// <summary>The ordered parts: each a literal <see cref="string"/> or a <see cref="Placeholder"/>.</summary>
    public IReadOnlyList<object> Shape() => _parts;
}
