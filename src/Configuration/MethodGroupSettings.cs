using Microsoft.Extensions.Configuration;

namespace SYRENO.Providers.Universal.Configuration;

/// <summary>
/// One money, one country, one details type, and the operators under it.
/// </summary>
internal sealed record MethodGroupSettings
{
    public string Currency { get; init; } = string.Empty;
    public string Country { get; init; } = string.Empty;
    public string Iso { get; init; } = string.Empty;
    /// <summary>
    /// Matched without regard to case: Card, Phone or BankAccount.
    /// </summary>
    public string DetailsType { get; init; } = string.Empty;
    /// <summary>
    /// What prefixes the details type in the method code.
    /// </summary>
    public string Family { get; init; } = string.Empty;
    /// <summary>
    /// The provider ids whose method takes an empty Details. Optional.
    /// </summary>
    public IConfigurationSection? Push { get; init; }
    /// <summary>
    /// The request body per provider id.
    /// </summary>
    public IConfigurationSection? Body { get; init; }
    /// <summary>
    /// Per operator, its provider ids, each with an optional minimum and maximum.
    /// </summary>
    public IConfigurationSection? Operators { get; init; }
}
