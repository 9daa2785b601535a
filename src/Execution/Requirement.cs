using SYRENO.Providers.Universal.Runtime;
using SYRENO.ShardController.ProviderAdapter.Models;

namespace SYRENO.Providers.Universal.Execution;

/// <summary>
/// One check a definition may ask for by name: when the request misses it, and the refusal that
/// then answers, given the name as configured.
/// </summary>
internal sealed record Requirement<TRequest>(
    string Name,
    Func<TRequest, MethodPlan, ProviderPlan, bool> IsMissing,
    Func<TRequest, MethodPlan, string, ExecuteResponse> Refuse);
