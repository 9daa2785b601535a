/*
 * Loads every provider definition in configuration into a plan, collecting problems instead of
 * stopping at the first one. Load walks the children of the providers section and skips those
 * explicitly disabled. For each remaining definition it resolves any base definition, binds the
 * settings and lays the cashier section with the same key over them. It then hands the result to a
 * new Reader. The Reader reads accounts first, because their credential names feed the placeholder
 * checks, then methods, then the remaining plans. It yields a plan only when no problem was
 * recorded, and Load returns the good plans alongside every problem line.
 */
using Microsoft.Extensions.Configuration;
using SYRENO.Providers.Universal.Diagnostics;
using SYRENO.Providers.Universal.Expressions;
using SYRENO.Providers.Universal.Runtime;
using SYRENO.Types.Codes;

namespace SYRENO.Providers.Universal.Configuration;

/// <summary>
/// Reads every provider definition under <c>ProviderEngine:Providers</c> into a
/// <see cref="ProviderPlan"/>, parsing each template, selector and predicate once. A definition
/// with any problem is reported (one line per problem, naming its path) and left out; the others
/// still load.
/// </summary>
internal static partial class DefinitionLoader
{
    private const string ProvidersPath = "ProviderEngine:Providers";
    private const string CashierPath = "ProviderEngine:Cashier";
    /// <summary>
    /// Prefix marking an account value that names a secret to look up instead of being the value
    /// itself. It is matched ignoring case.
    /// </summary>
    private const string SecretPrefix = "$secret:";

    public static IReadOnlyList<ProviderPlan> Load(IConfiguration configuration, out IReadOnlyList<string> problems)
    {
        ArgumentNullException.ThrowIfNull(configuration);

        var plans = new List<ProviderPlan>();
        var all = new List<string>();
        IConfigurationSection providers = configuration.GetSection(ProvidersPath);
        var secrets = new ConfigurationSecretSource(configuration);

        foreach (IConfigurationSection definition in providers.GetChildren())
        {
            // Only an Enabled value that parses as false skips the definition. A missing or
            // unparsable Enabled leaves it on.
            if (bool.TryParse(definition["Enabled"], out bool enabled) && !enabled) continue;

            // If resolution fails, the definition is skipped, since its settings cannot be bound
            // without the resolved section.
            if (!DefinitionBase.TryResolve(definition, providers, out IConfigurationSection resolved, out string? problem))
            {
                all.Add(problem!);
                continue;
            }

            // The binder throws on a value of the wrong type (a TimeoutSeconds of "abc"); it names the key.
            try
            {
                // GetSection never returns null; an absent cashier section is simply empty.
                IConfigurationSection cashier = configuration.GetSection(CashierPath + ":" + definition.Key);
                // The binder returns null for an empty section, hence the default
                // ProviderSettings.
                ProviderSettings settings = CashierOverlay.Apply(resolved.Get<ProviderSettings>() ?? new ProviderSettings(), cashier);
                var reader = new Reader(definition.Path, settings, secrets);
                ProviderPlan? plan = reader.Read(resolved, cashier);
                // Distinct drops repeated lines. For example, a broken base field of Payin:Create
                // is reported once per payin method and again by the standalone check of the
                // create call.
                if (reader.Problems.Count > 0) all.AddRange(reader.Problems.Distinct());
                else if (plan is not null) plans.Add(plan);
            }
            catch (InvalidOperationException exception)
            {
                // Only binder errors of this type are caught; any other exception propagates out
                // of Load.
                all.Add(definition.Path + ": " + exception.Message);
            }
        }

        problems = all;
        return plans;
    }

    /// <summary>One definition on its way to a plan, collecting its problems.</summary>
    private sealed partial class Reader
    {
        private readonly string _path;
        private readonly ProviderSettings _settings;
        private readonly ISecretSource _secrets;
        /// <summary>
        /// The union of credential names across all accounts, which placeholder validation accepts
        /// as account references. ReadAccounts fills it, so it must run before any template is
        /// read.
        /// </summary>
        private readonly HashSet<string> _accountKeys = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Account name to credentials, with names compared ignoring case. This dictionary becomes
        /// the plan's Accounts.
        /// </summary>
        private Dictionary<string, IReadOnlyDictionary<string, string>> _accounts = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Whether the definition declares PayinProof. It is set in Read before any signature is
        /// read.
        /// </summary>
        private bool _receipt;

