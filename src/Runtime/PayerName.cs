namespace SYRENO.Providers.Universal.Runtime;

/// <summary>One payer name as an account-template pool holds it, split into its pieces.</summary>
internal readonly record struct PayerName(string First, string Last);
