/*
 * Turns one provider definition's settings into runtime plans: calls, auth, signatures, response
 * reading, callbacks, the proof call and the payout half. Each Read method takes a settings record
 * and its configuration path and builds a plan through the shared helpers Template, Field,
 * Selector, Message, Parse and When. Those helpers record a problem under the path and return null
 * or a fallback instead of throwing, so a single pass reports every problem in a definition. Paths
 * grow by appending ":Name" segments, so each problem names the exact key that caused it.
 * ReadPayout takes the payout method table that ReadMethods has already split out.
 */
using SYRENO.Providers.Universal.Expressions;
using SYRENO.Providers.Universal.Runtime;
using SYRENO.ShardController.ProviderAdapter.Enums;
using SYRENO.ShardController.ProviderAdapter.Models.Callback;

namespace SYRENO.Providers.Universal.Configuration;

internal static partial class DefinitionLoader
{
    private sealed partial class Reader
    {
        /// <summary>
        /// The parse of the empty string. It is used wherever a plan needs a template but the text
        /// was blank or broken, so runtime code never meets a null Path or auth query value.
        /// </summary>
        private static readonly ValueTemplate NoTemplate = ValueTemplate.Parse(string.Empty);

        /// <summary>
        /// A call: the base call with the overlay's non-blank Path, Verb and ContentType winning and
        /// its Headers, Query and Body laid over key by key.
        /// </summary>
        private RequestPlan ReadRequest(
            CallSettings call, string path, CallSettings? overlay, string? overlayPath, TemplateScope scope,
            IReadOnlyList<string>? stringify = null)
        {
            // The overlay wins only when it exists and its own value is non-blank. With a null
            // overlay, every Pick returns the base call's value.
            string Pick(string own, string fallback) => overlay is not null && !string.IsNullOrWhiteSpace(own) ? own : fallback;
            string target = Pick(overlay?.Path ?? string.Empty, call.Path);
            // Problems go under the overlay's path only when the overlay supplied the Path;
            // otherwise they go under the base call's path. The same location is also used for the
            // Verb and ContentType problems, whichever of the two calls supplied those.
            string at = overlay is not null && !string.IsNullOrWhiteSpace(overlay.Path) ? overlayPath! : path;
            // Fixture definitions may leave the path empty.
            if (string.IsNullOrWhiteSpace(target) && !_settings.Fixture)
                Problem(at + ":Path", "is required.");

            string verb = Pick(overlay?.Verb ?? string.Empty, call.Verb);
            // A verb left blank in both the base call and the overlay means POST.
            HttpMethod method = HttpMethod.Post;
            if (!string.IsNullOrWhiteSpace(verb))
            {
                try
                {
                    // The verb is trimmed and upper-cased, so "post " and "Post" both give the
                    // standard POST. HttpMethod's constructor throws FormatException for text that
                    // is not a valid token, such as text containing a space.
                    method = new HttpMethod(verb.Trim().ToUpperInvariant());
                }
                catch (FormatException)
                {
                    // After a bad verb the plan keeps POST. The recorded problem alone keeps the
                    // definition from loading.
                    Problem(at + ":Verb", $"'{verb}' is not an HTTP method.");
                }
            }

            // Headers, Query and Body are merged key by key through Fields. Their problems are
            // reported under whichever of the two paths held the key.
            return new RequestPlan
            {
                Path = Template(target, at + ":Path", scope) ?? NoTemplate,
                Verb = method,
                ContentType = Parse(Pick(overlay?.ContentType ?? string.Empty, call.ContentType), at + ":ContentType", PayloadFormat.Json),
                Headers = Fields(call.Headers, path + ":Headers", overlay?.Headers, overlayPath + ":Headers", scope),
                Query = Fields(call.Query, path + ":Query", overlay?.Query, overlayPath + ":Query", scope),
                Body = Fields(call.Body, path + ":Body", overlay?.Body, overlayPath + ":Body", scope),
                Stringify = stringify ?? [],
            };
        }

