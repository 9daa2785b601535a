namespace SYRENO.Providers.Universal.Configuration;

/// <summary>Where a credential comes from this time.</summary>
internal interface ISecretSource
{
    /// <summary>True when the source carries the value. An empty value is a value.</summary>
    bool TryGet(string name, out string? value);
}
