/*
 * Shared test helpers. Plan lays a definition overlay on a minimal skeleton provider and loads it
 * through DefinitionLoader, asserting there are no problems and exactly one plan. Clock freezes
 * time. Values serves placeholders from name/value pairs. Answers stands in for the provider's
 * HTTP endpoint and records each request's path and Authorization header.
 */
using System.Text;
using Microsoft.Extensions.Configuration;
using SYRENO.Finance;
using SYRENO.Providers.Universal.Configuration;
using SYRENO.Providers.Universal.Expressions;
using SYRENO.Providers.Universal.Runtime;

namespace SYRENO.Providers.Universal.Tests.Rules;

/// <summary>Plans loaded from in-memory JSON.</summary>
internal static class Support
{
    /// <summary>
    /// The smallest definition that loads: one account "main", a payin create path "/pay" and a
    /// single card method.
    /// </summary>
    private const string Skeleton = """
        { "Code": "demo", "BaseUrl": "https://api.demo.test/", "Accounts": { "main": { "Secret": "s1" } },
          "Payin": { "Create": { "Path": "/pay" } },
          "PaymentMethods": { "P2P_PAYIN_CARD_RUB_RUS_ANY_RUB_RUS_ANY": { "ProviderMethod": "card" } } }
        """;

    /// <summary>
    /// Must equal the method key in Skeleton, since tests index plan.Methods with it.
    /// </summary>
    public const string Card = "P2P_PAYIN_CARD_RUB_RUS_ANY_RUB_RUS_ANY";

    public static CurrencyCode Rub => CurrencyCode.Create("RUB").Value;

    public static Money Amount(decimal major, string currency = "RUB") => Money.TryFromMajor(major, CurrencyCode.Create(currency).Value).Value;

    /// <summary>
    /// JSON sources added later override the same keys from earlier ones, which is how an overlay
    /// replaces or extends the skeleton.
    /// </summary>
    public static IConfigurationRoot Config(params string[] jsons)
    {
        var builder = new ConfigurationBuilder();
        foreach (string json in jsons) builder.AddJsonStream(new MemoryStream(Encoding.UTF8.GetBytes(json)));
        return builder.Build();
    }

    /// <summary>The skeleton with the given definition JSON laid over it, loaded without problems.</summary>
    public static ProviderPlan Plan(string overlay = "{}")
    {
        var plans = DefinitionLoader.Load(Config(Wrap(Skeleton), Wrap(overlay)), out var problems);
        Assert.Empty(problems);
        return Assert.Single(plans);
    }

    /// <summary>
    /// Both JSONs are nested under the same provider key "P", so they merge into one provider
    /// rather than two.
    /// </summary>
    private static string Wrap(string definition) => """{ "ProviderEngine": { "Providers": { "P": """ + definition + "} } }";
}

/// <summary>A clock stopped at one instant.</summary>
internal sealed class Clock(DateTimeOffset now) : TimeProvider
{
    public override DateTimeOffset GetUtcNow() => now;
}

/// <summary>Placeholder values by name; a name it lacks has no value.</summary>
internal sealed class Values(params (string Name, string Value)[] values) : IPlaceholderSource
{
    public bool TryGet(Placeholder placeholder, out string value)
    {
        // A missing name yields the default tuple whose Value is null, so TryGet reports false.
        // With duplicate names, the first pair wins.
        value = values.FirstOrDefault(pair => pair.Name == placeholder.Name).Value!;
        return value is not null;
    }
}

/// <summary>A provider answering each request through a function; it counts what it was sent.</summary>
internal sealed class Answers(Func<HttpRequestMessage, (int Status, string Body)> answer) : HttpMessageHandler
{
    public List<string> Sent { get; } = [];

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        // When no Authorization header is set, the entry ends in a trailing space, as in "/login
        // ".
        Sent.Add(request.RequestUri!.AbsolutePath + " " + request.Headers.Authorization);
        var (status, body) = answer(request);
        return Task.FromResult(new HttpResponseMessage((System.Net.HttpStatusCode)status) { Content = new StringContent(body) });
    }
}
