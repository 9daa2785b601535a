/*
 * Maps each placeholder name a value template can use to one entry that holds a renderer per
 * scheme (pay-in, payout, receipt, signature, callback) and the modifiers each scope accepts. Find
 * resolves a name by exact match first and by prefix second; Validate and ValidateReceiptSignature
 * check a template's placeholders against a scope, and TryResolve renders one through whichever
 * renderer the caller picks. Static fields initialize in textual order, so the modifier rules and
 * field tables must stay above Entries, and ByName, Prefixes and ScopesByEntry must stay below it.
 * A receipt's Proof scope is never declared; DeriveScopes builds it from the Request scope.
 */
using System.Globalization;
using SYRENO.Providers.Universal.Execution;

namespace SYRENO.Providers.Universal.Expressions;

/// <summary>
/// The names the placeholders are met by. <see cref="Find"/> decides what a name is; the
/// <see cref="PlaceholderEntry"/> decides what it renders to and what it accepts.
/// </summary>
internal static class PlaceholderCatalog
{
    /// <summary>
    /// These aliases keep the In(...) calls short. Proof has none because Accepts must not name it:
    /// DeriveScopes throws if it does.
    /// </summary>
    private const TemplateScope Request = TemplateScope.Request;
    private const TemplateScope PayoutRequest = TemplateScope.PayoutRequest;
    private const TemplateScope Signature = TemplateScope.Signature;
    private const TemplateScope Callback = TemplateScope.Callback;

    /// <summary>
    /// Gap text shared by the prefix entries that use UncheckedModifiers, whose ValidatePrefix
    /// branches never look at the modifier.
    /// </summary>
    private const string AnyModifierIgnored = "Any modifier passes the check and renders as no modifier.";

    /// <summary>
    /// An empty name list, so in Validate any non-null modifier fails the final Names lookup and is
    /// reported with "Known ... none" from Describe.
    /// </summary>
    private static readonly ModifierRule NoModifiers = new([]);
    private static readonly ModifierRule TextModifiers = new(["digits", "upper", "lower", "trim"]);
    private static readonly ModifierRule AmountModifiers = new(["plain", "minor", "natural", "f0", "f1", "f2", "f3", "f4"]);
    private static readonly ModifierRule IdModifiers = new(["n", "int32"]);
    private static readonly ModifierRule GuidModifiers = new(["n", "int32", "doc10", "line", "city", "postal"]);
    /// <summary>
    /// With isTime set, Validate accepts or refuses the modifier through TimeShift.TryParse alone;
    /// Names then only feed the error message.
    /// </summary>
    private static readonly ModifierRule TimeModifiers = new(["unix", "unixms", "iso", "isoseconds", "isooffset", "datetime"], isTime: true);
    private static readonly ModifierRule PhoneModifiers = TextModifiers.With("national", "national0", "spaced");
    private static readonly ModifierRule ClientIdModifiers = TextModifiers.With("or-attempt");
    private static readonly ModifierRule TrafficModifiers = TextModifiers.With("ftd-trust", "is-ftd", "is-trust");
    private static readonly ModifierRule RecipientNameModifiers = TextModifiers.With("first", "last");
    private static readonly ModifierRule UrlModifiers = new(["url", "trim"]);
    private static readonly ModifierRule PathModifiers = new(["with-query"]);
    /// <summary>
    /// With no names, a modifier that QueryCanon.TryParse rejects falls through past the time check
    /// to the empty Names lookup and is reported as unknown.
    /// </summary>
    private static readonly ModifierRule QueryModifiers = new([], isQueryCanon: true);
    private static readonly ModifierRule BodyModifiers = new(["flat64", "sha256", "kv", "values", "query"]);
    private static readonly ModifierRule AccountModifiers = new(["mask", "sha256", "digits", "upper", "lower", "trim"]);
    /// <summary>
    /// Empty like NoModifiers, but given only to prefix entries of kinds Fields, BodyField and
    /// CallbackField, which are validated without reading the modifier, so any modifier passes.
    /// </summary>
    private static readonly ModifierRule UncheckedModifiers = new([]);

