using SYRENO.Providers.Universal.Execution;
using SYRENO.Providers.Universal.Expressions;
using SYRENO.Providers.Universal.Runtime;

namespace SYRENO.Providers.Universal.Callbacks;

/// <summary>
/// Placeholder values for callback templates. Account is mutable so one instance can be reused
/// across candidate accounts during verification.
/// </summary>
internal sealed class CallbackValues : IPlaceholderSource
{
    private static readonly IReadOnlyDictionary<string, string> Empty = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

    public CallbackValues(ProviderPlan plan, in MessageContext message, string timestamp, TimestampKind timestampFormat)
    {
        Plan = plan;
        Message = message;
        Timestamp = timestamp;
        _timestampFormat = timestampFormat;
        // Starts with an empty case-insensitive account, so credential lookups return empty until
        // an account is set.
        Account = Empty;
    }

    private readonly TimestampKind _timestampFormat;

    public ProviderPlan Plan { get; }

    public MessageContext Message { get; }

    /// <summary>The carried timestamp, as text.</summary>
    public string Timestamp { get; }

    /// <summary>The account the signature is checked under.</summary>
    public IReadOnlyDictionary<string, string> Account { get; set; }

    public Guid AttemptId { get; set; }

    public string ProviderPaymentId { get; set; } = string.Empty;

    public string Status { get; set; } = string.Empty;

    /// <summary>The carried timestamp, read as one.</summary>
    public DateTimeOffset? Moment => Timestamps.Parse(Timestamp, _timestampFormat);

    public string RawBody => Message.RawBody ?? string.Empty;

    /// <summary>Resolves a placeholder through the callback rows of <see cref="PlaceholderCatalog"/>.</summary>
    public bool TryGet(Placeholder placeholder, out string value)
        => PlaceholderCatalog.TryResolve(this, placeholder, static entry => entry.Callback, out value);

    /// <summary>The account under the placeholder's own name — rebuilt in its own shape when it has one.</summary>
    public string Credential(Placeholder placeholder) => Account.TryGetValue(PlaceholderCatalog.Field(placeholder), out var raw)
        ? ValueFormats.Credential(raw, placeholder.Modifier)
        : string.Empty;

    public string Header(string name) => Message.Headers is not null && Message.Headers.TryGetValue(name, out var value) ? value : string.Empty;

    public string QueryParameter(string name) => Message.Query is not null && Message.Query.TryGetValue(name, out var value) ? value : string.Empty;

    /// <summary>The path the callback carried; <c>with-query</c> gets its query back.</summary>
    public string Path(string modifier)
    {
        var path = Message.Path ?? string.Empty;

        if (modifier == "with-query" && Message.Query is { Count: > 0 } query)
        {
            // Pairs are joined in dictionary order without escaping.
            path += "?" + string.Join('&', query.Select(pair => pair.Key + "=" + pair.Value));
        }

        return path;
    }

    public string Query(string modifier)
    {
        // A canonical query modifier may name an account field whose value takes part in the
        // build; the signature parameter itself is left out through OmitQuery.
        if (QueryCanon.TryParse(modifier, out var credential))
        {
            string? secret = null;

            if (credential is not null)
            {
                Account.TryGetValue(credential, out secret);
            }

            return QueryCanon.Build(Message.Query, OmitQuery, credential, secret);
        }

        // Without a canonical modifier, the query is joined as-is with no escaping, and the
        // signature parameter is included.
        return Message.Query is null ? string.Empty : string.Join('&', Message.Query.Select(pair => pair.Key + "=" + pair.Value));
    }

    /// <summary>The query parameter carrying the signature itself — excluded from the data it signs.</summary>
    public string? OmitQuery { set; get; }
}
