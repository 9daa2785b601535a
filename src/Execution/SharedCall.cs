/*
 * Turns a placeholder into its value for the current call, reading everything from one Context.
 * Names with the account., method. and provider. prefixes are checked first, then bare names such
 * as sum or now. Each branch reads the placeholder's modifier to choose how the value is rendered.
 * Credential and Text each strip or reshape a string for a modifier; FormatId and MerchantOrderInt
 * turn an identifier into text or digits.
 */
using System.Globalization;
using SYRENO.Providers.Universal.Expressions;
using SYRENO.Providers.Universal.Runtime;

namespace SYRENO.Providers.Universal.Execution;

/// <summary>
/// Resolves the placeholders shared by request building and token discovery: the per-call
/// account, method and provider values, the amount forms, the identifiers and the time.
/// Returns false when a placeholder belongs to the calling flow, so the caller resolves it.
/// </summary>
internal static class SharedCall
{
    /// <summary>
    /// A prefixed name always returns true, even when its key is unknown, so the caller never gets
    /// a chance to resolve it. Only bare names outside the switch fall through to false.
    /// </summary>
    public static bool TryGet(in Context context, Placeholder placeholder, out string value)
    {
        var name = placeholder.Name;
        var modifier = placeholder.Modifier;

        if (name.StartsWith("account.", StringComparison.Ordinal))
        {
            var key = name.Substring("account.".Length);
            // A per-call account dictionary takes precedence over the method's own. This lets one
            // call use different credentials without changing the method plan.
            var account = context.Account ?? context.Method.Account;
            // A key missing from the account still counts as resolved and yields an empty string.
            // The modifier applies only when the credential exists.
            value = account.TryGetValue(key, out var credential) ? Credential(credential, modifier) : string.Empty;
            return true;
        }

        if (name.StartsWith("method.", StringComparison.Ordinal))
        {
            var key = name.Substring("method.".Length);
            // Unknown method keys resolve to an empty string rather than being passed back to the
            // caller.
            value = key switch
            {
                "Code" => context.Method.Code.Value,
                "ProviderMethod" => context.ProviderMethod,
                "Currency" => context.Method.Currency,
                "DetailsType" => context.Method.DetailsType.ToString(),
                "Account" => context.AccountName ?? context.Method.AccountName,
                "Country" => context.Method.Country,
                "SenderBank" => context.Method.SenderBank,
                _ => string.Empty,
            };
            return true;
        }

        if (name.StartsWith("provider.", StringComparison.Ordinal))
        {
            value = name.Substring("provider.".Length) switch
            {
                "Code" => context.ProviderCode,
                "Name" => context.ProviderName,
                _ => string.Empty,
            };
            return true;
        }

        switch (name)
        {
            case "sum":
                // A modifier that names no form is read by Scale. For example, "d4" gives four
                // decimals, while "x" or "d" falls back to two.
                value = modifier switch
                {
                    null => Amounts.Format(context.Major, 2),
                    "plain" => Amounts.FormatPlain(context.Major),
                    "natural" => Amounts.FormatNatural(context.Major),
                    "minor" => Amounts.ToMinor(context.Major, 2).ToString(CultureInfo.InvariantCulture),
                    _ => Amounts.Format(context.Major, Scale(modifier)),
                };
                return true;

            case "sumMinor":
                // Gives the same value as sum with the minor modifier, and ignores any modifier.
                value = Amounts.ToMinor(context.Major, 2).ToString(CultureInfo.InvariantCulture);
                return true;

            case "attemptId":
                value = FormatId(context.AttemptId, modifier);
                return true;

            case "attemptIdInt":
                // The modifier is ignored here, unlike attemptId.
                value = MerchantOrderInt(context.AttemptId);
                return true;

            case "guid":
                // Uses the same nonce as the nonce placeholder, so guid and nonce within one call
                // describe the same identifier.
                value = FormatId(context.Nonce, modifier);
                return true;

            case "currency":
                value = Text(context.Method.Currency, modifier);
                return true;

            case "now":
            case "timestamp":
                // The two names are aliases. The modifier selects the time format.
                value = Timestamps.Format(context.Now, modifier);
                return true;

            case "nonce":
                value = context.Nonce.ToString("N", CultureInfo.InvariantCulture);
                return true;

            case "token":
                // A call without a token renders an empty string rather than failing.
                value = context.Token ?? string.Empty;
                return true;
        }

        // The name belongs to the calling flow, which supplies its own value.
        value = string.Empty;
        return false;
    }