        public Reader(string path, ProviderSettings settings, ISecretSource secrets)
        {
            _path = path;
            _settings = settings;
            _secrets = secrets;
        }

        /// <summary>
        /// Every problem as "path: message". Load drops the plan when this list is non-empty.
        /// </summary>
        public List<string> Problems { get; } = [];

        public ProviderPlan? Read(IConfigurationSection definition, IConfiguration cashier)
        {
            ProviderSettings s = _settings;
            // A missing code is reported, but reading continues so the rest of the definition is
            // still checked.
            if (string.IsNullOrWhiteSpace(s.Code)) Problem(_path + ":Code", "is required.");

            HashSet<ProviderCapabilityKind> capabilities = [];
            for (int i = 0; i < s.Capabilities.Count; i++)
                capabilities.Add(Parse(s.Capabilities[i], $"{_path}:Capabilities:{i}", default(ProviderCapabilityKind)));
            // This must be set before ReadSignature runs in the initializer below.
            _receipt = capabilities.Contains(ProviderCapabilityKind.PayinProof);

            // The address used by fixtures that have no BaseUrl.
            Uri baseAddress = new("http://localhost/");
            if (!string.IsNullOrWhiteSpace(s.BaseUrl))
            {
                // On failure TryCreate sets baseAddress to null, which the initializer replaces
                // with localhost. The problem still fails the definition.
                if (!Uri.TryCreate(s.BaseUrl.Trim(), UriKind.Absolute, out baseAddress!))
                    Problem(_path + ":BaseUrl", $"'{s.BaseUrl}' is not an absolute URL.");
            }
            else if (!s.Fixture)
            {
                Problem(_path + ":BaseUrl", "is required unless the definition is a Fixture.");
            }

            // Accounts come first: methods resolve accounts by name, and templates check account
            // placeholders against _accountKeys.
            ReadAccounts();
            var (payin, payout) = ReadMethods(definition, cashier);
            // The create calls are checked even when no method of their direction uses them yet.
            if (!string.IsNullOrWhiteSpace(s.Payin.Create.Path))
                ReadRequest(s.Payin.Create, _path + ":Payin:Create", null, null, TemplateScope.Request);
            if (!string.IsNullOrWhiteSpace(s.Payout.Create.Path))
                ReadRequest(s.Payout.Create, _path + ":Payout:Create", null, null, TemplateScope.PayoutRequest);

            ResponseSettings response = s.Payin.Response;
            // Initializers run in the order written, all after ReadMethods. A TimeoutSeconds of
            // zero or less gives 30 seconds.
            ProviderPlan plan = new()
            {
                Code = new ProviderCode(s.Code.Trim()),
                Name = string.IsNullOrWhiteSpace(s.DisplayName) ? s.Code.Trim() : s.DisplayName.Trim(),
                Section = s.Firm.Trim(),
                Capabilities = capabilities,
                Fixture = s.Fixture,
                BaseAddress = baseAddress ?? new Uri("http://localhost/"),
                Timeout = TimeSpan.FromSeconds(s.TimeoutSeconds > 0 ? s.TimeoutSeconds : 30),
                Accounts = _accounts,
                Auth = ReadAuth(s.Auth, _path + ":Auth"),
                RequestSignature = ReadSignature(s.Signing.Request, _path + ":Signing:Request", TemplateScope.Signature),
                CallbackSignature = ReadSignature(s.Signing.PayinCallback, _path + ":Signing:PayinCallback", TemplateScope.Callback),
                Methods = payin,
                Response = ReadResponse(response, _path + ":Payin:Response"),
                Callback = ReadCallback(s.Payin.Callback, _path + ":Payin:Callback"),
                Proof = ReadProof(s.Payin.Proof, _path + ":Payin:Proof"),
                Payout = ReadPayout(payout),
                Require = ReadRequire(s.Payin.Require, _path + ":Payin:Require", Execution.Requirements.Payin),
                IpPools = s.IpPools.ToDictionary(pool => pool.Key, pool => (IReadOnlyList<string>)pool.Value.Where(ip => !string.IsNullOrWhiteSpace(ip)).Select(ip => ip.Trim()).ToList(), StringComparer.OrdinalIgnoreCase),
                NamePools = s.NamePools.ToDictionary(pool => pool.Key, pool => (IReadOnlyList<PayerName>)pool.Value.Where(name => !string.IsNullOrWhiteSpace(name)).Select(ReadName).ToList(), StringComparer.OrdinalIgnoreCase),
                Masker = s.Mask.Partial.Count + s.Mask.Full.Count + s.Mask.Wrapped.Count == 0
                    ? BodyMasker.None
                    : BodyMasker.Create(s.Mask.Partial, s.Mask.Full, s.Mask.Wrapped),
                Issuers = new IssuerTables
                {
                    ByCode = Issuers(s.BankCodes, response.NormalizeIssuers),
                    ByName = Issuers(s.BankNames, response.NormalizeIssuers),
                    Operators = Issuers(s.MobileOperators, response.NormalizeIssuers),
                    NormalizeLookups = response.NormalizeIssuers,
                },
            };
            // Any problem, including those from the method group expander, yields null.
            return Problems.Count == 0 ? plan : null;
        }

