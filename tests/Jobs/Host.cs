using System.Net;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using SYRENO.Providers.Universal.Extensions;
using SYRENO.Types.Codes;

namespace SYRENO.Providers.Universal.Tests.Jobs;

/// <summary>A provider stand-in: records each request with its body and answers by path.</summary>
internal sealed class Recorder(Func<string, string, (int Status, string Body)> answer) : HttpMessageHandler
{
    /// <summary>
    /// Every request in the order it was sent, /login calls included, each paired with the body
    /// read at send time.
    /// </summary>
    public List<(HttpRequestMessage Request, string Body)> Calls { get; } = [];

    /// <summary>
    /// Matches on the URI's absolute path only, so a query string does not affect the match.
    /// </summary>
    public IEnumerable<(HttpRequestMessage Request, string Body)> To(string path) =>
        Calls.Where(call => call.Request.RequestUri!.AbsolutePath == path);

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        // A request without content is recorded with an empty body; the body is read before
        // answering so the delegate can see it.
        string body = request.Content is null ? string.Empty : await request.Content.ReadAsStringAsync(ct);
        Calls.Add((request, body));
        (int status, string reply) = request.RequestUri!.AbsolutePath == "/login"
            ? (200, """{"access_token":"tok-1","expires_in":3600}""")
            : answer(request.RequestUri.AbsolutePath, body);
        return new HttpResponseMessage((HttpStatusCode)status) { Content = new StringContent(reply, Encoding.UTF8, "application/json") };
    }
}

/// <summary>The host's side: configuration in memory, AddUniversalProviders, and one shared definition.</summary>
internal static class Host
{
    public const string Secret = "s3cret";
    public const string Card = "P2P_PAYIN_CARD_RUB_RUS_ANY_RUB_RUS_ANY";
    public const string PhonePayout = "P2P_PAYOUT_PHONE_COP_COL_ANY_COP_COL_ANY";

    /// <summary>
    /// With no handler the configure delegate is null and the engine's client keeps its default
    /// handler; with one, every client built gets this same Recorder instance, so all calls land in
    /// one Calls list.
    /// </summary>
    public static IServiceProvider Build(Dictionary<string, string?> settings, HttpMessageHandler? handler = null)
    {
        IConfiguration configuration = new ConfigurationBuilder().AddInMemoryCollection(settings).Build();
        return new ServiceCollection().AddLogging()
            .AddUniversalProviders(configuration, handler is null ? null : b => b.ConfigurePrimaryHttpMessageHandler(() => handler))
            .BuildServiceProvider();
    }

    /// <summary>The registered service of one provider code.</summary>
    public static T Get<T>(this IServiceProvider services, string code) => services.GetServices<T>()
        .Single(service => ((ProviderCode)typeof(T).GetProperty("ProviderCode")!.GetValue(service)!).Value == code);

    /// <summary>
    /// Lower-case hex HMAC-SHA256 of the UTF-8 body under the UTF-8 key; the default key is the
    /// value Demo stores at {name}:Secret and signs with, so it matches Demo's request and callback
    /// signatures.
    /// </summary>
    public static string Hmac(string body, string key = Secret) =>
        Convert.ToHexStringLower(HMACSHA256.HashData(Encoding.UTF8.GetBytes(key), Encoding.UTF8.GetBytes(body)));

    /// <summary>Entries "Key=Value" under the definition's path (split at the first '=').</summary>
    public static Dictionary<string, string?> With(this Dictionary<string, string?> settings, string name, params string[] entries)
    {
        // Later writes to a key overwrite earlier ones, which is how a test changes one entry of
        // Demo after building it.
        foreach (string entry in entries)
        {
            int split = entry.IndexOf('=');
            // Splitting at the first '=' lets the value contain '=':
            // "Payin:Response:Outcome:0:When=error == LIMIT" gives the key ending in
            // Outcome:0:When and the value "error == LIMIT"; an entry with no '=' gives -1 and the
            // range throws.
            settings[$"ProviderEngine:Providers:{name}:{entry[..split]}"] = entry[(split + 1)..];
        }

        // Returns the same dictionary, so calls chain.
        return settings;
    }

