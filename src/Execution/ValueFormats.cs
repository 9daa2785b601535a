using System.Globalization;

using SYRENO.Providers.Universal.Expressions;

namespace SYRENO.Providers.Universal.Execution;

/// <summary>How a value is put into text: the form an amount takes, the case a string keeps.
/// One home for the formats the requests and their frames both use.</summary>
internal static class ValueFormats
{
    /// <summary>A credential in text: raw, a SHA-256 hex token, or masked down to its edges.</summary>
    public static string Credential(string value, string modifier) => modifier switch
    {
        "sha256" => BodyShapes.Sha256(value),
        "mask" => value.Length <= 6
            ? "*******"
            : value.Substring(0, 3) + "*******" + value.Substring(value.Length - 3),
        _ => Text(value, modifier)
    };

    /// <summary>A string with its case or its non-digits set by the modifier; raw when there is none.</summary>
    public static string Text(string value, string modifier) => string.IsNullOrEmpty(value)
        ? string.Empty
        : modifier switch
        {
            "digits" => new string(value.Where(char.IsDigit).ToArray()),
            "upper" => value.ToUpperInvariant(),
            "lower" => value.ToLowerInvariant(),
            "trim" => value.Trim(),
            _ => value
        };

    /// <summary>An amount in the form its modifier names; two decimals when there is none.</summary>
    public static string Sum(decimal major, string? modifier) => modifier switch
    {
        "plain" => Amounts.FormatPlain(major),
        "natural" => Amounts.FormatNatural(major),
        "minor" => Amounts.ToMinor(major, 2).ToString(CultureInfo.InvariantCulture),
        _ => Amounts.Format(major, Scale(modifier))
    };

    /// <summary>A string URL-encoded or trimmed on request; raw when there is no modifier.</summary>
    public static string UrlText(string value, string modifier) => string.IsNullOrEmpty(value)
        ? string.Empty
        : modifier switch
        {
            "url" => Uri.EscapeDataString(value),
            "trim" => value.Trim(),
            _ => value
        };

    /// <summary>A generated identifier in its form: dashed, dashless, or one numeric derivation.</summary>
    public static string Id(Guid id, string? modifier) => modifier switch
    {
        "n" => id.ToString("N", CultureInfo.InvariantCulture),
        "int32" => (BitConverter.ToInt32(id.ToByteArray(), 0) & int.MaxValue)
            .ToString(CultureInfo.InvariantCulture),
        "doc10" => SyntheticFields.Document(id),
        "line" => SyntheticFields.Line(id),
        "city" => SyntheticFields.City(id),
        "postal" => SyntheticFields.Postal(id),
        _ => id.ToString("D", CultureInfo.InvariantCulture)
    };

    /// <summary>The integer some providers want as the merchant order: never negative.</summary>
    public static string MerchantOrderInt(Guid id)
    {
        // Built from the first four bytes of the id, so the same id always gives the same number.
        int value = BitConverter.ToInt32(id.ToByteArray(), 0);
        // int.MinValue has no positive counterpart and Math.Abs would throw on it.
        if (value == int.MinValue)
        {
            return "1";
        }

        return Math.Abs(value).ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>The decimal places a two-character scale modifier names; two for anything else.</summary>
    private static int Scale(string? modifier) =>
        modifier is { Length: 2 } && char.IsDigit(modifier[1]) ? modifier[1] - '0' : 2;
}
