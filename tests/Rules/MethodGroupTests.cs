/*
 * Checks MethodGroupExpander. One group section gives a currency, a country, a details type and
 * operators, each with rows of a provider id and optional minimum and maximum amounts. The
 * expander turns each row into a payment-method entry keyed by a code that MethodGrammar can read.
 * Problems are reported through a callback, each with its configuration path.
 */
using Microsoft.Extensions.Configuration;
using SYRENO.Providers.Universal.Configuration;
using SYRENO.Providers.Universal.Runtime;

namespace SYRENO.Providers.Universal.Tests.Rules;

public sealed class MethodGroupTests
{
    /// <summary>
    /// Each run adds to the same rows dictionary, so times 2 makes the group claim its codes a
    /// second time.
    /// </summary>
    private static (Dictionary<string, (string Path, MethodSettings Settings)> Rows, List<string> Problems) Expand(
        string group, int times = 1)
    {
        IConfigurationSection section = Support.Config("{ \"G\": " + group + " }").GetSection("G");
        var rows = new Dictionary<string, (string, MethodSettings)>();
        var problems = new List<string>();
        var expander = new MethodGroupExpander((path, message) => problems.Add(path + " " + message));
        for (int i = 0; i < times; i++) expander.Expand("G", section.Get<MethodGroupSettings>()!, section, rows);
        return (rows, problems);
    }

    /// <summary>
    /// Country KZ goes into the settings while Iso KAZ goes into the method code.
    /// </summary>
    private const string Kz = """ "Currency": "KZT", "Country": "KZ", "Iso": "KAZ", """;

    [Fact]
    public void Each_operator_id_becomes_a_row_the_grammar_reads()
    {
        // KCELL has two rows: "0101" with limits 100 and 5000, and "202" with no limits. Push
        // names 101, and Body gives 101 two fields, one of them blank.
        var (rows, problems) = Expand("{" + Kz + """
             "DetailsType": "phone", "Family": "MOBCOM", "Push": [ "101" ], "Body": { "101": { "op": "kcell", "blank": " " } },
             "Operators": { "KCELL": [ [ "0101", 100, 5000 ], [ "202" ] ] } }
            """);

        Assert.Empty(problems);
        // The first row's code ends in the operator name, while the second appends its provider id
        // (KCELL202), so the two codes cannot collide.
        var first = rows["P2P_PAYIN_MOBCOM_PHONE_KZT_KAZ_KCELL_KZT_KAZ_KCELL"];
        var second = rows["P2P_PAYIN_MOBCOM_PHONE_KZT_KAZ_KCELL202_KZT_KAZ_KCELL202"];
        // "0101" is stored as provider method 101. Being listed in Push sets AcceptEmpty, and the
        // path points at the row inside Operators.
        Assert.Equal(("G:Operators:KCELL:0", "101", "KZ", "phone", true), (first.Path, first.Settings.ProviderMethod, first.Settings.Country, first.Settings.DetailsType, first.Settings.AcceptEmpty));
        // The row's limits become one terminal carrying the same provider id.
        Assert.Equal(("101", 100m, 5000m), (first.Settings.Terminals[0].ProviderMethod, first.Settings.Terminals[0].MinAmount, first.Settings.Terminals[0].MaxAmount));
        // The blank Body value is dropped and only op=kcell is kept.
        Assert.Equal("op=kcell", string.Join(",", first.Settings.Body.Select(pair => pair.Key + "=" + pair.Value)));
        Assert.Equal((false, 0, 0), (second.Settings.AcceptEmpty, second.Settings.Terminals.Count, second.Settings.Body.Count));
        // Every code the expander writes must parse under MethodGrammar.
        Assert.All(rows.Keys, code => Assert.True(MethodGrammar.TryParse(code, out _), code));
    }

    /// <summary>
    /// Rows: an unknown details type; a family not allowed before PHONE; no operators; an operator
    /// name that is not letters and digits; an id that is not an integer; an amount that is not a
    /// number; a minimum above its maximum; and Push or Body naming an id that no row in the group
    /// has.
    /// </summary>
    [Theory]
    [InlineData(""" "DetailsType": "Iban", "Operators": { "A": [ [ "1" ] ] } """, "G:DetailsType 'Iban' is unknown")]
    [InlineData(""" "DetailsType": "Phone", "Family": "ECOMM", "Operators": { "A": [ [ "1" ] ] } """, "G:Family 'ECOMM' is not a name in front of PHONE")]
    [InlineData(""" "DetailsType": "Card", "Operators": { } """, "G:Operators is empty")]
    [InlineData(""" "DetailsType": "Card", "Operators": { "A-B": [ [ "1" ] ] } """, "G:Operators:A-B must be letters and digits")]
    [InlineData(""" "DetailsType": "Card", "Operators": { "A": [ [ "7.5" ] ] } """, "G:Operators:A:0:0 is the provider id")]
    [InlineData(""" "DetailsType": "Card", "Operators": { "A": [ [ "1", "x" ] ] } """, "G:Operators:A:0:1 is not an amount")]
    [InlineData(""" "DetailsType": "Card", "Operators": { "A": [ [ "1", 500, 100 ] ] } """, "G:Operators:A:0 has a minimum above its maximum")]
    [InlineData(""" "DetailsType": "Card", "Push": [ "2" ], "Operators": { "A": [ [ "1" ] ] } """, "G:Push '2' is not a provider id of this group")]
    [InlineData(""" "DetailsType": "Card", "Body": { "2": { "f": "x" } }, "Operators": { "A": [ [ "1" ] ] } """, "G:Body '2' is not a provider id of this group")]
    public void Reports_each_problem_at_its_path(string group, string expected)
        => Assert.Contains(Expand("{" + Kz + group + "}").Problems, problem => problem.StartsWith(expected, StringComparison.Ordinal));

    [Fact]
    public void A_method_claimed_twice_is_reported_and_the_first_row_kept()
    {
        // The row gives only a minimum of 10. Running twice makes the same code arrive again; it
        // is reported once at the row's path and the first entry stays.
        var (rows, problems) = Expand("{" + Kz + """ "DetailsType": "BankAccount", "Operators": { "A": [ [ "1", 10 ] ] } }""", times: 2);
        Assert.Equal("P2P_PAYIN_BANK_ACCOUNT_KZT_KAZ_A_KZT_KAZ_A", Assert.Single(rows).Key);
        Assert.Equal("G:Operators:A:0 'P2P_PAYIN_BANK_ACCOUNT_KZT_KAZ_A_KZT_KAZ_A' is already a payment method.", Assert.Single(problems));
    }
}
