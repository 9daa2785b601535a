namespace SYRENO.Providers.Universal.Expressions;

/// <summary>
/// The facts of one payment method target: its code, the integration value of
/// the provider's method field, and the currency, details type and account
/// the provider accepts for that method.
/// </summary>
internal readonly record struct MethodFacts(
	string Code, string ProviderMethod, string Currency, string DetailsType,
	string Account);
