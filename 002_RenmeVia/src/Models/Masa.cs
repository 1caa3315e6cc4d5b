using System;

namespace RenmeVia.Models
{
    public class Masa
    {
        public string Masa_UUID { get; set; } = string.Empty;
        /// <summary>
        /// Links the table to its MasaMekan area by Masa_Mekan_UUID.
        /// </summary>
        public string Masa_Mekan_UUID { get; set; } = string.Empty;
        public string Masa_No { get; set; } = string.Empty;
        /// <summary>
        /// Masa_Sira and MasaMekan.Sira give the display order within their lists.
        /// </summary>
        public int Masa_Sira { get; set; }
        public bool SelfQr_Menu_Siparis_Aktif { get; set; }
        public bool SelfQr_Garson_Cagri_Aktif { get; set; }
        public int? Masa_Kapasite { get; set; }
        public bool HesapYazdirildi { get; set; }
        public bool Rezerve { get; set; }
        public DateTime atTime { get; set; }
    }

    public class MasaMekan
    {
        public string Masa_Mekan_UUID { get; set; } = string.Empty;
        public string? Masa_Mekan { get; set; }
        public int Sira { get; set; }
        public DateTime atTime { get; set; }
    }

    public class MasaMekanReorderRequest
    {
        /// <summary>
        /// Null when the request body omits Items.
        /// </summary>
        public List<MasaMekanReorderItem>? Items { get; set; }
    }

    public class MasaMekanReorderItem
    {
        public string Masa_Mekan_UUID { get; set; } = string.Empty;
        public int Sira { get; set; }
    }
}
