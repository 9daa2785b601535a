/*
 * Checks that a definition with Fixture=true answers payin and payout execution itself, without
 * calling the provider. The definition has only a code, two capabilities and method mappings, with
 * no BaseUrl, Auth or Create sections. The payin is expected to be accepted with the attempt id as
 * provider payment id and a card details action, the payout to be accepted with its own attempt
 * id, and the Recorder to have seen no request at all.
 */
using SYRENO.Finance;
using SYRENO.ShardController.ProviderAdapter.Enums;
using SYRENO.ShardController.ProviderAdapter.Models;
using SYRENO.ShardController.ProviderAdapter.Models.ProviderAction;
using SYRENO.ShardController.ProviderAdapter.PayinExecutor;
using SYRENO.ShardController.ProviderAdapter.PayoutExecutor;
using SYRENO.Types.Codes;

namespace SYRENO.Providers.Universal.Tests.Jobs;

public sealed class FixtureTests
{
    private const string CardPayout = "P2P_PAYOUT_CARD_RUB_RUS_ANY_RUB_RUS_ANY";

    [Fact]
    public async Task Fixture_answers_payin_with_details_and_payout_with_the_attempt_id_without_a_call()
    {
        // Any request that did reach the provider would get a 500, and the final Assert.Empty
        // catches any call, including the /login the Recorder would answer itself.
        var provider = new Recorder((_, _) => (500, string.Empty));
        IServiceProvider services = Host.Build(new Dictionary<string, string?>().With("Fix", "Code=fix", "Fixture=true",
            "Capabilities:0=PayinExecute", "Capabilities:1=PayoutExecute",
            $"PaymentMethods:{Host.Card}:ProviderMethod=card", $"PaymentMethods:{CardPayout}:ProviderMethod=card"), provider);
        ExecuteRequest payin = PayinCreateTests.Payin();
        // Reuses the payin's 150 RUB amount; the recipient carries only a card number and bank
        // code.
        var payout = new PayoutExecuteRequest
        {
            PaymentMethodCode = new PaymentMethodCode(CardPayout),
            RequestedAmount = payin.RequestedAmount,
            AttemptId = Guid.NewGuid(),
            Recipient = new PayoutRecipientDto { CardNumber = "4000", BankCode = new BankCode("SBER") },
        };

        ExecuteResponse paid = await services.Get<IPayinExecutor>("fix").ExecuteAsync(payin, default);
        ExecuteResponse sent = await services.Get<IPayoutExecutor>("fix").ExecutePayoutAsync(payout, default);

        Assert.Equal(ProviderResultType.Accepted, paid.Result);
        Assert.Equal(payin.AttemptId.ToString(), paid.ProviderPaymentId);
        var details = Assert.IsType<DisplayPaymentDetailsActionDto>(paid.Action);
        Assert.Equal(PaymentDetailsType.Card, details.Type);
        // Only checks that some card number is present, not its value.
        Assert.False(string.IsNullOrEmpty(details.Card?.Number));
        Assert.Equal(ProviderResultType.Accepted, sent.Result);
        Assert.Equal(payout.AttemptId.ToString(), sent.ProviderPaymentId);
        Assert.Empty(provider.Calls);
    }
}
