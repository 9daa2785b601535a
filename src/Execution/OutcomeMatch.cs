/*
 * Finds the first outcome rule that matches a provider message and turns that match, or a status
 * outside 2xx, into a refusal.
 */
namespace SYRENO.Providers.Universal.Execution;

using SYRENO.Providers.Universal.Runtime;
using SYRENO.ShardController.ProviderAdapter.Enums;

internal readonly record struct OutcomeMatch(OutcomeRule Rule, string Code)
{
    public bool Accepted => Rule.Result == ProviderResultType.Accepted;

    /// <summary>
    /// Rules are tried in list order, and the first match ends the search. An accepted rule carries
    /// an empty code; any other rule reads its code from the message and falls back to
    /// Errors.ApiRefused when that code is blank.
    /// </summary>
    public static OutcomeMatch? First(
        IReadOnlyList<OutcomeRule> rules,
        in Expressions.MessageContext message)
    {
        foreach (var rule in rules)
        {
            if (!rule.When.Matches(message))
            {
                continue;
            }

            if (rule.Result == ProviderResultType.Accepted)
            {
                return new OutcomeMatch(rule, string.Empty);
            }

            var code = rule.ReadCode(message);
            return new OutcomeMatch(rule, string.IsNullOrWhiteSpace(code) ? Errors.ApiRefused : code);
        }

        return null;
    }

    /// <summary>
    /// A non-accepted match wins. Its message is taken first, then the provider text, then
    /// refusedText, and it counts as declined only for Declined rules. Otherwise any status outside
    /// 200–299 refuses as an HTTP error, even after an accepted match. Null means the call may
    /// proceed.
    /// </summary>
    public static Refusal? Refusing(OutcomeMatch? matched, int statusCode, string? providerText, string refusedText)
    {
        if (matched is { } hit && !hit.Accepted)
        {
            return new Refusal(hit.Code, hit.Rule.Message ?? providerText ?? refusedText, hit.Rule.Result == ProviderResultType.Declined, hit.Rule);
        }

        if (statusCode > 299 || statusCode < 200)
        {
            return new Refusal(Errors.ApiHttpError, providerText ?? $"Provider answered HTTP {statusCode}", false, null);
        }

        return null;
    }
}
