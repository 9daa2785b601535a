// Stand-in for the payment host's contract (SYRENO.Finance): money, currency and rate values.
// Written from the plug-in's callers only; not the host's code. Minor units are hundredths.
using SYRENO.Primitives.Results;

namespace SYRENO.Finance;

/// <summary>A three-letter currency code, upper case.</summary>
public sealed record CurrencyCode
{
    private CurrencyCode(string value) => Value = value;

    public string Value { get; }

    public static Result<CurrencyCode> Create(string? value)
    {
        string text = (value ?? string.Empty).Trim();
        return text.Length == 3 && text.All(char.IsAsciiLetter)
            ? Result<CurrencyCode>.Success(new CurrencyCode(text.ToUpperInvariant()))
            : Result<CurrencyCode>.Failure($"'{value}' is not a currency code");
    }

    public override string ToString() => Value;
}

/// <summary>An amount in one currency, kept as the major amount it was given in.</summary>
public readonly record struct Money
{
    private readonly decimal _major;

    private Money(decimal major, CurrencyCode currency)
    {
        _major = major;
        Currency = currency;
    }

    public CurrencyCode Currency { get; }

    public decimal ToMajor() => _major;

    public static Result<Money> TryFromMajor(decimal major, CurrencyCode currency) =>
        major < 0 || currency is null
            ? Result<Money>.Failure($"{major} {currency} is not an amount")
            : Result<Money>.Success(new Money(major, currency));

    public static Result<Money> TryFromMinor(long minor, CurrencyCode currency) =>
        TryFromMajor(minor / 100m, currency);

    public override string ToString() => $"{_major} {Currency}";
}

/// <summary>How many units of <see cref="To"/> one unit of <see cref="From"/> buys.</summary>
public sealed record FxRate
{
    private FxRate(CurrencyCode from, CurrencyCode to, decimal rate)
    {
        From = from;
        To = to;
        Rate = rate;
    }

    public CurrencyCode From { get; }

    public CurrencyCode To { get; }

    public decimal Rate { get; }

    public static Result<FxRate> Create(CurrencyCode from, CurrencyCode to, decimal rate) =>
        rate > 0
            ? Result<FxRate>.Success(new FxRate(from, to, rate))
            : Result<FxRate>.Failure($"{rate} is not a rate");
}