        /// <summary>Accounts with their <c>$secret:</c> values read, and the union of their credential names.</summary>
        private void ReadAccounts()
        {
            foreach ((string name, IReadOnlyDictionary<string, string> credentials) in _settings.Accounts)
            {
                var account = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach ((string key, string value) in credentials)
                {
                    _accountKeys.Add(key);
                    // A null credential value becomes empty.
                    string text = value ?? string.Empty;
                    if (text.StartsWith(SecretPrefix, StringComparison.OrdinalIgnoreCase))
                    {
                        string secret = text[SecretPrefix.Length..];
                        // For example, "$secret:Prov:Key" names the secret Prov:Key, and the
                        // message gives the variable Prov__Key, because the environment variable
                        // provider maps "__" to ":".
                        if (!_secrets.TryGet(secret, out string? read))
                            Problem($"{_path}:Accounts:{name}:{key}", $"secret '{secret}' is not set (environment variable {secret.Replace(":", "__")}).");
                        // A missing secret leaves the credential empty, and its problem fails the
                        // definition.
                        text = read ?? string.Empty;
                    }

                    account[key] = text;
                }

                _accounts[name] = account;
            }
        }

        /// <summary>The payin and payout method tables: PaymentMethods, expanded MethodGroups, and the cashier's entries laid over.</summary>
        private (Dictionary<string, MethodPlan> Payin, Dictionary<string, MethodPlan> Payout) ReadMethods(
            IConfigurationSection definition, IConfiguration cashier)
        {
            // Rows are keyed by method code, compared ordinally. Each row keeps the path under
            // which its problems are reported.
            var rows = new Dictionary<string, (string Path, MethodSettings Settings)>(StringComparer.Ordinal);
            foreach ((string code, MethodSettings method) in _settings.PaymentMethods)
                rows[code] = ($"{_path}:PaymentMethods:{code}", method);

            var expander = new MethodGroupExpander((path, message) => Problems.Add(path + " " + message));
            // Groups expand in index order into the same rows. The expander's problems are joined
            // with a space, not ": ".
            foreach (IConfigurationSection group in MethodGroupExpander.InIndexOrder(definition.GetSection("MethodGroups")))
                expander.Expand(group.Path, group.Get<MethodGroupSettings>() ?? new MethodGroupSettings(), group, rows);

            foreach (IConfigurationSection entry in cashier.GetSection("PaymentMethods").GetChildren())
            {
                MethodSettings overlay = entry.Get<MethodSettings>() ?? new MethodSettings();
                // A cashier entry for an existing code merges over it and keeps the original path.
                // A new code is taken as is, under the cashier path.
                rows[entry.Key] = rows.TryGetValue(entry.Key, out var existing)
                    ? (existing.Path, CashierOverlay.MergeMethod(existing.Settings, overlay))
                    : (entry.Path, overlay);
            }

            var payin = new Dictionary<string, MethodPlan>(StringComparer.Ordinal);
            var payout = new Dictionary<string, MethodPlan>(StringComparer.Ordinal);
            foreach ((string code, (string path, MethodSettings method)) in rows)
            {
                // The method grammar decides whether a code is valid and which direction it
                // belongs to. Invalid codes are skipped.
                if (!MethodGrammar.TryParse(code, out MethodShape shape))
                {
                    Problem(path, $"'{code}' is not a method code.");
                    continue;
                }

                (shape.Payout ? payout : payin)[code] = ReadMethod(code, shape, method, path);
            }

            return (payin, payout);
        }

