/*
 * Holds the values every create call shares: the method, the amount in major units, the provider
 * method name and the account name. The short constructor picks an amount band with
 * method.ResolveBand and passes it to the full constructor. There, a band's account and account
 * name take precedence over the method's. Subclasses supply the callback URL, client info and
 * client pools.
 */
namespace SYRENO.Providers.Universal.Execution;

using SYRENO.Providers.Universal.Runtime;
using SYRENO.ShardController.ProviderAdapter.Models.ClientInfo;

internal abstract partial class CreateValues : CallValues
{
    protected CreateValues(
        ProviderPlan provider,
        MethodPlan method,
        Guid attemptId,
        decimal major,
        string providerMethod,
        DateTimeOffset now,
        IEntropy entropy)
        : this(provider, method, method.ResolveBand(major), attemptId, major, providerMethod, now, entropy)
    {
    }

    /// <summary>The band, when there is one, names the account and its credentials; else the method does.</summary>
    protected CreateValues(
        ProviderPlan provider,
        MethodPlan method,
        AmountBand? band,
        Guid attemptId,
        decimal major,
        string providerMethod,
        DateTimeOffset now,
        IEntropy entropy)
        : base(provider, attemptId, band?.Account ?? method.Account, now, entropy)
    {
        Method = method;
        Major = major;
        ProviderMethod = providerMethod;
        // The name comes from the same source as the account passed to the base, so the name and
        // its credentials stay paired.
        AccountName = band?.AccountName ?? method.AccountName;
    }

    public MethodPlan Method { get; }

    public decimal Major { get; }

    public string ProviderMethod { get; }

    public abstract string CallbackUrl { get; }

    public abstract ClientInfoDto? Client { get; }

    public string AccountName { get; }

    public abstract ClientPools? Pools { get; }
}