    /// <summary>A definition with every capability: token login, HMAC-signed requests and callbacks.</summary>
    public static Dictionary<string, string?> Demo(string name = "Demo", string code = "demo") => new Dictionary<string, string?>
    {
        [name + ":Secret"] = Secret,
    }.With(name,
        "Code=" + code, "BaseUrl=https://api.demo.test/",
        "Capabilities:0=PayinExecute", "Capabilities:1=PayinCallback", "Capabilities:2=PayinProof",
        "Capabilities:3=PayoutExecute", "Capabilities:4=PayoutCallback",
        "Accounts:main:ClientId=c-1", $"Accounts:main:Secret=$secret:{name}:Secret",
        "Auth:Kind=Token", "Auth:Token:Path=/login", "Auth:Token:Body:client={account.ClientId}",
        "Auth:Token:TokenPath=access_token", "Auth:Token:ExpiresInPath=expires_in",
        "Signing:Request:Algorithm=HmacSha256", "Signing:Request:Key={account.Secret}", "Signing:Request:Header=X-Sign",
        "Signing:PayinCallback:Algorithm=HmacSha256", "Signing:PayinCallback:Base={body}",
        "Signing:PayinCallback:Key={account.Secret}", "Signing:PayinCallback:Header=X-Sign",
        "Payin:Create:Path=/payments", "Payin:Create:Body:amount=number:{sum}", "Payin:Create:Body:order={attemptId}",
        "Payin:Create:Body:callback={callbackUrl}", "Payin:Create:Body:client={clientId}",
        "Payin:Create:Body:method={method.ProviderMethod}",
        "Payin:Response:PaymentId=data.id", "Payin:Response:ExpiresAt=data.expires", "Payin:Response:Redirect=data.url",
        "Payin:Response:Bank=data.bank", "Payin:Response:Holder=data.holder",
        "Payin:Response:Outcome:0:When=error == LIMIT", "Payin:Response:Outcome:0:Result=Declined",
        "Payin:Response:Outcome:0:Code=Provider.Limit",
        "Payin:Response:Requisites:0:When=data.card exists", "Payin:Response:Requisites:0:Type=Card",
        "Payin:Response:Requisites:0:Value=data.card",
        "Payin:Callback:ProviderPaymentId=id", "Payin:Callback:AttemptId=order", "Payin:Callback:Status=status",
        "Payin:Callback:SubStatus=sub", "Payin:Callback:Amount=amount", "Payin:Callback:CurrencyLiteral=RUB",
        "Payin:Callback:EventId=ev-{providerPaymentId}-{status}", "Payin:Callback:StatusMap:paid=Confirmed",
        "Payin:Callback:StatusMap:failed=Declined", "Payin:Callback:StatusMap:failed/expired=Failed",
        "Payin:Proof:Path=/payments/{providerPaymentId}/receipt", "Payin:Proof:Body:url={documentUrl}",
        "Payin:Proof:Outcome:0:When=error == NOT_FOUND", "Payin:Proof:Outcome:0:Result=Declined",
        "Payin:Proof:Outcome:0:Code=Provider.NotFound",
        "Payout:Create:Path=/payouts", "Payout:Create:Body:order={attemptId}",
        "Payout:Create:Body:first={recipient.name:first}", "Payout:Create:Body:last={recipient.name:last}",
        "Payout:Create:Body:phone={recipient.phone:national}", "Payout:Create:Body:bank={recipient.bank:provider}",
        "Payout:Response:PaymentId=id",
        "Payout:Callback:ProviderPaymentId=id", "Payout:Callback:AttemptId=order", "Payout:Callback:Status=status",
        "Payout:Callback:StatusMap:confirmed=Confirmed", "Payout:Callback:StatusMap:done=Completed",
        $"PaymentMethods:{Card}:ProviderMethod=card", $"PaymentMethods:{Card}:Terminals:0:ProviderMethod=101",
        $"PaymentMethods:{Card}:Terminals:0:MinAmount=100", $"PaymentMethods:{Card}:Terminals:0:MaxAmount=5000",
        $"PaymentMethods:{PhonePayout}:ProviderMethod=phone", $"PaymentMethods:{PhonePayout}:Country=CO",
        "MethodGroups:0:Currency=RUB", "MethodGroups:0:Country=RUS", "MethodGroups:0:Iso=RUS",
        "MethodGroups:0:DetailsType=Phone", "MethodGroups:0:Family=MOBCOM",
        "MethodGroups:0:Operators:MTS:0:0=202", "MethodGroups:0:Operators:MTS:0:1=10", "MethodGroups:0:Operators:MTS:0:2=15000",
        "BankCodes:b-sber=SBER");
}
