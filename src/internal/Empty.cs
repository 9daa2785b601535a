namespace SYRENO.Providers.Universal.@internal;

/// <summary>Shared empty values, so defaults never allocate and are never null.</summary>
internal static class Empty
{
    /// <summary>An empty map whose lookups ignore case, like the configuration it stands for.</summary>
    public static IReadOnlyDictionary<string, string> Strings { get; } =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
}