        private MethodPlan ReadMethod(string code, MethodShape shape, MethodSettings method, string path)
        {
            // Each method's call is the direction's create call with the method's own settings as
            // the overlay, plus the create call's Stringify list.
            RequestSettings create = shape.Payout ? _settings.Payout.Create : _settings.Payin.Create;
            string createPath = _path + (shape.Payout ? ":Payout:Create" : ":Payin:Create");
            TemplateScope scope = shape.Payout ? TemplateScope.PayoutRequest : TemplateScope.Request;
            (string accountName, IReadOnlyDictionary<string, string> account) = Account(method.Account, path + ":Account");

            // A blank Currency falls back to the shape's source currency, and a blank DetailsType
            // falls back to the shape's details type.
            return new MethodPlan
            {
                Code = new PaymentMethodCode(code),
                ProviderMethod = method.ProviderMethod.Trim(),
                Currency = string.IsNullOrWhiteSpace(method.Currency) ? shape.SourceCurrency : method.Currency.Trim(),
                DetailsType = string.IsNullOrWhiteSpace(method.DetailsType)
                    ? shape.Details
                    : Parse(method.DetailsType, path + ":DetailsType", shape.Details),
                AccountName = accountName,
                Account = account,
                Country = method.Country.Trim(),
                SenderBank = method.SenderBank.Trim(),
                Request = ReadRequest(create, createPath, method, path, scope, create.Stringify),
                Terminals = method.Terminals.Select((terminal, i) => ReadTerminal(terminal, $"{path}:Terminals:{i}")).ToList(),
                AcceptEmpty = method.AcceptEmpty,
            };
        }

        /// <summary>
        /// A terminal without its own account gets a null Account and an empty name. A method, by
        /// contrast, falls back to the first account.
        /// </summary>
        private TerminalPlan ReadTerminal(TerminalSettings terminal, string path)
        {
            bool named = !string.IsNullOrWhiteSpace(terminal.Account);
            (string accountName, IReadOnlyDictionary<string, string> account) = named
                ? Account(terminal.Account, path + ":Account")
                : (string.Empty, Empty.Strings);
            return new TerminalPlan
            {
                ProviderMethod = terminal.ProviderMethod.Trim(),
                MinAmount = terminal.MinAmount > 0 ? terminal.MinAmount : null,
                MaxAmount = terminal.MaxAmount > 0 ? terminal.MaxAmount : null,
                Account = named ? account : null,
                AccountName = accountName,
            };
        }

        /// <summary>The named account, else the first one, else none.</summary>
        private (string Name, IReadOnlyDictionary<string, string> Account) Account(string name, string path)
        {
            // A named but unknown account records a problem and returns the trimmed name with
            // empty credentials, so reading continues.
            if (!string.IsNullOrWhiteSpace(name))
            {
                if (_accounts.TryGetValue(name.Trim(), out IReadOnlyDictionary<string, string>? named))
                    return (name.Trim(), named);
                Problem(path, $"'{name}' is not an account of {_path}:Accounts.");
                return (name.Trim(), Empty.Strings);
            }

            // With no name given, the first account in the dictionary's enumeration is used.
            return _accounts.Count > 0
                ? (_accounts.First().Key, _accounts.First().Value)
                : (string.Empty, Empty.Strings);
        }

        /// <summary>
        /// Only checks that each name is a known requirement; the list is returned unchanged.
        /// </summary>
        private IReadOnlyList<string> ReadRequire<TRequest>(
            IReadOnlyList<string> require, string path, IReadOnlyList<Execution.Requirement<TRequest>> known)
        {
            for (int i = 0; i < require.Count; i++)
            {
                if (!Execution.Requirements.Knows(known, require[i]))
                    Problem($"{path}:{i}", $"'{require[i]}' is not a requirement. Known: {Execution.Requirements.Names(known)}.");
            }

            return require;
        }

        /// <summary>
        /// Splits at the first space, so "A B C" gives ("A", "B C"). A single word gets an empty
        /// last name.
        /// </summary>
        private static PayerName ReadName(string name)
        {
            string trimmed = name.Trim();
            int space = trimmed.IndexOf(' ');
            return space < 0
                ? new PayerName(trimmed, string.Empty)
                : new PayerName(trimmed[..space], trimmed[(space + 1)..].Trim());
        }

