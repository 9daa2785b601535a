namespace SYRENO.Providers.Universal.Runtime;
using SYRENO.Providers.Universal.Expressions;

/// <summary>
/// How a method's creation amount is read from the provider response, and under which dimension it is offered: as what the client asks
/// for or as what the provider settles.
/// </summary>
sealed class QuotePlan
{
    public ValueSelector? Amount { get; init; }
    /// <summary>
    /// When set, the creation amount is taken as what the client asked for, so the plan counts as
    /// non-empty even with no Amount selector.
    /// </summary>
    public bool AmountIsRequest { get; init; }
    public QuoteAmountUnit AmountUnit { get; init; }
    public ValueSelector? Currency { get; init; }
    public ValueSelector? FxRate { get; init; }
    public ValueSelector? SettlementGross { get; init; }
    public ValueSelector? SettlementGrossFallback { get; init; }
    public ValueSelector? SettlementFee { get; init; }
    public bool SettlementGrossIsQuotient { get; init; }
    public bool SettlementFeeIsZero { get; init; }
    public string? SettlementCurrency { get; init; }
    public ValueSelector? SettlementCurrencySelector { get; init; }

    /// <summary>
    /// Currency, SettlementCurrency and the fallback selectors play no part here, so a plan holding
    /// only a currency still reports as empty.
    /// </summary>
    public bool IsEmpty => Amount is null && !AmountIsRequest && FxRate is null && SettlementGross is null
        && SettlementFee is null;
}
