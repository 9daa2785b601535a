/*
 * Returns the first account dictionary, or the first account name, in the plan's enumeration
 * order. When the plan has no accounts it returns an empty dictionary or an empty string.
 */
namespace SYRENO.Providers.Universal.Execution;

using SYRENO.Providers.Universal.Runtime;

internal static class PlanAccounts
{
    public static IReadOnlyDictionary<string, string> First(ProviderPlan plan)
    {
        foreach (var account in plan.Accounts.Values)
        {
            return account;
        }

        return Empty.Strings;
    }

    public static string FirstName(ProviderPlan plan)
    {
        foreach (var name in plan.Accounts.Keys)
        {
            return name;
        }

        return string.Empty;
    }
}
