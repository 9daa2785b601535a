namespace SYRENO.Providers.Universal.Expressions;

/// <summary>How a field's value is written.</summary>
internal enum FieldKind
{
    /// <summary>
    /// Text value.
    /// </summary>
    Text,

    /// <summary>
    /// Number value.
    /// </summary>
    Number,

    /// <summary>
    /// Boolean value.
    /// </summary>
    Boolean,

    /// <summary>
    /// Raw value.
    /// </summary>
    Raw,
}