        /// <summary>
        /// An overlay key replaces the base key entirely. For example, base {a, b} with overlay {b,
        /// c} gives a from the base and b and c from the overlay. A base field shadowed by the
        /// overlay is not even parsed, so its problems are never reported.
        /// </summary>
        private Dictionary<string, FieldTemplate> Fields(
            IReadOnlyDictionary<string, string> fields, string path,
            IReadOnlyDictionary<string, string>? overlay, string overlayPath, TemplateScope scope)
        {
            // Result keys compare ordinally, so "Amount" and "amount" become two separate fields.
            var result = new Dictionary<string, FieldTemplate>(StringComparer.Ordinal);
            foreach ((string name, string text) in fields)
            {
                if (overlay is not null && overlay.ContainsKey(name)) continue;
                // A field that fails to parse is left out of the plan; its problem is already
                // recorded.
                if (Field(text, path + ":" + name, scope) is { } field) result[name] = field;
            }

            foreach ((string name, string text) in overlay ?? Empty.Strings)
            {
                if (Field(text, overlayPath + ":" + name, scope) is { } field) result[name] = field;
            }

            return result;
        }

        /// <summary>
        /// Builds how outgoing calls carry credentials. Every value is checked in Request scope, so
        /// a template may refer to request values and account credentials.
        /// </summary>
        private AuthPlan ReadAuth(AuthSettings auth, string path)
        {
            // A blank Kind means None, and then nothing else in the section is read or checked.
            AuthKind kind = Parse(auth.Kind, path + ":Kind", AuthKind.None);
            if (kind == AuthKind.None) return AuthPlan.None;

            TokenPlan? token = null;
            if (kind == AuthKind.Token)
            {
                TokenSettings login = auth.Token;
                string at = path + ":Token";
                // The selector is parsed before the required check, so a present but malformed
                // TokenPath reports its own parse error. When the path is blank, read is null, and
                // the required problem fails the definition, so that null never reaches a loaded
                // plan.
                ValueSelector? read = Selector(login.TokenPath, at + ":TokenPath");
                if (string.IsNullOrWhiteSpace(login.TokenPath)) Problem(at + ":TokenPath", "is required.");
                // The login call has no overlay and uses Request scope. A CacheSeconds of zero or
                // less caches the token for 300 seconds.
                token = new TokenPlan
                {
                    Request = ReadRequest(login, at, null, null, TemplateScope.Request),
                    Token = read!,
                    ExpiresIn = Selector(login.ExpiresInPath, at + ":ExpiresInPath"),
                    Lifetime = TimeSpan.FromSeconds(login.CacheSeconds > 0 ? login.CacheSeconds : 300),
                    RefreshOnUnauthorized = login.RefreshOnUnauthorized,
                };
            }

            // A broken auth query value becomes the empty template, so every configured name is
            // still present in the plan.
            var query = new Dictionary<string, ValueTemplate>(StringComparer.Ordinal);
            foreach ((string name, string text) in auth.Query)
                query[name] = Template(text, path + ":Query:" + name, TemplateScope.Request) ?? NoTemplate;

            return new AuthPlan
            {
                Kind = kind,
                Token = token,
                Header = Blank(auth.Header),
                Value = Template(auth.Value, path + ":Value", TemplateScope.Request),
                User = Template(auth.User, path + ":User", TemplateScope.Request),
                Password = Template(auth.Password, path + ":Password", TemplateScope.Request),
                Query = query,
            };
        }

