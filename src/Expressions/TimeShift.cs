using System.Globalization;
using System.Text.RegularExpressions;

namespace SYRENO.Providers.Universal.Expressions;

/// <summary>
/// A time modifier: a time kind with an optional forward step in seconds,
/// minutes or hours, such as <c>unix+1h</c>. An empty modifier means unix time
/// with no step.
/// </summary>
internal readonly record struct TimeShift(string Kind, TimeSpan Offset)
{
    private static readonly Regex Pattern = new(
        @"^(?<kind>unix|unixms|iso|isoseconds|isooffset|datetime)(?:\+(?<amount>[0-9]+)(?<unit>[smh]))?$",
        RegexOptions.CultureInvariant | RegexOptions.ExplicitCapture);

    /// <summary>
    /// The offset only ever moves time forward, e.g. "unix+1h" is now plus one hour.
    /// </summary>
    public DateTimeOffset Apply(DateTimeOffset now) => now + Offset;

    public static bool TryParse(string? modifier, out TimeShift shift)
    {
        if (string.IsNullOrEmpty(modifier))
        {
            shift = new TimeShift("unix", TimeSpan.Zero);
            return true;
        }

        var match = Pattern.Match(modifier);
        if (!match.Success)
        {
            shift = default;
            return false;
        }

        // A value beyond the int range makes int.Parse throw instead of returning false.
        var amount = match.Groups["amount"].Success
            ? int.Parse(match.Groups["amount"].Value, CultureInfo.InvariantCulture)
            : 0;

        // Unit is empty when no step is given, which yields a zero offset.
        var offset = match.Groups["unit"].Value switch
        {
            "s" => TimeSpan.FromSeconds(amount),
            "m" => TimeSpan.FromMinutes(amount),
            "h" => TimeSpan.FromHours(amount),
            _ => TimeSpan.Zero,
        };

        shift = new TimeShift(match.Groups["kind"].Value, offset);
        return true;
    }
}