    /// <summary>The method's fields a method placeholder can name.</summary>
    private static readonly (string Field, Func<CreateValues, string> Read)[] MethodFields =
    [
        ("Code", x => x.Method.Code.Value),
        ("ProviderMethod", x => x.ProviderMethod),
        ("Currency", x => x.Method.Currency),
        ("DetailsType", x => x.Method.DetailsType.ToString()),
        ("Account", x => x.AccountName),
        ("Country", x => x.Method.Country),
        ("SenderBank", x => x.Method.SenderBank),
    ];

    /// <summary>The provider's fields a provider placeholder can name.</summary>
    private static readonly (string Field, Func<Runtime.ProviderPlan, string> Read)[] ProviderFields =
    [
        ("Code", x => x.Code.Value),
        ("Name", x => x.Name),
    ];

    /// <summary>
    /// Accepts decides what validation lets through; the renderer properties decide what TryResolve
    /// can render, and the two sets differ on purpose in places recorded by Gaps. For example, verb
    /// has a Callback renderer but accepts only Signature, and nonce has Payin, Payout and Proof
    /// renderers but accepts only Signature.
    /// </summary>
    private static readonly PlaceholderEntry[] Entries =
    [
        new()
        {
            // Has no Payin, Payout or Proof renderer. A request template that names {body} is
            // therefore refused by validation, and TryResolve returns false for those schemes.
            Name = "body",
            Accepts = In(BodyModifiers, Signature, Callback),
            Signature = (x, p) => BodyShapes.Shape(x.Body, p.Modifier),
            Callback = (x, p) => BodyShapes.Shape(x.RawBody, p.Modifier),
        },
        new()
        {
            Name = "path",
            Accepts = In(PathModifiers, Signature, Callback),
            Signature = (x, _) => x.Path,
            Callback = (x, p) => x.Path(p.Modifier),
            Gaps = ["Signature: {path:with-query} renders the request path alone; its query is {query}."],
        },
        new()
        {
            Name = "url",
            Accepts = In(NoModifiers, Signature),
            Signature = (x, _) => x.Url,
            Gaps = ["Signature, callback key: a callback has no {url}; rendering it throws."],
        },
        new()
        {
            Name = "query",
            Accepts = In(QueryModifiers, Signature, Callback),
            Signature = (x, _) => x.Query,
            Callback = (x, p) => x.Query(p.Modifier),
        },
        new()
        {
            Name = "verb",
            Accepts = In(TextModifiers, Signature),
            Signature = (x, _) => x.Verb,
            Callback = (_, _) => "POST",
            Gaps = ["Signature: {verb:digits|upper|lower|trim} renders the verb as it is."],
        },
        new()
        {
            Name = "status",
            Accepts = In(TextModifiers, Callback),
            Callback = (x, _) => x.Status,
            Gaps = ["Callback: {status:digits|upper|lower|trim} renders the status as it was read."],
        },

        Create("sum", AmountModifiers, (x, p) => ValueFormats.Sum(x.Major, p.Modifier)),
        Create("sumMinor", NoModifiers, (x, _) => ValueFormats.Sum(x.Major, "minor")),

        new()
        {
            Name = "attemptId",
            Accepts = In(IdModifiers, Request, PayoutRequest, Callback),
            Payin = (x, p) => ValueFormats.Id(x.AttemptId, p.Modifier),
            Payout = (x, p) => ValueFormats.Id(x.AttemptId, p.Modifier),
            Proof = (x, p) => x.AttemptId.ToString(p.Modifier == "n" ? "N" : "D", CultureInfo.InvariantCulture),
            Callback = (x, p) => ValueFormats.Id(x.AttemptId, p.Modifier),
            Gaps = ["Proof: {attemptId:int32} renders as {attemptId}."],
        },
        Create("attemptIdInt", NoModifiers, (x, _) => ValueFormats.MerchantOrderInt(x.AttemptId)),
        Create("currency", TextModifiers, (x, p) => ValueFormats.Text(x.Method.Currency, p.Modifier)),
        Create("callbackUrl", NoModifiers, (x, _) => x.CallbackUrl),
        Create("guid", GuidModifiers, (x, p) => ValueFormats.Id(x.Nonce, p.Modifier)),
        Call("now", In(TimeModifiers, Request, PayoutRequest), (x, p) => Timestamps.Format(x.Now, p.Modifier)),
        Call("token", In(NoModifiers, Request, PayoutRequest), (x, _) => x.Token ?? string.Empty),
        Create("clientId", ClientIdModifiers, (x, p) => ClientFields.Id(x, p.Modifier)),
        Create("clientIp", NoModifiers, (x, _) => ClientFields.Ip(x)),
        ClientText("clientEmail", x => x.Client?.Email?.Value),
        Create("clientPhone", PhoneModifiers, (x, p) => ClientFields.ClientPhone(x, p.Modifier)),
        ClientText("clientName", ClientFields.First),
        ClientText("clientSurname", ClientFields.Last),
        ClientText("clientFullName", ClientFields.FullName),
        ClientText("clientBank", x => x.Client?.Bank),
        ClientText("clientFingerprint", x => x.Client?.Fingerprint),
        ClientText("clientCountry", x => x.Client?.Country?.Value),
        ClientText("clientAddress", x => x.Client?.Address),
        ClientText("clientCity", x => x.Client?.City),
        ClientText("clientState", x => x.Client?.State),
        ClientText("clientPostalCode", x => x.Client?.PostalCode),
        ClientText("clientNeighborhood", x => x.Client?.Neighborhood),
        ClientText("clientBirthdate", ClientFields.Birthdate),
        ClientText("clientIdCard", x => x.Client?.IdCard),
        new()
        {
            Name = "trafficType",
            Accepts = In(TrafficModifiers, Request),
            Payin = (x, p) => x.Traffic(p.Modifier),
        },
        new()
        {
            Name = "successUrl",
            Accepts = In(NoModifiers, Request),
            Payin = (x, _) => x.Request.SuccessRedirectUrl.Value,
        },
        new()
        {
            Name = "failUrl",
            Accepts = In(NoModifiers, Request),
            Payin = (x, _) => x.Request.FailRedirectUrl.Value,
        },
        Payout("customerId", ClientIdModifiers,
            (x, p) => ValueFormats.Text(x.Request.CustomerId, p.Modifier),
            "Payout: {customerId:or-attempt} renders as {customerId}; an empty id stays empty."),
        Payout("expiresAt", TimeModifiers, (x, p) => Timestamps.Format(x.ExpiresAt, p.Modifier)),
        Payout("paymentDetailsType", TextModifiers, (x, p) => ValueFormats.Text(x.Request.PaymentDetailsType.ToString(), p.Modifier)),
        Payout("recipient.name", RecipientNameModifiers, (x, p) => x.RecipientName(p.Modifier)),
        Payout("recipient.phone", PhoneModifiers, (x, p) => x.RecipientPhone(p.Modifier)),
        Payout("recipient.email", TextModifiers, (x, p) => ValueFormats.Text(x.Email(), p.Modifier)),
        Payout("recipient.card", TextModifiers, (x, p) => ValueFormats.Text(x.Request.Recipient.CardNumber, p.Modifier)),
        Payout("recipient.account", TextModifiers, (x, p) => ValueFormats.Text(x.Request.Recipient.AccountNumber, p.Modifier)),
        Payout("recipient.iban", TextModifiers, (x, p) => ValueFormats.Text(x.Request.Recipient.Iban, p.Modifier)),
        Payout("recipient.bank", new ModifierRule(["provider"]), (x, p) => x.RecipientBank(p.Modifier)),
        new()
        {
            Name = "providerPaymentId",
            Accepts = new Dictionary<TemplateScope, ModifierRule>
            {
                [Request] = UrlModifiers,
                [Callback] = TextModifiers,
            },
            Proof = (x, p) => ValueFormats.UrlText(x.Request.ProviderPaymentId, p.Modifier),
            Callback = (x, p) => x.ProviderPaymentId,
            Gaps =
            [
                "Request, pay-in create: only a receipt knows it; a create that renders it throws.",
                "Callback: {providerPaymentId:digits|upper|lower|trim} renders the id as it was read.",
            ],
        },
        new()
        {
            Name = "documentUrl",
            Accepts = In(UrlModifiers, Request),
            Proof = (x, p) => ValueFormats.UrlText(x.Request.DocumentUrl.Value, p.Modifier),
            Gaps = ["Request, pay-in create: only a receipt knows it; a create that renders it throws."],
        },
        new()
        {
            Name = "timestamp",
            Accepts = In(TimeModifiers, Signature, Callback),
            Payin = Now,
            Payout = Now,
            Proof = Now,
            Signature = (x, _) => Timestamps.Format(x.Values.Now, x.TimestampFormat),
            Callback = (x, _) => x.Timestamp,
            Gaps =
            [
                "Signature: the modifier renders as none; the scheme's TimestampFormat decides.",
                "Callback: the modifier renders as none; the value is the timestamp as it arrived.",
            ],
        },
        new()
        {
            Name = "nonce",
            Accepts = In(NoModifiers, Signature),
            Payin = Nonce,
            Payout = Nonce,
            Proof = Nonce,
            Callback = (_, _) => string.Empty,
        },
        new()
        {
            Name = "signature",
            Accepts = In(NoModifiers, Signature),
            Signature = (x, _) => x.Signature,
            Gaps = ["Signature: only HeaderFormat has a signature to render; a base or key that names it throws."],
        },
        new()
        {
            Name = "documentName",
            Accepts = In(UrlModifiers, Request),
            Proof = (x, p) => ValueFormats.UrlText(x.Request.Name, p.Modifier),
            Gaps = ["Request, pay-in create: only a receipt knows it; a create that renders it throws."],
        },

        new()
        {
            Name = "account.",
            Prefix = PrefixKind.Account,
            Accepts = In(AccountModifiers, Request, PayoutRequest, Signature, Callback),
            Payin = (x, p) => x.Credential(p, ValueFormats.Credential),
            Payout = (x, p) => x.Credential(p, ValueFormats.Credential),
            Proof = (x, p) => x.Credential(p, ProofCredential),
            Callback = (x, p) => x.Credential(p),
            Gaps = ["Proof: {account.X:digits|upper|lower} renders the credential as it is."],
        },
        new()
        {
            Name = "method.",
            Prefix = PrefixKind.Fields,
            Fields = [..MethodFields.Select(x => x.Field)],
            FieldLabel = "method field",
            Accepts = In(UncheckedModifiers, Request, PayoutRequest, Signature, Callback),
            Payin = MethodField,
            Payout = MethodField,
            Gaps =
            [
                AnyModifierIgnored,
                "Callback; callback key: there is no method; rendering it throws.",
                "Signature, receipt: there is no method; a definition with PayinProof is refused at start.",
            ],
        },
        new()
        {
            Name = "provider.",
            Prefix = PrefixKind.Fields,
            Fields = [..ProviderFields.Select(x => x.Field)],
            FieldLabel = "provider field",
            Accepts = In(UncheckedModifiers, Request, PayoutRequest, Signature, Callback),
            Payin = ProviderField,
            Payout = ProviderField,
            Proof = ProviderField,
            Callback = (x, p) => ReadField(ProviderFields, x.Plan, Field(p)),
            Gaps = [AnyModifierIgnored],
        },
        new()
        {
            Name = "body.",
            Prefix = PrefixKind.BodyField,
            Accepts = In(UncheckedModifiers, Signature, Callback),
            Signature = (x, p) => BodyShapes.Field(x.Body, Field(p)),
            Callback = (x, p) => BodyShapes.Field(x.RawBody, Field(p)),
            Gaps = [AnyModifierIgnored],
        },
        new()
        {
            Name = "header.",
            Prefix = PrefixKind.CallbackField,
            Accepts = In(UncheckedModifiers, Callback),
            Callback = (x, p) => x.Header(Field(p)),
            Gaps = [AnyModifierIgnored],
        },
        new()
        {
            Name = "query.",
            Prefix = PrefixKind.CallbackField,
            Accepts = In(UncheckedModifiers, Callback),
            Callback = (x, p) => x.QueryParameter(Field(p)),
            Gaps = [AnyModifierIgnored],
        },
    ];

