/*
 * Tests Requirements.Check for payins. The Refusal helper runs the named checks in the order given
 * against a request built from a client and an amount, and it returns the first error code or
 * null. The cases cover ordering, unknown names, and the country pools that can supply a missing
 * IP or name.
 */
using SYRENO.Providers.Universal.Execution;
using SYRENO.Providers.Universal.Runtime;
using SYRENO.ShardController.ProviderAdapter.Models;
using SYRENO.ShardController.ProviderAdapter.Models.ClientInfo;

namespace SYRENO.Providers.Universal.Tests.Rules;

public sealed class RequirementTests
{
    /// <summary>
    /// This method's plan entry sets Country "KZ", and the plan has an IP pool and a name pool for
    /// "KZ".
    /// </summary>
    private const string Pooled = "P2P_PAYIN_PHONE_KZT_KAZ_ANY_KZT_KAZ_ANY";

    private static readonly ProviderPlan Plan = Support.Plan($$"""
        { "PaymentMethods": { "{{Pooled}}": { "ProviderMethod": "kz", "Country": "KZ" } },
          "IpPools": { "KZ": [ "1.2.3.4" ] }, "NamePools": { "KZ": [ "Ivan Petrov" ] } }
        """);

    private static string? Refusal(string method, ClientInfoDto? client, decimal amount, params string[] configured)
        => Requirements.Check(Requirements.Payin, configured,
            new ExecuteRequest { RequestedAmount = Support.Amount(amount), ClientInfo = client }, Plan.Methods[method], Plan)?.Error?.Code;

    [Fact]
    public void Checks_run_in_configured_order_and_skip_unknown_names()
    {
        // "bogus" is skipped, and clientEmail is listed before clientId, so its error is the one
        // reported.
        Assert.Equal("Validation.ClientEmailMissing", Refusal(Support.Card, null, 1, "bogus", "clientEmail", "clientId"));
        // "CLIENTID" still runs the client-id check, so check names match case-insensitively.
        Assert.Equal("Validation.ClientIdMissing", Refusal(Support.Card, null, 1, "CLIENTID", "clientEmail"));
        // The clientId check passes, and integerAmount then refuses the 1.5 amount.
        Assert.Equal("Validation.AmountPrecisionNotSupported", Refusal(Support.Card, new() { ClientId = "c" }, 1.5m, "clientId", "integerAmount"));
        Assert.Null(Refusal(Support.Card, null, 1, "bogus"));
    }

    [Fact]
    public void Pools_of_the_methods_country_stand_in_for_a_missing_ip_and_name()
    {
        // With no client at all, the KZ pools supply both the IP and the name.
        Assert.Null(Refusal(Pooled, null, 1, "clientIp", "clientName"));
        // The card method sets no country, so nothing replaces the missing IP even though a name
        // is present.
        Assert.Equal("Validation.CustomerIpUnavailable", Refusal(Support.Card, new() { Name = "A" }, 1, "clientIp", "clientName"));
        Assert.Equal("Validation.CustomerNameUnavailable", Refusal(Support.Card, new() { Ip = "5.6.7.8" }, 1, "clientIp", "clientName"));
    }
}
