using SYRENO.Providers.Universal.Expressions;

namespace SYRENO.Providers.Universal.Runtime;

/// <summary>
/// How an outgoing call carries its credential. The values are templates over the call's values,
/// so a credential is written as <c>{account.ApiKey}</c> and a login token as <c>{token}</c>.
/// </summary>
internal sealed class AuthPlan
{
    /// <summary>A call that carries no credential, such as the login call itself.</summary>
    public static AuthPlan None { get; } = new() { Kind = AuthKind.None };

    public required AuthKind Kind { get; init; }

    /// <summary>The login step whose token the call carries. Set only for <see cref="AuthKind.Token"/>.</summary>
    public TokenPlan? Token { get; init; }

    /// <summary>The header a Header or Token credential travels in.</summary>
    public string? Header { get; init; }

    /// <summary>The bearer token, or the header's value; for Token, the header's value when not "Bearer {token}".</summary>
    public ValueTemplate? Value { get; init; }

    /// <summary>The Basic user.</summary>
    public ValueTemplate? User { get; init; }

    /// <summary>The Basic password.</summary>
    public ValueTemplate? Password { get; init; }

    /// <summary>The pairs a Query credential adds to the request query.</summary>
    public IReadOnlyDictionary<string, ValueTemplate> Query { get; init; } = new Dictionary<string, ValueTemplate>();
}
