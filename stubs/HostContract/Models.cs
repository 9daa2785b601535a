// Stand-in for the payment host's contract (SYRENO.ShardController.ProviderAdapter.Models and
// its sub-namespaces): the requests the host sends a provider plug-in and the answers it takes
// back. Written from the plug-in's callers only; not the host's code.
using SYRENO.Finance;
using SYRENO.ShardController.ProviderAdapter.Enums;
using SYRENO.ShardController.ProviderAdapter.Errors;
using SYRENO.ShardController.ProviderAdapter.Models.ClientInfo;
using SYRENO.ShardController.ProviderAdapter.Models.ProviderAction;
using SYRENO.Types.Codes;

namespace SYRENO.ShardController.ProviderAdapter.Models
{
    /// <summary>A payin the host asks for.</summary>
    public sealed record ExecuteRequest
    {
        public PaymentMethodCode PaymentMethodCode { get; init; }
        public Money RequestedAmount { get; init; }
        public Guid AttemptId { get; init; }
        public ClientInfoDto? ClientInfo { get; init; }
        public Url CallbackUrl { get; init; }
        public Url SuccessRedirectUrl { get; init; }
        public Url FailRedirectUrl { get; init; }
        public TrafficType TrafficType { get; init; }
    }

    /// <summary>A payout the host asks for.</summary>
    public sealed record PayoutExecuteRequest
    {
        public PaymentMethodCode PaymentMethodCode { get; init; }
        public Money RequestedAmount { get; init; }
        public Guid AttemptId { get; init; }
        public PayoutRecipientDto? Recipient { get; init; }
        public string? CustomerId { get; init; }
        public ClientInfoDto ClientInfo { get; init; }
        public Url CallbackUrl { get; init; }
        public DateTime? ExpiresAtUtc { get; init; }
        public PaymentDetailsType PaymentDetailsType { get; init; }
    }

    /// <summary>Who a payout goes to.</summary>
    public sealed record PayoutRecipientDto
    {
        public string? RecipientName { get; init; }
        public long? Phone { get; init; }
        public string? CardNumber { get; init; }
        public string? AccountNumber { get; init; }
        public string? Iban { get; init; }
        public BankCode BankCode { get; init; }
    }

    /// <summary>The amount a provider quoted, with its settlement side when it gave one.</summary>
    public sealed record ProviderQuoteDto(Money Amount, FxRate? FxRate, Money? SettlementGross, Money? SettlementFee);

    /// <summary>A provider's answer to a payin or payout.</summary>
    public sealed record ExecuteResponse
    {
        public ProviderResultType Result { get; init; }
        public string? ProviderPaymentId { get; init; }
        /// <summary>What the payer is shown next: payment details or a redirect.</summary>
        public ProviderActionDto? Action { get; init; }
        public ProviderQuoteDto? Quote { get; init; }
        public DateTimeOffset? ExpiresAtUtc { get; init; }
        public ProviderError? Error { get; init; }
        public string? RawProviderPayload { get; init; }
    }
}

namespace SYRENO.ShardController.ProviderAdapter.Models.ClientInfo
{
    /// <summary>What the host knows of the payer.</summary>
    public sealed record ClientInfoDto
    {
        public string? ClientId { get; init; }
        public EmailAddress? Email { get; init; }
        public string? Ip { get; init; }
        public string? Name { get; init; }
        public string? Surname { get; init; }
        public long? Phone { get; init; }
        public string? Bank { get; init; }
        public string? Fingerprint { get; init; }
        public CountryCode? Country { get; init; }
        public string? Address { get; init; }
        public string? City { get; init; }
        public string? State { get; init; }
        public string? PostalCode { get; init; }
        public string? Neighborhood { get; init; }
        public DateOnly? BirthDate { get; init; }
        public string? IdCard { get; init; }
    }
}

namespace SYRENO.ShardController.ProviderAdapter.Models.ProviderAction
{
    using SYRENO.ShardController.ProviderAdapter.Models.ProviderAction.PaymentDetails;

    /// <summary>What the payer is shown next.</summary>
    public abstract record ProviderActionDto;

    /// <summary>Requisites the payer pays to.</summary>
    public sealed record DisplayPaymentDetailsActionDto : ProviderActionDto
    {
        public PaymentDetailsType Type { get; init; }
        public string? Bank { get; init; }
        public CardPaymentDetails? Card { get; init; }
        public PhonePaymentDetails? Phone { get; init; }
        public BankAccountPaymentDetails? BankAccount { get; init; }
        public IbanPaymentDetails? Iban { get; init; }
        public QrPaymentDetails? Qr { get; init; }
        public Deeplink? Deeplink { get; init; }
    }

    /// <summary>A checkout page the payer is sent to.</summary>
    public sealed record RedirectActionDto(string Url) : ProviderActionDto;

    /// <summary>An app link that opens the payment.</summary>
    public sealed record Deeplink(string Url);
}

namespace SYRENO.ShardController.ProviderAdapter.Models.ProviderAction.PaymentDetails
{
    public sealed record CardPaymentDetails(string Number, string CardHolderName);

    public sealed record PhonePaymentDetails(long Phone, string HolderName);

    public sealed record BankAccountPaymentDetails(string AccountNumber, string HolderName);

    public sealed record IbanPaymentDetails(string Iban, string HolderName);

    public sealed record QrPaymentDetails(string? Url, string? Payload);
}

namespace SYRENO.ShardController.ProviderAdapter.Models.Callback
{
    /// <summary>A callback as the host received it.</summary>
    public sealed record ProviderCallbackContext
    {
        public string? Body { get; init; }
        public string? Path { get; init; }
        public IReadOnlyDictionary<string, string>? Headers { get; init; }
        public IReadOnlyDictionary<string, string>? Query { get; init; }
    }

    /// <summary>What a payment's status became.</summary>
    public enum CallbackEventType
    {
        Unknown,
        Pending,
        Confirmed,
        Declined,
        Completed,
        Failed,
    }

    /// <summary>A payin callback read into an event.</summary>
    public sealed record CallbackEvent
    {
        public ProviderCode ProviderCode { get; init; }
        public string? ProviderPaymentId { get; init; }
        public Guid AttemptId { get; init; }
        public CallbackEventType Type { get; init; }
        public string? EventId { get; init; }
        public DateTimeOffset? OccurredAtUtc { get; init; }
        public ProviderError? Error { get; init; }
        public string? RawProviderPayload { get; init; }
        public Money? ProcessedAmount { get; init; }
        public string? ProviderStatus { get; init; }
    }

    /// <summary>A payout callback read into an event.</summary>
    public sealed record PayoutCallbackEvent
    {
        public ProviderCode ProviderCode { get; init; }
        public string? ProviderPaymentId { get; init; }
        public Guid AttemptId { get; init; }
        public CallbackEventType Type { get; init; }
        public string? EventId { get; init; }
        public DateTimeOffset? OccurredAtUtc { get; init; }
        public ProviderError? Error { get; init; }
        public string? RawProviderPayload { get; init; }
    }
}