        /// <summary>
        /// A signature; the request's is also checked against the receipt when the definition
        /// declares PayinProof.
        /// </summary>
        private SignaturePlan ReadSignature(SignatureSettings signature, string path, TemplateScope scope)
        {
            // A blank Algorithm means no signature, and the rest of the section is not read.
            SignatureAlgorithm algorithm = Parse(signature.Algorithm, path + ":Algorithm", SignatureAlgorithm.None);
            if (algorithm == SignatureAlgorithm.None) return SignaturePlan.None;

            // Only the request signature is read in Signature scope, so only it gets the receipt
            // check. That check also requires the definition to declare PayinProof, through the
            // _receipt flag set in Read.
            bool receipt = scope == TemplateScope.Signature;
            // A blank Base signs the "{body}" template. Key and PublicKey each fall back to RsaKey
            // when their own value is blank, so one RSA key can serve both. BodyField is kept both
            // as trimmed text and as a parsed selector.
            return new SignaturePlan
            {
                Algorithm = algorithm,
                Base = Template(signature.Base, path + ":Base", scope, receipt) ?? Template("{body}", path + ":Base", scope)!,
                Encoding = Parse(signature.Encoding, path + ":Encoding", SignatureEncoding.HexLower),
                Key = Template(Blank(signature.Key) ?? signature.RsaKey, path + ":Key", scope, receipt),
                KeyEncoding = Parse(signature.KeyEncoding, path + ":KeyEncoding", SigningKeyEncoding.Utf8),
                TokenHeader = Blank(signature.TokenHeader),
                AlgorithmHeader = Blank(signature.AlgorithmHeader),
                PublicKey = Template(Blank(signature.PublicKey) ?? signature.RsaKey, path + ":PublicKey", scope, receipt),
                Header = Blank(signature.Header),
                BodyField = Blank(signature.BodyField),
                BodyFieldPath = Selector(signature.BodyField, path + ":BodyField"),
                QueryParameter = Blank(signature.QueryParameter),
                // A callback's header format is matched, not rendered: its names are what it captures.
                HeaderFormat = Template(signature.HeaderFormat, path + ":HeaderFormat", receipt ? scope : null),
                TimestampHeader = Blank(signature.TimestampHeader),
                NonceHeader = Blank(signature.NonceHeader),
                TimestampFormat = Timestamp(signature.TimestampFormat, path + ":TimestampFormat"),
                Freshness = TimeSpan.FromSeconds(signature.FreshnessSeconds),
                AllAccounts = signature.AllAccounts,
                Required = signature.Required,
            };
        }

        /// <summary>A TimestampKind by name; <c>unixms</c> is the modifier spelling of UnixMilliseconds.</summary>
        private TimestampKind Timestamp(string text, string path) =>
            text.Trim().Equals("unixms", StringComparison.OrdinalIgnoreCase)
                ? TimestampKind.UnixMilliseconds
                : Parse(text, path, TimestampKind.Unix);

        /// <summary>
        /// A single reply-reading plan for payin create calls. Every selector is optional, and a
        /// blank one stays null.
        /// </summary>
        private ResponsePlan ReadResponse(ResponseSettings response, string path)
        {
            // A fallback with braces is built from the request's values; otherwise it is read from the reply.
            bool built = response.PaymentIdFallback.Contains('{', StringComparison.Ordinal);
            // Requisite rules keep their configured order and report problems by index. A blank
            // EmptyResult gives the enum's default member.
            return new ResponsePlan
            {
                Outcome = ReadOutcome(response.Outcome, path + ":Outcome"),
                PaymentId = Selector(response.PaymentId, path + ":PaymentId"),
                PaymentIdFallback = built ? null : Selector(response.PaymentIdFallback, path + ":PaymentIdFallback"),
                PaymentIdTemplate = built ? Template(response.PaymentIdFallback, path + ":PaymentIdFallback", TemplateScope.Request) : null,
                Requisites = response.Requisites.Select((rule, i) => ReadRequisite(rule, $"{path}:Requisites:{i}")).ToList(),
                Quote = ReadQuote(response.Quote, path + ":Quote"),
                ExpiresAt = Selector(response.ExpiresAt, path + ":ExpiresAt"),
                ExpiresAtFallback = Selector(response.ExpiresAtFallback, path + ":ExpiresAtFallback"),
                RedirectTtlMinutes = response.RedirectTtlMinutes,
                RequisitesTtlMinutes = response.RequisitesTtlMinutes,
                ErrorCode = Selector(response.ErrorCode, path + ":ErrorCode"),
                ErrorMessage = Selector(response.ErrorMessage, path + ":ErrorMessage"),
                Bank = Selector(response.Bank, path + ":Bank"),
                Holder = Selector(response.Holder, path + ":Holder"),
                Redirect = Selector(response.Redirect, path + ":Redirect"),
                RedirectQuery = Selector(response.RedirectQuery, path + ":RedirectQuery"),
                RedirectFallback = Selector(response.RedirectFallback, path + ":RedirectFallback"),
                DeeplinkFallback = Selector(response.DeeplinkFallback, path + ":DeeplinkFallback"),
                Deeplink = Selector(response.Deeplink, path + ":Deeplink"),
                EmptyCode = response.EmptyCode.Trim(),
                EmptyResult = Parse(response.EmptyResult, path + ":EmptyResult", default(ProviderResultType)),
                MergeRequisites = response.MergeRequisites,
            };
        }

