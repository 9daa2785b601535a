/*
 * Checks how CallbackPipeline reads an unsigned payin callback. The plan comes from JSON through
 * Support.Plan, and each test splices in a format or identifier rule. Read hands the pipeline a
 * context with a body, the path /cb and an optional query. JSON, form and query callbacks must
 * yield the same event. Identifier rules must fail an event before its status is taken.
 */
using Microsoft.Extensions.Logging.Abstractions;
using SYRENO.Providers.Universal.Callbacks;
using SYRENO.Providers.Universal.Runtime;
using SYRENO.ShardController.ProviderAdapter.Models.Callback;

namespace SYRENO.Providers.Universal.Tests.Rules;

public sealed class CallbackReadTests
{
    /// <summary>
    /// The callback fragment becomes the first key of the Callback section. Fields map id, status,
    /// order and sum. The currency is fixed at RUB, and only "paid" maps to Confirmed.
    /// </summary>
    private static CallbackEvent Read(string callback, string? body, IReadOnlyDictionary<string, string>? query = null)
    {
        ProviderPlan plan = Support.Plan($$"""
            { "Payin": { "Callback": { {{callback}}, "ProviderPaymentId": "id", "Status": "status", "AttemptId": "order",
                "Amount": "sum", "CurrencyLiteral": "RUB", "StatusMap": { "paid": "Confirmed" } } } }
            """);
        return new CallbackPipeline(plan, plan.Callback, TimeProvider.System, NullLogger.Instance, plan.CallbackSignature)
            .Handle(new ProviderCallbackContext { Body = body, Path = "/cb", Query = query }, CancellationToken.None);
    }

    [Theory]
    [InlineData("\"Format\": \"Json\"", """{"id":"p-1","status":"paid","order":"0f8fad5b-d9cb-469f-a165-70867728950e","sum":"10.5"}""")]
    [InlineData("\"Format\": \"Form\"", "id=p-1&status=paid&order=0f8fad5b-d9cb-469f-a165-70867728950e&sum=10.5")]
    [InlineData("\"Format\": \"Query\"", null)]
    public void Json_form_and_query_callbacks_read_alike(string format, string? body)
    {
        var query = new Dictionary<string, string>
        {
            ["id"] = "p-1", ["status"] = "paid", ["order"] = "0f8fad5b-d9cb-469f-a165-70867728950e", ["sum"] = "10.5",
        };

        // The Query row has a null body and gets the dictionary. The other rows get no query, so
        // only their body can supply the values.
        CallbackEvent received = Read(format, body, body is null ? query : null);

        // The sum "10.5" is read as a major amount of 10.5 in the fixed currency.
        Assert.Equal(("p-1", CallbackEventType.Confirmed, 10.5m), (received.ProviderPaymentId, received.Type, received.ProcessedAmount!.Value.ToMajor()));
        Assert.Equal(Guid.Parse("0f8fad5b-d9cb-469f-a165-70867728950e"), received.AttemptId);
    }

    /// <summary>
    /// "42" is not a GUID, so it is refused unless AllowPlainAttemptId is set. Even with that flag,
    /// the third row fails because the id is absent. The last row has a valid GUID but no id, and
    /// RequireProviderPaymentId refuses it.
    /// </summary>
    [Theory]
    [InlineData("\"AllowPlainAttemptId\": false", """{"id":"p-1","status":"paid","order":"42"}""", "Callback.AttemptIdNotParsed")]
    [InlineData("\"AllowPlainAttemptId\": true", """{"id":"p-1","status":"paid","order":"42"}""", null)]
    [InlineData("\"AllowPlainAttemptId\": true", """{"status":"paid","order":"42"}""", "Callback.AttemptIdNotParsed")]
    [InlineData("\"RequireProviderPaymentId\": true", """{"status":"paid","order":"0f8fad5b-d9cb-469f-a165-70867728950e"}""", "Callback.ProviderPaymentIdMissing")]
    public void Identifiers_are_checked_before_the_status(string rule, string body, string? error)
    {
        CallbackEvent received = Read(rule, body);

        Assert.Equal(error, received.Error?.Code);
        // Any identifier error leaves the type Unknown, even though "paid" would map to Confirmed.
        Assert.Equal(error is null ? CallbackEventType.Confirmed : CallbackEventType.Unknown, received.Type);
    }
}
