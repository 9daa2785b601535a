namespace SYRENO.Providers.Universal.Runtime;

/// <summary>
/// One locale's view of one provider's issuers.
///
/// The same issuer is named differently in each locale, so each locale gets its own instance
/// over its own tables.
/// </summary>
sealed class IssuerTables
{
    /// <summary>The portal's code-name table, keyed by the provider's bank code.</summary>
    public required IReadOnlyDictionary<string, string> ByCode { get; init; }

    /// <summary>The portal's code-name table, keyed by the named word.</summary>
    public required IReadOnlyDictionary<string, string> ByName { get; init; }

    /// <summary>The labels a bank operator's own name resolve to.</summary>
    public required IReadOnlyDictionary<string, string> Operators { get; init; }

    /// <summary>
    /// Whether a looked-up name is normalized before the lookup; otherwise it is only trimmed.
    /// </summary>
    public bool NormalizeLookups { get; init; }

    /// <summary>The provider's own code for one of ours, when one matches.</summary>
    public string FindProviderId(string ourCode)
    {
        if (string.IsNullOrWhiteSpace(ourCode))
            return null;

        // This is a reverse scan over ByCode. When several provider codes map to the same value of
        // ours, the first one enumerated is returned.
        foreach ((string providerId, string code) in ByCode)
        {
            if (string.Equals(code, ourCode, StringComparison.Ordinal))
                return providerId;
        }

        return null;
    }

    /// <summary>Reads a provider's issuer name into the named-bank word this locale ships, or empty when none matches.</summary>
    public string Resolve(string providerIssuer)
    {
        if (string.IsNullOrWhiteSpace(providerIssuer))
            return string.Empty;

        // With NormalizeLookups set, the table keys must already be in normalized form, or no
        // lookup will match.
        string key = NormalizeLookups ? Normalize(providerIssuer) : providerIssuer.Trim();

        if (key.Length == 0)
            return string.Empty;

        // The tables are tried in a fixed order and the first hit wins. A key present in more than
        // one table always resolves through the earlier one.
        if (ByCode.TryGetValue(key, out string code))
            return code;

        if (ByName.TryGetValue(key, out string named))
            return named;

        if (Operators.TryGetValue(key, out string @operator))
            return @operator;

        return string.Empty;
    }

    /// <summary>The form a lookup is compared in: letters and digits only, lower-cased, 'ё' read as 'е', no separators.</summary>
    public static string Normalize(string name)
    {
        if (string.IsNullOrWhiteSpace(name))
            return string.Empty;

        System.Text.StringBuilder normalized = new(name.Length);

        // Example: "Ёлка-Bank 24" becomes "елкаbank24". Spaces, hyphens and punctuation are
        // dropped.
        foreach (char ch in name)
        {
            if (!char.IsLetterOrDigit(ch))
                continue;

            char folded = char.ToLowerInvariant(ch);
            // 'ё' folding is applied after lower-casing, so an upper-case 'Ё' also folds to 'е'.
            normalized.Append(folded == 'ё' ? 'е' : folded);
        }

        return normalized.ToString();
    }
}
