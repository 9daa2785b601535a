/*
 * Adds token and expiry paths, a cache duration defaulting to 0, and refresh-on-unauthorized,
 * defaulting on.
 */
namespace SYRENO.Providers.Universal.Configuration;

public sealed record TokenSettings : CallSettings
{
    public string TokenPath { get; init; } = string.Empty;
    public string ExpiresInPath { get; init; } = string.Empty;
    public int CacheSeconds { get; init; }
    public bool RefreshOnUnauthorized { get; init; } = true;
}
