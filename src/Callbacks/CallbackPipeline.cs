/*
 * Turns one incoming provider callback into a CallbackEvent. Handle picks the path and reads the
 * payload as form pairs, query pairs or JSON. It then builds one MessageContext and passes it by
 * reference first to Verify, which checks the signature and its timestamp, and then to Read, which
 * pulls out the payment and attempt ids, status, time, amount and error. Verify and Read report a
 * rejected callback as an Unknown event carrying an error code, not as an exception. The plans
 * given to the constructor decide which selectors, status map and keys apply.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Logging;
using SYRENO.Finance;
using SYRENO.ShardController.ProviderAdapter.Models.Callback;
using SYRENO.Providers.Universal.Execution;
using SYRENO.Providers.Universal.Expressions;
using SYRENO.Providers.Universal.Logging;
using SYRENO.Providers.Universal.Runtime;
using SYRENO.Providers.Universal.Services;

namespace SYRENO.Providers.Universal.Callbacks;

/// <summary>
/// Holds only the plans, the clock and the logger, and never changes them. Each call builds its own
/// MessageContext and CallbackValues, so no per-callback state is kept between calls.
/// </summary>
internal sealed class CallbackPipeline
{
    private readonly ProviderPlan _plan;
    private readonly CallbackPlan _callback;
    private readonly SignaturePlan _signature;
    private readonly TimeProvider _time;
    private readonly ILogger _logger;

    public CallbackPipeline(ProviderPlan plan, CallbackPlan callback, TimeProvider time, ILogger logger, SignaturePlan signature)
    {
        _plan = plan;
        _callback = callback;
        _signature = signature;
        _time = time;
        _logger = logger;
    }

    public CallbackEvent Handle(ProviderCallbackContext callback, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(callback);
        cancellationToken.ThrowIfCancellationRequested();

        // The body is masked and logged only when Debug is enabled, so masking costs nothing
        // otherwise.
        if (_logger.IsEnabled(LogLevel.Debug))
        {
            var body = _plan.Masker.Mask(callback.Body);
            EngineLogs.CallbackBody(_logger, _plan.Code.Value, body);
        }

        // A blank path from the host is replaced by the configured fallback, which signature
        // templates may then render.
        var path = string.IsNullOrWhiteSpace(callback.Path) ? _callback.PathFallback : callback.Path;
        // Headers are copied into a case-insensitive dictionary, so plan header names match
        // however the host cased them.
        var message = new MessageContext(ReadPayload(callback), callback.Body, IgnoringCase(callback.Headers), callback.Query, path);

        // Verification runs before any field is read, so a rejected callback never yields a
        // Received event.
        var rejected = Verify(in message, callback);
        if (rejected is not null)
        {
            return rejected;
        }

        return Read(in message, callback.Body);
    }

    private CallbackEvent Read(in MessageContext message, string? body)
    {
        var plan = _callback;

        var providerPaymentId = plan.ProviderPaymentId?.Read(message) ?? string.Empty;
        var status = (plan.Status?.Read(message) ?? string.Empty).Trim();
        var subStatus = (plan.SubStatus?.Read(message) ?? string.Empty).Trim();
        // combined (joined with "/") is the status-map key, and whole (joined with ":") is what
        // gets reported. For example, "FAILED" with sub-status "EXPIRED" gives "FAILED/EXPIRED"
        // and "FAILED:EXPIRED"; with no sub-status, both are "FAILED".
        var combined = string.IsNullOrWhiteSpace(subStatus) ? status : status + "/" + subStatus;
        var whole = string.IsNullOrWhiteSpace(subStatus) ? status : status + ":" + subStatus;

        if (plan.RequireProviderPaymentId && string.IsNullOrWhiteSpace(providerPaymentId))
        {
            return CallbackEvents.Unknown(_plan.Code, Errors.CallbackProviderPaymentIdMissing,
                $"{plan.ProviderPaymentId?.Source ?? "ProviderPaymentId"} is empty, and this provider sends it on every callback", body, _time.GetUtcNow());
        }

        // Guid.TryParse fails on null, so with no AttemptId selector attemptId stays Guid.Empty
        // and nothing is refused. A selector whose value is not a GUID is refused unless plain ids
        // are allowed and a payment id is present. In that case Guid.Empty is reported and the
        // payment id alone identifies the payment.
        if (!Guid.TryParse(plan.AttemptId?.Read(message), out var attemptId) && plan.AttemptId is not null)
        {
            if (!plan.AllowPlainAttemptId || string.IsNullOrWhiteSpace(providerPaymentId))
            {
                return CallbackEvents.Unknown(_plan.Code, Errors.CallbackAttemptIdNotParsed, plan.AttemptId.Source + " is not an attempt identifier", body, _time.GetUtcNow());
            }

            attemptId = Guid.Empty;
        }

        // The exact combined key is tried first, then the bare status, but only when a sub-status
        // existed, since otherwise the two keys are equal. An unmapped status is logged and typed
        // Unknown, but the event is still Received with its other fields.
        if (!plan.StatusMap.TryGetValue(combined, out var type)
            && (string.IsNullOrWhiteSpace(subStatus) || !plan.StatusMap.TryGetValue(status, out type)))
        {
            EngineLogs.CallbackUnknownStatus(_logger, _plan.Code.Value, providerPaymentId, whole);
            type = CallbackEventType.Unknown;
        }

        // Falls back to the second selector when the first is missing or unreadable; occurredAt
        // stays null when neither parses.
        var occurredAt = Timestamps.ParseAny(plan.OccurredAt?.Read(message))
            ?? Timestamps.ParseAny(plan.OccurredAtFallback?.Read(message));

        // The occurrence time goes in as Unix seconds text, so the event-id template can render
        // it. It is empty when no time was read.
        var values = new CallbackValues(_plan, message, timestamp: occurredAt is null ? string.Empty : occurredAt.Value.ToUnixTimeSeconds().ToString(CultureInfo.InvariantCulture), plan.OccurredAtFormat)
        {
            ProviderPaymentId = providerPaymentId,
            Status = whole,
            AttemptId = attemptId,
        };

        // A null EventId means the plan has no event-id template.
        var eventId = plan.EventId?.Render(values);

        return CallbackEvents.Received(
            _plan.Code,
            providerPaymentId,
            attemptId,
            type,
            whole,
            body,
            _time.GetUtcNow(),
            eventId,
            occurredAt,
            ReadProcessedAmount(plan, message),
            MessageReads.ReadText(plan.ErrorCode, message) ?? plan.ErrorCodeLiteral,
            MessageReads.ReadText(plan.ErrorMessage, message));
    }

    /// <summary>
    /// Takes the amount from the primary selector, else from the fallback, and the currency from
    /// its selector, else from the literal. The result is null when there is no amount, no
    /// currency, or an invalid currency code. Example: amount "150.00" with a literal of "EUR"
    /// gives Money in the plan's AmountUnit.
    /// </summary>
    private static Money? ReadProcessedAmount(CallbackPlan plan, in MessageContext message)
    {
        decimal amount;

        if (!TryReadAmount(plan.Amount, message, out amount) && !TryReadAmount(plan.AmountFallback, message, out amount))
        {
            return null;
        }

        var currency = plan.Currency?.Read(message);

        if (string.IsNullOrWhiteSpace(currency))
        {
            currency = plan.CurrencyLiteral;
        }

        if (string.IsNullOrWhiteSpace(currency))
        {
            return null;
        }

        var code = CurrencyCode.Create(currency);

        return code.IsFailure ? null : ProviderMoney.From(amount, code.Value, plan.AmountUnit);
    }

    private static bool TryReadAmount(ValueSelector? selector, in MessageContext message, out decimal amount)
    {
        if (selector is not null && Amounts.TryParse(selector.Read(message), out amount))
        {
            return true;
        }

        // Zero is assigned so the out parameter is always set on failure.
        amount = 0m;

        return false;
    }

    /// <summary>
    /// Form and Query fall back to JSON parsing of the body when their pairs come back null, which
    /// happens for an empty source or a body containing '{'.
    /// </summary>
    private JsonNode? ReadPayload(ProviderCallbackContext callback) => _callback.Format switch
    {
        PayloadFormat.Form => ParseForm(callback.Body) ?? Parse(callback.Body),
        PayloadFormat.Query => FromPairs(callback.Query) ?? Parse(callback.Body),
        _ => Parse(callback.Body),
    };

    private static Dictionary<string, string>? IgnoringCase(IReadOnlyDictionary<string, string>? headers)
    {
        if (headers is null)
        {
            return null;
        }

        // Keys that differ only in case collapse, and the later value wins.
        var copy = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        foreach (var (name, value) in headers)
        {
            copy[name] = value;
        }

        return copy;
    }

    private static JsonObject? ParseForm(string? body)
    {
        // A body that is blank or contains '{' is not read as form pairs, which lets ReadPayload
        // fall back to JSON.
        if (string.IsNullOrWhiteSpace(body) || body.Contains('{', StringComparison.Ordinal))
        {
            return null;
        }

        var pairs = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        foreach (var pair in body.Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var split = pair.IndexOf('=', StringComparison.Ordinal);
            var name = split < 0 ? pair : pair[..split];
            var value = split < 0 ? string.Empty : pair[(split + 1)..];

            // '+' becomes a space before unescaping, so an encoded %2B survives as a plus.
            // Example: "a=1&b=x+y%21&c" gives a="1", b="x y!" and c="". A repeated key keeps its
            // last value.
            pairs[Uri.UnescapeDataString(name.Replace('+', ' '))] = Uri.UnescapeDataString(value.Replace('+', ' '));
        }

        return FromPairs(pairs);
    }

    private static JsonObject? FromPairs(IReadOnlyDictionary<string, string>? pairs)
    {
        // Returning null for no pairs is what triggers the JSON fallback in ReadPayload.
        if (pairs is null || pairs.Count == 0)
        {
            return null;
        }

        var obj = JsonBodies.Object();

        foreach (var (key, value) in pairs)
        {
            obj[key] = value;
        }

        return obj;
    }

    private static JsonNode? Parse(string? body) => JsonBodies.Parse(body);

    /// <summary>
    /// Returns null to accept the callback, or a rejection event. The checks run in order: enabled,
    /// key present, signature present, accounts tried, then freshness.
    /// </summary>
    private CallbackEvent? Verify(in MessageContext message, ProviderCallbackContext callback)
    {
        var plan = _signature;

        if (!plan.Enabled)
        {
            return null;
        }

        // With no key of either kind nothing can be checked: an optional signature lets the
        // callback pass unverified, a required one refuses it.
        if (plan.Key is null && plan.PublicKey is null)
        {
            return plan.Required
                ? CallbackEvents.Unknown(_plan.Code, Errors.CallbackSignatureMismatch, "Callback signature cannot be checked: no key is set", callback.Body, _time.GetUtcNow())
                : null;
        }

        var carried = ReadSignature(plan, message, out var timestamp);

        if (string.IsNullOrWhiteSpace(carried))
        {
            if (!plan.Required)
            {
                return null;
            }

            EngineLogs.CallbackSignatureMissing(_logger, _plan.Code.Value);

            return CallbackEvents.Unknown(_plan.Code, Errors.CallbackSignatureMissing, "Callback carries no signature", callback.Body, _time.GetUtcNow());
        }

        // OmitQuery names the query parameter carrying the signature, so a canonical query
        // rendered for the base leaves it out.
        var values = new CallbackValues(_plan, message, timestamp, plan.TimestampFormat) { OmitQuery = plan.QueryParameter };
        // With AllAccounts, each configured account is tried and the first that matches wins;
        // otherwise only the first account is used.
        IEnumerable<IReadOnlyDictionary<string, string>> accounts = plan.AllAccounts ? _plan.Accounts.Values : new[] { PlanAccounts.First(_plan) };
        var accepted = false;

        foreach (var account in accounts)
        {
            values.Account = account;

            if (Accepts(plan, values, carried))
            {
                accepted = true;
                break;
            }
        }

        if (!accepted)
        {
            EngineLogs.CallbackSignatureMismatch(_logger, _plan.Code.Value, callback.Path ?? string.Empty);

            return CallbackEvents.Unknown(_plan.Code, Errors.CallbackSignatureMismatch, "Callback signature does not match", callback.Body, _time.GetUtcNow());
        }

        // Freshness is checked only after the signature matched, and a zero or negative window
        // turns the check off.
        if (plan.Freshness <= TimeSpan.Zero)
        {
            return null;
        }

        // Moment parses the timestamp read alongside the signature, not the OccurredAt field.
        var moment = values.Moment;

        if (moment is null)
        {
            return CallbackEvents.Unknown(_plan.Code, Errors.CallbackStale, "Callback carries no readable timestamp, and the signature covers one", callback.Body, _time.GetUtcNow());
        }

        var age = _time.GetUtcNow() - moment.Value;

        // The window is symmetric. With 300 seconds, a timestamp 400 seconds old is stale and
        // reported as "400 seconds old", while one 200 seconds ahead (age -200) passes.
        if (age <= plan.Freshness && age >= -plan.Freshness)
        {
            return null;
        }

        EngineLogs.CallbackStale(_logger, _plan.Code.Value, (long)Math.Abs(age.TotalSeconds), (long)plan.Freshness.TotalSeconds);

        return CallbackEvents.Unknown(_plan.Code, Errors.CallbackStale, $"Callback is {(long)Math.Abs(age.TotalSeconds)} seconds old", callback.Body, _time.GetUtcNow());
    }

    private static bool Accepts(SignaturePlan plan, CallbackValues values, string carried)
    {
        // Static compares the rendered key itself with the carried value. A public key means
        // verification, and otherwise the signature is recomputed with the secret key and compared
        // in the plan's encoding.
        if (plan.Algorithm == SignatureAlgorithm.Static)
        {
            return Signatures.MatchesExactly(plan.Key?.Render(values), carried);
        }

        if (plan.PublicKey is not null)
        {
            return Signatures.Verify(plan.Algorithm, plan.Encoding, plan.Base!.Render(values), plan.PublicKey.Render(values), carried);
        }

        var produced = Signatures.Compute(plan.Algorithm, plan.Encoding, plan.Base!.Render(values), plan.Key!.Render(values), plan.KeyEncoding);

        return Signatures.Matches(plan.Encoding, produced, carried);
    }

    /// <summary>The carried signature — whole, or in the named part of a <c>name=value</c> header — and the clock that signed it.</summary>
    private string? ReadSignature(SignaturePlan plan, in MessageContext message, out string timestamp)
    {
        timestamp = string.Empty;

        string? raw = null;

        // Only one source is read: the header, else the query parameter, else the body field. A
        // source is skipped when its plan name is unset or the message lacks that collection.
        if (plan.Header is not null && message.Headers is not null)
        {
            message.Headers.TryGetValue(plan.Header, out raw);
        }
        else if (plan.QueryParameter is not null && message.Query is not null)
        {
            message.Query.TryGetValue(plan.QueryParameter, out raw);
        }
        else if (plan.BodyFieldPath is not null)
        {
            raw = plan.BodyFieldPath.Read(message);
        }

        var carried = raw;

        // When the format template matches, for example "t={timestamp},v1={signature}", the named
        // parts replace the raw value. A match without a signature part leaves carried null, which
        // counts as missing. A non-match keeps the whole raw value.
        if (plan.HeaderFormat is not null && TemplateMatcher.TryMatch(plan.HeaderFormat, raw, out var parts))
        {
            if (parts.TryGetValue("timestamp", out var inner))
            {
                timestamp = inner;
            }

            carried = parts.TryGetValue("signature", out var part) ? part : null;
        }

        // The separate timestamp header is consulted only when the format supplied no timestamp.
        if (timestamp.Length == 0 && plan.TimestampHeader is not null && message.Headers is not null && message.Headers.TryGetValue(plan.TimestampHeader, out var header))
        {
            timestamp = header;
        }

        return carried;
    }
}