        private static IReadOnlyDictionary<string, string> Issuers(IReadOnlyDictionary<string, string> table, bool normalize)
        {
            var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach ((string key, string value) in table)
                result[normalize ? IssuerTables.Normalize(key) : key.Trim()] = value;
            return result;
        }

        private void Problem(string path, string message) => Problems.Add(path + ": " + message);

        /// <summary>An enum member by name, ignoring case; blank is the fallback.</summary>
        private T Parse<T>(string text, string path, T fallback)
            where T : struct, Enum
        {
            // A blank value gives the fallback without recording a problem.
            if (string.IsNullOrWhiteSpace(text)) return fallback;
            // Only member names match, ignoring case. Numeric text such as "1" is rejected,
            // although Enum.Parse alone would accept it.
            string? name = Enum.GetNames<T>().FirstOrDefault(known => known.Equals(text.Trim(), StringComparison.OrdinalIgnoreCase));
            if (name is not null) return Enum.Parse<T>(name);

            // Records a problem listing every member name, then returns the fallback so reading
            // continues.
            Problem(path, $"'{text}' is not one of {string.Join(", ", Enum.GetNames<T>())}.");
            return fallback;
        }

        /// <summary>A template checked for its scope (no scope: parsed only); null when blank or broken.</summary>
        private ValueTemplate? Template(string text, string path, TemplateScope? scope, bool receipt = false)
        {
            // A blank template is null without a problem; callers that need a value substitute
            // one.
            if (string.IsNullOrWhiteSpace(text)) return null;
            try
            {
                ValueTemplate template = ValueTemplate.Parse(text);
                // With a null scope the template is only parsed. Callback header formats use this,
                // since their names capture values instead of being rendered.
                if (scope is { } checkedIn)
                {
                    foreach (string problem in PlaceholderCatalog.Validate(template, checkedIn, _accountKeys))
                        Problem(path, problem);
                }

                // The receipt check runs only when the caller asks for it and the definition
                // declares PayinProof.
                if (receipt && _receipt)
                {
                    foreach (string problem in PlaceholderCatalog.ValidateReceiptSignature(template))
                        Problem(path, problem);
                }

                return template;
            }
            catch (TemplateFormatException exception)
            {
                Problem(path, exception.Message);
                return null;
            }
        }

        private FieldTemplate? Field(string text, string path, TemplateScope scope)
        {
            try
            {
                // Unlike Template, a blank field is parsed, with null treated as empty, and kept,
                // so an empty value can be sent on purpose.
                FieldTemplate field = FieldTemplate.Parse(text ?? string.Empty);
                foreach (string problem in PlaceholderCatalog.Validate(field.Template, scope, _accountKeys))
                    Problem(path, problem);
                return field;
            }
            catch (TemplateFormatException exception)
            {
                Problem(path, exception.Message);
                return null;
            }
        }

        private ValueSelector? Selector(string text, string path)
        {
            if (string.IsNullOrWhiteSpace(text)) return null;
            try
            {
                // Selector and message texts are trimmed before parsing.
                return ValueSelector.Parse(text.Trim());
            }
            catch (TemplateFormatException exception)
            {
                Problem(path, exception.Message);
                return null;
            }
        }

        private MessageTemplate? Message(string text, string path)
        {
            if (string.IsNullOrWhiteSpace(text)) return null;
            try
            {
                return MessageTemplate.Parse(text.Trim());
            }
            catch (TemplateFormatException exception)
            {
                Problem(path, exception.Message);
                return null;
            }
        }

        private Predicate When(string text, string path)
        {
            try
            {
                // Unlike the other helpers, a blank When still reaches Predicate.Parse. A broken
                // predicate falls back to Always, so the rule object still exists while the
                // definition fails.
                return Predicate.Parse(text);
            }
            catch (TemplateFormatException exception)
            {
                Problem(path, exception.Message);
                return Predicate.Always;
            }
        }

        /// <summary>
        /// Turns blank text into null and trims everything else.
        /// </summary>
        private static string? Blank(string text) => string.IsNullOrWhiteSpace(text) ? null : text.Trim();
    }
}
