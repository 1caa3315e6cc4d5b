/*
 * Request and response bodies for cancelling part of a Siparis detail line. The request names the
 * line, a Miktar and an Aciklama, and the response reports the cancelled and remaining amounts.
 */
namespace RenmeVia.Models
{
    public class CancelSiparisDetayRequest
    {
        public string Siparis_UUID { get; set; } = string.Empty;
        public string Siparis_Detay_UUID { get; set; } = string.Empty;
        public decimal Miktar { get; set; }
        public string Aciklama { get; set; } = string.Empty;
    }

    public class CancelSiparisDetayResponse
    {
        public string Siparis_UUID { get; set; } = string.Empty;
        public string Siparis_Detay_UUID { get; set; } = string.Empty;
        public decimal Iptal_Edilen_Miktar { get; set; }
        public decimal Kalan_Miktar { get; set; }
    }
}
