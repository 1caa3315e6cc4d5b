/*
 * Decides whether an order counts as paid, and builds the SQL fragment that values the manually
 * closed portions of an order's lines.
 */
namespace RenmeVia.Services;

internal static class OrderPaymentState
{
    internal const decimal BalanceTolerance = 0.01m;

    internal static bool IsOrderPaid(decimal orderTotal, decimal settledAmount)
    {
        // A zero or negative total is never paid. With a total of 100.00, a settled amount of
        // 99.99 passes and 99.98 does not.
        return orderTotal > 0m && settledAmount + BalanceTolerance >= orderTotal;
    }

    internal static string ManualClosedAmountSql(string orderIdParameter)
    {
        // The parameter name is inserted verbatim into the SQL; a blank value falls back to "@id".
        var parameter = string.IsNullOrWhiteSpace(orderIdParameter) ? "@id" : orderIdParameter.Trim();
        // Detay kapanis kaydinda miktar ondalikli (0.58 adet pizza) gelebiliyor; tutar siparis
        // detay miktar:tutar oranindan hesaplaniyor (unitPrice * k.Miktar).
        return $@"COALESCE((
            SELECT SUM(
                CASE
                    WHEN sd.Miktar > 0 THEN
                        LEAST(GREATEST(COALESCE(k.Miktar, 0), 0), sd.Miktar) * (sd.Tutar / sd.Miktar)
                    ELSE 0
                END)
            FROM siparis_detay_kapanis k
            INNER JOIN siparis_detay sd
                ON sd.Siparis_UUID = k.Siparis_UUID
               AND sd.Siparis_Detay_UUID = k.Siparis_Detay_UUID
            WHERE k.Siparis_UUID = {parameter}
        ), 0)";
    }
}
