using SYRENO.ShardController.ProviderAdapter.Enums;
using SYRENO.Types.Codes;

namespace SYRENO.Providers.Universal.Runtime;

/// <summary>
/// One payment method as the operator declared it.
/// </summary>
internal sealed class MethodPlan
{
    /// <summary>Our method code.</summary>
    public required PaymentMethodCode Code { get; init; }

    /// <summary>The provider's name of the method.</summary>
    public required string ProviderMethod { get; init; }

    /// <summary>The currency the provider labels the transfer in.</summary>
    public required string Currency { get; init; }

    /// <summary>The detail the method takes.</summary>
    public required PaymentDetailsType DetailsType { get; init; }

    /// <summary>The shared account name a transfer is labeled with, when no amount band overrides it.</summary>
    public required string AccountName { get; init; }

    /// <summary>The provider's country code for the transfer.</summary>
    public required string Country { get; init; }

    /// <summary>The sending bank the method names, when one was given.</summary>
    public required string SenderBank { get; init; }

    /// <summary>The method's running account, variables already substituted. Empty when the provider has no account.</summary>
    public required IReadOnlyDictionary<string, string> Account { get; init; }

    /// <summary>The createTransfer call.</summary>
    public required RequestPlan Request { get; init; }

    /// <summary>
    /// The provider-native methods a transfer of this method could be labeled with, one for each
    /// sub-method an amount band may choose. Empty when the method has no bands, in which case the
    /// method itself is the only method a transfer may be labeled with.
    /// </summary>
    public required IReadOnlyList<TerminalPlan> Terminals { get; init; }

    /// <summary>
    /// Whether a transfer whose amount names no band may still be labeled with this method.
    /// </summary>
    public bool AcceptEmpty { get; init; }

    /// <summary>
    /// The provider-native method a transfer of the given amount is to be labeled with, or
    /// <see langword="null"/> when no bid band accepts the amount.
    /// </summary>
    public string ResolveProviderMethod(decimal amount) => ResolveBand(amount)?.ProviderMethod;

    /// <summary>
    /// The provider-native method a transfer of the given amount is to be labeled with together
    /// with the account it is carried against, falling back to the method's own method and account
    /// when neither is overridden. The account of a band travels with its method so that one
    /// band's account is never paired with another band's method.
    /// </summary>
    public AmountBand? ResolveBand(decimal amount)
    {
        // A method without bands resolves for every amount, so this path never returns null.
        if (Terminals.Count == 0)
            return new AmountBand(ProviderMethod, AccountName, Account);

        // Bands are tried in declared order and the first one accepting the amount wins.
        // Overlapping bands therefore resolve to the earlier one.
        foreach (TerminalPlan terminal in Terminals)
        {
            if (!terminal.Accepts(amount))
                continue;

            // An empty band account name falls back to the method's name. A band account map falls
            // back only when it is null, so an empty band map is kept as it is.
            string accountName = string.IsNullOrEmpty(terminal.AccountName) ? AccountName : terminal.AccountName;
            IReadOnlyDictionary<string, string> bandAccount = terminal.Account ?? Account;
            return new AmountBand(terminal.ProviderMethod, accountName, bandAccount);
        }

        // Reached only when bands exist and none accepts the amount.
        return null;
    }
}
