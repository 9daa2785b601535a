using Microsoft.Extensions.Logging;

using SYRENO.Providers.Universal.Expressions;
using SYRENO.Providers.Universal.Logging;
using SYRENO.Providers.Universal.Runtime;

namespace SYRENO.Providers.Universal.Execution;

/// <summary>
/// The login a token flow opens with: the cached bearer, or a fresh one obtained and cached.
/// One place, so the flows do not each carry the cache dance.
/// </summary>
internal static class TokenLogin
{
    /// <summary>The bearer to send; <c>null</c> when none could be obtained.</summary>
    public static async Task<string?> GetAsync(ProviderPlan plan, TokenCache tokens, TimeProvider time,
        ILogger logger, ProviderCaller caller, string accountName, ICallValues values, bool force,
        CancellationToken cancellationToken)
    {
        // A definition with no token step has no bearer to give.
        TokenPlan? token = plan.Auth.Token;
        if (token is null)
        {
            return null;
        }

        // Forcing drops the cached token first, so a refused bearer is never handed out again.
        if (force)
        {
            tokens.Invalidate(accountName);
        }
        else
        {
            string? cached = tokens.Get(accountName, time.GetUtcNow());
            if (cached is not null)
            {
                return cached;
            }
        }

        // The token request itself goes out with no auth, since it is the call that obtains the
        // auth.
        ProviderCall reply = await caller.SendAsync(token.Request, values, AuthPlan.None,
            plan.RequestSignature, cancellationToken).ConfigureAwait(false);
        string? obtained = token.Token.Read(reply.ToMessage(token.Request.Path.Source));
        // A reply with no token is logged with its status and yields null; nothing is cached.
        if (string.IsNullOrWhiteSpace(obtained))
        {
            EngineLogs.TokenNotIssued(logger, plan.Code.Value, reply.StatusCode);
            return null;
        }

        // The definition's fixed lifetime holds unless the reply names a positive expiry in
        // seconds.
        TimeSpan lifetime = token.Lifetime;
        if (token.ExpiresIn is not null)
        {
            if (Amounts.TryParse(token.ExpiresIn.Read(reply.ToMessage(token.Request.Path.Source)), out decimal seconds)
                && seconds > 0)
            {
                lifetime = TimeSpan.FromSeconds((double)seconds);
            }
        }

        // The clock is read again after the reply, so time spent on the call does not shorten the
        // cached lifetime.
        tokens.Set(accountName, obtained, lifetime, time.GetUtcNow());
        return obtained;
    }
}