        /// <summary>
        /// Rules keep their configured order. A rule with a blank Result is a problem, but its
        /// other fields are still read, so further problems in it are reported too.
        /// </summary>
        private List<OutcomeRule> ReadOutcome(IReadOnlyList<OutcomeRuleSettings> rules, string path)
        {
            var result = new List<OutcomeRule>(rules.Count);
            for (int i = 0; i < rules.Count; i++)
            {
                OutcomeRuleSettings rule = rules[i];
                string at = $"{path}:{i}";
                if (string.IsNullOrWhiteSpace(rule.Result)) Problem(at + ":Result", "is required.");
                result.Add(new OutcomeRule
                {
                    When = When(rule.When, at + ":When"),
                    Result = Parse(rule.Result, at + ":Result", default(ProviderResultType)),
                    Code = rule.Code.Trim(),
                    CodeFrom = Selector(rule.CodeFrom, at + ":CodeFrom"),
                    CarryPaymentId = rule.CarryPaymentId,
                    Message = Blank(rule.Message),
                });
            }

            return result;
        }

        /// <summary>
        /// Type stays null when blank, unlike most enum fields here, so the plan can tell "not set"
        /// apart from the enum's default member.
        /// </summary>
        private RequisiteRule ReadRequisite(RequisiteRuleSettings rule, string path) => new()
        {
            When = When(rule.When, path + ":When"),
            Type = string.IsNullOrWhiteSpace(rule.Type) ? null : Parse(rule.Type, path + ":Type", default(PaymentDetailsType)),
            Value = Message(rule.Value, path + ":Value"),
            Payload = Message(rule.Payload, path + ":Payload"),
            Url = Message(rule.Url, path + ":Url"),
            AbsoluteUrl = rule.AbsoluteUrl,
            Holder = Message(rule.Holder, path + ":Holder"),
            Bank = Message(rule.Bank, path + ":Bank"),
            Deeplink = Message(rule.Deeplink, path + ":Deeplink"),
            AllSlots = rule.AllSlots,
            RequireIssuer = rule.RequireIssuer,
            MinDigits = rule.MinDigits,
            MaxDigits = rule.MaxDigits,
            Digits = rule.Digits,
            UrlFallback = Message(rule.UrlFallback, path + ":UrlFallback"),
        };

        /// <summary>
        /// A blank AmountUnit means Major. The settlement currency is kept both as literal text and
        /// as an optional selector.
        /// </summary>
        private QuotePlan ReadQuote(QuoteSettings quote, string path) => new()
        {
            Amount = Selector(quote.Amount, path + ":Amount"),
            AmountIsRequest = quote.AmountIsRequest,
            AmountUnit = Parse(quote.AmountUnit, path + ":AmountUnit", QuoteAmountUnit.Major),
            Currency = Selector(quote.Currency, path + ":Currency"),
            FxRate = Selector(quote.FxRate, path + ":FxRate"),
            SettlementGross = Selector(quote.SettlementGross, path + ":SettlementGross"),
            SettlementGrossFallback = Selector(quote.SettlementGrossFallback, path + ":SettlementGrossFallback"),
            SettlementFee = Selector(quote.SettlementFee, path + ":SettlementFee"),
            SettlementGrossIsQuotient = quote.SettlementGrossIsQuotient,
            SettlementFeeIsZero = quote.SettlementFeeIsZero,
            SettlementCurrency = Blank(quote.SettlementCurrency),
            SettlementCurrencySelector = Selector(quote.SettlementCurrencySelector, path + ":SettlementCurrencySelector"),
        };

