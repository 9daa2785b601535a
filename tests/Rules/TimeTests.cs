/*
 * Tests timestamp formatting and parsing. Format first applies an optional "+N" shift in s, m or h
 * and then lays out the result as the named kind. TimeShift.TryParse splits a modifier into kind
 * and offset. Parse reads a text back for a given kind, returning null when it does not fit.
 * ParseAny picks the kind from the text alone.
 */
using SYRENO.Providers.Universal.Configuration;
using SYRENO.Providers.Universal.Execution;
using SYRENO.Providers.Universal.Expressions;
using SYRENO.Providers.Universal.Runtime;

namespace SYRENO.Providers.Universal.Tests.Rules;

public sealed class TimeTests
{
    private static readonly DateTimeOffset At = new(2024, 1, 2, 3, 4, 5, 678, TimeSpan.Zero);

    /// <summary>
    /// An empty modifier means unix seconds. "unixms+2s" is 1704164645678 + 2000 = 1704164647678,
    /// "isoseconds" drops the fraction, and "datetime" is yyyyMMddHHmmss.
    /// </summary>
    [Theory]
    [InlineData("", "1704164645")]
    [InlineData("unix+1h", "1704168245")]
    [InlineData("unixms+2s", "1704164647678")]
    [InlineData("iso", "2024-01-02T03:04:05.6780000Z")]
    [InlineData("isoseconds+30m", "2024-01-02T03:34:05Z")]
    [InlineData("isooffset", "2024-01-02T03:04:05.6780000+00:00")]
    [InlineData("datetime", "20240102030405")]
    [InlineData("unix+1d", "1704164645")]   // not a shift: unix seconds, unshifted
    public void Format_shifts_then_lays_out(string modifier, string expected)
        => Assert.Equal(expected, Timestamps.Format(At, modifier));

    [Fact]
    public void Shift_only_moves_forward_by_its_unit()
    {
        // The kind and the offset are separated at the plus sign: 90s becomes 90 seconds.
        Assert.True(TimeShift.TryParse("iso+90s", out var shift));
        Assert.Equal(("iso", TimeSpan.FromSeconds(90)), (shift.Kind, shift.Offset));
        Assert.False(TimeShift.TryParse("iso-90s", out _));
        // A minus sign is refused, and kind names are case-sensitive.
        Assert.False(TimeShift.TryParse("ISO", out _));
    }

    /// <summary>
    /// An ISO text with an offset is converted to UTC, and one with no offset is read as UTC. A
    /// fractional or out-of-range unix value and a blank text give null.
    /// </summary>
    [Theory]
    [InlineData("20240102030405", nameof(TimestampKind.DateTime), "2024-01-02T03:04:05Z")]
    [InlineData("1704164645", nameof(TimestampKind.Unix), "2024-01-02T03:04:05Z")]
    [InlineData("1704164645678", nameof(TimestampKind.UnixMilliseconds), "2024-01-02T03:04:05.678Z")]
    [InlineData("2024-01-02T06:04:05+03:00", nameof(TimestampKind.Iso), "2024-01-02T03:04:05Z")]
    [InlineData("2024-01-02 03:04:05", nameof(TimestampKind.Iso), "2024-01-02T03:04:05Z")]
    [InlineData("1704164645.5", nameof(TimestampKind.Unix), null)]
    [InlineData("99999999999999999", nameof(TimestampKind.Unix), null)]
    [InlineData(" ", nameof(TimestampKind.Iso), null)]
    public void Parse_reads_each_layout_back(string text, string kind, string? expected)
        => Assert.Equal(expected is null ? null : DateTimeOffset.Parse(expected), Timestamps.Parse(text, Enum.Parse<TimestampKind>(kind)));

    /// <summary>
    /// Here a 10-digit number is read as seconds and a 13-digit one as milliseconds; any other text
    /// is read as ISO.
    /// </summary>
    [Theory]
    [InlineData("1704164645", "2024-01-02T03:04:05Z")]
    [InlineData("1704164645678", "2024-01-02T03:04:05.678Z")]
    [InlineData("2024-01-02T03:04:05Z", "2024-01-02T03:04:05Z")]
    public void Parse_any_names_the_unit_by_the_width(string text, string expected)
        => Assert.Equal(DateTimeOffset.Parse(expected), Timestamps.ParseAny(text));
}
