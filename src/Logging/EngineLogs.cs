/*
 * Declares structured log events for a payment provider engine as partial methods whose bodies the
 * Microsoft.Extensions.Logging source generator emits from each LoggerMessage attribute. Event ids
 * are grouped by area: 1000s for outgoing provider calls and tokens, 1100s for incoming callbacks,
 * 1200s for loading provider definitions, and 1300s for receipt submission. Every argument after
 * the logger fills the template placeholder of the same name, so each value is kept as a named
 * field on the log entry.
 */
using Microsoft.Extensions.Logging;

namespace SYRENO.Providers.Universal.Logging;

// One method per log statement.
internal static partial class EngineLogs
{
    /// <summary>
    /// The generator pairs template placeholders with parameters by name, ignoring case, so
    /// renaming one side without the other breaks the pairing; each event id here is distinct and
    /// should stay so, since log queries can filter on it.
    /// </summary>
    [LoggerMessage(EventId = 1000, Level = LogLevel.Information,
        Message = "{provider}: executing {method} for attempt {attemptId}")]
    public static partial void Executing(ILogger logger, string provider, string method, Guid attemptId);

    [LoggerMessage(EventId = 1001, Level = LogLevel.Warning,
        Message = "{provider}: method {method} is not configured")]
    public static partial void MethodNotSupported(ILogger logger, string provider, string method);

    [LoggerMessage(EventId = 1002, Level = LogLevel.Warning,
        Message = "{provider}: method {method} is configured for {expected}, request came in {actual}")]
    public static partial void CurrencyMismatch(
        ILogger logger, string provider, string method, string expected, string actual);

    /// <summary>
    /// The amount arrives already formatted as a string, so the caller decides its decimals and
    /// culture rather than this template.
    /// </summary>
    [LoggerMessage(EventId = 1003, Level = LogLevel.Warning,
        Message = "{provider}: amount {amount} falls outside every band of method {method}")]
    public static partial void AmountOutOfRange(
        ILogger logger, string provider, string method, string amount);

    [LoggerMessage(EventId = 1004, Level = LogLevel.Warning,
        Message = "{provider}: call failed with {errorCode} {errorMessage}")]
    public static partial void CallFailed(ILogger logger, string provider, string errorCode, string errorMessage);

    /// <summary>
    /// The Exception parameter fills no placeholder; the generator attaches it to the entry as its
    /// exception, so the stack trace reaches the sink while the message only names provider and
    /// path.
    /// </summary>
    [LoggerMessage(EventId = 1005, Level = LogLevel.Error,
        Message = "{provider}: transport failure on {path}")]
    public static partial void TransportFailed(ILogger logger, Exception exception, string provider, string path);

    /// <summary>
    /// Uses the same exception handling as TransportFailed, under its own id so timeouts can be
    /// counted apart from other transport failures.
    /// </summary>
    [LoggerMessage(EventId = 1006, Level = LogLevel.Error,
        Message = "{provider}: call to {path} timed out")]
    public static partial void Timeout(ILogger logger, Exception exception, string provider, string path);

    [LoggerMessage(EventId = 1007, Level = LogLevel.Information,
        Message = "{provider}: token for account {account} refreshed after the provider refused the old one")]
    public static partial void TokenRefreshed(ILogger logger, string provider, string account);

    [LoggerMessage(EventId = 1008, Level = LogLevel.Warning,
        Message = "{provider}: login call answered HTTP {status} and no token could be read")]
    public static partial void TokenNotIssued(ILogger logger, string provider, int status);

    [LoggerMessage(EventId = 1100, Level = LogLevel.Warning,
        Message = "{provider}: callback carries no signature")]
    public static partial void CallbackSignatureMissing(ILogger logger, string provider);

    [LoggerMessage(EventId = 1101, Level = LogLevel.Warning,
        Message = "{provider}: callback signature does not match on {path}")]
    public static partial void CallbackSignatureMismatch(ILogger logger, string provider, string path);

    /// <summary>
    /// Both values are whole seconds; for example a callback sent 400 seconds ago against a 300
    /// second window logs age 400 and window 300.
    /// </summary>
    [LoggerMessage(EventId = 1102, Level = LogLevel.Warning,
        Message = "{provider}: callback is {age} seconds old, older than the {window} second window")]
    public static partial void CallbackStale(ILogger logger, string provider, long age, long window);

    /// <summary>
    /// Logged at Error rather than Warning because the message states the payment stays unresolved
    /// until the status is mapped.
    /// </summary>
    [LoggerMessage(EventId = 1103, Level = LogLevel.Error,
        Message = "{provider}: callback for payment {paymentId} carries status '{status}', which the definition does not map. The payment will hang until it is added.")]
    public static partial void CallbackUnknownStatus(ILogger logger, string provider, string paymentId, string status);

    /// <summary>
    /// At Debug level the body is formatted and written only when Debug is enabled for this logger,
    /// since the generated method checks the level first.
    /// </summary>
    [LoggerMessage(EventId = 1104, Level = LogLevel.Debug,
        Message = "{provider}: callback body {body}")]
    public static partial void CallbackBody(ILogger logger, string provider, string body);

    /// <summary>
    /// Ids, not their order in the file, identify events, so this 1300 block may sit before the
    /// 1200 block.
    /// </summary>
    [LoggerMessage(EventId = 1300, Level = LogLevel.Information,
        Message = "{provider}: submitting a receipt for payment {paymentId}, attempt {attemptId}")]
    public static partial void ProofSubmissionRequested(ILogger logger, string provider, string paymentId, Guid attemptId);

    [LoggerMessage(EventId = 1301, Level = LogLevel.Information,
        Message = "{provider}: receipt accepted for payment {paymentId}")]
    public static partial void ProofSubmissionAccepted(ILogger logger, string provider, string paymentId);

    [LoggerMessage(EventId = 1200, Level = LogLevel.Information,
        Message = "Provider definitions loaded: {loaded}")]
    public static partial void DefinitionsLoaded(ILogger logger, string loaded);

    [LoggerMessage(EventId = 1201, Level = LogLevel.Error,
        Message = "Provider definition is not usable and its provider is not registered: {problem}")]
    public static partial void DefinitionProblem(ILogger logger, string problem);

    /// <summary>
    /// Takes only the logger, because the message carries no placeholders.
    /// </summary>
    [LoggerMessage(EventId = 1202, Level = LogLevel.Warning,
        Message = "No provider is registered: every definition is either switched off or unusable")]
    public static partial void NothingRegistered(ILogger logger);
}
