namespace SYRENO.Providers.Universal.Expressions;

/// <summary>
/// Raised when a template or condition text cannot be parsed.
/// </summary>
public sealed class TemplateFormatException : Exception
{
    /// <summary>
    /// Carries the message describing which template or condition text failed and why.
    /// </summary>
    public TemplateFormatException(string message) : base(message) { }

    public TemplateFormatException() { }

    public TemplateFormatException(string message, Exception innerException) : base(message, innerException) { }
}
