/*
 * Plain data class linking one Siparis detail line to a chosen Urun_Secenek. It stores Secenek_Adi
 * and Fiyat_Farki on the row itself.
 */
namespace RenmeVia.Models
{
    public class SiparisDetaySecenek
    {
        public string Siparis_Detay_Secenek_UUID { get; set; } = string.Empty;
        public string Siparis_Detay_UUID { get; set; } = string.Empty;
        public string Urun_Secenek_UUID { get; set; } = string.Empty;
        public string Secenek_Adi { get; set; } = string.Empty;
        public decimal Fiyat_Farki { get; set; } = 0.000000m;

        public bool isDeleted { get; set; }
        /// <summary>
        /// Set to local time when the object is constructed.
        /// </summary>
        public DateTime atTime { get; set; } = DateTime.Now;
    }
}
