/*
 * Checks CashierOverlay. Apply lays a cashier's configuration section over ProviderSettings, and
 * MergeMethod lays one MethodSettings over another. Non-blank values win, maps merge key by key,
 * and blank input leaves the existing values.
 */
using SYRENO.Providers.Universal.Configuration;

namespace SYRENO.Providers.Universal.Tests.Rules;

public sealed class CashierOverlayTests
{
    /// <summary>
    /// The base settings have a blank Firm and one account "main" with ApiKey and Id.
    /// </summary>
    private static readonly ProviderSettings Settings = new()
    {
        Code = "demo", BaseUrl = "https://a.test/", Firm = "",
        Accounts = new Dictionary<string, IReadOnlyDictionary<string, string>> { ["main"] = new Dictionary<string, string> { ["ApiKey"] = "k", ["Id"] = "1" } },
    };

    [Fact]
    public void Apply_takes_the_cashiers_code_url_and_account_keys_and_fills_only_a_blank_firm()
    {
        // The code " routed " is padded, and the account is spelled "MAIN" against the existing
        // "main".
        var cashier = Support.Config("""
            { "Code": " routed ", "BaseUrl": "https://b.test/", "Firm": "cashier-firm",
              "Accounts": { "MAIN": { "Id": "2" }, "second": { "ApiKey": "k2" } } }
            """);

        ProviderSettings applied = CashierOverlay.Apply(Settings, cashier);

        // The code arrives trimmed. The URL is replaced, and the firm fills the blank one.
        Assert.Equal(("routed", "https://b.test/", "cashier-firm"), (applied.Code, applied.BaseUrl, applied.Firm));
        // Account keys merge one by one: Id becomes 2 while ApiKey stays k. The account "main" is
        // matched regardless of case, and the new account "second" is added.
        Assert.Equal(("k", "2"), (applied.Accounts["main"]["ApiKey"], applied.Accounts["main"]["Id"]));
        Assert.Equal("k2", applied.Accounts["second"]["ApiKey"]);
        // A firm that is already set is kept over the cashier's firm.
        Assert.Equal("own", CashierOverlay.Apply(Settings with { Firm = "own" }, cashier).Firm);
        // With nothing to overlay, the same Accounts instance comes back.
        Assert.Same(Settings.Accounts, CashierOverlay.Apply(Settings, Support.Config("{}")).Accounts);
        // A code made only of a space does not override "demo".
        Assert.Equal("demo", CashierOverlay.Apply(Settings, Support.Config("""{ "Code": " " }""")).Code);
    }

    [Fact]
    public void Merge_method_lets_non_blank_fields_win_and_lays_maps_over_key_by_key()
    {
        var existing = new MethodSettings
        {
            ProviderMethod = "card", Country = "RU", Verb = "POST", Body = new Dictionary<string, string> { ["a"] = "1", ["b"] = "2" },
            Terminals = [new TerminalSettings { ProviderMethod = "t1" }],
        };
        // Country is blank and Verb and Terminals are not given, so existing values should
        // survive. ProviderMethod and Body key b are set.
        var overlay = new MethodSettings { ProviderMethod = "sbp", Country = " ", Body = new Dictionary<string, string> { ["b"] = "3" } };

        MethodSettings merged = CashierOverlay.MergeMethod(existing, overlay);

        Assert.Equal(("sbp", "RU", "POST", "t1"), (merged.ProviderMethod, merged.Country, merged.Verb, merged.Terminals[0].ProviderMethod));
        // Body merges key by key: a keeps 1, b takes 3, and the order stays a then b.
        Assert.Equal("a=1,b=3", string.Join(",", merged.Body.Select(pair => pair.Key + "=" + pair.Value)));
        // A non-empty Terminals list replaces the whole existing list; it is not merged.
        Assert.Equal("t2", CashierOverlay.MergeMethod(existing, overlay with { Terminals = [new TerminalSettings { ProviderMethod = "t2" }] }).Terminals.Single().ProviderMethod);
    }
}
