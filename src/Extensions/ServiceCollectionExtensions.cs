/*
 * Builds the service registrations for every provider definition in configuration. Definitions are
 * loaded into plans plus a list of problems; if the ProviderEngine:Strict flag is set, any problem
 * aborts startup. Otherwise each usable plan gets a named HTTP client with a masking log handler
 * and one singleton for each capability it declares. The plan codes and the problems are then kept
 * in a report read by a hosted reporter. One token cache per plan is shared by that plan's
 * outbound services (executors and proof submitter).
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

using SYRENO.Providers.Universal.Callbacks;
using SYRENO.Providers.Universal.Configuration;
using SYRENO.Providers.Universal.Execution;
using SYRENO.Providers.Universal.Logging;
using SYRENO.Providers.Universal.Runtime;
using SYRENO.ShardController.ProviderAdapter.PayinCallbackHandler;
using SYRENO.ShardController.ProviderAdapter.PayinExecutor;
using SYRENO.ShardController.ProviderAdapter.PayinProofSubmitter;
using SYRENO.ShardController.ProviderAdapter.PayoutCallbackHandler;
using SYRENO.ShardController.ProviderAdapter.PayoutExecutor;

namespace SYRENO.Providers.Universal.Extensions;

/// <summary>
/// Registration of the bundled provider assembly: loads the definition documents and registers one
/// singleton executor / callback handler / proof submitter per vendor per capability, each vendor
/// with its own named <see cref="HttpClient"/> pipeline.
/// </summary>
public static class ServiceCollectionExtensions
{
    public static IServiceCollection AddUniversalProviders(
        this IServiceCollection services,
        IConfiguration configuration,
        Action<IHttpClientBuilder>? configureHttpClient = null)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(configuration);

        // Problems do not stop the usable plans from loading; in non-strict mode they only reach
        // the report registered below.
        var plans = DefinitionLoader.Load(configuration, out var problems);
        // A missing Strict key reads as false, so by default bad definitions are reported rather
        // than fatal.
        if (problems.Count > 0 && configuration.GetValue("ProviderEngine:Strict", false))
        {
            throw new InvalidOperationException(
                "Provider definitions are not usable:" + Environment.NewLine
                + string.Join(Environment.NewLine, problems.Select(problem => "  - " + problem)));
        }

        // TryAdd keeps any TimeProvider or IEntropy the host registered first, such as a fixed
        // clock in tests.
        services.TryAddSingleton(TimeProvider.System);
        services.TryAddSingleton<IEntropy>(SystemEntropy.Instance);

        foreach (var plan in plans)
        {
            Register(services, plan, configureHttpClient);
        }

        // TryAdd means a second call to this method keeps the first report rather than replacing
        // it.
        services.TryAddSingleton(new ProviderDefinitionReport(plans.Select(plan => plan.Code.Value).ToList(), problems));
        services.AddHostedService<DefinitionReporter>();
        return services;
    }

    private static void Register(IServiceCollection services, ProviderPlan plan, Action<IHttpClientBuilder>? configureHttpClient)
    {
        // Created once at registration and captured by the factory closures below, so the
        // executors and proof submitter of one vendor share tokens while other vendors get their
        // own cache.
        var tokens = new TokenCache();

        // The client name is derived from the plan code, so each vendor's base address, timeout
        // and masker stay in a separate named pipeline.
        var clientBuilder = services.AddHttpClient(UniversalPayinExecutor.ClientNameFor(plan.Code), client =>
        {
            client.BaseAddress = plan.BaseAddress;
            client.Timeout = plan.Timeout;
        })
        .AddHttpMessageHandler(provider => new LoggingHttpClientHandler(
            provider.GetRequiredService<ILogger<LoggingHttpClientHandler>>(),
            plan.Masker));

        // The caller's handlers are added after the logging handler, so they run inside it:
        // logging sees the request before they change it.
        configureHttpClient?.Invoke(clientBuilder);

        // Each capability adds another registration of the same interface, so with several vendors
        // a consumer resolving the interface as a collection gets one instance per vendor.
        if (plan.Capabilities.Contains(ProviderCapabilityKind.PayinExecute))
        {
            services.AddSingleton<IPayinExecutor>(provider => new UniversalPayinExecutor(
                plan,
                provider.GetRequiredService<IHttpClientFactory>(),
                tokens,
                provider.GetRequiredService<TimeProvider>(),
                provider.GetRequiredService<IEntropy>(),
                provider.GetRequiredService<ILogger<UniversalPayinExecutor>>()));
        }

        // Callback handlers only parse incoming data, so they get neither the HTTP client factory
        // nor the token cache.
        if (plan.Capabilities.Contains(ProviderCapabilityKind.PayinCallback))
        {
            services.AddSingleton<IPayinCallbackHandler>(provider => new UniversalPayinCallbackHandler(
                plan,
                provider.GetRequiredService<TimeProvider>(),
                provider.GetRequiredService<ILogger<UniversalPayinCallbackHandler>>()));
        }

        if (plan.Capabilities.Contains(ProviderCapabilityKind.PayinProof))
        {
            services.AddSingleton<IPayinProofSubmitter>(provider => new UniversalPayinProofSubmitter(
                plan,
                provider.GetRequiredService<IHttpClientFactory>(),
                tokens,
                provider.GetRequiredService<TimeProvider>(),
                provider.GetRequiredService<IEntropy>(),
                provider.GetRequiredService<ILogger<UniversalPayinProofSubmitter>>()));
        }

        if (plan.Capabilities.Contains(ProviderCapabilityKind.PayoutExecute))
        {
            services.AddSingleton<IPayoutExecutor>(provider => new UniversalPayoutExecutor(
                plan,
                provider.GetRequiredService<IHttpClientFactory>(),
                tokens,
                provider.GetRequiredService<TimeProvider>(),
                provider.GetRequiredService<IEntropy>(),
                provider.GetRequiredService<ILogger<UniversalPayoutExecutor>>()));
        }

        if (plan.Capabilities.Contains(ProviderCapabilityKind.PayoutCallback))
        {
            services.AddSingleton<IPayoutCallbackHandler>(provider => new UniversalPayoutCallbackHandler(
                plan,
                provider.GetRequiredService<TimeProvider>(),
                provider.GetRequiredService<ILogger<UniversalPayoutCallbackHandler>>()));
        }
    }
}
