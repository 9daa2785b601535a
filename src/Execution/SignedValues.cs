using SYRENO.Providers.Universal.Expressions;

namespace SYRENO.Providers.Universal.Execution;

/// <summary>
/// The values a signing operation's commands run against: the request values plus
/// <c>signature</c>, the signature the preceding commands computed.
/// </summary>
internal sealed class SignedValues : IPlaceholderSource
{
    private readonly IPlaceholderSource _inner;
    private readonly string _signature;

    public SignedValues(IPlaceholderSource inner, string signature)
    {
        _inner = inner;
        _signature = signature;
    }

    public bool TryGet(Placeholder placeholder, out string value)
    {
        // A "signature" placeholder always takes the computed signature, even if the inner source
        // also defines that name.
        if (placeholder.Name == "signature")
        {
            value = _signature;
            return true;
        }

        // All other names go to the request values unchanged.
        return _inner.TryGet(placeholder, out value);
    }
}
