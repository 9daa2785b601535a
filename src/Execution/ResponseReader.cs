using System.Globalization;
using System.Text.Json.Nodes;
using SYRENO.Finance;
using SYRENO.ShardController.ProviderAdapter.Enums;
using SYRENO.ShardController.ProviderAdapter.Models;
using SYRENO.ShardController.ProviderAdapter.Models.ProviderAction;
using SYRENO.ShardController.ProviderAdapter.Models.ProviderAction.PaymentDetails;
using SYRENO.Providers.Universal.Expressions;
using SYRENO.Providers.Universal.Runtime;
using SYRENO.Providers.Universal.Services;

namespace SYRENO.Providers.Universal.Execution;

/// Interprets every provider answer the same way: by the rules the method declared.
/// A refusal, payment details built from the declared fields, a checkout link, an
/// empty result, a requisite lifetime. Together with the issuer catalog this replaces
/// one reader per provider.
internal sealed class ResponseReader
{
	private readonly ProviderPlan _plan;
	private readonly TimeProvider _time;

	public ResponseReader(ProviderPlan plan, TimeProvider time)
	{
		ArgumentNullException.ThrowIfNull(plan);
		ArgumentNullException.ThrowIfNull(time);
		_plan = plan;
		_time = time;
	}

	public ExecuteResponse Read(
		ProviderCall call,
		MethodPlan method,
		string path,
		CurrencyCode currency,
		string? providerMethod = null,
		string? paymentIdFallback = null,
		Money? requestedAmount = null)
	{
		ArgumentNullException.ThrowIfNull(call);
		ArgumentNullException.ThrowIfNull(method);

		var message = call.ToMessage(path, new MethodFacts(
			method.Code.Value, providerMethod ?? method.ProviderMethod, method.Currency,
			method.DetailsType.ToString(), method.AccountName));

		var response = _plan.Response;

		// A refusal is checked first, so it wins even when the body also carries requisites or a
		// link.
		if (OutcomeMatch.Refusing(
			OutcomeMatch.First(response.Outcome, in message),
			call.StatusCode,
			MessageReads.ProviderText(response.ErrorMessage, response.ErrorCode, in message),
			"Provider refused the payment") is { } refusal)
		{
			// Some answers still carry the provider's number for the payment.
			var refusedId = refusal.Rule?.CarryPaymentId == true ? ReadPaymentId(response, in message) : null;
			return ExecuteResponses.Refused(in refusal, call.Body, refusedId);
		}

		// The provider's own number, else the caller's reference; never null.
		var paymentId = ReadPaymentId(response, in message) ?? (string.IsNullOrWhiteSpace(paymentIdFallback) ? null : paymentIdFallback.Trim()) ?? string.Empty;
		var expiresAt = Timestamps.ParseAny(
			MessageReads.ReadText(response.ExpiresAt, in message) ?? MessageReads.ReadText(response.ExpiresAtFallback, in message));

		var quote = ReadQuote(in message, currency, requestedAmount);
		var details = ReadDetails(in message, method, out var unmappedIssuer);
		// ReadDetails returns null both when no rule produced a requisite and when an issuer
		// failed to map. This check must stay ahead of the null test below, or an unmapped bank
		// would fall through to the redirect or empty-result branches.
		if (unmappedIssuer is not null)
		{
			// A bank without a code in the catalog is a flat refusal, never a payment
			// shown without its issuer.
			return ExecuteResponses.Error(
				Errors.BankNotMapped,
				$"Bank {unmappedIssuer} has no code in our system",
				call.Body);
		}
		if (details is not null)
		{
			// The provider's own expiry wins. A TTL of zero or less means no lifetime. For
			// example, a TTL of 15 read at 10:00 UTC expires at 10:15 UTC.
			var lifetime = expiresAt ?? (response.RequisitesTtlMinutes > 0 ? _time.GetUtcNow().AddMinutes(response.RequisitesTtlMinutes) : null);
			return ExecuteResponses.AcceptedDetails(details, paymentId, quote, lifetime, call.Body);
		}

		var redirect = MessageReads.ReadText(response.Redirect, in message) ?? MessageReads.ReadText(response.RedirectFallback, in message);
		if (!string.IsNullOrWhiteSpace(redirect))
		{
			// Some checkouts also want the rest of the fields the provider sent along —
			// an answer whose address comes with its own parameters.
			redirect = WithQuery(redirect, response.RedirectQuery, in message);
			var redirectExpiresAt = expiresAt ?? (response.RedirectTtlMinutes > 0 ? _time.GetUtcNow().AddMinutes(response.RedirectTtlMinutes) : null);
			return ExecuteResponses.AcceptedRedirect(redirect, paymentId, quote, redirectExpiresAt, call.Body);
		}

		// A plan that declares empty results as declined overrides the method's AcceptEmpty.
		if (method.AcceptEmpty && response.EmptyResult != ProviderResultType.Declined)
		{
			return ExecuteResponses.Accepted(paymentId, expiresAt, call.Body);
		}

		// A blank EmptyCode falls back to NoActionInResponse on both branches.
		return response.EmptyResult == ProviderResultType.Declined
			? ExecuteResponses.Declined(
				string.IsNullOrWhiteSpace(response.EmptyCode) ? Errors.NoActionInResponse : response.EmptyCode!,
				"Provider accepted the payment and sent neither a requisite nor a redirect",
				call.Body)
			: ExecuteResponses.Error(
				string.IsNullOrWhiteSpace(response.EmptyCode) ? Errors.NoActionInResponse : response.EmptyCode!,
				"Provider accepted the payment and sent neither a requisite nor a redirect",
				call.Body);
	}

