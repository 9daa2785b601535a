using Microsoft.Extensions.Configuration;

namespace SYRENO.Providers.Universal.Extensions;

/// <summary>Configuration sources for vendor JSON overlay files.</summary>
public static class ConfigurationBuilderExtensions
{
    public const string DefaultFolder = "overlays";

    /// <summary>
    /// Adds every <c>*.json</c> file of a folder (case-insensitive name order), each as optional and
    /// reloadable — an edited provider definition is picked up without restarting the host. With a
    /// null/whitespace folder or a missing directory the method is a no-op.
    /// </summary>
    public static IConfigurationBuilder AddUniversalOverlays(this IConfigurationBuilder builder, string? contentRoot = null, string? folder = DefaultFolder)
    {
        ArgumentNullException.ThrowIfNull(builder);

        if (string.IsNullOrWhiteSpace(folder))
        {
            return builder;
        }

        // A relative folder resolves against the content root, or the process working directory
        // when no root is given.
        var directory = Path.Combine(contentRoot ?? Directory.GetCurrentDirectory(), folder);
        if (!Directory.Exists(directory))
        {
            return builder;
        }

        // Files load in name order, and later files override earlier keys, so a file named
        // "b.json" wins over one named "a.json".
        foreach (var path in Directory.GetFiles(directory, "*.json", SearchOption.TopDirectoryOnly).OrderBy(path => path, StringComparer.OrdinalIgnoreCase))
        {
            // Optional, so a file deleted after enumeration does not fail the build.
            builder.AddJsonFile(path, optional: true, reloadOnChange: true);
        }

        return builder;
    }
}
