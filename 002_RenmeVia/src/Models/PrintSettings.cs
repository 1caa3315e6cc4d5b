/*
 * Holds one settings row made of five nullable *_Yazici_UUID references and a nullable
 * Varsayilan_Pos_UUID, plus atTime taken from local time at construction.
 */
using System;

namespace RenmeVia.Models
{
    public class PrintSettings
    {
        public string Print_Settings_UUID { get; set; } = string.Empty;
        public string? Hesap_Yazici_UUID { get; set; }
        public string? Adisyon_Yazici_UUID { get; set; }
        public string? Tahsilat_Yazici_UUID { get; set; }
        public string? Tasima_Yazici_UUID { get; set; }
        public string? Iptal_Yazici_UUID { get; set; }
        public string? Varsayilan_Pos_UUID { get; set; }
        public DateTime atTime { get; set; } = DateTime.Now;
    }
}
