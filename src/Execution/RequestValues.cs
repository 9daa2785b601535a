namespace SYRENO.Providers.Universal.Execution;

using SYRENO.Providers.Universal.Expressions;
using SYRENO.Providers.Universal.Runtime;
using SYRENO.ShardController.ProviderAdapter.Enums;
using SYRENO.ShardController.ProviderAdapter.Models;
using SYRENO.ShardController.ProviderAdapter.Models.ClientInfo;

/// <summary>Placeholder values for a pay-in create, resolved from the catalog's pay-in renderers.</summary>
internal sealed class RequestValues : CreateValues
{
    public RequestValues(
        ProviderPlan provider,
        MethodPlan method,
        ExecuteRequest request,
        decimal major,
        string providerMethod,
        DateTimeOffset now,
        IEntropy entropy)
        : base(provider, method, request.AttemptId, major, providerMethod, now, entropy)
    {
        Request = request;
        // The pools are drawn only when the request itself lacks what they stand in for.
        var client = request.ClientInfo;
        if (client?.Ip is null || string.IsNullOrWhiteSpace(client.Name) || string.IsNullOrWhiteSpace(client.Surname))
        {
            Pools = new ClientPools(provider, method.Country, entropy);
        }
    }

    public ExecuteRequest Request { get; }

    public override string CallbackUrl => Request.CallbackUrl.Value;

    public override ClientInfoDto? Client => Request.ClientInfo;

    public override ClientPools? Pools { get; }

    /// <summary>The traffic type as lower-case text ("ftd", "trust"), or "true"/"false" for is-ftd and is-trust.</summary>
    public string Traffic(string modifier) => modifier switch
    {
        "is-ftd" => Request.TrafficType == TrafficType.Ftd ? "true" : "false",
        "is-trust" => Request.TrafficType == TrafficType.Trust ? "true" : "false",
        _ => ValueFormats.Text(Request.TrafficType.ToString().ToLowerInvariant(), modifier),
    };

    public override bool TryGet(Placeholder placeholder, out string value)
        => PlaceholderCatalog.TryResolve(this, placeholder, static entry => entry.Payin, out value);
}
