namespace SYRENO.Providers.Universal.Configuration;

/// <summary>
/// Result of loading the provider definitions: which YAML roots were
/// interpreted successfully and which were not.
///
/// Lists the problems with a provider YAML rather than failing the process, so
/// one broken definition does not take down every other provider's routes. The
/// bootstrap can log <see cref="Problems"/> and carry on.
/// </summary>
public sealed class ProviderDefinitionReport
{
    /// <summary>
    /// Internal, so only this assembly builds a report; the lists are kept as passed, not copied,
    /// so the loader must not mutate them afterwards.
    /// </summary>
    internal ProviderDefinitionReport(
        IReadOnlyList<string> loaded,
        IReadOnlyList<string> problems)
    {
        // IsClean reads Problems.Count, so a null problems list would throw there; pass an empty
        // list when nothing failed.
        Loaded = loaded;
        Problems = problems;
    }

    /// <summary>Names of the YAML roots that were interpreted cleanly.</summary>
    public IReadOnlyList<string> Loaded { get; }

    /// <summary>Human-readable description of each YAML that raised during loading, validation, or interpretation.</summary>
    public IReadOnlyList<string> Problems { get; }

    /// <summary>True when every YAML was interpreted without a problem.</summary>
    public bool IsClean => Problems.Count == 0;
}
