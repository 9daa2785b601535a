using SYRENO.Finance;
using SYRENO.Primitives.Results;
using SYRENO.Providers.Universal.Runtime;

namespace SYRENO.Providers.Universal.Services;

/// <summary>An amount a provider wrote, in its unit, as money.</summary>
internal static class ProviderMoney
{
    /// <summary>The money; <c>null</c> when it is not an amount, or a minor amount is not whole.</summary>
    public static Money? From(decimal amount, CurrencyCode currency, QuoteAmountUnit unit)
    {
        Result<Money>? money = unit != QuoteAmountUnit.Minor ? Money.TryFromMajor(amount, currency)
            : decimal.IsInteger(amount) ? Money.TryFromMinor((long)amount, currency)
            : null;
        return money is { IsSuccess: true } ? money.Value : null;
    }
}
