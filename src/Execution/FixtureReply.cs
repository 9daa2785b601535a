/*
 * Answers payin and payout execute requests locally, without calling any provider, once the
 * payment method code parses and passes the currency and precision checks. A payin gets display
 * details built from the code's parsed shape and filled from fixed tables keyed by currency, by
 * country or by the whole code. A payout is simply accepted. In both cases the attempt id becomes
 * the external id. A code that does not parse, or whose direction does not match the entry point,
 * gets a method-not-supported error.
 */
namespace SYRENO.Providers.Universal.Execution;

using static System.StringComparer;
using SYRENO.Finance;
using SYRENO.Providers.Universal.Services;
using SYRENO.ShardController.ProviderAdapter.Enums;
using SYRENO.ShardController.ProviderAdapter.Models;
using SYRENO.ShardController.ProviderAdapter.Models.ProviderAction;
using SYRENO.ShardController.ProviderAdapter.Models.ProviderAction.PaymentDetails;
using Runtime;

internal static class FixtureReply
{
    private const string Holder = "name surname";

    private const string CardNumber = "4111111111111111";

    private const string QrPayload = "qr_code_payload";

    private static readonly Dictionary<string, string> Banks = new(Ordinal)
    {
        ["ARS"] = "SANTANDER",
        ["COP"] = "BANCOLOMBIA",
        ["KGS"] = "MBANK",
        ["MMK"] = "KBZPAY",
        ["RUB"] = "SBER",
        ["TJS"] = "DCTJ",
        ["UZS"] = "OCTOBANK",
        ["VND"] = "VIETCOMBANK",
    };

    private static readonly Dictionary<string, long> Phones = new(Ordinal)
    {
        ["ARG"] = 5491112345678,
        ["COL"] = 573001234567,
        ["KGZ"] = 996555123456,
        ["MYA"] = 9512345678,
        ["RUS"] = 79001234567,
        ["TJK"] = 992901234567,
        ["UZB"] = 998901234567,
        ["VIE"] = 84901234567,
    };

    private static readonly Dictionary<string, string> Accounts = new(Ordinal)
    {
        ["ARS"] = "0000003100000000000001",
        ["COP"] = "0012345678901",
        ["MMK"] = "001234567890",
        ["RUB"] = "40817810000000000001",
        ["TJS"] = "20202972000000000001",
        ["UZS"] = "20208000000000000001",
        ["VND"] = "9704360000000001",
    };

    private static readonly Dictionary<string, string> Alpha2 = new(Ordinal)
    {
        ["ARG"] = "AR",
        ["COL"] = "CO",
        ["KGZ"] = "KG",
        ["MYA"] = "MM",
        ["RUS"] = "RU",
        ["TJK"] = "TJ",
        ["UZB"] = "UZ",
        ["VIE"] = "VN",
    };

    /// <summary>
    /// These pins are keyed by the whole method code and are checked before any lookup based on the
    /// shape, so a listed code wins even over an explicit target bank.
    /// </summary>
    private static readonly Dictionary<string, string> PinnedBank = new(Ordinal)
    {
        ["P2P_PAYIN_PHONE_MMK_MYA_WAVEPAY_MMK_MYA_WAVEPAY"] = "KBZPAY",
        ["P2P_PAYIN_PHONE_RUB_RUS_ANY_KGS_KGZ_ANY"] = "DCTJ",
    };

    private static readonly Dictionary<string, long> PinnedPhone = new(Ordinal)
    {
        ["P2P_PAYIN_PHONE_RUB_RUS_OZON_TJS_TJK_ANY"] = 992991234567,
        ["P2P_PAYIN_PHONE_RUB_RUS_ANY_KGS_KGZ_ANY"] = 996991234567,
    };

    public static ExecuteResponse Payin(ProviderPlan plan, ExecuteRequest request, Microsoft.Extensions.Logging.ILogger logger)
    {
        var code = request.PaymentMethodCode!.Value;
        // A code that parses to a payout shape is refused here in the same way as one that does
        // not parse.
        if (!MethodGrammar.TryParse(code, out var shape) || shape.Payout)
        {
            return Unsupported(plan, code, logger);
        }

        var rejected = Reject(plan, shape, code, request.RequestedAmount, logger);
        if (rejected is not null)
        {
            return rejected;
        }

        // Details returns null for a details type it has no branch for, and that is reported just
        // like an unknown code.
        var action = Details(shape, code);
        if (action is null)
        {
            return Unsupported(plan, code, logger);
        }

        Logging.EngineLogs.Executing(logger, plan.Code.Value, code, request.AttemptId);

        // The quote carries only the requested amount; its other three parts are null.
        return ExecuteResponses.AcceptedDetails(
            action,
            request.AttemptId.ToString(),
            new ProviderQuoteDto(request.RequestedAmount, null, null, null));
    }

