using System.Globalization;

using SYRENO.Providers.Universal.Expressions;
using SYRENO.Providers.Universal.Runtime;

namespace SYRENO.Providers.Universal.Execution;

/// <summary>Formats an instant into the timestamp layouts definitions ask for. <c>unix</c> is the
/// default wherever a definition names none.</summary>
internal static class Timestamps
{
    /// <summary>Formats an instant; an unrecognized modifier falls back to unix seconds.</summary>
    public static string Format(DateTimeOffset value, string modifier)
    {
        // A modifier that parses still falls to unix seconds when its kind is none of the named
        // layouts; one that does not parse is neither shifted nor formatted otherwise.
        if (TimeShift.TryParse(modifier, out TimeShift shift))
        {
            DateTimeOffset shifted = shift.Apply(value);
            // The kind is matched after the shift, so every layout shows the shifted instant, not
            // the original.
            return shift.Kind switch
            {
                "unixms" => shifted.ToUnixTimeMilliseconds().ToString(CultureInfo.InvariantCulture),
                "iso" => shifted.UtcDateTime.ToString("O", CultureInfo.InvariantCulture),
                "isoseconds" => shifted.UtcDateTime.ToString("yyyy-MM-ddTHH:mm:ss'Z'", CultureInfo.InvariantCulture),
                "isooffset" => shifted.ToString("O", CultureInfo.InvariantCulture),
                "datetime" => Digits(shifted),
                _ => shifted.ToUnixTimeSeconds().ToString(CultureInfo.InvariantCulture)
            };
        }

        // The raw instant, unshifted, since no shift could be read from the modifier.
        return value.ToUnixTimeSeconds().ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>Formats an instant in a timestamp layout; an unset or unrecognized layout is
    /// unix seconds.</summary>
    public static string Format(DateTimeOffset value, TimestampKind kind) =>
        kind switch
        {
            TimestampKind.UnixMilliseconds => value.ToUnixTimeMilliseconds().ToString(CultureInfo.InvariantCulture),
            TimestampKind.Iso => value.UtcDateTime.ToString("O", CultureInfo.InvariantCulture),
            TimestampKind.IsoSeconds => value.UtcDateTime.ToString("yyyy-MM-ddTHH:mm:ss'Z'", CultureInfo.InvariantCulture),
            TimestampKind.IsoOffset => value.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture),
            TimestampKind.DateTime => Digits(value),
            _ => value.ToUnixTimeSeconds().ToString(CultureInfo.InvariantCulture)
        };

    /// <summary>
    /// Reads a provider timestamp back into an instant; <c>null</c> when it does not parse.
    /// The unix layouts are epoch numbers, "datetime" is the UTC wall clock, and anything else is
    /// read as ISO text.
    /// </summary>
    public static DateTimeOffset? Parse(string? value, TimestampKind kind)
    {
        // Null, empty and whitespace-only text all read as no timestamp rather than as a parse
        // failure.
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        string text = value.Trim();
        // The compact wall clock carries no zone, so it is taken as UTC; "20240102030405" reads as
        // 03:04:05 UTC on that date.
        if (kind == TimestampKind.DateTime)
        {
            return DateTime.TryParseExact(text, "yyyyMMddHHmmss", CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out DateTime wall)
                ? new DateTimeOffset(wall)
                : null;
        }

        if (kind is TimestampKind.Unix or TimestampKind.UnixMilliseconds)
        {
            // Only an optional sign and digits pass; a decimal point or grouping makes the value
            // unreadable.
            if (!long.TryParse(text, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out long number))
            {
                return null;
            }

            // An epoch number beyond the range DateTimeOffset can hold throws here, and reads as
            // no timestamp instead.
            try
            {
                return kind == TimestampKind.Unix
                    ? DateTimeOffset.FromUnixTimeSeconds(number)
                    : DateTimeOffset.FromUnixTimeMilliseconds(number);
            }
            catch (ArgumentOutOfRangeException)
            {
                return null;
            }
        }

        // ISO text without an offset is taken as UTC, and the result is moved to UTC either way.
        return DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture,
            DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out DateTimeOffset instant)
            ? instant
            : null;
    }

    /// <summary>
    /// Reads a timestamp whose layout the text itself declares: an ISO offset or date, or a bare
    /// number whose length names its unit.
    /// </summary>
    public static DateTimeOffset? ParseAny(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        string text = value.Trim();
        // Any text that is not a whole number, such as an ISO date, goes to the ISO reader.
        if (!long.TryParse(text, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out _))
        {
            return Parse(text, TimestampKind.Iso);
        }

        // A bare epoch names its unit by its width: ten digits are seconds, thirteen milliseconds.
        return text.Length < 12
            ? Parse(text, TimestampKind.Unix)
            : Parse(text, TimestampKind.UnixMilliseconds);
    }

    private static string Digits(DateTimeOffset instant) =>
        instant.UtcDateTime.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture);
}