    /// <summary>
    /// Holds only exact names, compared case-sensitively. Dotted exact names such as
    /// "recipient.name" live here, so Find matches them before any prefix. A duplicate name makes
    /// ToDictionary throw during type initialization, so the first use of the class fails.
    /// </summary>
    private static readonly Dictionary<string, PlaceholderEntry> ByName = Entries
        .Where(entry => !entry.IsPrefix)
        .ToDictionary(entry => entry.Name, StringComparer.Ordinal);

    /// <summary>
    /// Kept in Entries order, so Find returns the first prefix that matches. None of the current
    /// prefixes starts with another, so their order does not change any result.
    /// </summary>
    private static readonly PlaceholderEntry[] Prefixes = [.. Entries.Where(entry => entry.IsPrefix)];

    /// <summary>The scopes a placeholder accepts are the ones its renderers carry.</summary>
    private static readonly Dictionary<PlaceholderEntry, IReadOnlyDictionary<TemplateScope, ModifierRule>>
        ScopesByEntry = Entries.ToDictionary(entry => entry, DeriveScopes);

    /// <summary>
    /// Everything in a template that does not render in its scope. A placeholder the scope never
    /// carries is named with the set it does carry; from the receipt, a placeholder a create
    /// supports is said so, because the request is still the way to learn its shape.
    /// </summary>
    public static IEnumerable<string> Validate(
        ValueTemplate template,
        TemplateScope scope,
        IReadOnlyCollection<string> accountKeys)
    {
        // Validate is an iterator, so these argument checks run only when enumeration starts, not
        // when the method is called.
        ArgumentNullException.ThrowIfNull(template);
        ArgumentNullException.ThrowIfNull(accountKeys);

        // Each placeholder yields at most one problem, and the checks are independent: one bad
        // placeholder does not stop the rest from being reported.
        foreach (var placeholder in template.Placeholders)
        {
            var problem = Validate(placeholder, scope, accountKeys);
            if (problem is not null) yield return problem;
        }
    }

