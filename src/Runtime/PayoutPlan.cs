using SYRENO.Types.Codes;

namespace SYRENO.Providers.Universal.Runtime;

/// <summary>
/// How a declared provider pays out a transfer, its methods and how their responses are read
/// back into the lifecycle.
///
/// This is the payout half of the declaration a provider carries. Payin and payout open
/// different calls, so the two halves are kept apart rather than made alternatives inside one
/// plan.
/// </summary>
internal sealed class PayoutPlan
{
    /// <summary>The provider's payout methods, keyed by our method code.</summary>
    public required IReadOnlyDictionary<string, MethodPlan> Methods { get; init; }

    /// <summary>How a <c>createWithdrawal</c> response reads back into a payment.</summary>
    public required PayoutResponsePlan Response { get; init; }

    /// <summary>How the provider's payout callback is read.</summary>
    public required CallbackPlan Callback { get; init; }

    /// <summary>
    /// How the provider's signature of a payout callback body is checked, when the provider signs
    /// it separately. Null when the callback carries no separate signature.
    /// </summary>
    public SignaturePlan Signature { get; init; }

    /// <summary>
    /// The paths the provider's payout callback body is checked against before it is accepted.
    /// </summary>
    public required IReadOnlyList<string> Require { get; init; }

    /// <summary>The provider's payout method a requested method was declared under.</summary>
    public MethodPlan FindMethod(PaymentMethodCode code)
    {
        // Lookup uses the code's Value against the declared keys exactly. An undeclared method
        // gives null, and callers must handle that.
        return Methods.TryGetValue(code.Value, out MethodPlan method) ? method : null;
    }
}
