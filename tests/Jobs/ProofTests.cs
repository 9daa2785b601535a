/*
 * Checks the payin proof submitter, which posts a receipt's document URL under a path built from
 * the provider payment id, with a bearer token. It also checks how the submitter reports refusals
 * and what it does when the payment id is missing.
 */
using System.Text.Json.Nodes;
using SYRENO.ShardController.ProviderAdapter.Enums;
using SYRENO.ShardController.ProviderAdapter.PayinProofSubmitter;
using SYRENO.Types.Codes;

namespace SYRENO.Providers.Universal.Tests.Jobs;

public sealed class ProofTests
{
    /// <summary>
    /// The paymentId may be null or blank so that the missing-id guard can be reached.
    /// </summary>
    private static PayinProofSubmitRequest Receipt(string? paymentId) => new()
    {
        AttemptId = Guid.NewGuid(),
        ProviderPaymentId = paymentId,
        DocumentUrl = new Url("https://docs.test/r.pdf"),
        Name = "r.pdf",
    };

    [Fact]
    public async Task Receipt_reaches_the_declared_path_with_the_token_and_is_accepted()
    {
        var provider = new Recorder((_, _) => (200, "{}"));

        PayinProofSubmitResponse response = await Host.Build(Host.Demo(), provider).Get<IPayinProofSubmitter>("demo")
            .SubmitProofAsync(Receipt("p-1"), default);

        // The path embeds the payment id (p-1 goes to /payments/p-1/receipt). The JSON body's url
        // field is the receipt's DocumentUrl.
        var (sent, body) = provider.To("/payments/p-1/receipt").Single();
        Assert.Equal("https://docs.test/r.pdf", (string?)JsonNode.Parse(body)!["url"]);
        Assert.Equal("Bearer tok-1", sent.Headers.Authorization!.ToString());
        Assert.Equal(ProviderResultType.Accepted, response.Result);
    }

    [Fact]
    public async Task Receipt_refusals_carry_their_code_and_a_missing_payment_id_makes_no_call()
    {
        // The reply has status 200 but carries an error field, so a refusal is read from the body
        // and not from the HTTP status.
        var provider = new Recorder((_, _) => (200, """{"error":"NOT_FOUND"}"""));
        IPayinProofSubmitter proof = Host.Build(Host.Demo(), provider).Get<IPayinProofSubmitter>("demo");

        // A payment id made only of a space counts as missing. The submitter answers
        // Validation.ProofProviderPaymentIdMissing and the recorder still holds no call.
        PayinProofSubmitResponse missing = await proof.SubmitProofAsync(Receipt(" "), default);
        Assert.Empty(provider.Calls);
        PayinProofSubmitResponse refused = await proof.SubmitProofAsync(Receipt("p-1"), default);

        Assert.Equal("Validation.ProofProviderPaymentIdMissing", missing.Error!.Code);
        // NOT_FOUND in the body becomes a Declined result with the code Provider.NotFound.
        Assert.Equal(ProviderResultType.Declined, refused.Result);
        Assert.Equal("Provider.NotFound", refused.Error!.Code);
    }
}