    /// <summary>
    /// Exact names win; otherwise the first prefix the name starts with is returned. For example,
    /// "account.apiKey" misses ByName and matches "account.", and a bare "header." also matches its
    /// prefix with an empty rest. A null name makes the dictionary lookup throw.
    /// </summary>
    public static PlaceholderEntry? Find(string name)
    {
        if (ByName.TryGetValue(name, out var entry)) return entry;

        foreach (var prefix in Prefixes)
        {
            // The match is ordinal and case-sensitive: "Account.x" matches no prefix and yields
            // null.
            if (name.StartsWith(prefix.Name, StringComparison.Ordinal)) return prefix;
        }

        return null;
    }

    /// <summary>
    /// Renders a placeholder for one scheme. <paramref name="pick"/> selects the scheme's renderer;
    /// a placeholder the scheme has no renderer for is empty.
    /// </summary>
    public static bool TryResolve<TSource>(
        TSource source,
        Placeholder placeholder,
        Func<PlaceholderEntry, Func<TSource, Placeholder, string>?> pick,
        out string value)
    {
        // Only pick is checked. The source goes unchecked to the renderer, and TryResolve does not
        // consult Accepts: scope checking belongs to Validate.
        ArgumentNullException.ThrowIfNull(pick);

        var entry = Find(placeholder.Name);
        // An unknown name, a scheme with no renderer for the entry, and a renderer that returns
        // null all give a null result here.
        var rendered = entry is null ? null : pick(entry)?.Invoke(source, placeholder);

        // The out value is never null: on any of those failures the caller gets an empty string
        // together with false.
        value = rendered ?? string.Empty;
        return rendered is not null;
    }

