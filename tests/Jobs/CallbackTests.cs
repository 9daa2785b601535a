/*
 * Checks that the payin and payout callback handlers built from the shared Demo definition turn a
 * provider's signed JSON body into a host event. Each test builds services with Host.Build, picks
 * the handler registered for code "demo", and feeds it a context from Signed. The assertions pin
 * the mapping: fields read through the definition's Callback paths, status and sub-status looked
 * up in StatusMap, and a signature that fails or cannot be checked giving an Unknown event with
 * the Callback.SignatureMismatch error instead of an exception.
 */
using SYRENO.ShardController.ProviderAdapter.Models.Callback;
using SYRENO.ShardController.ProviderAdapter.PayinCallbackHandler;
using SYRENO.ShardController.ProviderAdapter.PayoutCallbackHandler;

namespace SYRENO.Providers.Universal.Tests.Jobs;

public sealed class CallbackTests
{
    /// <summary>
    /// Without a signature argument the header carries the body's HMAC under Host.Secret, which is
    /// what Demo's PayinCallback signing expects; the header is named x-sign while Demo names
    /// X-Sign, so these tests rely on the handler finding it under either spelling.
    /// </summary>
    private static ProviderCallbackContext Signed(string body, string? signature = null) => new()
    {
        Body = body,
        Path = "/cb",
        Headers = new Dictionary<string, string> { ["x-sign"] = signature ?? Host.Hmac(body) },
    };

    [Fact]
    public async Task Payin_callback_becomes_a_received_event_and_a_wrong_signature_is_refused()
    {
        IPayinCallbackHandler handler = Host.Build(Host.Demo()).Get<IPayinCallbackHandler>("demo");
        Guid attempt = Guid.NewGuid();
        // The $$ raw string keeps single braces as literal JSON and interpolates only {{attempt}};
        // the amount is sent as a string, and the currency comes from Demo's CurrencyLiteral=RUB,
        // not from the body.
        string body = $$"""{"id":"p-1","order":"{{attempt}}","status":"failed","sub":"expired","amount":"150.50"}""";

        CallbackEvent received = await handler.HandleCallbackAsync(Signed(body), default);
        // Same body signed with the key "guess" instead of Host.Secret, so only the signature
        // differs from the accepted call.
        CallbackEvent forged = await handler.HandleCallbackAsync(Signed(body, Host.Hmac(body, "guess")), default);

        Assert.Null(received.Error);
        Assert.Equal("p-1", received.ProviderPaymentId);
        Assert.Equal(attempt, received.AttemptId);
        Assert.Equal(CallbackEventType.Failed, received.Type);
        // Status and sub-status are joined as "failed:expired"; the pair selects the StatusMap
        // entry failed/expired=Failed rather than the plain failed=Declined, which is why the type
        // is Failed.
        Assert.Equal("failed:expired", received.ProviderStatus);
        Assert.Equal(150.50m, received.ProcessedAmount!.Value.ToMajor());
        Assert.Equal("RUB", received.ProcessedAmount!.Value.Currency.Value);
        // The EventId template ev-{providerPaymentId}-{status} fills {status} with the joined
        // value, giving ev-p-1-failed:expired.
        Assert.Equal("ev-p-1-failed:expired", received.EventId);
        Assert.Equal(CallbackEventType.Unknown, forged.Type);
        Assert.Equal("Callback.SignatureMismatch", forged.Error!.Code);
    }

    [Fact]
    public async Task Payin_callback_with_a_required_signature_and_no_key_is_refused()
    {
        // Overrides only the callback key, leaving algorithm and header in place; the test expects
        // the handler to refuse the callback rather than accept whatever signature arrives.
        IPayinCallbackHandler handler = Host.Build(Host.Demo().With("Demo", "Signing:PayinCallback:Key="))
            .Get<IPayinCallbackHandler>("demo");
        string body = $$"""{"id":"p-1","order":"{{Guid.NewGuid()}}","status":"paid"}""";

        CallbackEvent received = await handler.HandleCallbackAsync(Signed(body, "forged"), default);

        Assert.Equal(CallbackEventType.Unknown, received.Type);
        Assert.Equal("Callback.SignatureMismatch", received.Error!.Code);
    }

    /// <summary>
    /// Demo's payout StatusMap lists confirmed=Confirmed, yet the expected type for "confirmed" is
    /// Unknown, while done=Completed maps through; a payout callback is expected never to report
    /// Confirmed.
    /// </summary>
    [Theory]
    [InlineData("confirmed", CallbackEventType.Unknown)]
    [InlineData("done", CallbackEventType.Completed)]
    public async Task Payout_callback_reads_with_the_payout_plan_and_never_confirms(string status, CallbackEventType type)
    {
        IPayoutCallbackHandler handler = Host.Build(Host.Demo()).Get<IPayoutCallbackHandler>("demo");
        Guid attempt = Guid.NewGuid();
        string body = $$"""{"id":"po-1","order":"{{attempt}}","status":"{{status}}"}""";

        PayoutCallbackEvent received = await handler.HandleCallbackAsync(Signed(body), default);

        Assert.Null(received.Error);
        Assert.Equal("po-1", received.ProviderPaymentId);
        Assert.Equal(attempt, received.AttemptId);
        Assert.Equal(type, received.Type);
    }
}
