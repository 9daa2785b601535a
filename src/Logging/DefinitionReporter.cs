/*
 * Logs, once at host startup, which provider definitions were loaded and every problem the report
 * recorded while loading them; stopping does nothing.
 */
namespace SYRENO.Providers.Universal.Logging;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

/// <summary>
/// Startup diagnostics for the loaded provider definitions.
/// </summary>
sealed class DefinitionReporter : IHostedService
{
    private readonly Configuration.ProviderDefinitionReport _report;
    private readonly ILogger<DefinitionReporter> _logger;

    public DefinitionReporter(
        Configuration.ProviderDefinitionReport report,
        ILogger<DefinitionReporter> logger)
    {
        ArgumentNullException.ThrowIfNull(report);
        ArgumentNullException.ThrowIfNull(logger);
        _report = report;
        _logger = logger;
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        // An empty Loaded list logs a single "nothing registered" entry instead of an empty name
        // list, while problems are logged in either case, one entry each.
        if (_report.Loaded.Count > 0)
        {
            // Loaded names "a" and "b" are logged as "a, b".
            var names = string.Join(", ", _report.Loaded);
            EngineLogs.DefinitionsLoaded(_logger, names);
        }
        else EngineLogs.NothingRegistered(_logger);

        foreach (var problem in _report.Problems) EngineLogs.DefinitionProblem(_logger, problem);
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}
