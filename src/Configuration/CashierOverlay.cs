/*
 * Overlays a cashier's configuration onto a provider's settings and method entries, building new
 * records with with-expressions instead of changing the inputs. Apply takes the cashier's trimmed
 * Code and BaseUrl, a Firm only where the provider has none, and merges account groups key by key.
 * MergeMethod lets each non-blank overlay string win and merges the header, query and body maps
 * name by name. A blank cashier Code, BaseUrl or Firm keeps the provider's value.
 */
using Microsoft.Extensions.Configuration;

namespace SYRENO.Providers.Universal.Configuration;

/// <summary>
/// Tell-only overlay of a provider against the same provider of the connected cashier.
///
/// ```text
/// options:
///   Code                    optional cashier route identity
///   BaseUrl                 optional provider gateway URL
///   Firm                    optional provider firm: used only where the provider names none
///   Accounts:<group>:<key>  optional merged account identifiers
/// ```
/// </summary>
internal static class CashierOverlay
{
    /// <summary>Applies the tell-only overlay to provider settings.</summary>
    public static ProviderSettings Apply(ProviderSettings settings, IConfiguration cashier)
    {
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentNullException.ThrowIfNull(cashier);

        string? code = Trimmed(cashier["Code"]);
        string? baseUrl = Trimmed(cashier["BaseUrl"]);
        // A provider Firm of "A" with a cashier Firm of "B" stays "A"; the cashier's value fills
        // only a blank provider Firm.
        string? firm = string.IsNullOrWhiteSpace(settings.Firm) ? Trimmed(cashier["Firm"]) : null;
        return settings with
        {
            Code = code ?? settings.Code,
            BaseUrl = baseUrl ?? settings.BaseUrl,
            Firm = firm ?? settings.Firm,
            Accounts = MergeAccounts(settings.Accounts, cashier.GetSection("Accounts")),
        };
    }

    /// <summary>The provider code the cashier chose for this route.</summary>
    public static string? RoutedCode(IConfiguration definition, IConfiguration cashier)
    {
        // A non-blank cashier Code wins over the definition's Code; if both are blank the result
        // is null.
        return Trimmed(cashier["Code"]) ?? Trimmed(definition["Code"]);
    }

    /// <summary>Merges one cashier method entry over the reader's default entry field by field.</summary>
    public static MethodSettings MergeMethod(MethodSettings existing, MethodSettings overlay)
    {
        // Terminals is replaced whole: any overlay terminals win, and an empty overlay list keeps
        // the existing list.
        return existing with
        {
            ProviderMethod = First(overlay.ProviderMethod, existing.ProviderMethod),
            Currency = First(overlay.Currency, existing.Currency),
            DetailsType = First(overlay.DetailsType, existing.DetailsType),
            Account = First(overlay.Account, existing.Account),
            Country = First(overlay.Country, existing.Country),
            SenderBank = First(overlay.SenderBank, existing.SenderBank),
            Path = First(overlay.Path, existing.Path),
            Verb = First(overlay.Verb, existing.Verb),
            ContentType = First(overlay.ContentType, existing.ContentType),
            Headers = MergeMap(existing.Headers, overlay.Headers),
            Query = MergeMap(existing.Query, overlay.Query),
            Body = MergeMap(existing.Body, overlay.Body),
            Terminals = overlay.Terminals.Count > 0 ? overlay.Terminals : existing.Terminals,
        };
    }

    private static IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>> MergeAccounts(
        IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>> existing,
        IConfiguration overlay)
    {
        var groups = overlay.GetChildren().ToList();
        // With no cashier account groups, the existing dictionary itself is returned.
        if (groups.Count == 0) return existing;

        var result = new Dictionary<string, IReadOnlyDictionary<string, string>>(
            existing,
            StringComparer.OrdinalIgnoreCase);

        foreach (IConfigurationSection group in groups)
        {
            // A known group is copied into a new case-insensitive dictionary, so the reader's map
            // is left unchanged while cashier keys overwrite its entries.
            var keys = result.TryGetValue(group.Key, out IReadOnlyDictionary<string, string>? reader)
                ? new Dictionary<string, string>(reader, StringComparer.OrdinalIgnoreCase)
                : new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            foreach (IConfigurationSection key in group.GetChildren())
            {
                // Only leaf keys with a value are taken; a key that holds nested sections is
                // skipped.
                if (!key.GetChildren().Any() && key.Value is not null)
                    keys[key.Key] = key.Value;
            }

            result[group.Key] = keys;
        }

        return result;
    }

    private static IReadOnlyDictionary<string, string> MergeMap(
        IReadOnlyDictionary<string, string> existing,
        IReadOnlyDictionary<string, string> overlay)
    {
        if (overlay.Count == 0) return existing;

        // The result compares names ordinally, so "X-Key" in the overlay does not replace "x-key"
        // and both are kept.
        var result = new Dictionary<string, string>(existing, StringComparer.Ordinal);
        foreach ((string name, string value) in overlay) result[name] = value;
        return result;
    }

    private static string? First(string? overlay, string? existing)
    {
        // A whitespace-only overlay falls back to the existing value; a non-blank overlay is used
        // untrimmed.
        return !string.IsNullOrWhiteSpace(overlay) ? overlay : existing;
    }

    private static string? Trimmed(string? value)
    {
        return !string.IsNullOrWhiteSpace(value) ? value.Trim() : null;
    }
}
