namespace RenmeVia.Services;

/// <summary>
/// Fixed texts of a fiscal receipt (Pavo sale lines, Eltrade discount lines) in one language; the
/// fiscal twin of ReceiptPrintTextLabels.
/// </summary>
internal sealed record FiscalReceiptTextLabels(
    string Payment,
    string Table,
    string Cashier,
    string Discount)
{
    /// <summary>
    /// Bulgarian when any item name holds Cyrillic, as ReceiptPrintTextLabels decides for slips;
    /// Turkish otherwise.
    /// </summary>
    public static FiscalReceiptTextLabels ForItems(IEnumerable<string> itemNames)
    {
        return ReceiptPrintTextLabels.ForContent(itemNames).LanguageCode == "BG" ? Bulgarian : Turkish;
    }

    /// <summary>
    /// Generic sale line for a table, e.g. "Adisyon Odemesi - Masa 5".
    /// </summary>
    public string PaymentForTableNo(string tableNo) => $"{Payment} - {Table} {tableNo}";

    public static readonly FiscalReceiptTextLabels Turkish = new("Adisyon Odemesi", "Masa", "Kasa", "Indirim");

    public static readonly FiscalReceiptTextLabels Bulgarian = new("Плащане по сметка", "Маса", "Каса", "Отстъпка");
}