    /// <summary>
    /// Returns the text after the first dot. "method.Code" gives "Code", "body.a.b" gives "a.b",
    /// and a name without a dot gives an empty string. Every prefix name ends in its only dot, so
    /// for prefixed names this equals the rest that ValidatePrefix cuts by prefix length.
    /// </summary>
    public static string Field(Placeholder placeholder)
    {
        var dot = placeholder.Name.IndexOf('.', StringComparison.Ordinal);
        return dot < 0 ? string.Empty : placeholder.Name[(dot + 1)..];
    }

    private static string? Validate(
        Placeholder placeholder,
        TemplateScope scope,
        IReadOnlyCollection<string> accountKeys)
    {
        var entry = Find(placeholder.Name);
        if (entry is { IsPrefix: true })
        {
            // Prefixed names have per-kind rules and never reach the exact-name checks below.
            return ValidatePrefix(entry, placeholder, scope, accountKeys);
        }

        // Example: {sum} in Proof. Its scopes are Request and PayoutRequest only, because Create
        // gives it no Proof renderer, so the lookup fails. CreateOnly is then true, and the
        // message says the name belongs to a pay-in create.
        if (entry is null || !Scopes(entry).TryGetValue(scope, out var rule))
        {
            // The known list names only exact entries that accept this scope; prefix families are
            // left out of the message.
            var known = Entries.Where(item => !item.IsPrefix && Scopes(item).ContainsKey(scope)).Select(item => item.Name);
            return CreateOnly(entry, scope)
                ? $"{placeholder} is known to a pay-in create, not to a receipt. Known in Proof: {string.Join(", ", known)}."
                : $"{placeholder} is not a known {scope} placeholder. Known: {string.Join(", ", known)}.";
        }

        // Once the scope accepts the name, a missing modifier is always valid.
        if (placeholder.Modifier is null) return null;
        // Only QueryModifiers sets IsQueryCanon. If TryParse fails, the check falls through and
        // the modifier is reported as unknown against the empty name list.
        if (rule.IsQueryCanon && QueryCanon.TryParse(placeholder.Modifier, out var credential))
        {
            // The query entry also accepts Signature, so a canonicalizing modifier is refused here
            // rather than by scope.
            if (scope != Callback)
            {
                return $"{placeholder} canonicalizes a callback query. It is not available in {scope}.";
            }

            // A null credential means the modifier names no account key. Otherwise the key must be
            // one of the account's keys, compared case-insensitively, as in the account prefix
            // branch.
            return credential is null || accountKeys.Contains(credential, StringComparer.OrdinalIgnoreCase)
                ? null
                : $"{placeholder} is not a credential of its account. Known: {string.Join(", ", accountKeys)}.";
        }

        if (rule.IsTime)
        {
            // TimeShift.TryParse alone decides; Names is not searched here, so whether a plain
            // name such as "unix" passes depends on that parser.
            return TimeShift.TryParse(placeholder.Modifier, out _)
                ? null
                : $"{placeholder} has an unknown modifier. Known for '{placeholder.Name}': {Describe(rule.Names)}, optionally +Ns / +Nm / +Nh.";
        }

        // The comparison is ordinal, so "Upper" fails where "upper" passes.
        return rule.Names.Contains(placeholder.Modifier, StringComparer.Ordinal)
            ? null
            : $"{placeholder} has an unknown modifier. Known for '{placeholder.Name}': {Describe(rule.Names)}.";
    }

