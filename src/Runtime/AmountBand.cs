namespace SYRENO.Providers.Universal.Runtime;

/// <summary>
/// The provider method an amount resolves to, with the account it is carried against.
/// </summary>
internal readonly record struct AmountBand(
    string ProviderMethod,
    string AccountName,
    IReadOnlyDictionary<string, string> Account);