        /// <summary>
        /// Builds the rules for reading an incoming callback. EventId is the only template, checked
        /// in Callback scope; every other value is a selector into the callback.
        /// </summary>
        private CallbackPlan ReadCallback(CallbackSettings callback, string path)
        {
            // Status keys are trimmed and matched ignoring case, so " Paid" and "PAID" are the
            // same key and the later one wins. An unknown event type name records a problem and
            // maps to Unknown.
            var statuses = new Dictionary<string, CallbackEventType>(StringComparer.OrdinalIgnoreCase);
            foreach ((string status, string type) in callback.StatusMap)
                statuses[status.Trim()] = Parse(type, path + ":StatusMap:" + status, CallbackEventType.Unknown);

            return new CallbackPlan
            {
                Format = Parse(callback.Format, path + ":Format", PayloadFormat.Json),
                PathFallback = callback.PathFallback.Trim(),
                ProviderPaymentId = Selector(callback.ProviderPaymentId, path + ":ProviderPaymentId"),
                Status = Selector(callback.Status, path + ":Status"),
                SubStatus = Selector(callback.SubStatus, path + ":SubStatus"),
                AttemptId = Selector(callback.AttemptId, path + ":AttemptId"),
                OccurredAt = Selector(callback.OccurredAt, path + ":OccurredAt"),
                OccurredAtFallback = Selector(callback.OccurredAtFallback, path + ":OccurredAtFallback"),
                OccurredAtFormat = Timestamp(callback.OccurredAtFormat, path + ":OccurredAtFormat"),
                Amount = Selector(callback.Amount, path + ":Amount"),
                AmountFallback = Selector(callback.AmountFallback, path + ":AmountFallback"),
                AmountUnit = Parse(callback.AmountUnit, path + ":AmountUnit", QuoteAmountUnit.Major),
                Currency = Selector(callback.Currency, path + ":Currency"),
                CurrencyLiteral = Blank(callback.CurrencyLiteral),
                ErrorCode = Selector(callback.ErrorCode, path + ":ErrorCode"),
                ErrorCodeLiteral = Blank(callback.ErrorCodeLiteral),
                ErrorMessage = Selector(callback.ErrorMessage, path + ":ErrorMessage"),
                EventId = Template(callback.EventId, path + ":EventId", TemplateScope.Callback),
                RequireProviderPaymentId = callback.RequireProviderPaymentId,
                AllowPlainAttemptId = callback.AllowPlainAttemptId,
                StatusMap = statuses,
            };
        }

        /// <summary>The receipt call; null when the definition's proof names no path.</summary>
        private ProofPlan? ReadProof(ProofSettings proof, string path) =>
            string.IsNullOrWhiteSpace(proof.Path)
                ? null
                : new ProofPlan
                {
                    Request = ReadRequest(proof, path, null, null, TemplateScope.Proof),
                    Outcome = ReadOutcome(proof.Outcome, path + ":Outcome"),
                };

        /// <summary>The payout half; null when the definition has no payout create path and no payout method.</summary>
        private PayoutPlan? ReadPayout(Dictionary<string, MethodPlan> methods)
        {
            // ReadMethods has already split the payout methods out. A definition with neither
            // payout methods nor a payout create path gets no payout plan.
            PayoutSettings payout = _settings.Payout;
            if (methods.Count == 0 && string.IsNullOrWhiteSpace(payout.Create.Path)) return null;

            string path = _path + ":Payout";
            PayoutResponseSettings response = payout.Response;
            // The payout callback signature is kept only when its Enabled reports true; otherwise
            // the plan's Signature is null, not SignaturePlan.None.
            SignaturePlan signature = ReadSignature(_settings.Signing.PayoutCallback, _path + ":Signing:PayoutCallback", TemplateScope.Callback);
            // Unlike the payin response, the payout PaymentIdFallback is always a template,
            // checked in PayoutRequest scope, and never a selector.
            return new PayoutPlan
            {
                Methods = methods,
                Response = new PayoutResponsePlan
                {
                    PaymentId = Selector(response.PaymentId, path + ":Response:PaymentId"),
                    PaymentIdFallback = Template(response.PaymentIdFallback, path + ":Response:PaymentIdFallback", TemplateScope.PayoutRequest),
                    ExpiresAt = Selector(response.ExpiresAt, path + ":Response:ExpiresAt"),
                    ErrorCode = Selector(response.ErrorCode, path + ":Response:ErrorCode"),
                    ErrorMessage = Selector(response.ErrorMessage, path + ":Response:ErrorMessage"),
                    Outcome = ReadOutcome(response.Outcome, path + ":Response:Outcome"),
                },
                Callback = ReadCallback(payout.Callback, path + ":Callback"),
                Signature = signature.Enabled ? signature : null,
                Require = ReadRequire(payout.Require, path + ":Require", Execution.Requirements.Payout),
            };
        }
    }
}
