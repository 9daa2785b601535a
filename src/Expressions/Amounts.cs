using System.Globalization;

namespace SYRENO.Providers.Universal.Expressions;

/// <summary>
/// Invariant decimal amount parsing and formatting, and conversion to minor units.
/// </summary>
internal static class Amounts
{
    private const NumberStyles AmountStyles = NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint;

    /// <summary>Parses an exact invariant decimal amount; thousands separators and localized separators fail.</summary>
    public static bool TryParse(string? value, out decimal parsed)
    {
        return decimal.TryParse(value, AmountStyles, CultureInfo.InvariantCulture, out parsed);
    }

    /// <summary>
    /// The vendors' amount format: fixed-point, invariant. <paramref name="scale"/> defaults to 2.
    /// </summary>
    public static string Format(decimal major, int scale = 2)
    {
        return major.ToString("F" + scale.ToString(CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
    }

    /// <summary>Invariant decimal text that keeps the value's own scale.</summary>
    public static string FormatPlain(decimal major)
    {
        return major.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Integral decimals use zero decimals; fractional decimals use two decimals rather than the
    /// source scale.
    /// </summary>
    public static string FormatNatural(decimal major)
    {
        // Whole amounts print without decimals, others with two: 5m gives "5", 5.5m gives "5.50",
        // and 5.555m rounds to "5.56".
        return HasUnsupportedPrecision(major, 0) ? Format(major, 2) : Format(major, 0);
    }

    /// <summary>Decimal major → minor units (×10^scale, half-away-from-zero).</summary>
    public static long ToMinor(decimal major, int scale = 2)
    {
        // The cast to long throws OverflowException when the scaled value exceeds the long range.
        // Example: 12.345m at scale 2 gives 1234.5, which rounds to 1235.
        return (long)decimal.Round(major * Pow10(scale), 0, MidpointRounding.AwayFromZero);
    }

    /// <summary>True when a decimal amount is finer than <paramref name="scale"/> decimals — the minor-unit round trip would silently lose it.</summary>
    public static bool HasUnsupportedPrecision(decimal major, int scale = 2)
    {
        // decimal.Round uses banker's rounding, but only equality matters here: any digit beyond
        // the scale makes the values differ.
        return major != decimal.Round(major, scale);
    }

    private static decimal Pow10(int scale)
    {
        decimal result = 1m;
        // A non-positive scale leaves the factor at 1.
        for (var step = 0; step < scale; step++)
        {
            result *= 10m;
        }
        return result;
    }
}
