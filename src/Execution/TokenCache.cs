using System.Collections.Concurrent;

namespace SYRENO.Providers.Universal.Execution;

/// <summary>
/// The access tokens definitions obtain, kept per credential set and reused until just before
/// they lapse.
/// </summary>
internal sealed class TokenCache
{
    /// <summary>
    /// Tokens are treated as lapsed this long before the provider says, so one is not sent just as
    /// it expires.
    /// </summary>
    private static readonly TimeSpan Safety = TimeSpan.FromMinutes(1);

    /// <summary>
    /// Account keys ignore case, so "Main" and "main" share one token.
    /// </summary>
    private readonly ConcurrentDictionary<string, Entry> _entries =
        new ConcurrentDictionary<string, Entry>(StringComparer.OrdinalIgnoreCase);

    /// <summary>The token for an account while it is still usable; <c>null</c> when none is.</summary>
    public string? Get(string account, DateTimeOffset now) =>
        _entries.TryGetValue(account, out Entry? entry) && entry.ExpiresAt > now ? entry.Token : null;

    /// <summary>Stores a token fetched just now, good for <paramref name="lifetime"/>.</summary>
    public void Set(string account, string token, TimeSpan lifetime, DateTimeOffset now)
    {
        // A lifetime no longer than the safety margin would already be lapsed on arrival, so any
        // older token is dropped and nothing is stored.
        if (lifetime <= Safety)
        {
            _entries.TryRemove(account, out _);
            return;
        }

        // A 3600-second lifetime fetched at 12:00 is served until 12:59.
        _entries[account] = new Entry(token, now + lifetime - Safety);
    }

    /// <summary>Forgets a token, after the provider refused it.</summary>
    public void Invalidate(string account) => _entries.TryRemove(account, out _);

    private sealed record Entry(string Token, DateTimeOffset ExpiresAt);
}
