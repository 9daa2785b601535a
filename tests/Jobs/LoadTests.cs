/*
 * Checks definition loading as a whole: good definitions register their services, a broken sibling
 * is left out and described in ProviderDefinitionReport by configuration path, and in strict mode
 * building the services throws, naming every problem. Lite derives from Demo through Base=Demo,
 * drops the payout part and has its own code, secret and capability list. Broken carries the
 * faults the report must name.
 */
using Microsoft.Extensions.DependencyInjection;
using SYRENO.Providers.Universal.Configuration;
using SYRENO.ShardController.ProviderAdapter.Enums;
using SYRENO.ShardController.ProviderAdapter.PayinCallbackHandler;
using SYRENO.ShardController.ProviderAdapter.PayinExecutor;
using SYRENO.ShardController.ProviderAdapter.PayoutExecutor;

namespace SYRENO.Providers.Universal.Tests.Jobs;

public sealed class LoadTests
{
    /// <summary>
    /// The configuration path every problem of the Broken definition is expected to start with.
    /// </summary>
    private const string Broken = "ProviderEngine:Providers:Broken:";

    /// <summary>Demo, a copy of it (own code, own secret, no payout), and a sibling with three faults.</summary>
    private static Dictionary<string, string?> Definitions(bool strict = false)
    {
        // Broken's three rejected entries are the body template using {summ}, the Require entry
        // naming clientIdd, and the Outcome condition written with ~; the test expects each to be
        // reported under its own path.
        var settings = Host.Demo()
            .With("Lite", "Base=Demo", "Drop:0=Payout", "Code=lite", "Capabilities:0=PayinExecute",
                "Capabilities:1=PayinCallback", $"PaymentMethods:{Host.Card}:ProviderMethod=card")
            .With("Broken", "Code=broken", "BaseUrl=https://broken.test/", "Capabilities:0=PayinExecute",
                "Payin:Create:Path=/p", "Payin:Create:Body:amount=number:{summ}", "Payin:Require:0=clientIdd",
                "Payin:Response:Outcome:0:When=error ~ LIMIT", "Payin:Response:Outcome:0:Result=Declined",
                $"PaymentMethods:{Host.Card}:ProviderMethod=card");
        // A top-level key like Demo's secret; the test later expects Lite's requests to be signed
        // with this value, not with Demo's.
        settings["Lite:Secret"] = "lite-secret";
        // Written in both cases, so each test states the mode instead of leaving it to the
        // default.
        settings["ProviderEngine:Strict"] = strict ? "true" : "false";
        return settings;
    }

    [Fact]
    public async Task Good_definitions_register_and_a_broken_sibling_is_reported_by_path()
    {
        // Every non-login path gets a reply with an id and a url, so any payin here can be
        // accepted.
        var provider = new Recorder((_, _) => (200, """{"data":{"id":"p-1","url":"https://pay.test/x"}}"""));
        IServiceProvider services = Host.Build(Definitions(), provider);

        var report = services.GetRequiredService<ProviderDefinitionReport>();
        // Order() sorts the codes so registration order does not matter; broken is absent because
        // its faults keep it from loading.
        Assert.Equal(["demo", "lite"], report.Loaded.Order());
        // A problem reads as the full path, then ": ", then text naming the offending token.
        Assert.Contains(report.Problems, p => p.StartsWith(Broken + "Payin:Create:Body:amount: ") && p.Contains("{summ}"));
        Assert.Contains(report.Problems, p => p.StartsWith(Broken + "Payin:Require:0: ") && p.Contains("clientIdd"));
        Assert.Contains(report.Problems, p => p.StartsWith(Broken + "Payin:Response:Outcome:0:When: "));
        Assert.Equal(["demo", "lite"], services.GetServices<IPayinExecutor>().Select(e => e.ProviderCode.Value).Order());
        Assert.Equal(["demo", "lite"], services.GetServices<IPayinCallbackHandler>().Select(e => e.ProviderCode.Value).Order());
        // Only demo registers a payout executor: Lite dropped Payout and lists only payin
        // capabilities.
        Assert.Equal("demo", Assert.Single(services.GetServices<IPayoutExecutor>()).ProviderCode.Value);

        // The copy calls the base's endpoint, signed with the copy's own secret.
        var lite = await services.Get<IPayinExecutor>("lite").ExecuteAsync(PayinCreateTests.Payin(), default);
        Assert.Equal(ProviderResultType.Accepted, lite.Result);
        // Single holds because lite's is the first /payments call in this test, which shows lite
        // uses Demo's Payin:Create path.
        var (sent, body) = provider.To("/payments").Single();
        Assert.Equal(Host.Hmac(body, "lite-secret"), sent.Headers.GetValues("X-Sign").Single());

        // The method group's row is a payin method of its own, labelled with its provider id.
        var group = PayinCreateTests.Payin(method: "P2P_PAYIN_MOBCOM_PHONE_RUB_RUS_MTS_RUB_RUS_MTS");
        Assert.Equal(ProviderResultType.Accepted, (await services.Get<IPayinExecutor>("demo").ExecuteAsync(group, default)).Result);
        // The method sent is 202, the first value of the MTS operator row.
        Assert.Contains("\"method\":\"202\"", provider.To("/payments").Last().Body);
    }

    [Fact]
    public void Strict_mode_refuses_to_start_naming_every_problem()
    {
        // Strict mode makes building the services throw instead of skipping Broken, and the single
        // message names all three paths.
        var error = Assert.Throws<InvalidOperationException>(() => Host.Build(Definitions(strict: true)));

        Assert.Contains(Broken + "Payin:Create:Body:amount: ", error.Message);
        Assert.Contains(Broken + "Payin:Require:0: ", error.Message);
        Assert.Contains(Broken + "Payin:Response:Outcome:0:When: ", error.Message);
    }
}
