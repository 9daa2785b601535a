namespace SYRENO.Providers.Universal;

/// <summary>The error codes every generated payin and payout uses.</summary>
public static class Errors
{
    /// <summary>The shard asked for a method the provider does not operate.</summary>
    public const string MethodNotSupported = "Validation.MethodNotSupported";

    /// <summary>The shard's currency does not match the provider's.</summary>
    public const string CurrencyMismatch = "Validation.CurrencyMismatch";

    /// <summary>The amount has more digits than the provider accepts — reported, never truncated.</summary>
    public const string AmountPrecisionNotSupported = "Validation.AmountPrecisionNotSupported";

    /// <summary>The amount lies outside the limits the provider declares.</summary>
    public const string AmountOutOfRange = "Validation.AmountOutOfRange";

    /// <summary>Not one of the provider's banks and not the manifest's alias for one.</summary>
    public const string BankNotMapped = "Mapping.BankNotMapped";

    /// <summary>The request carries no client identifier.</summary>
    public const string ClientIdMissing = "Validation.ClientIdMissing";

    /// <summary>The request carries no client email.</summary>
    public const string ClientEmailMissing = "Validation.ClientEmailMissing";

    /// <summary>The request carries no customer identifier.</summary>
    public const string CustomerIdMissing = "Validation.CustomerIdMissing";

    /// <summary>The request carries no recipient.</summary>
    public const string RecipientMissing = "Validation.RecipientMissing";

    /// <summary>The request carries no bank code.</summary>
    public const string BankCodeMissing = "Validation.BankCodeMissing";

    /// <summary>The manifest asks every request for the end user's address and the request carries none.</summary>
    public const string CustomerIpUnavailable = "Validation.CustomerIpUnavailable";

    /// <summary>The manifest sends a name and the request carries none.</summary>
    public const string CustomerNameUnavailable = "Validation.CustomerNameUnavailable";

    /// <summary>The proof names no provider payment.</summary>
    public const string ProofProviderPaymentIdMissing = "Validation.ProofProviderPaymentIdMissing";

    /// <summary>The provider answered with an HTTP error.</summary>
    public const string ApiHttpError = "Api.HttpError";

    /// <summary>The provider answered, and what it answered was a refusal.</summary>
    public const string ApiRefused = "Api.Refused";

    /// <summary>401 or 403 on a request the adapter had to sign.</summary>
    public const string ApiUnauthorized = "Api.Unauthorized";

    /// <summary>The document came back and no path in the manifest leads to a field we know.</summary>
    public const string ApiContractError = "Api.ContractError";

    /// <summary>The request did not reach the provider at all.</summary>
    public const string ApiTransportError = "Api.TransportError";

    /// <summary>The provider did not answer.</summary>
    public const string ApiTimeout = "Api.Timeout";

    /// <summary>The response carries no action.</summary>
    public const string NoActionInResponse = "Api.NoActionInResponse";

    /// <summary>The callback could not be read.</summary>
    public const string CallbackNotParsed = "Callback.NotParsed";

    /// <summary>
    /// The attempt id selector gave a value that is not a GUID, and a plain id was not allowed or
    /// no provider payment id was present.
    /// </summary>
    public const string CallbackAttemptIdNotParsed = "Callback.AttemptIdNotParsed";

    /// <summary>
    /// The plan requires a provider payment id and the callback carried none.
    /// </summary>
    public const string CallbackProviderPaymentIdMissing = "Callback.ProviderPaymentIdMissing";

    /// <summary>
    /// Signing is required and the callback carries no signature.
    /// </summary>
    public const string CallbackSignatureMissing = "Callback.SignatureMissing";

    /// <summary>The callback's signature does not match.</summary>
    public const string CallbackSignatureMismatch = "Callback.SignatureMismatch";

    /// <summary>The signature matches, but the callback's timestamp is unreadable or too far from now.</summary>
    public const string CallbackStale = "Callback.Stale";

    /// <summary>
    /// The status matched no entry in the status map.
    /// </summary>
    public const string CallbackUnknownStatus = "Callback.UnknownStatus";
}
