/*
 * Request and response bodies shared by several transfer operations, with one flat class for each
 * direction rather than one per operation. Fields used by only some operations are nullable, so a
 * body only needs the fields its endpoint reads. The response likewise mixes move results with a
 * block of success, status, message, faturaNo and code.
 */
namespace RenmeVia.Models
{
    /// <summary>
    /// One request body for the three moves of SiparisController: masa-degistir reads
    /// Kaynak_Siparis_UUID/Hedef_Masa_UUID/Detay_UUIDler, transfer reads Siparis_UUID..Kaynak_Masa_UUID,
    /// kasa reads sipNo..printerName. Each endpoint checks its own fields.
    /// </summary>
    public class SiparisTransferRequest
    {
        public string Kaynak_Siparis_UUID { get; set; } = string.Empty;
        public string Hedef_Masa_UUID { get; set; } = string.Empty;
        /// <summary>
        /// Initialized empty, so it is never null after construction unless a caller assigns null.
        /// </summary>
        public List<string> Detay_UUIDler { get; set; } = new();

        public string? Siparis_UUID { get; set; }
        public string? Garson_UUID { get; set; }
        public string? Masa_UUID { get; set; }
        public List<SiparisDetayKapatItem>? Kalemler { get; set; }
        public string? Hedef_Siparis_UUID { get; set; }
        public string? Kaynak_Masa_UUID { get; set; }

        public string? sipNo { get; set; }
        public string? musKod { get; set; }
        public string? kullanici { get; set; }
        public string? machineName { get; set; }
        public string? printerName { get; set; }
    }

    public class SiparisTransferResponse
    {
        public bool Kaynak_Siparis_Silindi { get; set; }
        public string Hedef_Siparis_UUID { get; set; } = string.Empty;

        public bool Created_New_Order { get; set; }
        public string? Kaynak_Siparis_UUID { get; set; }
        public string? Kaynak_Masa_UUID { get; set; }
        public string? Hedef_Masa_UUID { get; set; }
        /// <summary>
        /// Kalemler and Hedef_Kalemler start as empty lists, so readers can iterate them without a
        /// null check.
        /// </summary>
        public List<SiparisDetayKapatItem> Kalemler { get; set; } = new();
        public List<SiparisDetayKapatItem> Hedef_Kalemler { get; set; } = new();
        public decimal Tasinan_Tutar { get; set; }

        // kasa (sp_KasaTransferAL) result
        public bool success { get; set; }
        public string? status { get; set; }
        public string? message { get; set; }
        public string? faturaNo { get; set; }
        public string? code { get; set; }
    }
}