    public static ExecuteResponse Payout(
        ProviderPlan plan,
        PayoutExecuteRequest request,
        Microsoft.Extensions.Logging.ILogger logger)
    {
        var code = request.PaymentMethodCode!.Value;
        // This mirrors the payin entry: only payout shapes get through.
        if (!MethodGrammar.TryParse(code, out var shape) || !shape.Payout)
        {
            return Unsupported(plan, code, logger);
        }

        var rejected = Reject(plan, shape, code, request.RequestedAmount, logger);
        if (rejected is not null)
        {
            return rejected;
        }

        Logging.EngineLogs.Executing(logger, plan.Code.Value, code, request.AttemptId);
        // No details are built for a payout, so acceptance carries only the attempt id.
        return ExecuteResponses.Accepted(request.AttemptId.ToString());
    }

    private static ExecuteResponse? Unsupported(ProviderPlan plan, string code, Microsoft.Extensions.Logging.ILogger logger)
    {
        return PreCallChecks.MethodNotSupported(plan, code, logger);
    }

    /// <summary>
    /// Currency is checked against the source currency parsed from the code, and only then the
    /// precision of the major amount. The first non-null error is returned, and null means both
    /// checks passed.
    /// </summary>
    private static ExecuteResponse? Reject(ProviderPlan plan, MethodShape shape, string code, Money amount, Microsoft.Extensions.Logging.ILogger logger)
    {
        return PreCallChecks.CurrencyMismatch(plan, code, shape.SourceCurrency, amount, logger)
            ?? PreCallChecks.Precision(amount.ToMajor());
    }

    private static DisplayPaymentDetailsActionDto? Details(MethodShape shape, string code)
    {
        var bank = Bank(shape, code);
        // Each branch pairs a details type with its matching payload property. Every branch except
        // Qr uses the fixed holder name; Qr gets no image, only the fixed payload text.
        return shape.Details switch
        {
            PaymentDetailsType.Card => new DisplayPaymentDetailsActionDto
            {
                Type = PaymentDetailsType.Card,
                Bank = bank,
                Card = new CardPaymentDetails(CardNumber, Holder),
            },
            PaymentDetailsType.Phone => new DisplayPaymentDetailsActionDto
            {
                Type = PaymentDetailsType.Phone,
                Bank = bank,
                Phone = new PhonePaymentDetails(Phone(shape.TargetCountry, code), Holder),
            },
            PaymentDetailsType.BankAccount => new DisplayPaymentDetailsActionDto
            {
                Type = PaymentDetailsType.BankAccount,
                Bank = bank,
                BankAccount = new BankAccountPaymentDetails(Account(shape.TargetCurrency), Holder),
            },
            PaymentDetailsType.Iban => new DisplayPaymentDetailsActionDto
            {
                Type = PaymentDetailsType.Iban,
                Bank = bank,
                Iban = new IbanPaymentDetails(Iban(shape.TargetCountry), Holder),
            },
            PaymentDetailsType.Qr => new DisplayPaymentDetailsActionDto
            {
                Type = PaymentDetailsType.Qr,
                Bank = bank,
                Qr = new QrPaymentDetails(null, QrPayload),
            },
            _ => null,
        };
    }

    /// <summary>
    /// The order of precedence is: a pin for the whole code, then any target bank other than "ANY",
    /// then the bank for the target currency, then the source bank, which may itself be "ANY". For
    /// example, target bank "ANY" with target currency "COP" gives "BANCOLOMBIA".
    /// </summary>
    private static string Bank(MethodShape shape, string code)
    {
        if (PinnedBank.TryGetValue(code, out var pinned))
        {
            return pinned;
        }

        if (!string.Equals(shape.TargetBank, "ANY", StringComparison.Ordinal))
        {
            return shape.TargetBank;
        }

        if (Banks.TryGetValue(shape.TargetCurrency, out var byCurrency))
        {
            return byCurrency;
        }

        return string.Equals(shape.SourceBank, "ANY", StringComparison.Ordinal) ? "ANY" : shape.SourceBank;
    }

    /// <summary>
    /// The phone is looked up first by the whole code, then by the target country, and falls back
    /// to 79001234567 when the country has no entry.
    /// </summary>
    private static long Phone(string country, string code)
    {
        if (PinnedPhone.TryGetValue(code, out var pinned))
        {
            return pinned;
        }

        return Phones.TryGetValue(country, out var byCountry) ? byCountry : 79001234567L;
    }

    private static string Account(string currency)
    {
        // A currency with no entry, such as KGS, falls back to a fixed account number.
        return Accounts.TryGetValue(currency, out var account) ? account : "00000000000000000001";
    }

    private static string Iban(string country)
    {
        // A country with no alpha-2 entry uses its own first two characters, so a country string
        // shorter than two characters makes the range throw.
        var a2 = Alpha2.TryGetValue(country, out var code) ? code : country[..2];

        // For country "VIE" this gives "VN" + "00" + "FAKE" + "0000000000000001", which is
        // "VN00FAKE0000000000000001".
        return a2 + "00" + Marker() + "0000000000000001";
    }

    private static string Marker()
    {
        return new string(['F', 'A', 'K', 'E']);
    }
}
