/*
 * Checks DefinitionBase.TryResolve. A provider definition named Copy names another Providers
 * section in its Base key and inherits it. The copy's own keys are laid over the base, and Drop
 * removes base paths. Resolve assembles the Providers section from the Base definition, optional
 * extra definitions and the copy, then returns the outcome together with the resolved section or a
 * problem text. Every problem begins with the copy's configuration path.
 */
using Microsoft.Extensions.Configuration;
using SYRENO.Providers.Universal.Configuration;

namespace SYRENO.Providers.Universal.Tests.Rules;

public sealed class DefinitionBaseTests
{
    /// <summary>
    /// The ApiKey secret reference names the definition "base", so it can be seen renamed. The
    /// Other reference names some other definition. PaymentMethods and BankCodes are present so
    /// that the copy can be shown not to inherit them.
    /// </summary>
    private const string Base = """
        "Base": { "Code": "base", "BaseUrl": "https://base.test/", "Capabilities": [ "PayinExecute", "PayinCallback" ],
          "Accounts": { "main": { "ApiKey": "$secret:base:ApiKey", "Other": "$secret:Else:X", "Id": "m-1" } },
          "Payin": { "Callback": { "Status": "status", "StatusMap": { "paid": "Confirmed", "failed": "Declined" } } },
          "PaymentMethods": { "M": { "ProviderMethod": "b" } }, "BankCodes": { "001": "Kaspi" } }
        """;

    /// <summary>
    /// others is raw text placed after the Base definition, so each row must start it with a comma.
    /// </summary>
    private static (bool Ok, IConfigurationSection Resolved, string? Problem) Resolve(string copy, string others = "")
    {
        IConfigurationSection providers = Support.Config("{ \"Providers\": { " + Base + others + ", \"Copy\": " + copy + " } }").GetSection("Providers");
        bool ok = DefinitionBase.TryResolve(providers.GetSection("Copy"), providers, out IConfigurationSection resolved, out string? problem);
        return (ok, resolved, problem);
    }

    [Fact]
    public void Base_is_merged_under_the_copys_own_keys()
    {
        var (ok, copy, problem) = Resolve("""
            { "Base": "Base", "Code": "copy", "Capabilities": [ "PayinExecute" ], "Accounts": { "main": { "Id": "m-2" } },
              "Payin": { "Callback": { "StatusMap": { "paid": "Completed" } } } }
            """);

        Assert.True(ok, problem);
        // The resolved section keeps the copy's own path and not the base's.
        Assert.Equal("Providers:Copy", copy.Path);
        var settings = copy.Get<ProviderSettings>()!;
        // Code comes from the copy and BaseUrl from the base. The copy's Capabilities list
        // replaces the base's two entries; the two lists are not merged.
        Assert.Equal(("copy", "https://base.test/", "PayinExecute"), (settings.Code, settings.BaseUrl, string.Join(",", settings.Capabilities)));
        // A secret reference that names the base is renamed to name Copy. Other references are
        // untouched, and the copy's Id overrides m-1.
        Assert.Equal(["$secret:Copy:ApiKey", "$secret:Else:X", "m-2"], new[] { "ApiKey", "Other", "Id" }.Select(key => settings.Accounts["main"][key]));
        // StatusMap merges by key: failed keeps Declined from the base and paid is overridden to
        // Completed.
        Assert.Equal("Declined,Completed", string.Join(",", settings.Payin.Callback.StatusMap.OrderBy(pair => pair.Key).Select(pair => pair.Value)));
        // Payment methods and bank codes are never taken from a base.
        Assert.Empty(settings.PaymentMethods);
        Assert.Empty(settings.BankCodes);
    }

    [Fact]
    public void Drop_leaves_a_base_path_out()
    {
        var (ok, copy, problem) = Resolve("""{ "Base": "Base", "Code": "copy", "Drop": [ "Payin:Callback:StatusMap" ] }""");

        Assert.True(ok, problem);
        // Dropping StatusMap removes only that subtree; its sibling Status is still inherited.
        Assert.False(copy.GetSection("Payin:Callback:StatusMap").Exists());
        Assert.Equal("status", copy["Payin:Callback:Status"]);
    }

    /// <summary>
    /// Rows: a Base that is not a name; a blank name; a base that is the copy itself; an unknown
    /// name; a base that has its own base; a two-step cycle back to Copy; Drop with no Base; Drop
    /// that is not a list; a path missing from the base; a path under BankCodes, which is never
    /// inherited; a path into a list element; and an empty path segment.
    /// </summary>
    [Theory]
    [InlineData("""{ "Base": { "Name": "Base" } }""", "", "must be the section name")]
    [InlineData("""{ "Base": " " }""", "", "is empty")]
    [InlineData("""{ "Base": "copy" }""", "", "names the definition itself")]
    [InlineData("""{ "Base": "Nope" }""", "", "'Nope' is not a provider definition")]
    [InlineData("""{ "Base": "Mid" }""", """, "Mid": { "Code": "mid", "Base": "Base" }""", "one level only")]
    [InlineData("""{ "Base": "Mid" }""", """, "Mid": { "Code": "mid", "Base": "Copy" }""", "make a cycle")]
    [InlineData("""{ "Drop": [ "Payin" ] }""", "", "needs Base")]
    [InlineData("""{ "Base": "Base", "Drop": "Payin" }""", "", "must be a list")]
    [InlineData("""{ "Base": "Base", "Drop": [ "Payin:Proof" ] }""", "", "is not in the base Base")]
    [InlineData("""{ "Base": "Base", "Drop": [ "BankCodes:001" ] }""", "", "a copy never takes from its base")]
    [InlineData("""{ "Base": "Base", "Drop": [ "Capabilities:0" ] }""", "", "goes inside a value or a list")]
    [InlineData("""{ "Base": "Base", "Drop": [ "Payin::Callback" ] }""", "", "has an empty segment")]
    public void Refuses_every_wrong_base(string copy, string others, string expected)
    {
        var (ok, _, problem) = Resolve(copy, others);
        Assert.False(ok);
        Assert.StartsWith("Providers:Copy:", problem);
        Assert.Contains(expected, problem);
    }
}