    /// <summary>Renders a credential with a presentation modifier: sha256 or mask.</summary>
    public static string Credential(string value, string modifier) => modifier switch
    {
        "sha256" => BodyShapes.Sha256(value),
        "mask" when value.Length <= 6 => "*******",
        "mask" => value.Substring(0, 3) + "*******" + value.Substring(value.Length - 3),
        _ => Text(value, modifier),
    };

    /// <summary>Renders textual data with a presentation modifier: digits, upper, lower, trim.</summary>
    public static string Text(string value, string modifier)
    {
        // Empty or null text gives an empty string whatever the modifier.
        if (string.IsNullOrEmpty(value))
        {
            return string.Empty;
        }

        return modifier switch
        {
            "digits" => new string(value.Where(char.IsDigit).ToArray()),
            "upper" => value.ToUpperInvariant(),
            "lower" => value.ToLowerInvariant(),
            "trim" => value.Trim(),
            _ => value,
        };
    }

    /// <summary>The decimal scale named by the trailing digit of a two-character modifier such as "d4"; otherwise 2.</summary>
    private static int Scale(string modifier) =>
        modifier.Length == 2 && char.IsDigit(modifier[1]) ? modifier[1] - '0' : 2;

    /// <summary>
    /// An identifier with a presentation modifier: the canonical GUID, its "N" digits, a numeric
    /// form, or a synthetic document, line, city or postal value derived from the identifier.
    /// </summary>
    private static string FormatId(Guid id, string modifier) => modifier switch
    {
        "n" => id.ToString("N", CultureInfo.InvariantCulture),
        "int32" => (BitConverter.ToInt32(id.ToByteArray(), 0) & int.MaxValue).ToString(CultureInfo.InvariantCulture),
        "doc10" => SyntheticFields.Document(id),
        "line" => SyntheticFields.Line(id),
        "city" => SyntheticFields.City(id),
        "postal" => SyntheticFields.Postal(id),
        _ => id.ToString("D", CultureInfo.InvariantCulture),
    };

    /// <summary>The numeric merchant order: the attempt identifier's leading 32 bits.</summary>
    private static string MerchantOrderInt(Guid id)
    {
        // BitConverter reads the first four bytes of the GUID's byte array in the machine's byte
        // order.
        var value = BitConverter.ToInt32(id.ToByteArray(), 0);
        // Math.Abs throws OverflowException on int.MinValue, so that single value maps to 1. This
        // differs from FormatId's int32 form, which clears the sign bit instead. For example, -5
        // gives 5 here but 2147483643 there.
        return (value == int.MinValue ? 1 : Math.Abs(value)).ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>The per-call values the shared placeholders resolve against.</summary>
    internal readonly struct Context
    {
        /// <summary>
        /// The account and accountName arguments may be left null. When they are, the account
        /// placeholders and method.Account fall back to the values stored on the method plan.
        /// </summary>
        public Context(
            MethodPlan method,
            string providerMethod,
            string providerCode,
            string providerName,
            decimal major,
            Guid attemptId,
            Guid nonce,
            DateTimeOffset now,
            string token,
            IReadOnlyDictionary<string, string> account = null,
            string accountName = null)
        {
            Method = method;
            ProviderMethod = providerMethod;
            ProviderCode = providerCode;
            ProviderName = providerName;
            Major = major;
            AttemptId = attemptId;
            Nonce = nonce;
            Now = now;
            Token = token;
            Account = account;
            AccountName = accountName;
        }

        public MethodPlan Method { get; }

        public string ProviderMethod { get; }

        public string ProviderCode { get; }

        public string ProviderName { get; }

        /// <summary>
        /// The amount in major units. The sum forms derive decimals and minor units from it, with
        /// minor units taken at a scale of two.
        /// </summary>
        public decimal Major { get; }

        public Guid AttemptId { get; }

        public Guid Nonce { get; }

        public DateTimeOffset Now { get; }

        public string Token { get; }

        public IReadOnlyDictionary<string, string> Account { get; }

        public string AccountName { get; }
    }
}
