// The host's part, and no more: configuration (appsettings.json, the definition files of overlays/,
// environment variables), AddUniversalProviders, a generic host whose start logs the loaded
// definitions, and one command per job calling the service registered for a provider code.
//   dotnet run --project example -- [--debug] [payin|payout|callback|payout-callback|proof <code> <file.json> [name=value ...]]
// Trailing name=value pairs replace top-level fields of the file (a value that parses as JSON is
// taken as JSON), e.g. providerPaymentId=pay_123 for a proof.
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using SYRENO.Finance;
using SYRENO.Providers.Universal.Extensions;
using SYRENO.ShardController.ProviderAdapter.Models;
using SYRENO.ShardController.ProviderAdapter.Models.Callback;
using SYRENO.ShardController.ProviderAdapter.Models.ProviderAction;
using SYRENO.ShardController.ProviderAdapter.PayinCallbackHandler;
using SYRENO.ShardController.ProviderAdapter.PayinExecutor;
using SYRENO.ShardController.ProviderAdapter.PayinProofSubmitter;
using SYRENO.ShardController.ProviderAdapter.PayoutCallbackHandler;
using SYRENO.ShardController.ProviderAdapter.PayoutExecutor;
using SYRENO.Types.Codes;

// "--debug" may appear anywhere among the arguments. It is removed before the positional words are
// read, so words[0] is always the command.
bool debug = args.Contains("--debug");
string[] words = args.Where(arg => arg != "--debug").ToArray();
string[] commands = ["payin", "payout", "callback", "payout-callback", "proof"];
// No words at all is a valid run that only starts the host, which logs the loaded definitions, and
// then stops. Otherwise a known command, a provider code and a file are all required, so "payin x"
// exits with 2.
if (words.Length > 0 && (words.Length < 3 || !commands.Contains(words[0])))
{
    Console.Error.WriteLine("usage: [--debug] [payin|payout|callback|payout-callback|proof <provider code> <request.json> [name=value ...]]");
    return 2;
}

// An empty builder adds no default configuration sources or logging providers. The content root is
// the output folder, not the working directory.
var builder = Host.CreateEmptyApplicationBuilder(new HostApplicationBuilderSettings { ContentRootPath = AppContext.BaseDirectory });
// Later sources win on the same key, so environment variables override the overlay definitions,
// which override appsettings.json. The appsettings.json file must exist.
builder.Configuration
    .AddJsonFile(Path.Combine(AppContext.BaseDirectory, "appsettings.json"), optional: false)
    .AddUniversalOverlays(AppContext.BaseDirectory)
    .AddEnvironmentVariables();
builder.Logging.AddConfiguration(builder.Configuration.GetSection("Logging"));
builder.Logging.AddSimpleConsole(options => options.SingleLine = true);
if (debug)
{
    // Raises only categories starting with this prefix to Debug; other categories keep the levels
    // from the Logging section.
    builder.Logging.AddFilter("SYRENO", LogLevel.Debug);
}

builder.Services.AddUniversalProviders(builder.Configuration);

using var host = builder.Build();
// Starting the host is what logs the loaded definitions, and the services are then resolved from
// host.Services below.
await host.StartAsync();
if (words.Length == 0)
{
    await host.StopAsync();
    return 0;
}

string command = words[0], code = words[1];
// The file must hold a JSON object: AsObject throws on an array or a scalar.
JsonObject input = JsonNode.Parse(File.ReadAllText(words[2]))!.AsObject();
foreach (string pair in words.Skip(3))
{
    // Split with a limit of 2 keeps any further '=' in the value, so token=a=b sets token to
    // "a=b". A pair with no '=' has no parts[1] and throws.
    string[] parts = pair.Split('=', 2);
    // Assigning by key replaces or adds a top-level field only. A nested field is changed by
    // giving its whole parent object as JSON.
    input[parts[0]] = ParseOrText(parts[1]);
}

// Web defaults use camelCase names and read case-insensitively, so request files use the same
// spelling as the printed results.
var json = new JsonSerializerOptions(JsonSerializerDefaults.Web)
{
    WriteIndented = true,
    DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
};
json.Converters.Add(new JsonStringEnumConverter());
json.Converters.Add(new MoneyJson());
json.Converters.Add(new ActionJson());
json.Converters.Add(new TextJson<PaymentMethodCode>(text => new(text), value => value.Value));
json.Converters.Add(new TextJson<ProviderCode>(text => new(text), value => value.Value));
json.Converters.Add(new TextJson<Url>(text => new(text), value => value.Value));
json.Converters.Add(new TextJson<EmailAddress>(text => new(text), value => value.Value));
json.Converters.Add(new TextJson<CountryCode>(text => new(text), value => value.Value));
json.Converters.Add(new TextJson<BankCode>(text => new(text), value => value.Value));
// Unlike the other code types, currency goes through CurrencyCode.Create and takes the Value of
// its result.
json.Converters.Add(new TextJson<CurrencyCode>(text => CurrencyCode.Create(text).Value, value => value.Value));

