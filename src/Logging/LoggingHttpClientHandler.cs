/*
 * Logs outgoing provider HTTP calls at debug level: method and target without query string before
 * sending, then status code, body length and masked body after the response arrives. The bodies
 * are read only when debug logging is on, so otherwise the handler just forwards the call.
 */
using System.Net;

using Microsoft.Extensions.Logging;

using SYRENO.Providers.Universal.Diagnostics;

namespace SYRENO.Providers.Universal.Logging;

/// <summary>
/// Transport diagnostics for provider HTTP calls. Request and response bodies are masked with the
/// per-plan BodyMasker before they reach the log, and only at debug level.
/// </summary>
internal sealed partial class LoggingHttpClientHandler : DelegatingHandler
{
    private readonly ILogger<LoggingHttpClientHandler> _logger;
    private readonly BodyMasker _masker;

    public LoggingHttpClientHandler(ILogger<LoggingHttpClientHandler> logger, BodyMasker masker)
    {
        ArgumentNullException.ThrowIfNull(logger);
        ArgumentNullException.ThrowIfNull(masker);
        _logger = logger;
        _masker = masker;
    }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);

        // Checking the level first avoids reading and masking request bodies when debug logging is
        // off.
        if (_logger.IsEnabled(LogLevel.Debug))
        {
            if (request.Content is null)
            {
                LogSendingRequest(request.Method, RequestTarget(request.RequestUri));
            }
            else
            {
                var content = await request.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
                LogSendingRequestWithContent(request.Method, RequestTarget(request.RequestUri), _masker.Mask(content));
            }
        }

        var response = await base.SendAsync(request, cancellationToken).ConfigureAwait(false);

        if (_logger.IsEnabled(LogLevel.Debug))
        {
            var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            // The logged length counts characters of the unmasked body, so it can differ from the
            // masked text shown.
            LogResponseWithContent(response.StatusCode, body.Length, _masker.Mask(body));
        }

        return response;
    }

    /// <summary>
    /// A relative URI cannot use GetLeftPart, so its query is cut by hand at the first '?':
    /// "pay/create?sig=abc" becomes "pay/create".
    /// </summary>
    private static string RequestTarget(Uri uri)
    {
        // Query strings may carry secrets; never log them.
        if (!uri.IsAbsoluteUri)
        {
            var relative = uri.OriginalString;
            var cut = relative.IndexOf('?', StringComparison.Ordinal);
            return cut < 0 ? relative : relative.Substring(0, cut);
        }

        // GetLeftPart(Path) keeps scheme, host and path, dropping both the query and any fragment.
        return uri.GetLeftPart(UriPartial.Path);
    }

    [LoggerMessage(Level = LogLevel.Debug, Message = "Start sending {method} to {uri}")]
    private partial void LogSendingRequest(HttpMethod method, string uri);

    [LoggerMessage(Level = LogLevel.Debug, Message = "Start sending {method} to {uri} with content {content}")]
    private partial void LogSendingRequestWithContent(HttpMethod method, string uri, string content);

    [LoggerMessage(Level = LogLevel.Debug, Message = "Sending processed with StatusCode to {statusCode} and responseBody length={length} {content}")]
    private partial void LogResponseWithContent(HttpStatusCode statusCode, int length, string content);
}
