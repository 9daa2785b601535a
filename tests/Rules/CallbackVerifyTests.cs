/*
 * Checks that CallbackPipeline verifies a callback's signature and freshness before it reads the
 * fields. Each row builds a body, an optional Unix timestamp aged against a fixed clock, and an
 * HMAC-SHA256 signature keyed by a chosen secret, then sends them as headers. The expected column
 * holds either an error code or the event type. The plan adds an account "second" with secret s2.
 * The rows show that s1 passes as the first account's secret.
 */
using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.Logging.Abstractions;
using SYRENO.Providers.Universal.Callbacks;
using SYRENO.Providers.Universal.Expressions;
using SYRENO.Providers.Universal.Runtime;
using SYRENO.ShardController.ProviderAdapter.Models.Callback;

namespace SYRENO.Providers.Universal.Tests.Rules;

public sealed class CallbackVerifyTests
{
    /// <summary>
    /// A fixed instant, given to the pipeline through Clock, turns each row's age into an exact
    /// timestamp.
    /// </summary>
    private static readonly DateTimeOffset Now = new(2024, 1, 2, 12, 0, 0, TimeSpan.Zero);
    private static readonly Guid Attempt = Guid.NewGuid();

    /// <summary>
    /// Only "paid" maps to Confirmed, so the "weird" row can show a status missing from the map.
    /// </summary>
    private static readonly ProviderPlan Plan = Support.Plan("""
        { "Accounts": { "second": { "Secret": "s2" } },
          "Payin": { "Callback": { "ProviderPaymentId": "id", "Status": "status", "AttemptId": "order", "StatusMap": { "paid": "Confirmed" } } } }
        """);

    /// <summary>
    /// The combined header form: the timestamp and the signature travel in one value.
    /// </summary>
    private const string Format = "t={timestamp},v1={signature}";

    /// <summary>
    /// Columns: whether a signature is required; whether every account is tried; the freshness
    /// window in seconds; the combined header format or null; the signing secret or null for no
    /// header; the age in seconds before Now (negative means ahead of the clock) or null for no
    /// timestamp; the status; and the expected result. Rows with freshness 0 and no timestamp pass,
    /// so zero imposes no window.
    /// </summary>
    [Theory]
    [InlineData(true, false, 0, null, null, null, "paid", "Callback.SignatureMissing")]
    [InlineData(false, false, 0, null, null, null, "paid", "Confirmed")]             // not required: read unverified
    [InlineData(true, false, 0, null, "wrong", null, "paid", "Callback.SignatureMismatch")]
    [InlineData(true, false, 0, null, "s1", null, "paid", "Confirmed")]
    [InlineData(true, false, 0, null, "s2", null, "paid", "Callback.SignatureMismatch")] // only the first account
    [InlineData(true, true, 0, null, "s2", null, "paid", "Confirmed")]                  // AllAccounts tries the second
    [InlineData(true, false, 300, null, "s1", 299, "paid", "Confirmed")]
    [InlineData(true, false, 300, null, "s1", -301, "paid", "Callback.Stale")]          // ahead of the clock too
    [InlineData(true, false, 300, null, "s1", 301, "paid", "Callback.Stale")]
    [InlineData(true, false, 300, null, "s1", null, "paid", "Callback.Stale")]          // freshness needs a timestamp
    [InlineData(true, false, 300, Format, "s1", 10, "paid", "Confirmed")]
    [InlineData(true, false, 300, Format, "s1", 400, "paid", "Callback.Stale")]
    [InlineData(true, false, 0, null, "s1", null, "weird", "Unknown")]                  // a status the map lacks
    public void Verifies_before_it_reads(bool required, bool allAccounts, int freshness, string? format, string? secret, int? age, string status, string expected)
    {
        string body = $$"""{ "id": "p-1", "status": "{{status}}", "order": "{{Attempt}}" }""";
        // Age 299 gives Now minus 299 s, and -301 gives a time 301 s in the future. A null age
        // gives an empty timestamp, so the signed text becomes "." plus the body.
        string timestamp = age is { } seconds ? Now.AddSeconds(-seconds).ToUnixTimeSeconds().ToString() : "";
        var headers = new Dictionary<string, string>();
        if (secret is not null)
        {
            // Signs the timestamp, a dot and the body with a UTF-8 key and writes the result as
            // lowercase hex, to match Base "{timestamp}.{body}" and HexLower below.
            string hmac = Convert.ToHexStringLower(HMACSHA256.HashData(Encoding.UTF8.GetBytes(secret), Encoding.UTF8.GetBytes(timestamp + "." + body)));
            headers["x-sign"] = format is null ? hmac : $"t={timestamp},v1={hmac}";
            // In the combined format the timestamp rides inside x-sign, so X-Ts is set only for
            // the separate-header form with an age.
            if (format is null && age is not null) headers["X-Ts"] = timestamp;
        }

        // The key template reads the account's Secret. AllAccounts decides whether accounts after
        // the first are tried.
        var signature = new SignaturePlan
        {
            Algorithm = SignatureAlgorithm.HmacSha256, Base = ValueTemplate.Parse("{timestamp}.{body}"), Encoding = SignatureEncoding.HexLower,
            Key = ValueTemplate.Parse("{account.Secret}"), Header = "X-Sign", TimestampHeader = "X-Ts", TimestampFormat = TimestampKind.Unix,
            HeaderFormat = format is null ? null : ValueTemplate.Parse(format),
            Freshness = TimeSpan.FromSeconds(freshness), AllAccounts = allAccounts, Required = required,
        };

        CallbackEvent received = new CallbackPipeline(Plan, Plan.Callback, new Clock(Now), NullLogger.Instance, signature)
            .Handle(new ProviderCallbackContext { Body = body, Path = "/cb", Headers = headers }, CancellationToken.None);

        // The error code falls back to the type name, so one column covers failures, Confirmed and
        // Unknown.
        Assert.Equal(expected, received.Error?.Code ?? received.Type.ToString());
        // On success the ids come from the body, and ProviderStatus keeps the raw status even when
        // it maps to Unknown.
        if (received.Error is null) Assert.Equal(("p-1", Attempt, status), (received.ProviderPaymentId, received.AttemptId, received.ProviderStatus));
    }
}
