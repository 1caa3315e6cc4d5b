namespace RenmeVia.Services;

public sealed class GetirFoodIntegrationStatus
{
    public bool Enabled { get; init; }
    public bool CanCallApi { get; init; }
    public bool PullOrdersEnabled { get; init; }
    public DateTime? LastAttemptAtUtc { get; init; }
    public DateTime? LastSuccessAtUtc { get; init; }
    public string? LastError { get; init; }
    public int LastOrderCount { get; init; }
    public int StoredOrderCount { get; init; }
    public int PendingLocalImportCount { get; init; }
}

/// <summary>
/// Outcome of one order pull; a skipped run (not configured or already running) is not a failure.
/// </summary>
public sealed class GetirFoodSyncRunResult
{
    public bool Enabled { get; init; }
    public bool CanCallApi { get; init; }
    public bool Succeeded { get; set; }
    public bool Skipped { get; set; }
    public string? Message { get; set; }
    public string? Error { get; set; }
    public int? ErrorStatusCode { get; set; }
    public int OrderCount { get; set; }
    public DateTime StartedAtUtc { get; set; }
    public DateTime? CompletedAtUtc { get; set; }
}

public sealed class GetirFoodStoredOrderSummary
{
    public string OrderUuid { get; init; } = string.Empty;
    public string OrderId { get; init; } = string.Empty;
    public string? ConfirmationId { get; init; }
    /// <summary>
    /// Getir status code: 325 new, 350 approved, 360 prepared, 370 on the way, 400 delivered, 500 cancelled.
    /// </summary>
    public int? OrderStatus { get; init; }
    public string? ClientName { get; init; }
    public string? AddressJson { get; init; }
    public decimal TotalPrice { get; init; }
    public decimal TotalDiscountedPrice { get; init; }
    public string ImportStatus { get; init; } = string.Empty;
    public DateTime? LastPullAtUtc { get; init; }
    public int ItemCount { get; init; }
}

public sealed class GetirFoodStoredOrderDetail
{
    public string OrderUuid { get; init; } = string.Empty;
    public string OrderId { get; init; } = string.Empty;
    public string? ConfirmationId { get; init; }
    public int? OrderStatus { get; init; }
    public bool IsScheduled { get; init; }
    public string? ClientName { get; init; }
    public string? ClientPhone { get; init; }
    public string? ClientNote { get; init; }
    public decimal TotalPrice { get; init; }
    public decimal TotalDiscountedPrice { get; init; }
    public int? PaymentMethod { get; init; }
    public int? DeliveryType { get; init; }
    public string? CheckoutDate { get; init; }
    public string? ClientJson { get; init; }
    public string? AddressJson { get; init; }
    public string? CourierJson { get; init; }
    public string ImportStatus { get; init; } = string.Empty;
    public DateTime? LastPullAtUtc { get; init; }
    public List<GetirFoodStoredOrderItem> Items { get; set; } = new();
}

public sealed class GetirFoodStoredOrderItem
{
    public string? LineItemId { get; init; }
    public string? ProductId { get; init; }
    public string? ChainProductId { get; init; }
    public string ProductName { get; init; } = string.Empty;
    public string? Description { get; init; }
    public decimal Quantity { get; init; }
    public decimal UnitPrice { get; init; }
    public decimal TotalPrice { get; init; }
}
