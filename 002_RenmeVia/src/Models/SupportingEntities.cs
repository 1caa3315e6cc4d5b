/*
 * Catalog, printer, language, currency and Z report data classes, plus SatisBirimi, which is the
 * only part with logic. SatisBirimi maps any free-text sale unit to one of three canonical
 * strings, Adet, Kg or Dakika, and Urun.Satis_Birimi defaults to Adet. The other classes only hold
 * values. Several of them set atTime to local time at construction, and the Z report classes carry
 * totals and labeled lines for printing.
 */
namespace RenmeVia.Models
{
    /// <summary>
    /// Canonical sale unit names. Normalize returns exactly one of these three constants for any
    /// input.
    /// </summary>
    public static class SatisBirimi
    {
        public const string Adet = "Adet";
        public const string Kg = "Kg";
        public const string Dakika = "Dakika";

        public static string Normalize(string? value)
        {
            // Trimming first means surrounding spaces are ignored and an all-whitespace value
            // counts as empty.
            var normalized = value?.Trim();
            // Null, empty or blank input falls back to Adet rather than failing.
            if (string.IsNullOrEmpty(normalized))
                return Adet;
            // Matching ignores case but returns the constant, so " kg " comes back as "Kg".
            if (string.Equals(normalized, Kg, StringComparison.OrdinalIgnoreCase))
                return Kg;
            if (string.Equals(normalized, Dakika, StringComparison.OrdinalIgnoreCase))
                return Dakika;
            // Any unrecognized unit, such as "Litre", is treated as Adet, so callers never receive
            // an unknown unit.
            return Adet;
        }

        /// <summary>
        /// True only for Kg and Dakika. Null, blank or unknown units normalize to Adet and give
        /// false.
        /// </summary>
        public static bool IsManualQuantity(string? value) => Normalize(value) != Adet;
    }

    public class Urun
    {
        public string Urun_UUID { get; set; } = string.Empty;
        public string Urun_Kodu { get; set; } = string.Empty;
        public string Urun_Adi { get; set; } = string.Empty;
        public decimal Birim_Fiyati { get; set; }
        public decimal Kdv_Oran { get; set; }
        public string? Aciklama { get; set; }
        public string Urun_Kategori_UUID { get; set; } = string.Empty;
        public bool Aktif { get; set; }
        public int Sira { get; set; }
        /// <summary>
        /// Defaults to Adet, but the setter does not normalize, so a stored value may differ in
        /// case or spacing until it is passed through SatisBirimi.Normalize.
        /// </summary>
        public string Satis_Birimi { get; set; } = SatisBirimi.Adet;
        public bool Yazdirilmasin { get; set; }
        public decimal Alis_Fiyati { get; set; }
        public bool AlerjenMi { get; set; }
        public DateTime atTime { get; set; } = DateTime.Now;
    }

    public class UrunKategori
    {
        public string Urun_Kategori_UUID { get; set; } = string.Empty;
        public string Urun_Kategori { get; set; } = string.Empty;
        public int Local_Sira { get; set; }
        public string? ZeminRengi { get; set; }
        public string? FontRengi { get; set; }
        public DateTime atTime { get; set; } = DateTime.Now;
    }

    public class UrunSecenek
    {
        public string Urun_Secenek_UUID { get; set; } = string.Empty;
        public string Urun_Secenek_Grup_UUID { get; set; } = string.Empty;
        public string Secenek_Adi { get; set; } = string.Empty;
        public string? Aciklama { get; set; }
        public decimal Fiyat_Farki { get; set; }
        public bool Varsayilan { get; set; }
        public bool Aktif { get; set; }
        public int Sira { get; set; }
        public DateTime atTime { get; set; } = DateTime.Now;
    }