	/// The link with the named provider fields as its query string — the checkout's
	/// own keys, not the wire's, so it is escaped whatever the values are.
	private static string WithQuery(string url, ValueSelector? query, in MessageContext message)
	{
		// Anything other than a non-empty JSON object leaves the link unchanged.
		if (query?.ReadNode(message.Body) is not JsonObject members || members.Count == 0)
			return url;

		var parts = new List<string>(members.Count);
		foreach (var (name, node) in members)
		{
			var value = ValueSelector.Stringify(node);
			// Empty values are left out, so no bare "key=" pairs appear.
			if (!string.IsNullOrEmpty(value))
				parts.Add(Uri.EscapeDataString(name) + "=" + Uri.EscapeDataString(value));
		}
		if (parts.Count == 0)
			return url;

		var separator = url.Contains('?', StringComparison.Ordinal) ? "&" : "?";
		return url + separator + string.Join("&", parts);
	}

	private static string? ReadPaymentId(ResponsePlan response, in MessageContext message) =>
		MessageReads.ReadText(response.PaymentId, in message) ??
		MessageReads.ReadText(response.PaymentIdFallback, in message);

	private ProviderQuoteDto? ReadQuote(in MessageContext message, CurrencyCode requested, Money? requestedAmount)
	{
		var plan = _plan.Response.Quote;
		if (plan.IsEmpty) return null;

		decimal amount;
		// When the quote is the requested amount, there is no quote at all unless the caller
		// passed that amount.
		if (plan.AmountIsRequest)
		{
			// The quoted amount is the requested one, as the method declared.
			if (requestedAmount is not { } fixedAmount) return null;
			amount = fixedAmount.ToMajor();
		}
		else if (!Amounts.TryParse(MessageReads.ReadText(plan.Amount, in message), out amount))
		{
			return null;
		}

		var currency = requested;
		var declared = MessageReads.ReadText(plan.Currency, in message);
		// A declared currency that does not parse silently keeps the requested one.
		if (!string.IsNullOrWhiteSpace(declared) && CurrencyCode.Create(declared) is { IsSuccess: true } parsed)
			currency = parsed.Value;
		var money = ProviderMoney.From(amount, currency, plan.AmountUnit);
		if (money is null) return null;

		var settlement = MessageReads.ReadText(plan.SettlementCurrencySelector, in message) ?? plan.SettlementCurrency;
		// The rate is tied to the currency finally chosen above, which may be the declared one
		// rather than the requested one.
		var rate = ReadFxRate(in message, currency);
		// "the provider's figure or the one quoted from the rate, whichever it sent" —
		// the fallback is the quotient, which a net-only provider has to surface too.
		var gross = ReadMoney(plan.SettlementGross, in message, settlement, currency)
			?? ReadMoney(plan.SettlementGrossFallback, in message, settlement, currency)
			?? Quotient(in message, plan, money.Value, settlement);
		// a zero settlement fee is a fact of the corridor, some providers do not say it
		var fee = ReadMoney(plan.SettlementFee, in message, settlement, currency)
			?? ZeroFee(plan, settlement);

		return new ProviderQuoteDto(money.Value, rate, gross, fee);
	}