    /// <summary>
    /// A prefixed name is known exactly when its rest is one of the prefix's known values, and a
    /// placeholder only a create supports is said so rather than called unknown.
    /// </summary>
    private static string? ValidatePrefix(
        PlaceholderEntry entry,
        Placeholder placeholder,
        TemplateScope scope,
        IReadOnlyCollection<string> accountKeys)
    {
        // The part after the prefix, for example "apiKey" in "account.apiKey". It can be empty.
        var rest = placeholder.Name[entry.Name.Length..];

        switch (entry.Prefix)
        {
            case PrefixKind.Account:
            {
                // The account is checked before the scope, so an account error is reported even in
                // a scope the entry would otherwise refuse.
                if (accountKeys.Count is 0)
                {
                    return $"{placeholder} references an account, and this value has none.";
                }

                if (!accountKeys.Contains(rest, StringComparer.OrdinalIgnoreCase))
                {
                    return $"{placeholder} is not a credential of its account. Known: {string.Join(", ", accountKeys)}.";
                }

                // The indexer requires this scope to be one the account entry carries: Request,
                // PayoutRequest, Signature, Callback and the derived Proof. Any other scope throws
                // KeyNotFoundException.
                var rule = Scopes(entry)[scope];
                return placeholder.Modifier is null || rule.Names.Contains(placeholder.Modifier, StringComparer.Ordinal)
                    ? null
                    : $"{placeholder} has an unknown modifier. Known for a credential: {Describe(rule.Names)}.";
            }

            case PrefixKind.Fields:
            {
                // method. has no Proof renderer, so it gets no Proof scope and is reported as
                // create-only in a receipt. provider. has one, so Proof is derived for it and it
                // passes here.
                if (!Scopes(entry).ContainsKey(scope))
                {
                    return CreateOnly(entry, scope)
                        ? $"{placeholder} is known to a pay-in create, not to a receipt."
                        : $"{placeholder} is not available in {scope}.";
                }
                // Field names are matched ordinally against the entry's table, so "method.code" is
                // refused where "method.Code" passes.
                return entry.Fields!.Contains(rest, StringComparer.Ordinal)
                    ? null
                    : $"{placeholder} is not a {entry.FieldLabel}. Known: {string.Join(", ", entry.Fields)}.";
            }

            case PrefixKind.BodyField:
            {
                // body. accepts only Signature and Callback, so any request template that names it
                // lands here.
                if (!Scopes(entry).ContainsKey(scope))
                {
                    return $"{placeholder} is a signature value: a request body cannot reference itself.";
                }
                // "body." with nothing after the dot is refused; any non-empty rest passes, with
                // no check against an actual body.
                return rest.Length is > 0 ? null : $"{placeholder} names no field.";
            }

            case PrefixKind.CallbackField:
            {
                // Only the scope is checked. The rest, including an empty one, is accepted.
                return Scopes(entry).ContainsKey(scope) ? null : $"{placeholder} is only available in a callback value.";
            }

            default:
                // Any other prefix kind reports no problem.
                return null;
        }
    }

