namespace SYRENO.Providers.Universal.Expressions;

/// <summary>Where a template is rendered.</summary>
internal enum TemplateScope
{
    /// <summary>
    /// Request scope.
    /// </summary>
    Request,

    /// <summary>
    /// Signature scope.
    /// </summary>
    Signature,

    /// <summary>
    /// Callback scope.
    /// </summary>
    Callback,

    /// <summary>
    /// Payout request scope.
    /// </summary>
    PayoutRequest,

    /// <summary>
    /// Proof scope.
    /// </summary>
    Proof,
}
