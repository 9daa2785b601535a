/*
 * Matches input against a template's shape, which is a sequence of fixed strings and placeholders,
 * and captures each placeholder's text. Fixed text must appear at the cursor. A placeholder ends
 * at the next occurrence of the fixed text that follows it, at the end of input if it comes last,
 * or captures nothing if another placeholder follows it.
 */
namespace SYRENO.Providers.Universal.Expressions;

internal static class TemplateMatcher
{
    public static bool TryMatch(
        ValueTemplate template,
        string input,
        out IReadOnlyDictionary<string, string> values)
    {
        ArgumentNullException.ThrowIfNull(template);

        var found = new Dictionary<string, string>(StringComparer.Ordinal);
        // The out dictionary is set before any early return, so callers always get a dictionary,
        // which may be partly filled after a failure.
        values = found;

        if (string.IsNullOrEmpty(input))
        {
            return false;
        }

        var shape = template.Shape();
        var cursor = 0;

        for (var index = 0; index < shape.Count; index++)
        {
            if (shape[index] is string fixedText)
            {
                if (string.CompareOrdinal(input, cursor, fixedText, 0, fixedText.Length) != 0)
                {
                    return false;
                }

                cursor += fixedText.Length;
                continue;
            }

            var placeholder = (Placeholder)shape[index];
            var boundary = index + 1 < shape.Count ? shape[index + 1] as string : null;

            int end;
            if (index + 1 >= shape.Count)
            {
                end = input.Length;
            }
            else if (boundary is null)
            {
                end = cursor;
            }
            else
            {
                // The first occurrence is used. For example, shape "id=", {x}, "&" on "id=5&7&"
                // captures "5", matches "&", then fails because "7&" is left over.
                end = input.IndexOf(boundary, cursor, StringComparison.Ordinal);
                if (end < 0)
                {
                    return false;
                }
            }

            found[placeholder.Name] = input[cursor..end];
            cursor = end;
        }

        // All input must be consumed. An empty shape matches any non-empty input.
        return cursor == input.Length || shape.Count is 0;
    }
}