// Each interface has one registration per provider. The one whose code text equals the argument
// exactly (case-sensitive) is used; if none does, the exception caught below is thrown.
T Find<T>(Func<T, ProviderCode> codeOf) => host.Services.GetServices<T>().FirstOrDefault(service => codeOf(service).Value == code)
    ?? throw new KeyNotFoundException($"No {typeof(T).Name} is registered for provider code '{code}'.");
// Deserializes the whole input object, overrides included, into the request type using the
// converters above.
T Read<T>() => input.Deserialize<T>(json)!;

object? result = null;
string? failure = null;
try
{
    // The check at the top lets only the five known commands through, so the default arm is always
    // proof.
    result = command switch
    {
        "payin" => await Find<IPayinExecutor>(x => x.ProviderCode).ExecuteAsync(Read<ExecuteRequest>(), default),
        "payout" => await Find<IPayoutExecutor>(x => x.ProviderCode).ExecutePayoutAsync(Read<PayoutExecuteRequest>(), default),
        "callback" => await Find<IPayinCallbackHandler>(x => x.ProviderCode).HandleCallbackAsync(Callback(input), default),
        "payout-callback" => await Find<IPayoutCallbackHandler>(x => x.ProviderCode).HandleCallbackAsync(Callback(input), default),
        _ => await Find<IPayinProofSubmitter>(x => x.ProviderCode).SubmitProofAsync(Read<PayinProofSubmitRequest>(), default),
    };
}
catch (KeyNotFoundException error)
{
    // Only a missing provider becomes a message; any other exception propagates out of the
    // program.
    failure = error.Message;
}

// Stopping and disposing the host flushes the log, so the answer prints after it.
await host.StopAsync();
host.Dispose();
// A null result is treated as a failure, and the program exits with 1.
if (result is null)
{
    Console.Error.WriteLine(failure);
    return 1;
}

// Serializing with the runtime type prints every property of the concrete result.
Console.WriteLine(JsonSerializer.Serialize(result, result.GetType(), json));
return 0;

// A callback as the host received it: the body as its text (an object is taken as its compact JSON).
static ProviderCallbackContext Callback(JsonObject input) => new()
{
    Body = input["body"] is JsonValue text ? text.GetValue<string>() : input["body"]?.ToJsonString(),
    Path = (string?)input["path"],
    Headers = input["headers"]?.Deserialize<Dictionary<string, string>>(),
    Query = input["query"]?.Deserialize<Dictionary<string, string>>(),
};

// A value that parses as JSON keeps that type, so amount=100 sets a number, while pay_123 becomes
// the string "pay_123".
static JsonNode? ParseOrText(string text)
{
    try { return JsonNode.Parse(text); }
    catch (JsonException) { return JsonValue.Create(text); }
}

/// <summary>A value type written as its text.</summary>
sealed class TextJson<T>(Func<string, T> make, Func<T, string> text) : JsonConverter<T>
{
    /// <summary>
    /// The text is handed to the factory given to the converter.
    /// </summary>
    public override T Read(ref Utf8JsonReader reader, Type type, JsonSerializerOptions options) => make(reader.GetString()!);

    public override void Write(Utf8JsonWriter writer, T value, JsonSerializerOptions options) => writer.WriteStringValue(text(value));
}

/// <summary>Money as {"amount": 100.00, "currency": "RUB"}.</summary>
sealed class MoneyJson : JsonConverter<Money>
{
    public override Money Read(ref Utf8JsonReader reader, Type type, JsonSerializerOptions options)
    {
        // Parsing the whole object into a node advances the reader past it, as the converter
        // contract requires, and lets the fields appear in any order.
        JsonNode node = JsonNode.Parse(ref reader)!;
        // The amount is read in major units, so {"amount": 100.00, "currency": "RUB"} means one
        // hundred of that currency.
        return Money.TryFromMajor(node["amount"]!.GetValue<decimal>(), CurrencyCode.Create((string?)node["currency"]).Value).Value;
    }

    public override void Write(Utf8JsonWriter writer, Money value, JsonSerializerOptions options)
    {
        writer.WriteStartObject();
        // Written back in major units, mirroring Read, so printed Money can be pasted into a
        // request.
        writer.WriteNumber("amount", value.ToMajor());
        writer.WriteString("currency", value.Currency.Value);
        writer.WriteEndObject();
    }
}

/// <summary>The payer's next action, written as what it is (details or a redirect).</summary>
sealed class ActionJson : JsonConverter<ProviderActionDto>
{
    /// <summary>
    /// Actions appear only in results, never in request files, so reading one is not supported.
    /// </summary>
    public override ProviderActionDto Read(ref Utf8JsonReader reader, Type type, JsonSerializerOptions options) => throw new NotSupportedException();

    /// <summary>
    /// Passing the runtime type writes the concrete action's own properties instead of only the
    /// base type's.
    /// </summary>
    public override void Write(Utf8JsonWriter writer, ProviderActionDto value, JsonSerializerOptions options) =>
        JsonSerializer.Serialize(writer, value, value.GetType(), options);
}
