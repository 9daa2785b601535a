using SYRENO.ShardController.ProviderAdapter.Enums;

namespace SYRENO.Providers.Universal.Runtime;

/// <summary>
/// The pieces a method code is made of, in the order its flow declared.
/// Sides a flow does not carry are empty strings.
/// </summary>
internal readonly record struct MethodShape(
    bool Payout,
    PaymentDetailsType Details,
    string SourceCurrency,
    string SourceCountry,
    string SourceBank,
    string TargetCurrency,
    string TargetCountry,
    string TargetBank);
