/*
 * Parses condition text into terms joined by " and ", and tests every term against a message. Each
 * term is one of three kinds: an HTTP status or status-class check, a selector comparison (==, !=,
 * contains, in), or an exists/missing check. Matches reads values through ValueSelector and holds
 * only when all terms hold. Text that cannot be parsed raises TemplateFormatException.
 */
using System.Globalization;

namespace SYRENO.Providers.Universal.Expressions;

internal sealed class Predicate
{
    private readonly IReadOnlyList<Term> _terms;

    private Predicate(
        string source,
        IReadOnlyList<Term> terms)
    {
        Source = source;
        _terms = terms;
    }

    public string Source { get; }

    public static Predicate Always { get; } = new(
        "true",
        new[] { new Term(Operation.Always, null, null!, 0, Array.Empty<string>()) });

    /// <summary>
    /// Null, blank or "true" (any case) input returns the shared Always instance.
    /// </summary>
    public static Predicate Parse(string? value)
    {
        var source = (value ?? string.Empty).Trim();

        if (source.Length is 0 || string.Equals(source, "true", StringComparison.OrdinalIgnoreCase))
        {
            return Always;
        }

        // The split is ordinal, so only lowercase " and " joins terms. Quotes are not considered
        // here, so a quoted value containing " and " is split as well.
        var terms = source
            .Split(" and ", StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(ParseTerm)
            .ToList();

        return terms.Count is 0 ? Always : new Predicate(source, terms);
    }

    /// <summary>
    /// Terms are combined with AND, and evaluation stops at the first term that fails.
    /// </summary>
    public bool Matches(in MessageContext message)
    {
        foreach (var term in _terms)
        {
            if (!Matches(term, in message))
            {
                return false;
            }
        }

        return true;
    }

    public override string ToString() => Source;

    private static bool Matches(Term term, in MessageContext message)
    {
        if (term.Operation is Operation.Always)
        {
            return true;
        }

        if (term.Operation is Operation.HttpStatus)
        {
            // A message without a status code fails both HTTP terms. For a class term, Number 4
            // matches status 404 because 404 / 100 == 4.
            return message.StatusCode is { } status && status == term.Number;
        }

        if (term.Operation is Operation.HttpClass)
        {
            return message.StatusCode is { } status && status / 100 == term.Number;
        }

        // ParseTerm gives a selector to every operation that reaches this point, which is why the
        // null-forgiving operator is used.
        var actual = term.Selector!.Read(in message);

        return term.Operation switch
        {
            Operation.Exists => !string.IsNullOrEmpty(actual),
            Operation.Missing => string.IsNullOrEmpty(actual),
            Operation.Equal => SameValue(actual, term.Literal),
            Operation.NotEqual => !SameValue(actual, term.Literal),
            Operation.Contains => actual is not null && term.Literal is not null
                && actual.Contains(term.Literal, StringComparison.OrdinalIgnoreCase),
            Operation.In => term.Set.Any(candidate => SameValue(actual, candidate)),
            _ => false,
        };
    }

    /// <summary>
    /// Two nulls are equal, and one null never equals a value. If both sides parse through Amounts,
    /// they are compared as amounts. Otherwise they are compared as trimmed text, ignoring case.
    /// </summary>
    private static bool SameValue(string? actual, string? expected)
    {
        if (actual is null || expected is null)
        {
            return actual is null && expected is null;
        }

        if (Amounts.TryParse(actual, out var left) && Amounts.TryParse(expected, out var right))
        {
            return left == right;
        }

        return string.Equals(actual.Trim(), expected.Trim(), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The leftmost operator in the term wins, so a value holding another operator on its right
    /// side is not split again.
    /// </summary>
    private static readonly (string Text, Operation Operation)[] Operators =
    {
        (" == ", Operation.Equal),
        (" != ", Operation.NotEqual),
        (" contains ", Operation.Contains),
        (" in ", Operation.In),
    };

    /// <summary>
    /// Forms are tried in this order: "true", then "http:", then the binary operators, then the "
    /// exists" and " missing" suffixes.
    /// </summary>
    private static Term ParseTerm(string text)
    {
        if (string.Equals(text, "true", StringComparison.OrdinalIgnoreCase))
        {
            return new Term(Operation.Always, null, null!, 0, Array.Empty<string>());
        }

        if (text.StartsWith("http:", StringComparison.OrdinalIgnoreCase))
        {
            // Drops the five characters of "http:". For example, "4xx" yields class 4 and "404"
            // yields status 404. NumberStyles.None rejects signs and inner spaces.
            var status = text[5..].Trim();
            if (status.Length is 3 && char.IsDigit(status[0])
                && (status[1] is 'x' or 'X') && (status[2] is 'x' or 'X'))
            {
                return new Term(Operation.HttpClass, null, null!, status[0] - '0', Array.Empty<string>());
            }

            if (int.TryParse(status, NumberStyles.None, CultureInfo.InvariantCulture, out var number))
            {
                return new Term(Operation.HttpStatus, null, null!, number, Array.Empty<string>());
            }

            throw new TemplateFormatException($"'{text}' is not an HTTP status or status class.");
        }

        foreach (var (token, operation) in Operators)
        {
            // Operators need a space on each side, so "a==b" matches none of them and falls
            // through to the final error.
            var index = text.IndexOf(token, StringComparison.Ordinal);
            // Zero index means nothing on the left to select, so that operator is skipped; so is
            // one with another operator to its left, as it then stands inside the value.
            if (index <= 0 || Operators.Any(other => text.IndexOf(other.Text, StringComparison.Ordinal) is > 0 and var at && at < index))
            {
                continue;
            }

            var selector = ValueSelector.Parse(text[..index]);
            var right = text[(index + token.Length)..].Trim();

            if (operation is Operation.In)
            {
                return new Term(operation, selector, null!, 0, ParseSet(text, right));
            }

            if (right.Length is 0)
            {
                throw new TemplateFormatException($"'{text}' compares against nothing.");
            }

            // Unquote strips one pair of matching outer quotes, so 'a b' becomes a b. Quotes have
            // no other effect.
            return new Term(operation, selector, Unquote(right), 0, Array.Empty<string>());
        }

        if (text.EndsWith(" exists", StringComparison.OrdinalIgnoreCase))
        {
            // Removes the seven characters of " exists". This suffix check ignores case, unlike
            // the ordinal operator search.
            var selector = ValueSelector.Parse(text[..^7]);
            return new Term(Operation.Exists, selector, null!, 0, Array.Empty<string>());
        }

        if (text.EndsWith(" missing", StringComparison.OrdinalIgnoreCase))
        {
            var selector = ValueSelector.Parse(text[..^8]);
            return new Term(Operation.Missing, selector, null!, 0, Array.Empty<string>());
        }

        throw new TemplateFormatException($"'{text}' is not a condition. Use http:<status>, <selector> ==|!=|contains|in, exists, missing.");
    }

    /// <summary>
    /// Splits the bracketed list on commas, trims and unquotes each member, and drops empty
    /// entries. So "[a,,b]" gives two members and "[ ]" throws. Commas inside quotes still split.
    /// </summary>
    private static List<string> ParseSet(string text, string right)
    {
        if (right.Length < 2 || right[0] != '[' || right[^1] != ']')
        {
            throw new TemplateFormatException($"'{text}' needs a list in square brackets after 'in'.");
        }

        var inner = right[1..^1];
        var members = inner
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(Unquote)
            .ToList();

        if (members.Count is 0)
        {
            throw new TemplateFormatException($"'{text}' has an empty list after 'in'.");
        }

        return members;
    }

    private static string Unquote(string value)
    {
        if (value.Length >= 2 && (value[0] == '\'' || value[0] == '"') && value[^1] == value[0])
        {
            return value[1..^1];
        }

        return value;
    }

    /// <summary>
    /// Which fields are used depends on the operation: Number for HTTP terms, Literal for ==, !=
    /// and contains, and Set for in.
    /// </summary>
    private sealed record Term(
        Operation Operation,
        ValueSelector? Selector,
        string Literal,
        int Number,
        IReadOnlyList<string> Set);

    private enum Operation
    {
        Always,
        HttpStatus,
        HttpClass,
        Equal,
        NotEqual,
        Contains,
        Exists,
        Missing,
        In,
    }
}
