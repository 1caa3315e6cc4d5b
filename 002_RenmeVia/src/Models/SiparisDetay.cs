/*
 * Plain data class for one detail line of a Siparis, linked through Siparis_UUID and Urun_UUID. It
 * has no behavior, only default values.
 */
namespace RenmeVia.Models
{
    public class SiparisDetay
    {
        public string Siparis_Detay_UUID { get; set; } = string.Empty;
        public string Siparis_UUID { get; set; } = string.Empty;
        public string Urun_UUID { get; set; } = string.Empty;
        public string? Birim { get; set; }
        public string Urun_Adi { get; set; } = string.Empty;
        /// <summary>
        /// A new line starts at quantity 1 with zero prices. Tutar is a stored value and is not
        /// computed from Miktar and Birim_Fiyat here.
        /// </summary>
        public decimal Miktar { get; set; } = 1.000000m;
        public decimal Birim_Fiyat { get; set; } = 0.000000m;
        public decimal Tutar { get; set; } = 0.000000m;
        public decimal Kdv_Oran { get; set; } = 0.000000m;

        public DateTime? Baslangic_Zamani { get; set; }
        public DateTime? Bitis_Zamani { get; set; }

        /// <summary>
        /// Defaults to true, unlike Yazdirildi, so a line counts as approved unless it is set to
        /// false.
        /// </summary>
        public bool Onaylandi { get; set; } = true;
        public bool Yazdirildi { get; set; }

        public DateTime? Yazdirma_Zamani { get; set; }

        public string? Aciklama { get; set; }
        public int Sira { get; set; }
        public string? Bolme_Grup_UUID { get; set; }

        public DateTime? Eklenme_Zamani { get; set; }

        public DateTime atTime { get; set; } = DateTime.Now;
        public bool isDeleted { get; set; }
    }
}
