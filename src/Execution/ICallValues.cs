using SYRENO.Providers.Universal.Expressions;

namespace SYRENO.Providers.Universal.Execution;

/// <summary>The values a call renders from: the clock it runs on, the token it carries, and the rest of a placeholder's catalog.</summary>
internal interface ICallValues : IPlaceholderSource
{
    /// <summary>When this call runs.</summary>
    DateTimeOffset Now { get; }

    /// <summary>The token the call carries.</summary>
    string? Token { get; set; }
}
