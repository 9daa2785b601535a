namespace SYRENO.Providers.Universal.Runtime;

/// <summary>
/// How one method is checked after the fact.
///
/// A proof carries its own request and its own outcome rules, apart from the ones the
/// create carries.
/// </summary>
internal sealed class ProofPlan
{
    /// <summary>
    /// A proof issues its own call rather than reusing the create request.
    /// </summary>
    public required RequestPlan Request { get; init; }

    public required IReadOnlyList<OutcomeRule> Outcome { get; init; }
}
