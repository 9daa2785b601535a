// Stand-in for the payment host's contract (SYRENO.Types.Codes): the value types the host
// hands to a provider plug-in. Written from the plug-in's callers only; not the host's code.
namespace SYRENO.Types.Codes;

/// <summary>A provider's code in the host.</summary>
public sealed record ProviderCode(string Value);

/// <summary>A payment method's code in the host.</summary>
public sealed record PaymentMethodCode(string Value);

/// <summary>An absolute address the host gives (callback, redirect, document).</summary>
public sealed record Url(string Value);

/// <summary>An email address.</summary>
public sealed record EmailAddress(string Value);

/// <summary>A country code.</summary>
public sealed record CountryCode(string Value);

/// <summary>A bank's code in the host.</summary>
public sealed record BankCode(string Value);
