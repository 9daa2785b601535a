namespace SYRENO.Providers.Universal.Configuration;

/// <summary>
/// How an outgoing call carries its credential; values are templates such as <c>{account.ApiKey}</c>.
/// </summary>
public sealed record AuthSettings
{
    /// <summary>None, Bearer, Header, Basic, Query or Token.</summary>
    public string Kind { get; init; } = "None";

    public string Header { get; init; } = string.Empty;

    public string Value { get; init; } = string.Empty;

    public string User { get; init; } = string.Empty;

    public string Password { get; init; } = string.Empty;

    public IReadOnlyDictionary<string, string> Query { get; init; } = Empty.Strings;

    /// <summary>The login call of the Token kind.</summary>
    public TokenSettings Token { get; init; } = new();
}