    public class UrunSecenekGrup
    {
        public string Urun_Secenek_Grup_UUID { get; set; } = string.Empty;
        public string Urun_UUID { get; set; } = string.Empty;
        public string Urun_Secenek_Grup { get; set; } = string.Empty;
        public bool Coklu_Secim { get; set; }
        /// <summary>
        /// Min_Secim and Max_Secim are plain ints with no check against each other or against
        /// Coklu_Secim.
        /// </summary>
        public int Min_Secim { get; set; }
        public int Max_Secim { get; set; }
        public bool Zorunlu { get; set; }
        public int Sira { get; set; }
        public DateTime atTime { get; set; } = DateTime.Now;
    }

    public class UrunYazici
    {
        public string Urun_Yazici_UUID { get; set; } = string.Empty;
        public string Yazici_UUID { get; set; } = string.Empty;
        /// <summary>
        /// Both Urun_UUID and Urun_Kategori_UUID are nullable, so a link can name a product, a
        /// category, or neither. The class does not enforce which one is set.
        /// </summary>
        public string? Urun_UUID { get; set; }
        public string? Urun_Kategori_UUID { get; set; }
        public DateTime atTime { get; set; } = DateTime.Now;
    }

    public class WDil
    {
        public string Dil_Kod { get; set; } = string.Empty;
        public string Dil_Ad { get; set; } = string.Empty;
        public string Dil_En { get; set; } = string.Empty;
    }

    public class WDoviz
    {
        public string Doviz { get; set; } = string.Empty;
        public string Doviz_Simge { get; set; } = string.Empty;
    }

    public class Yazici
    {
        public string Yazici_UUID { get; set; } = string.Empty;
        public string Yazici_Adi { get; set; } = string.Empty;
        public string Yazici_Tipi { get; set; } = string.Empty;
        public string? IP_Adresi { get; set; }
        public int? Baglanti_Port { get; set; }
        /// <summary>
        /// These defaults apply only when the source data leaves the fields unset. Nothing in the
        /// class checks that they agree with each other.
        /// </summary>
        public string Fis_Genislik { get; set; } = "58mm";
        public int Karakter_Satiri { get; set; } = 48;
        public int Kod_Sayfasi { get; set; } = 61;
        public string Yazici_Dili { get; set; } = "ESC_POS";
        public string Font_Boyutu { get; set; } = "normal";
        public bool Aktif { get; set; }
        public string? Local_Kullanici_UUID { get; set; }
        public DateTime atTime { get; set; } = DateTime.Now;
    }

    /// <summary>
    /// Sealed holder for one Z report. Title defaults to its heading, CreatedBy to empty, and both
    /// lists to empty lists, so none of them start null.
    /// </summary>
    public sealed class ZReportPrintData
    {
        public int SequenceNo { get; set; }
        public DateTime PeriodStart { get; set; }
        public DateTime PeriodEnd { get; set; }
        public string Title { get; set; } = "Z RAPORU";
        public bool IncludeSales { get; set; }
        public bool Legacy { get; set; }
        public string CreatedBy { get; set; } = string.Empty;
        public decimal TotalSales { get; set; }
        public decimal PaidAmount { get; set; }
        public decimal DiscountAmount { get; set; }
        public decimal Cash { get; set; }
        public decimal Card { get; set; }
        public decimal Other { get; set; }
        public int OrderCount { get; set; }
        public int ItemCount { get; set; }
        public decimal CancelledQuantity { get; set; }
        public decimal CancelledAmount { get; set; }
        public decimal OpenTableTotal { get; set; }
        public List<ZReportPrintLine> PaymentMethods { get; set; } = new();
        public List<ZReportPrintLine> TopProducts { get; set; } = new();
    }

    /// <summary>
    /// One labeled row used in both PaymentMethods and TopProducts, holding an Amount and a
    /// Quantity side by side.
    /// </summary>
    public sealed class ZReportPrintLine
    {
        public string Label { get; set; } = string.Empty;
        public decimal Amount { get; set; }
        public decimal Quantity { get; set; }
    }
}