    /// <summary>The placeholders a receipt's signature cannot render.</summary>
    public static IEnumerable<string> ValidateReceiptSignature(ValueTemplate template)
    {
        ArgumentNullException.ThrowIfNull(template);

        foreach (var placeholder in template.Placeholders)
        {
            var entry = Find(placeholder.Name);
            // Unknown names are left to Validate. Entries that can render a signature directly, or
            // through their receipt renderer, are fine.
            if (entry is null || entry.Signature is not null || entry.Proof is not null) continue;
            // With the current entries, only method. reaches the message: it accepts Signature but
            // has neither a Signature nor a Proof renderer. For example, a signature template
            // naming {method.Code} is reported.
            if (!Scopes(entry).ContainsKey(Signature)) continue;

            yield return $"{placeholder} is known to a create, not to a receipt, and the receipt is signed too.";
        }
    }

    /// <summary>A value the create supports, rendered for the receipt anyway.</summary>
    private static bool CreateOnly(PlaceholderEntry? entry, TemplateScope scope)
        => scope is TemplateScope.Proof && entry is not null && Scopes(entry).ContainsKey(Request);

    /// <summary>
    /// An empty rule, such as url's NoModifiers, reads "none" in the error message.
    /// </summary>
    private static string Describe(IReadOnlyList<string> modifiers)
        => modifiers.Count is 0 ? "none" : string.Join(", ", modifiers);

    /// <summary>The names in one structure, each with what it accepts, what it renders to and its gaps.</summary>
    internal static IReadOnlyList<PlaceholderEntry> All => Entries;

    /// <summary>
    /// Every entry in Entries has a key, because ScopesByEntry is built from all of them. An entry
    /// made anywhere else would throw KeyNotFoundException here.
    /// </summary>
    internal static IReadOnlyDictionary<TemplateScope, ModifierRule> Scopes(PlaceholderEntry entry)
        => ScopesByEntry[entry];

    /// <summary>
    /// A name the receipt renders accepts there what a create accepts, so the receipt scope is never
    /// written down: it is derived from the renderer rather than asked of every entry.
    /// </summary>
    private static IReadOnlyDictionary<TemplateScope, ModifierRule> DeriveScopes(PlaceholderEntry entry)
    {
        // This runs during type initialization, so a violation makes the first use of the catalog
        // fail with a TypeInitializationException.
        if (entry.Accepts.ContainsKey(TemplateScope.Proof))
        {
            throw new InvalidOperationException($"'{entry.Name}' names Proof in Accepts; the receipt scope is derived.");
        }

        // Copies Accepts so that adding Proof does not change the entry's own dictionary.
        var scopes = new Dictionary<TemplateScope, ModifierRule>(entry.Accepts);
        // An entry with a Proof renderer but no Request scope gets no Proof scope. Its renderer
        // exists but validation reports it as unknown in a receipt.
        if (entry.Proof is not null && entry.Accepts.TryGetValue(Request, out var rule))
        {
            // The receipt reuses the create's rule object. For example, attemptId has a Proof
            // renderer and IdModifiers for Request, so Proof accepts "n" and "int32". timestamp
            // has a Proof renderer but no Request scope, so it gets no Proof scope.
            scopes[TemplateScope.Proof] = rule;
        }
        return scopes;
    }

