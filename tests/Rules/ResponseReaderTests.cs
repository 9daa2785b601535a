/*
 * Tests ResponseReader's mapping of a successful provider reply into an ExecuteResponse. Read
 * overlays the given Response section on the payin definition, with a bank-code table added. It
 * then reads a 200 reply for the card method at "/pay", requesting 100 RUB, with the clock fixed
 * at the Unix epoch. Describe flattens the result to one string so each requisite rule case can be
 * compared on a single line.
 */
using SYRENO.Providers.Universal.Execution;
using SYRENO.Providers.Universal.Runtime;
using SYRENO.ShardController.ProviderAdapter.Models;
using SYRENO.ShardController.ProviderAdapter.Models.ProviderAction;

namespace SYRENO.Providers.Universal.Tests.Rules;

public sealed class ResponseReaderTests
{
    private static ExecuteResponse Read(string response, string body)
    {
        // The bank code "001" maps to "Kaspi"; any other code stays unmapped.
        ProviderPlan plan = Support.Plan("""{ "BankCodes": { "001": "Kaspi" }, "Payin": { "Response": """ + response + " } }");
        return new ResponseReader(plan, new Clock(DateTimeOffset.UnixEpoch))
            .Read(ProviderCall.Create(200, body, new Dictionary<string, string>()), plan.Methods[Support.Card], "/pay", Support.Rub, requestedAmount: Support.Amount(100));
    }

    /// <summary>
    /// The JSON object is left unclosed so each case can append more rule fields before the closing
    /// brace.
    /// </summary>
    private const string Card = """{ "Type": "Card", "Value": "card" """;
    private const string Phone = """{ "Type": "Phone", "Value": "phone" }""";
    private const string Both = """{ "card": "4111 1111 1111 1111", "phone": "+7 701 123-45-67", "qr": "QRDATA", "bank": "001" }""";

    /// <summary>
    /// The "+7 701 123-45-67" phone reduces to 11 digits, 77011234567, which falls inside the
    /// default band. A rule whose When condition fails is skipped, so the next rule applies. Bank
    /// "999" has no entry in BankCodes, and RequireIssuer without a Bank field also fails the
    /// mapping.
    /// </summary>
    [Theory]
    [InlineData("[" + Card + ", \"MinDigits\": 16, \"MaxDigits\": 16 }]", Both, "Card 4111111111111111")]   // bounds: digits only
    [InlineData("[" + Card + ", \"MinDigits\": 17 }]", Both, "Api.NoActionInResponse")]                   // outside the band
    [InlineData("[" + Card + " }]", Both, "Card 4111 1111 1111 1111")]                                   // no bounds: as sent
    [InlineData("[" + Phone + "]", Both, "Phone 77011234567")]
    [InlineData("[" + Phone + "]", """{ "phone": "12345" }""", "Api.NoActionInResponse")]                // default phone band 10-15
    [InlineData("[" + Card + ", \"When\": \"card missing\" }, " + Phone + "]", Both, "Phone 77011234567")]
    [InlineData("[" + Card + " }, " + Phone + "]", Both, "Card 4111 1111 1111 1111")]                    // first rule wins
    [InlineData("[" + Card + ", \"Payload\": \"qr\" }]", """{ "qr": "QRDATA" }""", "Card qr:QRDATA")]       // only a payload: a QR code
    [InlineData("[" + Card + ", \"Bank\": \"bank\" }]", Both, "Card 4111 1111 1111 1111 at Kaspi")]
    [InlineData("[" + Card + ", \"Bank\": \"bank\" }]", """{ "card": "4111", "bank": "999" }""", "Mapping.BankNotMapped")]
    [InlineData("[" + Card + ", \"RequireIssuer\": true }]", Both, "Mapping.BankNotMapped")]
    public void Requisite_rules_build_the_details(string rules, string body, string expected)
        => Assert.Equal(expected, Describe(Read("""{ "Requisites": """ + rules + " }", body)));

    [Fact]
    public void Merged_requisites_carry_every_matching_rule()
    {
        // With MergeRequisites, the card rule and the phone rule both contribute to one details
        // action instead of the first one winning.
        var details = (DisplayPaymentDetailsActionDto)Read("""{ "MergeRequisites": true, "Requisites": [ """ + Card + " }, " + Phone + " ] }", Both).Action!;
        Assert.Equal(("4111 1111 1111 1111", 77011234567L), (details.Card!.Number, details.Phone!.Phone));
    }

    [Fact]
    public void Quote_takes_the_requested_amount_and_settles_by_the_rate()
    {
        // AmountIsRequest takes the quoted amount from the request. SettlementGrossIsQuotient
        // derives the gross as amount divided by rate when the body carries none: 100 / 80 = 1.25
        // USD.
        const string quote = """
            { "Redirect": "url", "Quote": { "AmountIsRequest": true, "FxRate": "rate", "SettlementGross": "gross",
              "SettlementGrossIsQuotient": true, "SettlementFeeIsZero": true, "SettlementCurrency": "USD" } }
            """;
        ProviderQuoteDto quoted = Read(quote, """{ "url": "https://pay.test/", "rate": "80" }""").Quote!;

        Assert.Equal((100m, "RUB"), (quoted.Amount.ToMajor(), quoted.Amount.Currency.Value));
        Assert.Equal(("RUB", "USD", 80m), (quoted.FxRate!.From.Value, quoted.FxRate.To.Value, quoted.FxRate.Rate));
        Assert.Equal((1.25m, "USD"), (quoted.SettlementGross!.Value.ToMajor(), quoted.SettlementGross.Value.Currency.Value));
        Assert.Equal((0m, "USD"), (quoted.SettlementFee!.Value.ToMajor(), quoted.SettlementFee.Value.Currency.Value));
        // When the body does carry "gross" (1.40), that value is used instead of the 1.25
        // quotient.
        Assert.Equal(1.4m, Read(quote, """{ "url": "https://pay.test/", "rate": "80", "gross": "1.40" }""").Quote!.SettlementGross!.Value.ToMajor());
    }

    /// <summary>
    /// An error gives its code. A details action gives its type, then the card number or the phone,
    /// then "qr:" with the payload and " at " with the bank when present. Anything else gives the
    /// action's text, or "none".
    /// </summary>
    private static string Describe(ExecuteResponse response) => response switch
    {
        { Error: { } error } => error.Code,
        { Action: DisplayPaymentDetailsActionDto d } => $"{d.Type} {d.Card?.Number}{d.Phone?.Phone}"
            + (d.Qr is { } qr ? "qr:" + qr.Payload : "") + (string.IsNullOrEmpty(d.Bank) ? "" : " at " + d.Bank),
        _ => response.Action?.ToString() ?? "none",
    };
}
