/*
 * Tests token authentication. TokenCache serves a token by account name, case-insensitively, until
 * one minute before it expires. Call builds a token-auth plan and a fake provider, then sends the
 * card request through AuthorizedCall a given number of times, all sharing one cache. A success
 * maps to "HTTP status", and a failure maps to its error code.
 */
using Microsoft.Extensions.Logging.Abstractions;
using SYRENO.Providers.Universal.Execution;
using SYRENO.Providers.Universal.Runtime;
using SYRENO.ShardController.ProviderAdapter.Models;
using SYRENO.Types.Codes;

namespace SYRENO.Providers.Universal.Tests.Rules;

public sealed class TokenTests
{
    private static readonly DateTimeOffset Now = new(2024, 1, 2, 12, 0, 0, TimeSpan.Zero);

    [Fact]
    public void Cache_serves_a_token_until_a_minute_before_it_lapses()
    {
        var cache = new TokenCache();
        cache.Set("Main", "t", TimeSpan.FromHours(1), Now);

        // "Main" was stored and "main" is read. At 58 minutes more than a minute remains; at 59
        // exactly one minute remains, so the token is no longer served.
        Assert.Equal("t", cache.Get("main", Now.AddMinutes(58)));
        Assert.Null(cache.Get("main", Now.AddMinutes(59)));

        // A 60-second lifetime is already inside the one-minute margin, so the token is never
        // served.
        cache.Set("main", "short", TimeSpan.FromSeconds(60), Now);
        Assert.Null(cache.Get("main", Now));
    }

    private static async Task<(string Result, Answers Provider, TokenCache Tokens)> Call(bool refresh, Func<HttpRequestMessage, (int, string)>? answer = null, int times = 1)
    {
        ProviderPlan plan = Support.Plan($$"""
            { "Auth": { "Kind": "Token", "Token": { "Path": "/login", "TokenPath": "access_token", "RefreshOnUnauthorized": {{(refresh ? "true" : "false")}} } } }
            """);
        MethodPlan method = plan.Methods[Support.Card];
        int logins = 0;
        // By default, each login returns t1, then t2 and so on; other paths succeed only with
        // "Bearer t2" and answer 401 otherwise.
        var provider = new Answers(answer ?? (request => request.RequestUri!.AbsolutePath == "/login"
            ? (200, $$"""{ "access_token": "t{{++logins}}" }""")
            : request.Headers.Authorization?.Parameter == "t2" ? (200, "{}") : (401, "{}")));
        var caller = new ProviderCaller(new HttpClient(provider) { BaseAddress = plan.BaseAddress }, SystemEntropy.Instance);
        var tokens = new TokenCache();
        var request = new ExecuteRequest { PaymentMethodCode = method.Code, RequestedAmount = Support.Amount(100), AttemptId = Guid.NewGuid(), CallbackUrl = new Url("https://host.test/cb") };
        string result = "";
        for (int i = 0; i < times; i++)
        {
            result = await AuthorizedCall.SendAsync(plan, tokens, new Clock(Now), NullLogger.Instance, caller, method.Request, "main",
                new RequestValues(plan, method, request, 100m, "card", Now, SystemEntropy.Instance),
                () => call => "HTTP " + call.StatusCode, (code, _, _) => code, CancellationToken.None);
        }

        return (result, provider, tokens);
    }

    [Fact]
    public async Task A_refused_token_is_fetched_again_once_and_the_new_one_cached()
    {
        var (result, provider, tokens) = await Call(refresh: true, times: 2);

        Assert.Equal("HTTP 200", result);
        // First call: login gives t1, /pay is refused, and a second login gives t2, which
        // succeeds. The second call reuses the cached t2 without logging in.
        Assert.Equal(["/login ", "/pay Bearer t1", "/login ", "/pay Bearer t2", "/pay Bearer t2"], provider.Sent);
        Assert.Equal("t2", tokens.Get("main", Now));
    }

    [Fact]
    public async Task Without_refresh_a_refused_credential_is_an_unauthorized_error()
    {
        var (result, provider, _) = await Call(refresh: false);
        Assert.Equal(Errors.ApiUnauthorized, result);
        // Only the login and the one refused /pay are sent; no second login is tried.
        Assert.Equal(2, provider.Sent.Count);
    }

    [Fact]
    public async Task A_provider_that_cannot_be_reached_is_a_transport_error()
    {
        // The handler throws for every request, including the login.
        var (result, _, _) = await Call(refresh: true, _ => throw new HttpRequestException("refused"));
        Assert.Equal(Errors.ApiTransportError, result);
    }
}