	/// The settlement figure quoted from the rate, when a provider sent none.
	private Money? Quotient(
		in MessageContext message,
		QuotePlan plan,
		Money amount,
		string? settlementCurrency)
	{
		if (!plan.SettlementGrossIsQuotient || string.IsNullOrWhiteSpace(settlementCurrency))
			return null;

		// A zero rate is rejected before it can become a divisor. For example, an amount of 9000
		// at a rate of 90 quotes 100 in the settlement currency.
		if (!Amounts.TryParse(MessageReads.ReadText(plan.FxRate, in message), out var rate) || rate == 0)
			return null;

		if (CurrencyCode.Create(settlementCurrency) is not { IsSuccess: true } target)
			return null;

		// A quotient that Money cannot hold in the target currency gives no figure rather than
		// throwing.
		return Money.TryFromMajor(amount.ToMajor() / rate, target.Value) is { IsSuccess: true } quotient
			? quotient.Value
			: null;
	}

	private static Money? ZeroFee(QuotePlan plan, string? settlementCurrency)
	{
		// A zero fee is produced only when the plan declares it and a settlement currency is
		// known.
		if (!plan.SettlementFeeIsZero || string.IsNullOrWhiteSpace(settlementCurrency)) return null;
		return CurrencyCode.Create(settlementCurrency) is { IsSuccess: true } parsed
		    && Money.TryFromMinor(0, parsed.Value) is { IsSuccess: true } money
			? money.Value
			: null;
	}

	private FxRate? ReadFxRate(in MessageContext message, CurrencyCode from)
	{
		if (!Amounts.TryParse(MessageReads.ReadText(_plan.Response.Quote.FxRate, in message), out var rate))
			return null;
		var toName = MessageReads.ReadText(_plan.Response.Quote.SettlementCurrencySelector, in message) ?? _plan.Response.Quote.SettlementCurrency;
		if (string.IsNullOrWhiteSpace(toName))
			return null;
		return CurrencyCode.Create(toName) is { IsSuccess: true } to && FxRate.Create(from, to.Value, rate) is { IsSuccess: true } created
			? created.Value
			: null;
	}

	private static Money? ReadMoney(ValueSelector? selector, in MessageContext message, string? currencyName, CurrencyCode fallback)
	{
		// A currency name that does not parse gives no money at all here. ReadQuote instead falls
		// back to the requested currency when the declared one fails to parse.
		if (selector is null || !Amounts.TryParse(selector.Read(in message), out var amount))
			return null;
		var currency = fallback;
		if (!string.IsNullOrWhiteSpace(currencyName))
		{
			if (CurrencyCode.Create(currencyName) is not { IsSuccess: true } parsed)
				return null;
			currency = parsed.Value;
		}
		return Money.TryFromMajor(amount, currency) is { IsSuccess: true } money ? money.Value : null;
	}

