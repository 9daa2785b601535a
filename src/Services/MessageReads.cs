using SYRENO.Providers.Universal.Expressions;

namespace SYRENO.Providers.Universal.Services;

/// <summary>Reads of a message where a blank value counts as none.</summary>
internal static class MessageReads
{
    /// <summary>The selected value; <c>null</c> when absent or blank.</summary>
    public static string? ReadText(ValueSelector? selector, in MessageContext message) =>
        Blank(selector?.Read(in message));

    /// <summary>The rendered template; <c>null</c> when absent or blank.</summary>
    public static string? ReadText(MessageTemplate? template, in MessageContext message) =>
        Blank(template?.Render(in message));

    /// <summary>The provider's own account of a refusal: "code: message", or whichever of them it gave.</summary>
    public static string? ProviderText(ValueSelector? message, ValueSelector? code, in MessageContext context)
    {
        string? text = ReadText(message, in context);
        string? id = ReadText(code, in context);
        return id is null ? text : text is null ? id : id + ": " + text;
    }

    private static string? Blank(string? text) => string.IsNullOrWhiteSpace(text) ? null : text;
}
