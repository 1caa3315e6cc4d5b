/*
 * Plain data holders for the Yemeksepeti integration: a status snapshot of the settings and last
 * webhook time, the answer to queuing a webhook, and an order in summary form (with an item count)
 * or in detail form (with its line items). They hold no logic. Every property except the detail's
 * Items can be set only when the object is created. Non-nullable string ids start as empty
 * strings, never null.
 */
namespace RenmeVia.Services;

public sealed class YemeksepetiIntegrationStatus
{
    public bool Enabled { get; init; }
    public bool CanCallApi { get; init; }
    public bool WebhookTokenConfigured { get; init; }
    public DateTime? LastWebhookAt { get; init; }
}

/// <summary>
/// Answer to a webhook: Duplicate is true when the same payload was already queued.
/// </summary>
public sealed class YemeksepetiWebhookEnqueueResult
{
    public bool Duplicate { get; init; }
    public string OrderId { get; init; } = string.Empty;
}

public sealed class YemeksepetiOrderSummary
{
    public string OrderId { get; init; } = string.Empty;
    public string? OrderCode { get; init; }
    public string? ExternalOrderId { get; init; }
    public string? ClientJson { get; init; }
    public decimal OrderTotal { get; init; }
    public string? Status { get; init; }
    /// <summary>
    /// Only the number of lines is kept here, whereas the detail form carries the lines themselves
    /// in Items.
    /// </summary>
    public int ItemCount { get; init; }
    public DateTime? LastWebhookAt { get; init; }
    public string? ImportStatus { get; init; }
}

public sealed class YemeksepetiOrderDetail
{
    public string OrderUuid { get; init; } = string.Empty;
    public string ChainId { get; init; } = string.Empty;
    public string VendorId { get; init; } = string.Empty;
    public string OrderId { get; init; } = string.Empty;
    public string? OrderCode { get; init; }
    public string? ExternalOrderId { get; init; }
    public string? CustomerJson { get; init; }
    public string? ClientJson { get; init; }
    public string? Comment { get; init; }
    public string? PaymentType { get; init; }
    public string? TransportType { get; init; }
    public string? OrderType { get; init; }
    public decimal OrderTotal { get; init; }
    public string? Status { get; init; }
    public DateTime? LastWebhookAt { get; init; }
    public string? ImportStatus { get; init; }
    /// <summary>
    /// This is the only property with a public setter, so the list can be replaced after the object
    /// is created. It starts as an empty list rather than null.
    /// </summary>
    public List<YemeksepetiOrderItem> Items { get; set; } = new();
}

public sealed class YemeksepetiOrderItem
{
    public string? ItemId { get; init; }
    public string? Sku { get; init; }
    public string? ProductName { get; init; }
    public string? Status { get; init; }
    public decimal Quantity { get; init; }
    public decimal UnitPrice { get; init; }
    public decimal Total { get; init; }
    public string? Instructions { get; init; }
}
