/*
 * Groups separate signature setups for requests and for payin and payout callbacks.
 */
namespace SYRENO.Providers.Universal.Configuration;

public sealed record SigningSettings
{
    public SignatureSettings Request { get; init; } = new();
    public SignatureSettings PayinCallback { get; init; } = new();
    public SignatureSettings PayoutCallback { get; init; } = new();
}
