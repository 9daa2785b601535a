/*
 * Holds a terminal's provider method, account and amount bounds; the bounds default to 0.
 */
namespace SYRENO.Providers.Universal.Configuration;

public sealed record TerminalSettings
{
    public string ProviderMethod { get; init; } = string.Empty;
    public decimal MinAmount { get; init; }
    public decimal MaxAmount { get; init; }
    public string Account { get; init; } = string.Empty;
}
