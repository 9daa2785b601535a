namespace SYRENO.Providers.Universal.Runtime;

/// <summary>
/// Splits a method code into what it is made of.
///
/// A code is built out of words, and every flow recovers its own order of them. The grammar
/// carries no category and builds no bid set: it names only the shape a reading takes, and the
/// tell is the prefix word — it decides the shape and never the money.
/// </summary>
internal static class MethodGrammar
{
    /// <summary>
    /// Splits a code along its flow.
    /// </summary>
    public static bool TryParse(string code, out MethodShape shape)
    {
        // Every reading is all-or-nothing. On false, shape is left at its default.
        shape = default;

        if (string.IsNullOrEmpty(code) || !Flow.TryFind(code, out Flow flow, out string rest) || flow is null)
            return false;

        return flow.TryParse(rest, out shape);
    }

    /// <summary>The currency tokens a side may name.</summary>
    static readonly HashSet<string> Currencies = Words("""
        AED AFN ALL AMD ANG AOA ARS AUD AWG AZN BAM BBD BDT BGN BHD BIF BMD BND BOB
        BRL BSD BTN BWP BYN BZD CAD CDF CHF CLP CNY COP CRC CUP CVE CZK DJF DKK DOP
        DZD EGP ERN ETB EUR FJD FKP GBP GEL GHS GIP GMD GNF GTQ GYD HKD HNL HTG HUF
        IDR ILS INR IQD IRR ISK JMD JOD JPY KES KGS KHR KMF KPW KRW KWD KYD KZT LAK
        LBP LKR LRD LSL LYD MAD MDL MGA MKD MMK MNT MOP MRU MUR MVR MWK MXN MYR MZN
        NAD NGN NIO NOK NPR NZD OMR PAB PEN PGK PHP PKR PLN PYG QAR RON RSD RUB RWF
        SAR SBD SCR SDG SEK SGD SHP SLE SOS SRD SSP STN SVC SYP SZL THB TJS TMT TND
        TOP TRY TTD TWD TZS UAH UGX USD USDT UYU UZS VES VND VUV WST XAF XCD XOF XPF
        YER ZAR ZMW ZWL
        """);

    /// <summary>The country tokens a side may name.</summary>
    static readonly HashSet<string> Countries = Words("""
        AFG ALA ALB DZA ASM AND AGO AIA ATA ATG ARG ARM ABH ABW AUS AUT AZE BHS BHR BGD
        BRB BLR BEL BLZ BEN BMU BTN BOL BES BIH BWA BVT BRA IOT BRN BGR BFA BDI CPV
        KHM CMR CAN CYM CAF TCD CHL CHN CXR CCK COL COM COG COD COK CRI CIV HRV CUB
        CUW CYP CZE DNK DJI DMA DOM ECU EGY SLV GNQ ERI EST SWZ ETH FLK FRO FJI FIN
        FRA GUF PYF ATF GAB GMB GEO DEU GHA GIB GRC GRL GRD GLP GUM GTM GGY GIN GNB
        GUY HTI HMD VAT HND HKG HUN ISL IND IDN IRN IRQ IRL IMN ISR ITA JAM JPN JEY
        JOR KAZ KEN KIR PRK KOR KWT KGZ LAO LVA LBN LSO LBR LBY LIE LTU LUX MAC MDG
        MWI MYS MDV MLI MLT MHL MTQ MRT MUS MYA MYT MEX FSM MDA MCO MNG MNE MSR MAR
        MOZ MMR NAM NRU NPL NLD NCL NZL NIC NER NGA NIU NFK MKD MNP NOR OMN PAK PLW
        PSE PAN PNG PRY PER PHL PCN POL PRT PRI QAT REU ROU RUS RWA BLM SHN KNA LCA
        MAF SPM VCT WSM SMR STP SAU SEN SRB SYC SLE SGP SXM SVK SVN SLB SOM ZAF SGS
        SSD ESP LKA SDN SUR SJM SWE CHE SYR TWN TJK TZA THA TLS TGO TKL TON TTO TUN
        TUR TKM TCA TUV UGA UKR ARE GBR USA UMI URY UZB VEN VGB VIR VIE VNM VUT WLF
        ESH YEM ZMB ZWE
        """);

    /// <summary>
    /// The comparison is ordinal and case-sensitive, so a lower-case "rub" is not a currency.
    /// </summary>
    internal static bool IsCurrency(string token) => Currencies.Contains(token);

    /// <summary>
    /// A few tokens, such as MKD, BTN and SLE, are in both sets. That is why seam detection needs a
    /// currency followed by a country, and not just either one.
    /// </summary>
    internal static bool IsCountry(string token) => Countries.Contains(token);

    /// <summary>
    /// Any whitespace, line breaks included, separates words. Duplicates collapse into one entry.
    /// </summary>
    static HashSet<string> Words(string text) => new(text.Split(new[] { ' ', '\r', '\n', '\t' }, StringSplitOptions.RemoveEmptyEntries), StringComparer.Ordinal);
}
