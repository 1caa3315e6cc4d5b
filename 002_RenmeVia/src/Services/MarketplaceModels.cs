namespace RenmeVia.Services;

/// <summary>
/// Outcome of a marketplace action; controllers answer 200 or 400 with this same object.
/// </summary>
public sealed class MarketplaceActionResult
{
    public bool Succeeded { get; init; }
    public string Message { get; init; } = string.Empty;

    public static MarketplaceActionResult Ok(string message) => new() { Succeeded = true, Message = message };

    public static MarketplaceActionResult Fail(string message) => new() { Succeeded = false, Message = message };
}

public sealed class MarketplaceStatusResponse
{
    public bool AnyConfigured { get; init; }
    public List<MarketplacePlatformStatus> Platforms { get; init; } = new();
}

public sealed class MarketplacePlatformStatus
{
    public string Platform { get; init; } = string.Empty;
    public string DisplayName { get; init; } = string.Empty;
    public bool Enabled { get; init; }
    public bool Configured { get; init; }
    public int StoredOrderCount { get; init; }
    public int PendingImportCount { get; init; }
    public string? LastError { get; init; }
    public DateTime? LastActivityUtc { get; init; }
    public bool SupportsActions { get; init; }
}

public sealed class MarketplaceOrderSummary
{
    public string Platform { get; init; } = string.Empty;
    public string DisplayName { get; init; } = string.Empty;
    public string OrderRef { get; init; } = string.Empty;
    public string DisplayCode { get; init; } = string.Empty;
    public string? CustomerName { get; init; }
    public string? CustomerPhone { get; init; }
    public string? AddressText { get; init; }
    public decimal Total { get; init; }
    public string StatusText { get; init; } = string.Empty;
    public int ItemCount { get; init; }
    public DateTime? CheckoutAtUtc { get; init; }
    public DateTime? AcceptDeadlineUtc { get; init; }
    public string? DeliveryKind { get; init; }
    public string? ImportStatus { get; init; }
    public bool CanApprove { get; init; }
    public bool CanPrepared { get; init; }
    public bool CanHandover { get; init; }
    public bool CanDeliver { get; init; }
    public bool CanReject { get; init; }
}

public sealed class MarketplaceOrderDetail
{
    public string Platform { get; init; } = string.Empty;
    public string DisplayName { get; init; } = string.Empty;
    public string OrderRef { get; init; } = string.Empty;
    public string DisplayCode { get; init; } = string.Empty;
    public string? CustomerName { get; init; }
    public string? CustomerPhone { get; init; }
    public string? AddressText { get; init; }
    public string? Note { get; init; }
    public string? PaymentText { get; init; }
    public string? DeliveryText { get; init; }
    public decimal Total { get; init; }
    public string StatusText { get; init; } = string.Empty;
    public DateTime? CheckoutAtUtc { get; init; }
    public string? ImportStatus { get; init; }
    public bool CanApprove { get; init; }
    public bool CanPrepared { get; init; }
    public bool CanHandover { get; init; }
    public bool CanDeliver { get; init; }
    public bool CanReject { get; init; }
    public List<MarketplaceOrderItem> Items { get; init; } = new();
}

public sealed class MarketplaceOrderItem
{
    public string? LineId { get; init; }
    public string? ProductName { get; init; }
    public decimal Quantity { get; init; }
    public decimal UnitPrice { get; init; }
    public decimal Total { get; init; }
    public string? Note { get; init; }
}

/// <summary>
/// Failed call to a marketplace API (Getir, Trendyol Go, Yemeksepeti); StatusCode is the HTTP status
/// of the answer.
/// </summary>
public sealed class MarketplaceApiException : Exception
{
    public int StatusCode { get; }

    public MarketplaceApiException(int statusCode, string message) : base(message)
    {
        StatusCode = statusCode;
    }
}
