namespace SYRENO.Providers.Universal.Runtime;

/// <summary>
/// A terminal definition: its provider method, amount envelope and declared account.
/// </summary>
sealed class TerminalPlan
{
    public required string ProviderMethod { get; init; }
    public decimal? MinAmount { get; init; }
    public decimal? MaxAmount { get; init; }
    public IReadOnlyDictionary<string, string>? Account { get; init; }
    public string AccountName { get; init; } = string.Empty;

    /// <summary>
    /// A missing bound leaves that side open and both bounds are inclusive: with MinAmount 100 and
    /// no MaxAmount, 100 and 1000000 pass and 99.99 fails.
    /// </summary>
    public bool Accepts(decimal amount) =>
        (MinAmount is not { } minimum || amount >= minimum)
        && (MaxAmount is not { } maximum || amount <= maximum);
}
