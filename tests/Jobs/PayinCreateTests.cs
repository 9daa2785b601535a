/*
 * Drives Demo's payin executor against a Recorder, checking both the request the engine sends and
 * how the reply maps onto ExecuteResponse. The request body comes from the Create:Body templates,
 * the bearer token from the /login step, and the X-Sign header from the HMAC of that exact body.
 * On the reply side, Requisites turn a card into a details action, data.url becomes a redirect,
 * and Outcome rules and HTTP failures give error codes. Payin builds the request the other job
 * tests reuse.
 */
using System.Text.Json.Nodes;
using SYRENO.Finance;
using SYRENO.ShardController.ProviderAdapter.Enums;
using SYRENO.ShardController.ProviderAdapter.Models;
using SYRENO.ShardController.ProviderAdapter.Models.ClientInfo;
using SYRENO.ShardController.ProviderAdapter.Models.ProviderAction;
using SYRENO.ShardController.ProviderAdapter.PayinExecutor;
using SYRENO.Types.Codes;

namespace SYRENO.Providers.Universal.Tests.Jobs;

public sealed class PayinCreateTests
{
    /// <summary>
    /// Defaults to 150 RUB on Host.Card with a fresh AttemptId per call; client-7 and the callback
    /// URL feed the {clientId} and {callbackUrl} templates.
    /// </summary>
    internal static ExecuteRequest Payin(decimal amount = 150m, string method = Host.Card) => new()
    {
        PaymentMethodCode = new PaymentMethodCode(method),
        RequestedAmount = Money.TryFromMajor(amount, CurrencyCode.Create("RUB").Value).Value,
        AttemptId = Guid.NewGuid(),
        ClientInfo = new ClientInfoDto { ClientId = "client-7" },
        CallbackUrl = new Url("https://host.test/cb"),
    };

    [Fact]
    public async Task Payin_sends_the_signed_request_with_the_login_token_and_reads_the_card_back()
    {
        // The reply has data.card, so Demo's Requisites rule "data.card exists" applies and yields
        // card details.
        var provider = new Recorder((_, _) => (200,
            """{"data":{"id":"p-1","card":"4111 1111 1111 1111","bank":"b-sber","holder":"Ivan P","expires":"2030-01-02T03:04:05Z"}}"""));
        IPayinExecutor payin = Host.Build(Host.Demo(), provider).Get<IPayinExecutor>("demo");
        ExecuteRequest request = Payin();

        ExecuteResponse response = await payin.ExecuteAsync(request, default);
        // A second payin on the same executor, there only to show that the token from the first
        // login is reused.
        await payin.ExecuteAsync(Payin(), default);

        var (sent, body) = provider.To("/payments").First();
        JsonNode json = JsonNode.Parse(body)!;
        // The "number:" prefix in the amount template makes the engine send a JSON number, here
        // 150.
        Assert.Equal(150m, (decimal)json["amount"]!);
        Assert.Equal(request.AttemptId.ToString(), (string?)json["order"]);
        Assert.Equal("https://host.test/cb", (string?)json["callback"]);
        Assert.Equal("client-7", (string?)json["client"]);
        // The terminal's ProviderMethod 101 is sent instead of the method's card; 150 lies between
        // that terminal's MinAmount 100 and MaxAmount 5000.
        Assert.Equal("101", (string?)json["method"]);
        Assert.Equal("Bearer tok-1", sent.Headers.Authorization!.ToString());
        // The signature is checked against the exact body that went out, under Host.Secret.
        Assert.Equal(Host.Hmac(body), sent.Headers.GetValues("X-Sign").Single());
        // One login for two payments: the token, given expires_in 3600, is cached between calls.
        Assert.Single(provider.To("/login"));
        Assert.Equal(2, provider.To("/payments").Count());

        Assert.Equal(ProviderResultType.Accepted, response.Result);
        Assert.Equal("p-1", response.ProviderPaymentId);
        // data.expires is read as a UTC instant.
        Assert.Equal(new DateTimeOffset(2030, 1, 2, 3, 4, 5, TimeSpan.Zero), response.ExpiresAtUtc);
        var details = Assert.IsType<DisplayPaymentDetailsActionDto>(response.Action);
        // The provider's bank id b-sber is translated to SBER through Demo's BankCodes entry.
        Assert.Equal("SBER", details.Bank);
        Assert.Equal(new("4111 1111 1111 1111", "Ivan P"), details.Card);
    }

    /// <summary>
    /// A 200 whose body matches the Outcome rule "error == LIMIT" is still Declined with
    /// Provider.Limit, so status alone does not mean acceptance; a 500 that matches no rule comes
    /// back as Error with Api.HttpError.
    /// </summary>
    [Theory]
    [InlineData(200, """{"error":"LIMIT"}""", ProviderResultType.Declined, "Provider.Limit")]
    [InlineData(500, """{"oops":1}""", ProviderResultType.Error, "Api.HttpError")]
    public async Task Payin_refusals_come_back_with_their_code(int status, string reply, ProviderResultType result, string code)
    {
        var provider = new Recorder((_, _) => (status, reply));
        ExecuteResponse response = await Host.Build(Host.Demo(), provider).Get<IPayinExecutor>("demo").ExecuteAsync(Payin(), default);

        Assert.Equal(result, response.Result);
        Assert.Equal(code, response.Error!.Code);
    }

    [Fact]
    public async Task Payin_answered_with_a_checkout_link_redirects()
    {
        // With no data.card in the reply no Requisites rule applies, and data.url turns the answer
        // into a redirect.
        var provider = new Recorder((_, _) => (200, """{"data":{"id":"p-2","url":"https://pay.test/x"}}"""));
        ExecuteResponse response = await Host.Build(Host.Demo(), provider).Get<IPayinExecutor>("demo").ExecuteAsync(Payin(), default);

        Assert.Equal(ProviderResultType.Accepted, response.Result);
        Assert.Equal("p-2", response.ProviderPaymentId);
        Assert.Equal("https://pay.test/x", Assert.IsType<RedirectActionDto>(response.Action).Url);
    }
}
