namespace SYRENO.Providers.Universal.Expressions;

/// <summary>What a placeholder's prefix refers to.</summary>
internal enum PrefixKind
{
    /// <summary>
    /// No prefix.
    /// </summary>
    None,

    /// <summary>
    /// Account prefix.
    /// </summary>
    Account,

    /// <summary>
    /// Fields prefix.
    /// </summary>
    Fields,

    /// <summary>
    /// Body field prefix.
    /// </summary>
    BodyField,

    /// <summary>
    /// Callback field prefix.
    /// </summary>
    CallbackField,
}
