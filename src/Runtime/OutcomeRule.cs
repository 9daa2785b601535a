using SYRENO.Providers.Universal.Expressions;
using SYRENO.ShardController.ProviderAdapter.Enums;

namespace SYRENO.Providers.Universal.Runtime;

/// <summary>
/// One way to read a target outcome off a transfer response.
/// </summary>
internal sealed class OutcomeRule
{
    public required Predicate When { get; init; }

    public required ProviderResultType Result { get; init; }

    public required string Code { get; init; }

    /// <summary>The field the code is read from instead of the literal, when one is set.</summary>
    public ValueSelector CodeFrom { get; init; }

    /// <summary>
    /// Whether this outcome carries the provider's payment id.
    /// </summary>
    public bool CarryPaymentId { get; init; }

    /// <summary>The message recorded with this outcome.</summary>
    public string Message { get; init; }

    /// <summary>
    /// The raw provider code this outcome carries: the value read from the field when one is set
    /// and not blank, otherwise the literal.
    /// </summary>
    public string ReadCode(in MessageContext message)
    {
        // With no field set, the literal code is always returned.
        if (CodeFrom is null)
            return Code;

        string read = CodeFrom.Read(in message);

        // A blank or whitespace read falls back to the literal code, so Code is the default
        // whenever the field is missing.
        return string.IsNullOrWhiteSpace(read) ? Code : read;
    }
}
