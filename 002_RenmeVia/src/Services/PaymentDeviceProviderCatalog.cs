/*
 * Maps a free-form POS brand string to one of ten canonical provider constants. The payment
 * receipt router uses the result to pick a device service. Matching trims the input, ignores case
 * by ordinal rules, and accepts a few spelling variants for some providers. Input that matches
 * nothing falls back to the Pavo constant.
 */
namespace RenmeVia.Services;

internal static class PaymentDeviceProviderCatalog
{
    internal const string Pavo = "Pavo";
    internal const string PayGo = "PayGo";
    internal const string EltradeA3 = "EltradeA3";
    internal const string Ingenico = "Ingenico";
    internal const string BekoToken = "BekoToken";
    internal const string Sentos = "Sentos";
    internal const string Odeal = "Odeal";
    internal const string Inpos = "Inpos";
    internal const string HuginS1 = "HuginS1";
    internal const string FisYazici = "FisYazici";

    /// <summary>
    /// The input is trimmed, then checked against each provider's accepted spellings in turn. The
    /// alias sets don't overlap, so the order of the checks doesn't change the result. For example,
    /// " hugin s1 " becomes "hugin s1" and returns HuginS1, and "ARCELIK" returns BekoToken. Null,
    /// empty, whitespace and unknown text all reach the final return, so this method never throws
    /// and never returns null.
    /// </summary>
    internal static string Normalize(string? provider)
    {
        var normalized = (provider ?? string.Empty).Trim();
        if (normalized.Equals(FisYazici, StringComparison.OrdinalIgnoreCase)
            || normalized.Equals("FişYazıcı", StringComparison.OrdinalIgnoreCase)
            || normalized.Equals("FisYazicisi", StringComparison.OrdinalIgnoreCase))
        {
            return FisYazici;
        }

        if (normalized.Equals(EltradeA3, StringComparison.OrdinalIgnoreCase))
        {
            return EltradeA3;
        }

        if (normalized.Equals(PayGo, StringComparison.OrdinalIgnoreCase))
        {
            return PayGo;
        }

        if (normalized.Equals(Ingenico, StringComparison.OrdinalIgnoreCase))
        {
            return Ingenico;
        }

        if (normalized.Equals(BekoToken, StringComparison.OrdinalIgnoreCase)
            || normalized.Equals("ArcelikToken", StringComparison.OrdinalIgnoreCase)
            || normalized.Equals("ArçelikToken", StringComparison.OrdinalIgnoreCase)
            || normalized.Equals("Arcelik", StringComparison.OrdinalIgnoreCase)
            || normalized.Equals("Arçelik", StringComparison.OrdinalIgnoreCase)
            || normalized.Equals("Beko", StringComparison.OrdinalIgnoreCase))
        {
            return BekoToken;
        }

        if (normalized.Equals(Sentos, StringComparison.OrdinalIgnoreCase))
        {
            return Sentos;
        }

        if (normalized.Equals(Odeal, StringComparison.OrdinalIgnoreCase)
            || normalized.Equals("Ödeal", StringComparison.OrdinalIgnoreCase))
        {
            return Odeal;
        }

        if (normalized.Equals(Inpos, StringComparison.OrdinalIgnoreCase))
        {
            return Inpos;
        }

        if (normalized.Equals(HuginS1, StringComparison.OrdinalIgnoreCase)
            || normalized.Equals("Hugin", StringComparison.OrdinalIgnoreCase)
            || normalized.Equals("Hugin S1", StringComparison.OrdinalIgnoreCase))
        {
            return HuginS1;
        }

        // The default also covers brands that are stored but not listed above, so callers always
        // get a routable value.
        return Pavo;
    }
}
