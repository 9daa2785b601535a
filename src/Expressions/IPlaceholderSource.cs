namespace SYRENO.Providers.Universal.Expressions;

/// <summary>Resolves placeholders to their values.</summary>
internal interface IPlaceholderSource
{
    /// <summary>
    /// False when the placeholder has no value here.
    /// </summary>
    bool TryGet(Placeholder placeholder, out string value);
}
