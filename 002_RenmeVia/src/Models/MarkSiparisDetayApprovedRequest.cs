/*
 * Request body holding a list of detail ids and an optional user name.
 */
namespace RenmeVia.Models
{
    public class MarkSiparisDetayApprovedRequest
    {
        public List<string> DetailIds { get; set; } = new();
        public string? KullaniciAdi { get; set; }
    }
}
