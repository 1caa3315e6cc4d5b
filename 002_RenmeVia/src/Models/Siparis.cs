/*
 * Siparis is a row type, and the others are request and response bodies used alongside it.
 * ReopenOrderRequest carries an optional Masa_UUID. SiparisDetayKapatRequest pairs detail
 * quantities with payment UUIDs. SiparisDetayKapatResponse reports a quantity per detail id and
 * one overall flag.
 */
using System;

namespace RenmeVia.Models
{
    public class Siparis
    {
        public string Siparis_UUID { get; set; } = string.Empty;
        public string Masa_UUID { get; set; } = string.Empty;
        /// <summary>
        /// Has no default, so an unset value is DateTime.MinValue; atTime, by contrast, takes local
        /// time at construction.
        /// </summary>
        public System.DateTime Siparis_Tarih { get; set; }
        public string? Aciklama { get; set; }
        public string? Local_Kullanici_UUID { get; set; }
        public string? Kullanici_Adi { get; set; }
        public bool Odendi { get; set; }
        public DateTime? Odeme_Zamani { get; set; }
        public bool isDeleted { get; set; }
        public System.DateTime atTime { get; set; } = DateTime.Now;
    }

    public class ReopenOrderRequest
    {
        public string? Masa_UUID { get; set; }
    }

    public class SiparisDetayKapatRequest
    {
        /// <summary>
        /// Both lists start empty, so a freshly constructed request can be enumerated without null
        /// checks.
        /// </summary>
        public System.Collections.Generic.List<SiparisDetayKapatItem> Detaylar { get; set; } =
            new System.Collections.Generic.List<SiparisDetayKapatItem>();
        public System.Collections.Generic.List<string> Siparis_Odeme_UUIDleri { get; set; } =
            new System.Collections.Generic.List<string>();
    }

    public class SiparisDetayKapatItem
    {
        public string Siparis_Detay_UUID { get; set; } = string.Empty;
        public decimal Miktar { get; set; }
    }

    public class SiparisDetayKapatResponse
    {
        /// <summary>
        /// The case-insensitive comparer applies only to the dictionary created here, where ids
        /// differing only in case share one entry; a dictionary assigned through the setter keeps
        /// its own comparer.
        /// </summary>
        public System.Collections.Generic.Dictionary<string, decimal> Kapanan_Detay_Miktarlari { get; set; } =
            new System.Collections.Generic.Dictionary<string, decimal>(System.StringComparer.OrdinalIgnoreCase);

        public bool Siparis_Kapandi { get; set; }
    }
}
