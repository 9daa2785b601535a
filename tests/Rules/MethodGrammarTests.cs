using SYRENO.Providers.Universal.Runtime;
using SYRENO.ShardController.ProviderAdapter.Enums;

namespace SYRENO.Providers.Universal.Tests.Rules;

public sealed class MethodGrammarTests
{
    [Theory]
    // A source bank holding an underscore: the seam is the first currency-then-country pair.
    [InlineData("P2P_PAYIN_CARD_RUB_RUS_SBER_BANK_USD_USA_X", false, PaymentDetailsType.Card, "SBER_BANK", "USD", "X")]
    // A trailing WT is dropped when a full set of sides is left.
    [InlineData("P2P_PAYOUT_MOBCOM_PHONE_KZT_KAZ_A_KZT_KAZ_B_WT", true, PaymentDetailsType.Phone, "A", "KZT", "B")]
    [InlineData("P2P_PAYIN_BANK_ACCOUNT_RUB_RUS_A_RUB_RUS_B", false, PaymentDetailsType.BankAccount, "A", "RUB", "B")]
    // ECOM takes ANY as the source country and has no target side.
    [InlineData("ECOM_PAYIN_ECOMM_CARD_EUR_ANY_SHOP_X", false, PaymentDetailsType.Card, "SHOP_X", "", "")]
    public void Reads_a_code_along_its_flow(string code, bool payout, PaymentDetailsType details, string sourceBank, string targetCurrency, string targetBank)
    {
        Assert.True(MethodGrammar.TryParse(code, out MethodShape shape));
        Assert.Equal((payout, details, sourceBank, targetCurrency, targetBank),
            (shape.Payout, shape.Details, shape.SourceBank, shape.TargetCurrency, shape.TargetBank));
    }

    [Theory]
    [InlineData("")]
    [InlineData("XYZ_PAYIN_CARD_RUB_RUS_A")]            // unknown flow word
    [InlineData("P2P_CARD_RUB_RUS_A_RUB_RUS_B")]        // no direction
    [InlineData("P2P_PAYIN_WIRE_RUB_RUS_A_RUB_RUS_B")]  // unknown requisite
    [InlineData("P2P_PAYIN_CARD_RUB_ANY_A_RUB_RUS_B")]  // ANY is for ECOM only
    [InlineData("P2P_PAYIN_CARD_rub_RUS_A_RUB_RUS_B")]  // tokens are case-sensitive
    [InlineData("P2P_PAYIN_CARD_RUB_RUS_A_B_C_D")]      // no target seam
    [InlineData("P2P_PAYIN_CARD_RUB_RUS_A_RUB_RUS")]    // target bank missing
    [InlineData("ECOM_PAYIN_CARD_RUB_RUS")]             // source bank missing
    public void Refuses_a_code_that_does_not_fit(string code)
    {
        Assert.False(MethodGrammar.TryParse(code, out MethodShape shape));
        Assert.Equal(default, shape);
    }
}
