// Stand-in for a payment provider's HTTP API (the "DemoPay" gateway the example's definitions call),
// so the engine's jobs can run without a real provider. It issues short-lived tokens, checks the
// HMAC-SHA256 request signature, keeps payments in memory and answers from the request. It sends
// no callbacks: the example makes those by hand. Not a provider's code.
using System.Collections.Concurrent;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

var builder = WebApplication.CreateBuilder(args);
if (builder.Configuration["urls"] is null)
{
    builder.WebHost.UseUrls("http://127.0.0.1:5080");
}

builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
builder.Logging.AddSimpleConsole(options => options.SingleLine = true);
var app = builder.Build();
var settings = app.Configuration.GetSection("Gateway");
string clientId = settings["ClientId"] ?? "demo-client";
string clientSecret = settings["ClientSecret"] ?? "demo-client-secret";
string signingSecret = settings["SigningSecret"] ?? "demo-signing-secret";
int tokenSeconds = settings.GetValue("TokenSeconds", 300);
decimal payinLimit = settings.GetValue("PayinLimit", 200000m);
decimal payoutLimit = settings.GetValue("PayoutLimit", 100000m);

var tokens = new ConcurrentDictionary<string, DateTimeOffset>();
var payments = new ConcurrentDictionary<string, JsonObject>();

// Every call carries the body's signature; every call but the login carries a live token.
app.Use(async (context, next) =>
{
    context.Request.EnableBuffering();
    string body = await new StreamReader(context.Request.Body, Encoding.UTF8, leaveOpen: true).ReadToEndAsync();
    context.Request.Body.Position = 0;

    string expected = Convert.ToHexStringLower(HMACSHA256.HashData(Encoding.UTF8.GetBytes(signingSecret), Encoding.UTF8.GetBytes(body)));
    string carried = context.Request.Headers["X-Signature"].ToString();
    if (!CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(expected), Encoding.UTF8.GetBytes(carried.ToLowerInvariant())))
    {
        await Fail(context, 401, "BAD_SIGNATURE", carried.Length == 0 ? "X-Signature is missing" : "X-Signature does not match the body");
        return;
    }

    if (context.Request.Path != "/auth/token")
    {
        string auth = context.Request.Headers.Authorization.ToString();
        string token = auth.StartsWith("Bearer ", StringComparison.Ordinal) ? auth[7..] : string.Empty;
        if (!tokens.TryGetValue(token, out var expires) || expires <= DateTimeOffset.UtcNow)
        {
            await Fail(context, 401, "UNAUTHORIZED", token.Length == 0 ? "No bearer token" : "Token unknown or expired");
            return;
        }

        app.Logger.LogInformation("{Path}: signature and token check out; body {Body}", context.Request.Path, body);
    }

    await next(context);
});

app.MapPost("/auth/token", async (HttpContext context) =>
{
    var body = await Read(context);
    if ((string?)body?["clientId"] != clientId || (string?)body?["clientSecret"] != clientSecret)
    {
        return Error(401, "BAD_CREDENTIALS", "Client id or secret is wrong");
    }

    string token = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(24));
    tokens[token] = DateTimeOffset.UtcNow.AddSeconds(tokenSeconds);
    return Results.Json(new { accessToken = token, expiresIn = tokenSeconds, tokenType = "Bearer" });
});

