/*
 * Decides whether a payin or payout request carries the data the provider needs, using named
 * checks that configuration switches on by name. Each check pairs a test that the data is missing,
 * given the request, the method plan and the provider plan, with a builder for the error response
 * sent back. Check walks the configured names in order and returns the first refusal, or null when
 * nothing is missing. Names and Knows give the recognised names, so configured names can be listed
 * and tested against the same case-insensitive rule.
 */
namespace SYRENO.Providers.Universal.Execution;

/// <summary>
/// Holds only immutable lists and pure lambdas, so it has no state to share or reset between calls.
/// </summary>
internal static class Requirements
{
    /// <summary>
    /// Payin checks. The IP and name checks fail only when the request lacks the value and the
    /// provider plan has no non-empty pool for the method's country. Name counts as missing only
    /// when both Name and Surname are blank, so a surname alone passes. integerAmount passes zero
    /// allowed decimal places for the major-unit amount and quotes that amount in its message.
    /// </summary>
    public static IReadOnlyList<Requirement<ShardController.ProviderAdapter.Models.ExecuteRequest>> Payin { get; } =
    [
        new(
            "clientId",
            (request, _, _) => string.IsNullOrWhiteSpace(request.ClientInfo?.ClientId),
            (_, _, _) => Services.ExecuteResponses.Error(
                Errors.ClientIdMissing,
                "Request carries no ClientInfo.ClientId, which the provider requires")),
        new(
            "clientEmail",
            (request, _, _) => string.IsNullOrWhiteSpace(request.ClientInfo?.Email?.Value),
            (_, _, _) => Services.ExecuteResponses.Error(
                Errors.ClientEmailMissing,
                "Request carries no ClientInfo.Email, which the provider requires")),
        new(
            "clientIp",
            (request, method, plan) => request.ClientInfo?.Ip is null
                && !HasPool(plan.IpPools, method.Country),
            Unavailable(
                Errors.CustomerIpUnavailable,
                country => $"No IP pool for country {country}, which the provider requires as customer.ip_address")),
        new(
            "clientName",
            (request, method, plan) => string.IsNullOrWhiteSpace(request.ClientInfo?.Name)
                && string.IsNullOrWhiteSpace(request.ClientInfo?.Surname)
                && !HasPool(plan.NamePools, method.Country),
            Unavailable(
                Errors.CustomerNameUnavailable,
                country => $"No name pool for country {country}, which the provider requires as the payer name")),
        new(
            "integerAmount",
            (request, _, _) => Expressions.Amounts.HasUnsupportedPrecision(request.RequestedAmount.ToMajor(), 0),
            (request, _, _) => Services.ExecuteResponses.Error(
                Errors.AmountPrecisionNotSupported,
                $"Provider takes whole units only, got {Expressions.Amounts.FormatPlain(request.RequestedAmount.ToMajor())}")),
    ];

    /// <summary>
    /// Payout checks, where IP and name have no pool fallback and fail on absence alone. Recipient
    /// and BankCode are read without null checks, so they must be present, while ClientInfo may be
    /// null. The five recipient entries share RecipientMissing, which names the field in its
    /// message.
    /// </summary>
    public static IReadOnlyList<Requirement<ShardController.ProviderAdapter.Models.PayoutExecuteRequest>> Payout { get; } =
    [
        new(
            "customerId",
            (request, _, _) => string.IsNullOrWhiteSpace(request.CustomerId),
            (_, _, _) => Services.ExecuteResponses.Error(
                Errors.CustomerIdMissing,
                "Request carries no CustomerId, which the provider requires")),
        new(
            "recipientName",
            (request, _, _) => string.IsNullOrWhiteSpace(request.Recipient.RecipientName),
            RecipientMissing),
        new(
            "recipientPhone",
            (request, _, _) => request.Recipient.Phone is null,
            RecipientMissing),
        new(
            "recipientCard",
            (request, _, _) => string.IsNullOrWhiteSpace(request.Recipient.CardNumber),
            RecipientMissing),
        new(
            "recipientAccount",
            (request, _, _) => string.IsNullOrWhiteSpace(request.Recipient.AccountNumber),
            RecipientMissing),
        new(
            "recipientIban",
            (request, _, _) => string.IsNullOrWhiteSpace(request.Recipient.Iban),
            RecipientMissing),
        new(
            "bankCode",
            (request, _, _) => string.IsNullOrWhiteSpace(request.Recipient.BankCode.Value),
            (_, _, _) => Services.ExecuteResponses.Error(
                Errors.BankCodeMissing,
                "Request carries no bank code, which the provider requires")),
        new(
            "clientId",
            (request, _, _) => string.IsNullOrWhiteSpace(request.ClientInfo?.ClientId),
            (_, _, _) => Services.ExecuteResponses.Error(
                Errors.ClientIdMissing,
                "Request carries no ClientInfo.ClientId, which the provider requires")),
        new(
            "clientEmail",
            (request, _, _) => string.IsNullOrWhiteSpace(request.ClientInfo?.Email?.Value),
            (_, _, _) => Services.ExecuteResponses.Error(
                Errors.ClientEmailMissing,
                "Request carries no ClientInfo.Email, which the provider requires")),
        new(
            "clientIp",
            (request, _, _) => request.ClientInfo?.Ip is null,
            (_, _, _) => Services.ExecuteResponses.Error(
                Errors.CustomerIpUnavailable,
                "Request carries no ClientInfo.Ip, which the provider requires")),
        new(
            "clientName",
            (request, _, _) => string.IsNullOrWhiteSpace(request.ClientInfo?.Name)
                && string.IsNullOrWhiteSpace(request.ClientInfo?.Surname),
            (_, _, _) => Services.ExecuteResponses.Error(
                Errors.CustomerNameUnavailable,
                "Request carries no ClientInfo.Name, which the provider requires")),
    ];

