/*
 * Represents one configured POS device record, with defaults for a new entry: a preset brand
 * string, active, sequence 1 and a 58mm receipt width. The integration, pairing and description
 * fields stay null until set.
 */
using System;

namespace RenmeVia.Models
{
    public class Pos
    {
        public string Pos_UUID { get; set; } = string.Empty;
        public string Gorunen_Adi { get; set; } = string.Empty;
        public string Makine_No { get; set; } = string.Empty;
        public string Pos_Marka { get; set; } = "Pavo";
        public string Pos_IP { get; set; } = string.Empty;
        public bool Aktif { get; set; } = true;
        public int PavoSequence { get; set; } = 1;
        public string FisGenislik { get; set; } = "58mm";
        public string? Entegrasyon_Modu { get; set; }
        public int? Baglanti_Port { get; set; }
        public string? Logical_Yazici_No { get; set; }
        public string? Cihaz_Seri_No { get; set; }
        public string? Lisans_Referansi { get; set; }
        public string? PavoFingerprint { get; set; }
        public string? Aciklama { get; set; }
        public DateTime? Eslesme_Zamani { get; set; }
        public bool isDeleted { get; set; }
        /// <summary>
        /// Local time, unlike the UTC defaults on the device response models.
        /// </summary>
        public DateTime atTime { get; set; } = DateTime.Now;
    }
}