// A payin: the amount and currency back, with the requisites the method asks for or a checkout link.
app.MapPost("/api/v1/payments", async (HttpContext context) =>
{
    var body = await Read(context);
    if (body is null || !TryAmount(body["amount"], out decimal amount) || (string?)body["currency"] is not { Length: 3 } currency)
    {
        return Error(400, "BAD_REQUEST", "amount and currency are required");
    }

    if (amount > payinLimit)
    {
        return Error(422, "AMOUNT_LIMIT", $"Amount {amount} {currency} is above the limit {payinLimit}");
    }

    string id = "pay_" + Guid.NewGuid().ToString("N")[..12];
    string method = ((string?)body["method"] ?? "checkout").ToLowerInvariant();
    var payment = new JsonObject
    {
        ["id"] = id,
        ["status"] = "PENDING",
        ["orderId"] = (string?)body["orderId"],
        ["amount"] = amount,
        ["currency"] = currency,
        ["method"] = method,
        ["expiresAt"] = DateTimeOffset.UtcNow.AddMinutes(20).ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture),
    };
    // What the merchant is settled in USD at the gateway's rate (USD per unit of the payment's currency).
    decimal rate = currency.ToUpperInvariant() == "RUB" ? 0.010471m : 1m;
    payment["settlement"] = new JsonObject { ["amount"] = Math.Round(amount * rate, 2), ["currency"] = "USD", ["rate"] = rate };
    switch (method)
    {
        case "card":
            payment["requisites"] = new JsonObject { ["type"] = "card", ["number"] = "2200" + Digits(id, 12), ["holder"] = "IVAN PETROV", ["bankId"] = "sber" };
            break;
        case "phone":
            payment["requisites"] = new JsonObject { ["type"] = "sbp", ["phone"] = "79" + Digits(id, 9), ["holder"] = "MARIA IVANOVA", ["bankId"] = "tinkoff" };
            break;
        default:
            payment["checkoutUrl"] = $"{context.Request.Scheme}://{context.Request.Host}/checkout/{id}";
            break;
    }

    payments[id] = payment;
    return Results.Json(payment);
});

app.MapPost("/api/v1/payouts", async (HttpContext context) =>
{
    var body = await Read(context);
    if (body is null || !TryAmount(body["amount"], out decimal amount) || body["recipient"] is not JsonObject recipient)
    {
        return Error(400, "BAD_REQUEST", "amount and recipient are required");
    }

    if (amount > payoutLimit)
    {
        return Error(422, "AMOUNT_LIMIT", $"Amount {amount} is above the payout limit {payoutLimit}");
    }

    string id = "po_" + Guid.NewGuid().ToString("N")[..12];
    var payout = new JsonObject
    {
        ["id"] = id,
        ["status"] = "ACCEPTED",
        ["orderId"] = (string?)body["orderId"],
        ["amount"] = amount,
        ["currency"] = (string?)body["currency"],
        ["recipient"] = recipient.DeepClone(),
        ["expiresAt"] = (string?)body["expiresAt"] ?? DateTimeOffset.UtcNow.AddHours(1).ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture),
    };
    payments[id] = payout;
    return Results.Json(payout);
});

app.MapPost("/api/v1/payments/{id}/receipt", async (string id, HttpContext context) =>
{
    var body = await Read(context);
    if (!payments.TryGetValue(id, out var payment))
    {
        return Error(404, "PAYMENT_NOT_FOUND", $"No payment {id}");
    }

    if ((string?)body?["documentUrl"] is not { Length: > 0 } url)
    {
        return Error(400, "BAD_REQUEST", "documentUrl is required");
    }

    payment["receipt"] = new JsonObject { ["url"] = url, ["name"] = (string?)body!["fileName"] };
    return Results.Json(new { status = "RECEIVED", paymentId = id });
});

app.Run();

static async Task<JsonObject?> Read(HttpContext context)
{
    try { return JsonNode.Parse(await new StreamReader(context.Request.Body).ReadToEndAsync()) as JsonObject; }
    catch (System.Text.Json.JsonException) { return null; }
}

static bool TryAmount(JsonNode? node, out decimal amount)
{
    amount = 0;
    return node is JsonValue value
        && (value.TryGetValue(out amount) || (value.TryGetValue(out string? text) && decimal.TryParse(text, CultureInfo.InvariantCulture, out amount)))
        && amount > 0;
}

// Stable digits from the payment id, so a card or phone number belongs to its payment.
static string Digits(string id, int count) =>
    string.Concat(SHA256.HashData(Encoding.UTF8.GetBytes(id)).Take(count).Select(b => (char)('0' + b % 10)));

static IResult Error(int status, string code, string message) =>
    Results.Json(new { status = "REJECTED", error = new { code, message } }, statusCode: status);

Task Fail(HttpContext context, int status, string code, string message)
{
    app.Logger.LogWarning("{Path}: {Status} {Code} ({Message})", context.Request.Path, status, code, message);
    return Error(status, code, message).ExecuteAsync(context);
}