	private DisplayPaymentDetailsActionDto? ReadDetails(
		in MessageContext message,
		MethodPlan method,
		out string? unmappedIssuer)
	{
		unmappedIssuer = null;
		DisplayPaymentDetailsActionDto? merged = null;
		// Without MergeRequisites the first rule that yields a requisite returns at once. With
		// merging, every matching rule contributes, and an earlier rule's slot is never
		// overwritten by a later one.
		foreach (var rule in _plan.Response.Requisites)
		{
			// rule order is rule priority: the first rule that both holds and fits wins.
			if (!rule.When.Matches(in message))
				continue;
			var type = rule.Type ?? method.DetailsType;
			var value = MessageReads.ReadText(rule.Value, in message);
			var payload = MessageReads.ReadText(rule.Payload, in message);
			var url = MessageReads.ReadText(rule.Url, in message) ?? MessageReads.ReadText(rule.UrlFallback, in message);
			// QR codes and deeplinks are scanned, not parsed: a rendered "null" is a
			// broken code however valid the rest of the requisite.
			if (rule.AbsoluteUrl && (string.IsNullOrWhiteSpace(url) || !Uri.TryCreate(url, UriKind.Absolute, out _)))
				url = null;
			if (string.IsNullOrWhiteSpace(value) && string.IsNullOrWhiteSpace(payload) && string.IsNullOrWhiteSpace(url))
				continue;
			if (rule.Digits) value = Digits(value);
			// The holder is never null past this point, which the null-forgiving holder arguments
			// in FillAll rely on.
			var holder = MessageReads.ReadText(rule.Holder, in message)
				?? MessageReads.ReadText(_plan.Response.Holder, in message)
				?? string.Empty;
			// The bank rule may carry its own bank name.
			var bank = MessageReads.ReadText(rule.Bank, in message) ?? MessageReads.ReadText(_plan.Response.Bank, in message);
			var deeplink = MessageReads.ReadText(rule.Deeplink, in message)
			    ?? MessageReads.ReadText(_plan.Response.Deeplink, in message)
			    ?? MessageReads.ReadText(_plan.Response.DeeplinkFallback, in message);
			// The provider names the issuer; ours shows. Without a match in the
			// catalog the payment is refused whole, never accepted with a blank id
			// and a bank name that contradicts it.
			var issuer = _plan.Issuers.Resolve(bank);
			// An unmapped issuer aborts the whole loop. Requisites already merged from earlier
			// rules are dropped, and the payment is refused. A blank bank with RequireIssuer set
			// is reported as "(empty)".
			if (!string.IsNullOrWhiteSpace(bank) || rule.RequireIssuer)
			{
				if (string.IsNullOrWhiteSpace(issuer))
				{
					unmappedIssuer = string.IsNullOrWhiteSpace(bank) ? "(empty)" : bank;
					return null;
				}
			}
			var details = new DisplayPaymentDetailsActionDto
			{
				Type = type,
				Bank = issuer,
				Deeplink = string.IsNullOrWhiteSpace(deeplink) ? null : new Deeplink(deeplink),
			};
			// Without a value, a payload or a link still travels as a QR code.
			if (type != PaymentDetailsType.Qr && string.IsNullOrWhiteSpace(value)
				&& (!string.IsNullOrWhiteSpace(payload) || !string.IsNullOrWhiteSpace(url)))
			{
				// This QR-only requisite carries no holder.
				var qrOnly = details with { Qr = new QrPaymentDetails(url, payload) };
				if (!_plan.Response.MergeRequisites) return qrOnly;
				merged = Merge(merged, qrOnly);
				continue;
			}
			// With AllSlots, a rule without a link of its own falls back to the response's
			// redirect.
			var filled = rule.AllSlots
				? FillAll(details, type, value, url ?? MessageReads.ReadText(_plan.Response.Redirect, in message), holder, rule.MinDigits, rule.MaxDigits)
				: Fill(details, type, value, payload, url, holder, rule.MinDigits, rule.MaxDigits);
			// A value that makes no requisite of its type lets the next rule try.
			if (filled is null)
				continue;
			if (!_plan.Response.MergeRequisites) return filled;
			merged = Merge(merged, filled);
		}
		return merged;
	}

