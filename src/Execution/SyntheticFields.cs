namespace SYRENO.Providers.Universal.Execution;

using System.Globalization;

/// <summary>Stand-in values derived from a Guid's bytes: the same Guid always gives the same value.</summary>
internal static class SyntheticFields
{
    private static readonly string[] Streets = ["Main", "Oak", "Pine", "Maple", "Cedar", "Elm", "Park", "Lake"];

    private static readonly string[] Cities = ["Springfield", "Riverside", "Fairview", "Greenville", "Franklin", "Clinton"];

    /// <summary>Ten digits.</summary>
    public static string Document(Guid id) => (Bytes(id, 0) % 10_000_000_000).ToString("D10", CultureInfo.InvariantCulture);

    /// <summary>A street line such as "128 Oak St".</summary>
    public static string Line(Guid id)
        => string.Create(CultureInfo.InvariantCulture, $"{Bytes(id, 8) % 9_999 + 1} {Streets[Bytes(id, 4) % (ulong)Streets.Length]} St");

    public static string City(Guid id) => Cities[Bytes(id, 6) % (ulong)Cities.Length];

    /// <summary>Five digits.</summary>
    public static string Postal(Guid id) => (Bytes(id, 2) % 100_000).ToString("D5", CultureInfo.InvariantCulture);

    /// <summary>A nine-digit stand-in phone from the Guid, rendered as a client phone with the same modifier.</summary>
    public static string SpacedStandIn(string modifier, string country, Guid id)
        => ClientFields.Phone(900_000_000 + (long)(Bytes(id, 7) % 100_000_000), modifier, country);

    private static ulong Bytes(Guid id, int offset) => BitConverter.ToUInt64(id.ToByteArray(), offset);
}
