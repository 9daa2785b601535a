/*
 * Checks IssuerTables. Resolve turns an issuer string into our name by trying codes, then names,
 * then operators, and can compare normalized spellings. FindProviderId goes the other way and
 * finds a code from our name.
 */
using SYRENO.Providers.Universal.Runtime;

namespace SYRENO.Providers.Universal.Tests.Rules;

public sealed class IssuerTablesTests
{
    /// <summary>
    /// With normalization the name key is stored already normalized; without it the key keeps its
    /// raw spelling. "halyk" appears both as a code and as a name to show the order in which tables
    /// are tried.
    /// </summary>
    private static IssuerTables Tables(bool normalize) => new()
    {
        ByCode = new Dictionary<string, string> { ["001"] = "Kaspi", ["halyk"] = "FromCode", ["002"] = "Kaspi" },
        ByName = new Dictionary<string, string> { ["halyk"] = "Halyk", [normalize ? "елкаbank24" : "Ёлка-Bank 24"] = "Yolka" },
        Operators = new Dictionary<string, string> { ["kcell"] = "Kcell" },
        NormalizeLookups = normalize,
    };

    /// <summary>
    /// " 001 " is trimmed before lookup. Without normalization a different spelling misses and
    /// yields an empty string. With normalization, case, spaces, punctuation and Ё all fold. "--"
    /// folds to nothing and resolves to empty.
    /// </summary>
    [Theory]
    [InlineData(false, " 001 ", "Kaspi")]
    [InlineData(false, "halyk", "FromCode")]   // codes are tried before names
    [InlineData(false, "kcell", "Kcell")]
    [InlineData(false, "Ёлка-Bank 24", "Yolka")]
    [InlineData(false, "ёлка bank24", "")]
    [InlineData(true, " ЁЛКА bank-24! ", "Yolka")]
    [InlineData(true, "--", "")]
    [InlineData(false, " ", "")]
    public void Resolve_tries_codes_then_names_then_operators(bool normalize, string issuer, string expected)
        => Assert.Equal(expected, Tables(normalize).Resolve(issuer));

    [Fact]
    public void Normalize_keeps_letters_and_digits_lower_cased_with_yo_as_ye()
        => Assert.Equal("елкаbank24", IssuerTables.Normalize("Ёлка-Bank 24"));

    [Fact]
    public void Find_provider_id_is_the_first_code_mapped_to_ours()
    {
        // Kaspi is mapped from both 001 and 002, and the first is returned. The lookup is exact,
        // so "kaspi" gives null.
        Assert.Equal("001", Tables(false).FindProviderId("Kaspi"));
        Assert.Null(Tables(false).FindProviderId("kaspi"));
    }
}
