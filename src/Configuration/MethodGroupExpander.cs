/*
 * Expands one configured method group into rows of a method table keyed by method code, and
 * reports each bad setting through a callback with its configuration path instead of throwing.
 * Expand checks the group's currency, country, ISO code, details type and family. It then walks
 * each operator's bands in index order, reading an id and optional bounds through TryReadBand, and
 * builds one method code per band. Push and Body entries are read first and matched by ordinal
 * text against each band's normalized id. The rows dictionary is shared by the caller, so codes
 * added by earlier groups also count as duplicates.
 */
using System.Globalization;
using Microsoft.Extensions.Configuration;

namespace SYRENO.Providers.Universal.Configuration;

/// <summary>
/// Turns a <see cref="MethodGroupSettings"/> into rows of the merged method table.
/// </summary>
internal sealed class MethodGroupExpander
{
    /// <summary>
    /// Gets a configuration path and a message. Checks report through it and then skip or return,
    /// so a single Expand call can report several problems.
    /// </summary>
    private readonly Action<string, string> _problem;
    public MethodGroupExpander(Action<string, string> problem)
    {
        ArgumentNullException.ThrowIfNull(problem);

        _problem = problem;
    }
    /// <summary>
    /// The children of a section by their numeric key; keys that are not numbers come last.
    /// </summary>
    public static IEnumerable<IConfigurationSection> InIndexOrder(IConfiguration section)
        => section.GetChildren().OrderBy(
            child => int.TryParse(child.Key, NumberStyles.None, CultureInfo.InvariantCulture, out int index)
                ? index
                : int.MaxValue);

