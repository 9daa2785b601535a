namespace SYRENO.Providers.Universal.Runtime;

/// <summary>Where a call's random values come from.</summary>
internal interface IEntropy
{
    /// <summary>One value in <c>[0, maxExclusive)</c>.</summary>
    int Next(int maxExclusive);

    /// <summary>One value in <c>[minInclusive, maxExclusive)</c>.</summary>
    int Next(int minInclusive, int maxExclusive);

    /// <summary>A fresh unique value.</summary>
    Guid NewGuid();
}
