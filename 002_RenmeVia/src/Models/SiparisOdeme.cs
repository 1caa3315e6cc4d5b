/*
 * Data classes for payments on a Siparis: a payment record, the per-line quantities it covers, a
 * priced line view, and the result of cancelling a payment. SiparisOdeme links to lines through
 * Kalemler, where each item pairs a Siparis_Detay_UUID with a Miktar.
 */
namespace RenmeVia.Models
{
    public class SiparisOdeme
    {
        public string Siparis_Odeme_UUID { get; set; } = string.Empty;
        public string Siparis_UUID { get; set; } = string.Empty;
        public string Odeme_Tipi { get; set; } = string.Empty;
        public decimal Tutar { get; set; } = 0.000000m;

        public DateTime Odeme_Tarih { get; set; }
        public string? Pos_UUID { get; set; }
        public string? Pavo_Satis_UUID { get; set; }
        public bool Odeme_Kontrol { get; set; }
        public bool Fis_Yazildi { get; set; }
        public string? Aciklama { get; set; }
        public string? Ikram_Aciklama { get; set; }

        /// <summary>
        /// Nullable and not initialized, unlike the lists in the other models, so a payment may
        /// carry no line breakdown at all.
        /// </summary>
        public List<SiparisOdemeDetayGiris>? Kalemler { get; set; }

        public DateTime atTime { get; set; } = DateTime.Now;
        public bool isDeleted { get; set; }
    }

    public class SiparisOdemeDetayGiris
    {
        public string Siparis_Detay_UUID { get; set; } = string.Empty;
        public decimal Miktar { get; set; }
    }

    public class SiparisOdemeDetaySatir
    {
        public string Siparis_Detay_UUID { get; set; } = string.Empty;
        public string Urun_Adi { get; set; } = string.Empty;
        public decimal Miktar { get; set; }
        public decimal Birim_Fiyat { get; set; }
        public decimal Tutar { get; set; }
    }

    public class PaymentCancelResponse
    {
        public string Message { get; set; } = string.Empty;
        public bool CancelledPavoSale { get; set; }
        public int CancelledPaymentCount { get; set; }
        public string? PavoSaleUuid { get; set; }
        /// <summary>
        /// PaymentCancelResponse.PavoSaleUuid and PavoStatusId are nullable and stay null when not
        /// set, independent of CancelledPavoSale.
        /// </summary>
        public int? PavoStatusId { get; set; }
        public bool ReopenPending { get; set; }
        public string? OrderUuid { get; set; }
    }
}
