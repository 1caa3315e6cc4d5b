namespace RenmeVia.Models
{
    /// <summary>
    /// A customer for e-invoice / e-archive slips (adisyon_fatura_musteri).
    /// </summary>
    public class InvoiceCustomerInfo
    {
        /// <summary>
        /// Every field is nullable, so a partial customer still binds. Any required-field check
        /// falls to the code that uses it.
        /// </summary>
        public string? Id { get; set; }
        public int? DatabaseId { get; set; }
        public string? CustomerType { get; set; }
        public string? CompanyName { get; set; }
        public string? TaxOffice { get; set; }
        public string? TaxNumber { get; set; }
        public string? Phone { get; set; }
        public string? EMail { get; set; }
        public string? Address { get; set; }
        public string? District { get; set; }
        public string? City { get; set; }
        public string? Country { get; set; }
    }
}
