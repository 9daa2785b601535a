using SYRENO.ShardController.ProviderAdapter.Enums;

namespace SYRENO.Providers.Universal.Runtime;

/// <summary>
/// The recognized method code kinds. The prefix decides the shape, never the money.
/// </summary>
internal sealed class Flow
{
    static readonly (string Word, bool Payout)[] Directions =
    {
        ("PAYIN_", false),
        ("PAYOUT_", true),
    };

    static readonly (string Word, PaymentDetailsType Type)[] Requisites =
    {
        ("BANK_ACCOUNT_", PaymentDetailsType.BankAccount),
        ("ECOMM_CARD_", PaymentDetailsType.Card),
        ("MOBCOM_PHONE_", PaymentDetailsType.Phone),
        ("CARD_", PaymentDetailsType.Card),
        ("PHONE_", PaymentDetailsType.Phone),
        ("IBAN_", PaymentDetailsType.Iban),
        ("QR_", PaymentDetailsType.Qr),
        ("SBP_", PaymentDetailsType.Phone),
    };

    /// <summary>P2P — direction, requisite, source side, target side, work time.</summary>
    internal static readonly Flow P2P = new(
        "P2P",
        FlowPart.Direction,
        FlowPart.Requisite,
        FlowPart.SourceCurrency,
        FlowPart.SourceCountry,
        FlowPart.SourceBank,
        FlowPart.TargetCurrency,
        FlowPart.TargetCountry,
        FlowPart.TargetBank,
        FlowPart.WorkTime);

    /// <summary>ECOM — direction, requisite, source side only.</summary>
    internal static readonly Flow ECOM = new(
        "ECOM",
        FlowPart.Direction,
        FlowPart.Requisite,
        FlowPart.SourceCurrency,
        FlowPart.SourceCountry,
        FlowPart.SourceBank);

    /// <summary>
    /// P2P and ECOM must be declared above this line, because static initializers run in textual
    /// order and the flows would otherwise still be null here.
    /// </summary>
    internal static readonly IReadOnlyList<Flow> All = [P2P, ECOM];

    /// <summary>
    /// Flow words are matched case-sensitively against everything before the first underscore. A
    /// new flow must be added to All to be found.
    /// </summary>
    static readonly Dictionary<string, Flow> ByWord = All.ToDictionary(flow => flow.Word, StringComparer.Ordinal);

    internal string Word { get; }
    readonly FlowPart[] _parts;
    readonly bool _target;

    Flow(string word, params FlowPart[] parts)
    {
        // _parts is set before Contains runs, because Contains walks _parts.
        Word = word;
        _parts = parts;
        // Only P2P carries target sides. This flag sets the side token floor: 6 with a target, 3
        // without.
        _target = Contains(FlowPart.TargetCurrency);
    }

    /// <summary>
    /// Finds the flow whose directed-and-typed prefix a code starts with, and keeps the rest.
    /// </summary>
    internal static bool TryFind(string code, out Flow flow, out string rest)
    {
        flow = null;
        rest = string.Empty;

        // The flow word is everything up to the first underscore, so a flow word may never contain
        // one. For "P2P_PAYIN_CARD_…", cut is 3 and the flow word is "P2P".
        int cut = code.IndexOf('_', StringComparison.Ordinal);

        // A code that starts with '_' or has no underscore at all names no flow.
        if (cut <= 0)
            return false;

        if (!ByWord.TryGetValue(code[..cut], out Flow found))
            return false;

        flow = found;
        // rest keeps the direction and requisite words. For "ECOM_PAYIN_CARD_RUB_RUS_X", rest is
        // "PAYIN_CARD_RUB_RUS_X".
        rest = code[(cut + 1)..];

        return true;
    }

    /// <summary>
    /// Reads the pieces past the prefix, left to right, against the order this flow declared.
    /// </summary>
    internal bool TryParse(string rest, out MethodShape shape)
    {
        shape = default;

        // Takes the direction word first, then the requisite word, each with its trailing
        // underscore. What remains is split into side tokens.
        if (!TryTakePrefix(ref rest, out bool payout, out PaymentDetailsType details))
            return false;

        string[] tokens = rest.Split('_');

        // A trailing "WT" word marks a work-time limit; it is dropped before the sides are read.
        if (Contains(FlowPart.WorkTime))
        {
            // WT is dropped only when a full set of sides would still be left. With a target that
            // is 7 or more tokens, so "RUB_RUS_A_USD_USA_B_WT" loses WT but "RUB_RUS_USD_USA_B_WT"
            // keeps it.
            int sideFloor = _target ? 6 : 3;

            if (tokens.Length >= sideFloor + 1 && tokens[^1].Equals("WT", StringComparison.Ordinal))
                tokens = tokens[..^1];
        }

        return TryReadSides(tokens, payout, details, out shape);
    }

