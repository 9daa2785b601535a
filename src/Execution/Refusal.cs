using SYRENO.Providers.Universal.Runtime;

namespace SYRENO.Providers.Universal.Execution;

/// <summary>A provider's refusal: its code and text, whether it is a decline, and the rule that matched.</summary>
internal readonly record struct Refusal(string Code, string Message, bool Declined, OutcomeRule? Rule);
