/*
 * Validates an incoming amount before a provider call and resolves the provider method name that
 * covers it.
 */
namespace SYRENO.Providers.Universal.Execution;

using SYRENO.Finance;
using SYRENO.Providers.Universal.Services;
using SYRENO.ShardController.ProviderAdapter.Models;
using Runtime;

internal static class PreCallChecks
{
    /// <summary>
    /// The checks run in the order currency, precision, band, and the first failure is returned.
    /// The out values stay default and empty unless every check passes. Currency and precision
    /// failures are errors, while an amount outside every band is a decline.
    /// </summary>
    public static ExecuteResponse? Check(
        ProviderPlan plan,
        MethodPlan method,
        Money amount,
        Microsoft.Extensions.Logging.ILogger logger,
        out decimal major,
        out string providerMethod)
    {
        major = default;
        providerMethod = string.Empty;

        var mismatch = CurrencyMismatch(plan, method.Code.Value, method.Currency, amount, logger);
        if (mismatch is not null)
        {
            return mismatch;
        }

        // Conversion to major units happens only after the currency has matched.
        major = amount.ToMajor();

        var precision = Precision(major);
        if (precision is not null)
        {
            return precision;
        }

        // A null result means no band of the method covers the amount.
        var band = method.ResolveProviderMethod(major);
        if (band is null)
        {
            Logging.EngineLogs.AmountOutOfRange(logger, plan.Code.Value, method.Code.Value, Expressions.Amounts.FormatPlain(major));
            return ExecuteResponses.Declined(Errors.AmountOutOfRange, "Amount " + Expressions.Amounts.FormatPlain(major) + " falls outside every band of " + method.Code.Value);
        }

        providerMethod = band;

        return null;
    }

    public static ExecuteResponse? MethodNotSupported(ProviderPlan plan, string code, Microsoft.Extensions.Logging.ILogger logger)
    {
        Logging.EngineLogs.MethodNotSupported(logger, plan.Code.Value, code);

        return ExecuteResponses.Error(Errors.MethodNotSupported, "Method " + code + " is not configured");
    }

    public static ExecuteResponse? CurrencyMismatch(ProviderPlan plan, string code, string configured, Money amount, Microsoft.Extensions.Logging.ILogger logger)
    {
        var incoming = amount.Currency.Value;
        // Case is ignored, so "usd" matches "USD".
        if (string.Equals(incoming, configured, StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        Logging.EngineLogs.CurrencyMismatch(logger, plan.Code.Value, code, configured, incoming);

        return ExecuteResponses.Error(Errors.CurrencyMismatch, $"Method {code} is configured for {configured}, got {incoming}");
    }

    public static ExecuteResponse? Precision(decimal major)
    {
        // Amounts.HasUnsupportedPrecision is called with a scale of 2. A null result lets the call
        // proceed.
        return Expressions.Amounts.HasUnsupportedPrecision(major, 2) ? ExecuteResponses.Error(Errors.AmountPrecisionNotSupported, "Provider keeps two decimals, got " + Expressions.Amounts.FormatPlain(major)) : null;
    }
}
