using System.Text;

namespace SYRENO.Providers.Universal.Expressions;

/// <summary>
/// A text over a message: each <c>{selector}</c> is replaced by what it reads (empty when absent)
/// and the rest is kept. A text without braces is one selector.
/// </summary>
internal sealed class MessageTemplate
{
    /// <summary>The selector a text without braces is.</summary>
    private readonly ValueSelector? _single;

    /// <summary>The parts in order: literal text as a string, a read as a <see cref="ValueSelector"/>.</summary>
    private readonly IReadOnlyList<object> _parts;

    private MessageTemplate(string source, ValueSelector? single, IReadOnlyList<object> parts)
    {
        Source = source;
        _single = single;
        _parts = parts;
    }

    /// <summary>The template as written.</summary>
    public string Source { get; }

    public static MessageTemplate Parse(string text)
    {
        ArgumentNullException.ThrowIfNull(text);

        if (text.IndexOfAny(['{', '}']) < 0) return new MessageTemplate(text, ValueSelector.Parse(text), []);

        // The braces follow the value templates; a placeholder's whole text, colon and all, is the selector.
        var parts = ValueTemplate.Parse(text).Shape()
            .Select(part => part is Placeholder placeholder
                ? ValueSelector.Parse(placeholder.Modifier is null ? placeholder.Name : placeholder.Name + ":" + placeholder.Modifier)
                : part)
            .ToList();
        return new MessageTemplate(text, null, parts);
    }

    /// <summary>The single selector's read (null when absent), or the filled text.</summary>
    public string? Render(in MessageContext message)
    {
        if (_single is not null) return _single.Read(in message);

        var text = new StringBuilder();
        foreach (var part in _parts)
            text.Append(part is ValueSelector selector ? selector.Read(in message) : (string)part);
        return text.ToString();
    }
}
