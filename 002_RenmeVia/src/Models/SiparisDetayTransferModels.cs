namespace RenmeVia.Models
{
    public class SiparisTransferRequest
    {
        public string Kaynak_Siparis_UUID { get; set; } = string.Empty;
        public string Hedef_Masa_UUID { get; set; } = string.Empty;
        public List<string> Detay_UUIDler { get; set; } = new();
    }

    public class SiparisTransferResponse
    {
        /// <summary>
        /// Tells the caller that moving the lines emptied the source order and that order was
        /// removed.
        /// </summary>
        public bool Kaynak_Siparis_Silindi { get; set; }
        /// <summary>
        /// Order on the target table that received the lines.
        /// </summary>
        public string Hedef_Siparis_UUID { get; set; } = string.Empty;
    }
}
