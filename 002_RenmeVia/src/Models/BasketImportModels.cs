using System.Collections.Generic;

namespace RenmeVia.Models
{
    /// <summary>
    /// A SelfQR guest basket sent to POST api/basket-import: one group per table, bound to a
    /// table session when SessionUuid is given. AlanAdi is the SelfQR licence domain.
    /// </summary>
    public class BasketImportRequest
    {
        public string? SessionUuid { get; set; }
        public string? AlanAdi { get; set; }
        public string? BasketId { get; set; }
        public string? Source { get; set; }
        public List<BasketImportGroup>? Groups { get; set; }
    }

    public class BasketImportGroup
    {
        public string? TableNo { get; set; }
        public string? Note { get; set; }
        public List<BasketImportItem>? Items { get; set; }
    }

    public class BasketImportItem
    {
        public string? ProductUuid { get; set; }
        public decimal Quantity { get; set; }
    }

    /// <summary>
    /// Where one group's lines went: the table, the bill, whether the bill was opened for it and
    /// how many lines were added.
    /// </summary>
    public class BasketImportOrderSummary
    {
        public string TableNo { get; set; } = string.Empty;
        public string OrderId { get; set; } = string.Empty;
        public bool CreatedOrder { get; set; }
        public int AddedLineCount { get; set; }
    }

    public class BasketImportResponse
    {
        public string Message { get; set; } = string.Empty;
        public int ImportedGroupCount { get; set; }
        public int ImportedLineCount { get; set; }
        public bool SessionReady { get; set; }
        public string? SessionUuid { get; set; }
        public string? SessionTableNo { get; set; }
        public string? SessionOrderId { get; set; }
        public List<BasketImportOrderSummary> Orders { get; set; } = new();
    }
}
