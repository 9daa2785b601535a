using SYRENO.Providers.Universal.Diagnostics;
using SYRENO.Types.Codes;

namespace SYRENO.Providers.Universal.Runtime;

/// <summary>
/// A provider as the operator declared it.
///
/// Every reading here is a compiled form, built once when the definition is loaded. The
/// shape is fixed: any provider the operator declares is read through it, and what differs
/// between providers is only the values in the plan.
/// </summary>
internal sealed class ProviderPlan
{
    /// <summary>The provider's code in our system.</summary>
    public required ProviderCode Code { get; init; }

    /// <summary>The name handed back to the provider service when the deployment gave none.</summary>
    public required string Name { get; init; }

    /// <summary>The account section a payment is created under. Empty when the provider uses one shared account.</summary>
    public required string Section { get; init; }

    /// <summary>Which capabilities the provider serves.</summary>
    public required IReadOnlySet<ProviderCapabilityKind> Capabilities { get; init; }

    /// <summary>Whether any leg of the declared flow is a sandbox fixture rather than a contract.</summary>
    public required bool Fixture { get; init; }

    /// <summary>The provider's API root.</summary>
    public required Uri BaseAddress { get; init; }

    /// <summary>How long one call to the provider may take.</summary>
    public required TimeSpan Timeout { get; init; }

    /// <summary>
    /// The provider's credential pools, indexed by section and by credential name. An empty index
    /// marks a provider that carries no account pool at all.
    /// </summary>
    public required IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>> Accounts { get; init; }

    /// <summary>How a request is authenticated.</summary>
    public required AuthPlan Auth { get; init; }

    /// <summary>How an outbound request body is signed.</summary>
    public required SignaturePlan RequestSignature { get; init; }

    /// <summary>How an inbound callback body is verified.</summary>
    public required SignaturePlan CallbackSignature { get; init; }

    /// <summary>The provider's methods, keyed by our method code.</summary>
    public required IReadOnlyDictionary<string, MethodPlan> Methods { get; init; }

    /// <summary>How a method's response is read back into a payment.</summary>
    public required ResponsePlan Response { get; init; }

    /// <summary>How a callback body is read into its pieces.</summary>
    public required CallbackPlan Callback { get; init; }

    /// <summary>
    /// How a payin is checked after the fact through the provider's read side.
    /// Null when the provider declares no proof.
    /// </summary>
    public ProofPlan Proof { get; init; }

    /// <summary>
    /// How the provider pays a transfer out. Null for a provider that declares no payout half.
    /// </summary>
    public PayoutPlan Payout { get; init; }

    /// <summary>
    /// The paths the provider's callback body is checked against before it is accepted.
    /// </summary>
    public required IReadOnlyList<string> Require { get; init; }

    /// <summary>The address pool each named pool resolves to. Empty when the deployment defines none.</summary>
    public required IReadOnlyDictionary<string, IReadOnlyList<string>> IpPools { get; init; }

    /// <summary>The payer-name pool each named pool resolves to. Empty when the payer fields draw from explicit values alone.</summary>
    public required IReadOnlyDictionary<string, IReadOnlyList<PayerName>> NamePools { get; init; }

    /// <summary>The secrets to remove from any evidence recorded about the provider.</summary>
    public required BodyMasker Masker { get; init; }

    /// <summary>How the provider's own issuer names resolve into ours.</summary>
    public required IssuerTables Issuers { get; init; }

    /// <summary>The provider's method for one of our codes.</summary>
    public MethodPlan FindMethod(PaymentMethodCode code)
    {
        // Lookup uses the code's Value against the declared keys exactly. An undeclared method
        // gives null. Payout methods are looked up through Payout.FindMethod instead.
        return Methods.TryGetValue(code.Value, out MethodPlan method) ? method : null;
    }
}
