/*
 * Builds a canonical text form of query parameters for the "pipe" modifier, optionally adding a
 * named credential. TryParse accepts "pipe" with no credential, or "pipe+name" where the name uses
 * ASCII letters, digits or underscore. Build drops empty values, the omitted key and any existing
 * credential key. It then appends credential=secret, sorts ordinally by key, and joins key=value
 * pairs with '|'.
 */
using System.Text;

namespace SYRENO.Providers.Universal.Expressions;

internal static class QueryCanon
{
    public static bool TryParse(string modifier, out string? credential)
    {
        credential = null;

        if (string.Equals(modifier, "pipe", StringComparison.Ordinal))
        {
            return true;
        }

        if (modifier is null || !modifier.StartsWith(Prefix, StringComparison.Ordinal))
        {
            return false;
        }

        var name = modifier[Prefix.Length..];
        // For example, "pipe+api_key" yields credential "api_key", while "pipe+" and "pipe+a-b"
        // are rejected.
        if (name.Length is 0 || name.Any(symbol => !char.IsAsciiLetterOrDigit(symbol) && symbol != '_'))
        {
            return false;
        }

        credential = name;
        return true;
    }

    public static string Build(
        IReadOnlyDictionary<string, string>? query,
        string? omit,
        string? credential,
        string? secret)
    {
        var entries = new List<KeyValuePair<string, string>>();

        if (query is not null)
        {
            foreach (var entry in query)
            {
                if (string.IsNullOrEmpty(entry.Value))
                {
                    continue;
                }

                if (omit is not null && entry.Key.Equals(omit, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // Removing the incoming key keeps it from appearing twice, so the secret takes the
                // place of any query value under that name.
                if (credential is not null && entry.Key.Equals(credential, StringComparison.Ordinal))
                {
                    continue;
                }

                entries.Add(entry);
            }
        }

        if (!string.IsNullOrEmpty(credential) && !string.IsNullOrEmpty(secret))
        {
            entries.Add(new KeyValuePair<string, string>(credential, secret));
        }

        // Ordinal order puts uppercase before lowercase, so "B" sorts before "a". For example,
        // {b=2, a=1, sig=x} with omit "sig" gives "a=1|b=2".
        entries.Sort((left, right) => string.CompareOrdinal(left.Key, right.Key));

        var builder = new StringBuilder();
        for (var index = 0; index < entries.Count; index++)
        {
            if (index > 0)
            {
                builder.Append('|');
            }

            builder.Append(entries[index].Key);
            builder.Append('=');
            builder.Append(entries[index].Value);
        }

        return builder.ToString();
    }

    private const string Prefix = "pipe+";
}