    bool TryTakePrefix(ref string rest, out bool payout, out PaymentDetailsType details)
    {
        payout = false;
        details = default;

        // This relies on Direction and Requisite being declared before any side part. Parts after
        // the first side part are never reached here.
        foreach (FlowPart part in _parts)
        {
            switch (part)
            {
                case FlowPart.Direction:
                    if (!TakeDirection(ref rest, out payout))
                        return false;
                    break;

                case FlowPart.Requisite:
                    if (!TakeRequisite(ref rest, out details))
                        return false;
                    break;

                // The side words run to the end and are read as tokens afterwards.
                default:
                    // Stops at the first side part and leaves rest untouched for the token split.
                    return true;
            }
        }

        return true;
    }

    bool TryReadSides(string[] tokens, bool payout, PaymentDetailsType details, out MethodShape shape)
    {
        shape = default;

        // ECOM carries no target words at all. P2P names its source before its target.
        bool permissive = !Contains(FlowPart.TargetCountry);
        // A source side needs at least currency, country and bank. A target side needs three more.
        int sideFloor = _target ? 6 : 3;

        if (tokens.Length < sideFloor)
            return false;

        // Only ECOM accepts "ANY" as the source country. P2P source and target countries must be
        // listed codes.
        if (!MethodGrammar.IsCurrency(tokens[0]) || !IsCountry(tokens[1], permissive))
            return false;

        if (!_target)
        {
            // An ECOM source bank is every token after the country joined back with '_'. There is
            // always at least one, because of the floor.
            shape = new MethodShape(
                payout,
                details,
                tokens[0],
                tokens[1],
                string.Join('_', tokens[2..]),
                string.Empty,
                string.Empty,
                string.Empty);

            return true;
        }

        // The source bank is a free word and may itself hold an underscore, so the seam before the
        // target currency is found by the pair that follows it — a currency and then a country. Once
        // that pair is trusted the tail beyond it is taken whole, whatever shape it has.
        int seam = -1;

        // The search starts at 3 so the source bank keeps at least one token. It stops at Length-3
        // so the target bank keeps at least one. The earliest currency-then-country pair wins, so
        // a source bank token pair that reads as a currency and a country ends the bank early. For
        // example, RUB_RUS_A_B_USD_USA_C gives seam 4, source bank "A_B" and target bank "C".
        for (int at = 3; at <= tokens.Length - 3; at++)
        {
            if (!MethodGrammar.IsCurrency(tokens[at]))
                continue;

            if (!MethodGrammar.IsCountry(tokens[at + 1]))
                continue;

            seam = at;
            break;
        }

        if (seam < 0)
            return false;

        shape = new MethodShape(
            payout,
            details,
            tokens[0],
            tokens[1],
            string.Join('_', tokens[2..seam]),
            tokens[seam],
            tokens[seam + 1],
            string.Join('_', tokens[(seam + 2)..]));

        return true;
    }

    bool Contains(FlowPart part)
    {
        foreach (FlowPart kept in _parts)
        {
            if (kept == part)
                return true;
        }

        return false;
    }

    static bool TakeDirection(ref string rest, out bool payout)
    {
        foreach ((string word, bool isPayout) in Directions)
        {
            // The first matching word wins, and the direction words share no prefix.
            if (!rest.StartsWith(word, StringComparison.Ordinal))
                continue;

            rest = rest[word.Length..];
            payout = isPayout;
            return true;
        }

        payout = false;
        return false;
    }

    static bool TakeRequisite(ref string rest, out PaymentDetailsType details)
    {
        // The first match wins. Any new word that is a prefix of an existing one must come after
        // it, or it would take that word's codes.
        foreach ((string word, PaymentDetailsType type) in Requisites)
        {
            if (!rest.StartsWith(word, StringComparison.Ordinal))
                continue;

            rest = rest[word.Length..];
            details = type;
            return true;
        }

        details = default;
        return false;
    }

    /// <summary>
    /// "ANY" is compared case-sensitively, like every other token.
    /// </summary>
    static bool IsCountry(string token, bool allowAny) =>
        MethodGrammar.IsCountry(token) || (allowAny && token.Equals("ANY", StringComparison.Ordinal));

    /// <summary>The pieces a flow's codes are made of.</summary>
    enum FlowPart
    {
        Direction,
        Requisite,
        SourceCurrency,
        SourceCountry,
        SourceBank,
        TargetCurrency,
        TargetCountry,
        TargetBank,
        WorkTime,
    }
}
