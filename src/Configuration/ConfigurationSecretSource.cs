using Microsoft.Extensions.Configuration;

namespace SYRENO.Providers.Universal.Configuration;

/// <summary>Host configuration as the universal provider's secret source.</summary>
internal sealed class ConfigurationSecretSource : ISecretSource
{
    private readonly IConfiguration _configuration;

    /// <summary>Binds the source to the host configuration.</summary>
    public ConfigurationSecretSource(IConfiguration configuration)
    {
        ArgumentNullException.ThrowIfNull(configuration);
        _configuration = configuration;
    }

    /// <summary>Reads one name. A missing or blank value is an absence.</summary>
    public bool TryGet(string name, out string? value)
    {
        string? found = _configuration[name];
        // A whitespace-only value is treated the same as a missing one.
        if (string.IsNullOrWhiteSpace(found))
        {
            // On a miss the out value is set to empty rather than null, so callers should use the
            // return value to tell whether a secret was found.
            value = string.Empty;
            return false;
        }

        value = found;
        return true;
    }
}