    // The names a requirement list recognises.
    public static string Names<TRequest>(IReadOnlyList<Requirement<TRequest>> known)
        => string.Join(", ", known.Select(item => item.Name));

    /// <summary>
    /// Uses the same ordinal case-insensitive match as Check, so any name Knows accepts is one
    /// Check will act on.
    /// </summary>
    public static bool Knows<TRequest>(IReadOnlyList<Requirement<TRequest>> known, string name)
        => known.Any(item => item.Name.Equals(name, StringComparison.OrdinalIgnoreCase));

    // The first configured requirement the request fails, answered with its own
    // refusal; null when every configured requirement is met.
    public static ShardController.ProviderAdapter.Models.ExecuteResponse? Check<TRequest>(
        IReadOnlyList<Requirement<TRequest>> known,
        IReadOnlyList<string> configured,
        TRequest request,
        Runtime.MethodPlan method,
        Runtime.ProviderPlan plan)
    {
        // Configured order sets which refusal wins when several checks fail. An empty list returns
        // null, and a repeated name only runs its check again.
        foreach (var name in configured)
        {
            // An unknown configured name gives null and is skipped, not refused.
            var requirement = known.FirstOrDefault(
                item => item.Name.Equals(name, StringComparison.OrdinalIgnoreCase));

            // The refusal gets the configured spelling, not the canonical one, so a configured
            // "RecipientIban" reads "Request carries no RecipientIban".
            if (requirement is not null && requirement.IsMissing(request, method, plan))
                return requirement.Refuse(request, method, name);
        }

        // Reached when no configured check fails, or when every configured name is unknown.
        return null;
    }

    /// <summary>
    /// A blank country never matches. A country whose list is empty counts as having no pool, just
    /// as a missing key does. Key casing follows the dictionary's own comparer.
    /// </summary>
    private static bool HasPool<TItem>(
        IReadOnlyDictionary<string, IReadOnlyList<TItem>> pools,
        string country)
        => !string.IsNullOrWhiteSpace(country) && pools.TryGetValue(country, out var pool) && pool.Count > 0;

    /// <summary>
    /// Has the refusal signature so it can serve as a method group for several entries. The request
    /// and method are ignored, and only the name shapes the message.
    /// </summary>
    private static ShardController.ProviderAdapter.Models.ExecuteResponse RecipientMissing(
        ShardController.ProviderAdapter.Models.PayoutExecuteRequest request,
        Runtime.MethodPlan method,
        string name)
        => Services.ExecuteResponses.Error(
            Errors.RecipientMissing,
            $"Request carries no {name}, which the provider requires");

    // A refusal for a pool a country came up empty from, naming the country.
    private static Func<ShardController.ProviderAdapter.Models.ExecuteRequest, Runtime.MethodPlan, string, ShardController.ProviderAdapter.Models.ExecuteResponse> Unavailable(
        string code,
        Func<string, string> message)
        => (_, method, _) => Services.ExecuteResponses.Error(code, message(method.Country));
}