	/// The requisite of the declared type, or null when the value does not make one —
	/// a value whose digits don't fit is refused rather than produced wrong.
	private static DisplayPaymentDetailsActionDto? Fill(
		DisplayPaymentDetailsActionDto details,
		PaymentDetailsType type,
		string? value,
		string? payload,
		string? url,
		string? holder,
		int minDigits = 0,
		int maxDigits = 0)
	{
		switch (type)
		{
			case PaymentDetailsType.Card:
			{
				if (string.IsNullOrWhiteSpace(value))
					return null;
				var digits = Digits(value);
				// "123 123 123 51" stays itself when no digit bounds are declared
				var number = minDigits == 0 && maxDigits == 0 ? value!.Trim() : digits;
				if (!Fits(digits.Length, minDigits, maxDigits))
					return null;
				return details with
				{
					Card = new CardPaymentDetails(Number: number, CardHolderName: holder),
				};
			}
			case PaymentDetailsType.Phone:
			{
				var digits = Digits(value);
				// With no declared bounds, a phone needs 10–15 digits. The digits are kept as a
				// long, so leading zeros are lost, and a run longer than a long can hold fails
				// TryParse and yields no phone. For example, "+7 (912) 345-67-89" becomes
				// 79123456789.
				if (!DigitBand(digits.Length, minDigits, maxDigits, 10, 15) || !long.TryParse(digits, NumberStyles.None, CultureInfo.InvariantCulture, out var msisdn))
					return null;
				return details with { Phone = new PhonePaymentDetails(msisdn, holder) };
			}
			case PaymentDetailsType.BankAccount:
			{
				if (string.IsNullOrWhiteSpace(value))
					return null;
				return details with { BankAccount = new BankAccountPaymentDetails(value!.Trim(), holder) };
			}
			case PaymentDetailsType.Iban:
			{
				if (string.IsNullOrWhiteSpace(value))
					return null;
				return details with { Iban = new IbanPaymentDetails(value!.Trim(), holder) };
			}
			case PaymentDetailsType.Qr:
			{
				// a wallet's own code is carried as text for the caller's QR rendering.
				var qrPayload = payload ?? value;
				// The value stands in as the payload when the rule read no separate payload.
				if (string.IsNullOrWhiteSpace(qrPayload) && string.IsNullOrWhiteSpace(url))
					return null;
				return details with { Qr = new QrPaymentDetails(url, qrPayload) };
			}
			default:
				return null;
		}
	}

	/// Every kind of requisite the value could be, all carried when they all came out.
	private static DisplayPaymentDetailsActionDto? FillAll(
		DisplayPaymentDetailsActionDto details,
		PaymentDetailsType type,
		string? value,
		string? checkout,
		string? holder,
		int minDigits,
		int maxDigits)
	{
		if (string.IsNullOrWhiteSpace(value)) return null;
		var trimmed = value!.Trim();
		var digits = Digits(trimmed);
		// an agreed magnitude band when the adapter declared one, else the default ranges
		var card = DigitBand(digits.Length, minDigits, maxDigits, 13, 19) ? new CardPaymentDetails(digits, holder) : null;
		var phone = DigitBand(digits.Length, minDigits, maxDigits, 10, 15) && long.TryParse(digits, NumberStyles.None, CultureInfo.InvariantCulture, out var msisdn) ? new PhonePaymentDetails(msisdn, holder!) : null;
		return details with
		{
			Type = type,
			Card = card,
			Phone = phone,
			BankAccount = new BankAccountPaymentDetails(trimmed, holder!),
			// the checkout link travels whole alongside the value
			Qr = new QrPaymentDetails(checkout, trimmed),
			Iban = new IbanPaymentDetails(trimmed, holder!),
			Deeplink = string.IsNullOrWhiteSpace(checkout) ? details.Deeplink : new Deeplink(checkout!),
		};
	}

	private static DisplayPaymentDetailsActionDto Merge(DisplayPaymentDetailsActionDto? left, DisplayPaymentDetailsActionDto right)
	{
		// The earlier requisite keeps its Type, and its Bank unless that is blank.
		if (left is null)
			return right;
		return left with
		{
			Bank = string.IsNullOrWhiteSpace(left.Bank) ? right.Bank : left.Bank,
			Card = left.Card ?? right.Card,
			Phone = left.Phone ?? right.Phone,
			BankAccount = left.BankAccount ?? right.BankAccount,
			Qr = left.Qr ?? right.Qr,
			Iban = left.Iban ?? right.Iban,
			Deeplink = left.Deeplink ?? right.Deeplink,
		};
	}

	private static string Digits(string? value) =>
		value is null ? string.Empty : new string(value.Where(char.IsDigit).ToArray());

	/// Fits a band where a bound left at 0 does not bind.
	private static bool Fits(int length, int minDigits, int maxDigits) =>
		(minDigits == 0 || length >= minDigits) && (maxDigits == 0 || length <= maxDigits);

	/// A default band when the adapter declared none, the adapter's own band otherwise.
	private static bool DigitBand(int length, int minDigits, int maxDigits, int defaultMin, int defaultMax) =>
		minDigits == 0 && maxDigits == 0
			? length >= defaultMin && length <= defaultMax
			: Fits(length, minDigits, maxDigits);
}
