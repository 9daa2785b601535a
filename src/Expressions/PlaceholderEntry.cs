/*
 * Describes one placeholder that templates can use. It holds the placeholder's name, an optional
 * prefix kind, and the modifier rule it accepts in each template scope. It also holds optional
 * functions, one per kind of value set (pay-in, payout, proof, signature, callback), that turn
 * those values and the parsed placeholder into text.
 */
using SYRENO.Providers.Universal.Callbacks;
using SYRENO.Providers.Universal.Execution;

namespace SYRENO.Providers.Universal.Expressions;

internal sealed class PlaceholderEntry
{
    public required string Name { get; init; }

    public PrefixKind Prefix { get; init; } = PrefixKind.None;

    public bool IsPrefix => Prefix is not PrefixKind.None;

    public required IReadOnlyDictionary<TemplateScope, ModifierRule> Accepts { get; init; }

    public Func<RequestValues, Placeholder, string>? Payin { get; init; }

    public Func<PayoutRequestValues, Placeholder, string>? Payout { get; init; }

    public Func<ProofValues, Placeholder, string>? Proof { get; init; }

    public Func<SignatureValues, Placeholder, string>? Signature { get; init; }

    public Func<CallbackValues, Placeholder, string>? Callback { get; init; }

    /// <summary>
    /// These lists and the label default to empty rather than null, so readers can use them without
    /// a null check.
    /// </summary>
    public IReadOnlyList<string> Fields { get; init; } = Array.Empty<string>();

    public string FieldLabel { get; init; } = string.Empty;

    public IReadOnlyList<string> Gaps { get; init; } = Array.Empty<string>();
}
