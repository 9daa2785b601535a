/*
 * Checks that the demo provider's payout executor, built by Host over a Recorder, writes the
 * recipient into the request body and returns the provider's id, and that it stops before any call
 * for a bank with no provider id. Payout makes one fixed request in which only the bank code
 * changes. Each test's Recorder answers every call with status 200 and the body {"id":"po-1"}, and
 * the test then reads the recorded calls.
 */
using System.Text.Json.Nodes;
using SYRENO.Finance;
using SYRENO.ShardController.ProviderAdapter.Enums;
using SYRENO.ShardController.ProviderAdapter.Models;
using SYRENO.ShardController.ProviderAdapter.PayoutExecutor;
using SYRENO.Types.Codes;

namespace SYRENO.Providers.Universal.Tests.Jobs;

public sealed class PayoutCreateTests
{
    /// <summary>
    /// Each call makes a fresh AttemptId and the same amount of 5000 COP, so the tests differ only
    /// by the bank code.
    /// </summary>
    private static PayoutExecuteRequest Payout(string bank) => new()
    {
        PaymentMethodCode = new PaymentMethodCode(Host.PhonePayout),
        RequestedAmount = Money.TryFromMajor(5000m, CurrencyCode.Create("COP").Value).Value,
        AttemptId = Guid.NewGuid(),
        Recipient = new PayoutRecipientDto { RecipientName = "Ana Maria Lopez", Phone = 573001234567, BankCode = new BankCode(bank) },
        CallbackUrl = new Url("https://host.test/cb"),
    };

    [Fact]
    public async Task Payout_renders_the_recipient_and_is_accepted_with_the_payment_id()
    {
        var provider = new Recorder((_, _) => (200, """{"id":"po-1"}"""));
        PayoutExecuteRequest request = Payout("SBER");

        ExecuteResponse response = await Host.Build(Host.Demo(), provider).Get<IPayoutExecutor>("demo").ExecutePayoutAsync(request, default);

        // Takes the single call made to /payouts. The order field carries the attempt id. The full
        // name is split at its first space: "Ana" becomes first and "Maria Lopez" becomes last.
        // The phone 573001234567 is sent without its leading 57.
        JsonNode body = JsonNode.Parse(provider.To("/payouts").Single().Body)!;
        Assert.Equal(request.AttemptId.ToString(), (string?)body["order"]);
        Assert.Equal("Ana", (string?)body["first"]);
        Assert.Equal("Maria Lopez", (string?)body["last"]);
        Assert.Equal("3001234567", (string?)body["phone"]);
        // SBER reaches the provider as b-sber, and the id from the 200 reply becomes
        // ProviderPaymentId on an Accepted result.
        Assert.Equal("b-sber", (string?)body["bank"]);
        Assert.Equal(ProviderResultType.Accepted, response.Result);
        Assert.Equal("po-1", response.ProviderPaymentId);
    }

    [Fact]
    public async Task Payout_to_a_bank_without_a_provider_id_stops_before_any_call()
    {
        var provider = new Recorder((_, _) => (200, """{"id":"po-1"}"""));

        ExecuteResponse response = await Host.Build(Host.Demo(), provider).Get<IPayoutExecutor>("demo").ExecutePayoutAsync(Payout("TINKOFF"), default);

        // TINKOFF has no provider id, so the executor returns Mapping.BankNotMapped, and the empty
        // Calls list shows that nothing was sent.
        Assert.Equal("Mapping.BankNotMapped", response.Error!.Code);
        Assert.Empty(provider.Calls);
    }
}