    /// <summary>
    /// Shared by timestamp's Payin, Payout and Proof renderers; the modifier, null included, goes
    /// straight to Timestamps.Format.
    /// </summary>
    private static string Now(CallValues values, Placeholder placeholder)
        => Timestamps.Format(values.Now, placeholder.Modifier);

    /// <summary>
    /// Ignores the modifier and always uses the "N" format with the invariant culture.
    /// </summary>
    private static string Nonce(CallValues values, Placeholder placeholder)
        => values.Nonce.ToString("N", CultureInfo.InvariantCulture);

    /// <summary>
    /// Reads the field from CreateValues, so it serves only the create schemes. Unlike provider.,
    /// method. has no Proof or Callback renderer.
    /// </summary>
    private static string MethodField(CreateValues values, Placeholder placeholder)
        => ReadField(MethodFields, values, Field(placeholder));

    /// <summary>
    /// Reads from values.Provider, while the callback renderer for provider. reads x.Plan through
    /// the same table.
    /// </summary>
    private static string ProviderField(CallValues values, Placeholder placeholder)
        => ReadField(ProviderFields, values.Provider, Field(placeholder));

    /// <summary>
    /// A linear, ordinal scan that returns the first matching field. An unlisted field renders as
    /// an empty string instead of throwing; validation normally refuses such a name first.
    /// </summary>
    private static string ReadField<T>((string Field, Func<T, string> Read)[] fields, T source, string field)
    {
        foreach (var (name, read) in fields)
        {
            if (name.Equals(field, StringComparison.Ordinal)) return read(source);
        }
        return string.Empty;
    }

    /// <summary>A *Proof* credential hashes and masks as a credential; any other modifier renders as URL text.</summary>
    private static string ProofCredential(string value, string? modifier)
        => modifier is "sha256" or "mask" ? ValueFormats.Credential(value, modifier) : ValueFormats.UrlText(value, modifier);

    /// <summary>
    /// Every listed scope shares the same rule object. Listing a scope twice would make
    /// ToDictionary throw during initialization.
    /// </summary>
    private static Dictionary<TemplateScope, ModifierRule> In(ModifierRule rule, params TemplateScope[] scopes)
        => scopes.ToDictionary(scope => scope, _ => rule);

    /// <summary>
    /// Accepts the rule for both create scopes with one resolver. It gives no Proof renderer, so a
    /// receipt reports these names as create-only.
    /// </summary>
    private static PlaceholderEntry Create(string name, ModifierRule rule, Func<CreateValues, Placeholder, string> resolve)
        => new()
        {
            Name = name,
            Accepts = In(rule, Request, PayoutRequest),
            Payin = resolve,
            Payout = resolve,
        };

    /// <summary>
    /// Sets a Proof renderer, so a receipt inherits the Request rule whenever the accepts include
    /// Request, as for now and token.
    /// </summary>
    private static PlaceholderEntry Call(string name, Dictionary<TemplateScope, ModifierRule> accepts, Func<CallValues, Placeholder, string> resolve)
        => new()
        {
            Name = name,
            Accepts = accepts,
            Payin = resolve,
            Payout = resolve,
            Proof = resolve,
        };

    /// <summary>
    /// Every client field gets TextModifiers in both create scopes. The read may return null, and
    /// that null is handed to ValueFormats.Text.
    /// </summary>
    private static PlaceholderEntry ClientText(string name, Func<CreateValues, string?> read)
        => Create(name, TextModifiers, (x, p) => ValueFormats.Text(read(x), p.Modifier));

    /// <summary>
    /// Payout-only: the only scope is PayoutRequest and the only renderer is Payout. When no gap
    /// text is passed, the params array is empty.
    /// </summary>
    private static PlaceholderEntry Payout(
        string name,
        ModifierRule rule,
        Func<PayoutRequestValues, Placeholder, string> resolve,
        params string[] gaps)
        => new()
        {
            Name = name,
            Accepts = In(rule, PayoutRequest),
            Payout = resolve,
            Gaps = gaps,
        };
}
