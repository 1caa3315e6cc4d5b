/*
 * Picks the fixed set of printed receipt labels, Turkish or Bulgarian, by scanning the receipt's
 * own text for Cyrillic letters. ForContent runs ContainsCyrillic over each text and returns one
 * of the two shared static instances, so callers read labels from that instance rather than
 * building their own.
 */
namespace RenmeVia.Services;

/// <summary>
/// The parameters are positional, so each static instance below must list its strings in exactly
/// this order; a shifted value still compiles but prints under the wrong heading.
/// </summary>
internal sealed record ReceiptPrintTextLabels(
    string LanguageCode,
    string Phone,
    string BillTitle,
    string PaymentTitle,
    string KitchenTitle,
    string TransferTitle,
    string CancelTitle,
    string Table,
    string Waiter,
    string Order,
    string Print,
    string Date,
    string PaymentDate,
    string ShortNumber,
    string QuantityHeader,
    string ProductHeader,
    string UnitPriceHeader,
    string AmountHeader,
    string LineCount,
    string TotalItemCount,
    string TotalQuantity,
    string Subtotal,
    string TotalAmount,
    string PaymentsTitle,
    string PaymentDetailTitle,
    string NoPayment,
    string Paid,
    string PaidTotal,
    string Remaining,
    string Change,
    string Note,
    string Source,
    string Target,
    string BillThanksLine1,
    string BillThanksLine2,
    string PaymentThanks,
    string PaymentCash,
    string PaymentCard,
    string PaymentOnline,
    string PaymentMealCard)
{
    public static ReceiptPrintTextLabels ForContent(IEnumerable<string> texts)
    {
        // Any stops at the first text that contains Cyrillic, and an empty sequence yields
        // Turkish; for example {"Masa 4", "Чай"} yields Bulgarian because of the second entry.
        return texts.Any(ContainsCyrillic) ? Bulgarian : Turkish;
    }

    private static bool ContainsCyrillic(string text)
    {
        // Null, empty or blank strings count as non-Cyrillic, so they never switch the language.
        if (string.IsNullOrWhiteSpace(text)) return false;
        foreach (var ch in text)
        {
            // Covers the Unicode blocks Cyrillic, Cyrillic Supplement, Cyrillic Extended-A and
            // Cyrillic Extended-B; one such character anywhere, such as in a product name, is
            // enough.
            if ((ch >= '\u0400' && ch <= '\u052F') ||
                (ch >= '\u2DE0' && ch <= '\u2DFF') ||
                (ch >= '\uA640' && ch <= '\uA69F'))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// The Turkish strings use only ASCII letters, with no Turkish diacritics.
    /// </summary>
    public static readonly ReceiptPrintTextLabels Turkish = new("TR", "Tel", "*** HESAP FISI ***", "*** TAHSILAT FISI ***",
        "*** ADISYON ***", "*** TASIMA FISI ***", "*** IPTAL FISI ***", "Masa", "Garson", "Siparis", "Yazdir", "Tarih",
        "Tahsilat", "No", "Adet", "Urun", "Br.Fyt", "Tutar", "Kalem Sayisi", "Toplam Kalem", "Toplam Adet", "ARA TOPLAM",
        "TOPLAM TUTAR", "ODEMELER", "ODEME DETAYI", "Kayitli odeme yok", "ODENEN", "Odenen Toplam", "KALAN", "PARA USTU",
        "Not", "Kaynak", "Hedef", "Bizi tercih ettiginiz icin", "tesekkur ederiz.", "Tesekkur ederiz", "Nakit",
        "Kredi Karti", "Online", "Yemek Karti");

    public static readonly ReceiptPrintTextLabels Bulgarian = new("BG", "Тел", "*** СМЕТКА ***", "*** ПЛАЩАНЕ ***",
        "*** ПОРЪЧКА ***", "*** ПРЕХВЪРЛЯНЕ ***", "*** АНУЛИРАНЕ ***", "Маса", "Сервитьор", "Поръчка", "Печат", "Дата",
        "Плащане", "№", "Брой", "Артикул", "Ед.ц.", "Сума", "Брой позиции", "Общо позиции", "Общо количество", "МЕЖДИННА СУМА",
        "ОБЩА СУМА", "ПЛАЩАНИЯ", "ДЕТАЙЛ НА ПЛАЩАНЕ", "Няма записано плащане", "ПЛАТЕНО", "Платено общо", "ОСТАВА",
        "РЕСТО", "Бележка", "Източник", "Цел", "Благодарим Ви", "за предпочитанието.", "Благодарим Ви",
        "В брой", "Карта", "Онлайн", "Карта за храна");
}
