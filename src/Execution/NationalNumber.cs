/*
 * Removes a known calling code and a single leading zero from a digit string, or puts the calling
 * code in front of the digits with a space.
 */
namespace SYRENO.Providers.Universal.Execution;

using static System.StringComparison;

internal static class NationalNumber
{
    private const int NationalLength = 9;

    private static readonly Dictionary<string, string> CallingCodes = new(StringComparer.Ordinal)
    {
        ["CD"] = "243",
        ["CO"] = "57",
        ["PE"] = "51",
        ["ID"] = "62",
        ["BR"] = "55",
    };

    /// <summary>
    /// Example: Format("573001234567", "CO", false) matches "57" and leaves 10 digits, which meets
    /// the minimum of 9, so it returns "3001234567". With leadingZero true it returns
    /// "03001234567". The calling code is kept when too few digits would remain, so "57123" stays
    /// whole.
    /// </summary>
    public static string Format(string digits, string country, bool leadingZero)
    {
        if (CallingCodes.TryGetValue(country, out var code) &&
            digits.StartsWith(code, Ordinal) &&
            digits.Length - code.Length >= NationalLength)
        {
            digits = digits[code.Length..];
        }

        if (digits.StartsWith('0'))
        {
            digits = digits[1..];
        }

        return leadingZero ? "0" + digits : digits;
    }

    /// <summary>
    /// Digits for an unknown country come back untouched. Otherwise both "3001234567" and
    /// "573001234567" with "CO" give "57 3001234567".
    /// </summary>
    public static string Spaced(string digits, string country)
    {
        if (!CallingCodes.TryGetValue(country, out var code))
        {
            return digits;
        }

        if (digits.StartsWith(code, Ordinal) && digits.Length - code.Length >= NationalLength)
        {
            digits = digits[code.Length..];
        }

        return code + " " + digits;
    }
}