    /// <summary>
    /// A missing currency, country or ISO code is reported, but expansion still goes on and builds
    /// rows from the empty text. An unknown details type or family ends the whole group, because
    /// every method code needs its token.
    /// </summary>
    public void Expand(string path, MethodGroupSettings settings, IConfiguration group, Dictionary<string, (string Path, MethodSettings Settings)> rows)
    {
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentNullException.ThrowIfNull(group);
        ArgumentNullException.ThrowIfNull(rows);

        string currency = settings.Currency.Trim();
        string country = settings.Country.Trim();
        string iso = settings.Iso.Trim();
        string details = settings.DetailsType.Trim();

        if (currency.Length == 0)
        {
            _problem(path + ":Currency", "is required.");
        }
        if (country.Length == 0)
        {
            _problem(path + ":Country", "is required.");
        }
        if (iso.Length == 0)
        {
            _problem(path + ":Iso", "is required: it is the country in the method code.");
        }

        if (!TryDetailsToken(details, out string detailsToken))
        {
            _problem(path + ":DetailsType", $"'{details}' is unknown. Known: Card, Phone, BankAccount.");
            return;
        }
        string family = settings.Family.Trim();
        if (!TryFamilyToken(family, detailsToken, out string familyToken))
        {
            _problem(path + ":Family", $"'{family}' is not a name in front of {detailsToken}. Known: MOBCOM with Phone, ECOMM with Card.");
            return;
        }

        // A section set on the settings takes precedence over the group's own subsection. If the
        // subsection is absent, GetSection yields an empty section, so no id accepts empty details
        // and no id has a body.
        HashSet<string> accepting = ReadIds(settings.Push ?? group.GetSection("Push"));
        Dictionary<string, IReadOnlyDictionary<string, string>> bodies = ReadBodies(settings.Body ?? group.GetSection("Body"));
        HashSet<string> rowIds = new(StringComparer.Ordinal);
        IConfigurationSection operators = settings.Operators ?? group.GetSection("Operators");
        if (!operators.GetChildren().Any())
        {
            _problem(path + ":Operators", "is empty.");
            return;
        }
        foreach (IConfigurationSection operatorSection in operators.GetChildren())
        {
            string operatorName = operatorSection.Key.Trim();
            string at = path + ":Operators:" + operatorName;
            // Written into the method code as is.
            if (operatorName.Length == 0 || operatorName.Any(ch => !char.IsAsciiLetterOrDigit(ch)))
            {
                _problem(at, "must be letters and digits: it is written into the method code.");
                continue;
            }
            // Bands are sorted by numeric key, so part 0 is the band with the lowest index,
            // whatever order the children arrive in.
            List<IConfigurationSection> bands = InIndexOrder(operatorSection).ToList();
            if (bands.Count == 0)
            {
                _problem(at, "has no provider ids.");
                continue;
            }
            for (int part = 0; part < bands.Count; part++)
            {
                string partPath = $"{at}:{part}";
                if (!TryReadBand(partPath, bands[part], out string id, out decimal minimum, out decimal maximum))
                {
                    continue;
                }

                // Only the first band uses the bare operator name. For example, with family token
                // PHONE, currency RUB, ISO RU and operator ABC, band 0 with id 12 gives
                // P2P_PAYIN_PHONE_RUB_RU_ABC_RUB_RU_ABC, and band 1 with id 34 uses ABC34 in both
                // places.
                string bank = part == 0 ? operatorName : operatorName + id;
                string method = $"P2P_PAYIN_{familyToken}_{currency}_{iso}_{bank}_{currency}_{iso}_{bank}";
                // The first row stored under a code is kept and later ones are reported, whether
                // they come from this group or from one expanded earlier into the same dictionary.
                if (rows.ContainsKey(method))
                {
                    _problem(partPath, $"'{method}' is already a payment method.");
                    continue;
                }

                // The id is only recorded once the row is accepted, and the orphan checks below
                // rely on this set.
                rowIds.Add(id);
                // A terminal is added only when some bound is nonzero. For example, minimum 100
                // with maximum 0 yields one terminal whose MaxAmount is 0. Both bounds at zero
                // yield no terminals.
                List<TerminalSettings> terminals = minimum > 0 || maximum > 0
                    ? [new TerminalSettings { ProviderMethod = id, MinAmount = minimum, MaxAmount = maximum }]
                    : new List<TerminalSettings>();
                bodies.TryGetValue(id, out var body);
                rows[method] = (partPath, new MethodSettings
                {
                    ProviderMethod = id,
                    Currency = currency,
                    DetailsType = details,
                    Country = country,
                    AcceptEmpty = accepting.Contains(id),
                    Body = body ?? Empty.Strings,
                    Terminals = terminals
                });
            }
        }

        // Push and Body entries are reported when no accepted row has the same normalized id.
        foreach (string id in accepting)
        {
            if (!rowIds.Contains(id))
            {
                _problem(path + ":Push", $"'{id}' is not a provider id of this group.");
            }
        }
        foreach (string id in bodies.Keys)
        {
            if (!rowIds.Contains(id))
            {
                _problem(path + ":Body", $"'{id}' is not a provider id of this group.");
            }
        }
    }
    /// <summary>
    /// Only values are read and keys are ignored. Blank values are skipped, and repeated ids
    /// collapse into one.
    /// </summary>
    private static HashSet<string> ReadIds(IConfiguration section)
    {
        HashSet<string> ids = new(StringComparer.Ordinal);
        foreach (IConfigurationSection child in section.GetChildren())
        {
            string id = (child.Value ?? string.Empty).Trim();
            if (id.Length > 0)
            {
                ids.Add(id);
            }
        }
        return ids;
    }
    /// <summary>
    /// Bodies are keyed by the child key exactly as written. Entries with blank values are dropped,
    /// and a body left empty is not stored at all, so it is never reported as an orphan.
    /// </summary>
    private static Dictionary<string, IReadOnlyDictionary<string, string>> ReadBodies(IConfiguration section)
    {
        Dictionary<string, IReadOnlyDictionary<string, string>> bodies = new(StringComparer.Ordinal);
        foreach (IConfigurationSection child in section.GetChildren())
        {
            Dictionary<string, string> body = new(StringComparer.Ordinal);
            foreach (IConfigurationSection entry in child.GetChildren())
            {
                string value = (entry.Value ?? string.Empty).Trim();
                if (value.Length > 0)
                {
                    body[entry.Key] = value;
                }
            }
            if (body.Count > 0)
            {
                bodies[child.Key] = body;
            }
        }
        return bodies;
    }
    /// <summary>
    /// Index 0 is the id, index 1 the minimum and index 2 the maximum, and a bound that is not
    /// given stays 0. A maximum of 0 is not compared with the minimum. So [12, 500] passes, while
    /// [12, 500, 100] is reported as a minimum above its maximum.
    /// </summary>
    private bool TryReadBand(string path, IConfiguration band, out string id, out decimal min, out decimal max)
    {
        id = string.Empty;
        min = 0;
        max = 0;

        List<IConfigurationSection> parts = InIndexOrder(band).ToList();
        // A band must have indexed children. A band written as a plain value has none, so it
        // counts as zero parts and is reported here.
        if (parts.Count is < 1 or > 3)
        {
            _problem(path, "is id, or id with a minimum and a maximum.");
            return false;
        }
        if (!TryWhole(parts[0].Value, out decimal read) || read <= 0)
        {
            _problem(path + ":0", "is the provider id, a whole number above zero.");
            return false;
        }
        // The id is normalized through decimal, so "007" becomes "7", "1,000" becomes "1000" and
        // "7.0" becomes "7".
        id = read.ToString("0", CultureInfo.InvariantCulture);
        if (parts.Count > 1 && !TryBound(parts[1].Value, out min))
        {
            _problem(path + ":1", "is not an amount.");
            return false;
        }
        if (parts.Count > 2 && !TryBound(parts[2].Value, out max))
        {
            _problem(path + ":2", "is not an amount.");
            return false;
        }
        if (max > 0 && min > max)
        {
            _problem(path, "has a minimum above its maximum.");
            return false;
        }
        return true;
    }
    /// <summary>
    /// An id is a whole number.
    /// </summary>
    private static bool TryWhole(string? text, out decimal value)
    {
        if (!TryBound(text, out value))
        {
            return false;
        }
        // NumberStyles.Number lets "1,000" and "7.0" pass, but "7.5" fails here because it has a
        // fraction.
        return value == decimal.Truncate(value);
    }
    private static bool TryBound(string? text, out decimal value)
        => decimal.TryParse(text, NumberStyles.Number, CultureInfo.InvariantCulture, out value) && value >= 0;
    private static bool TryDetailsToken(string details, out string token)
    {
        // Matching ignores case, but the row keeps the trimmed text as written in its DetailsType.
        // BankAccount becomes BANK_ACCOUNT in the code.
        switch (details.ToUpperInvariant())
        {
            case "CARD":
                token = "CARD";
                return true;
            case "PHONE":
                token = "PHONE";
                return true;
            case "BANKACCOUNT":
                token = "BANK_ACCOUNT";
                return true;
            default:
                token = string.Empty;
                return false;
        }
    }
    /// <summary>
    /// Family names are matched by ordinal comparison, so case counts. An empty family leaves the
    /// details token as the whole family part of the code.
    /// </summary>
    private static bool TryFamilyToken(string family, string detailsToken, out string token)
    {
        if (family.Length == 0)
        {
            token = detailsToken;
            return true;
        }
        if (family.Equals("MOBCOM", StringComparison.Ordinal) && detailsToken == "PHONE")
        {
            token = "MOBCOM_PHONE";
            return true;
        }
        if (family.Equals("ECOMM", StringComparison.Ordinal) && detailsToken == "CARD")
        {
            token = "ECOMM_CARD";
            return true;
        }
        token = string.Empty;
        return false;
    }
}
