/*
 * Plain data shapes for a delivery-platform integration: an integration status snapshot, order
 * summaries with their line items, and the bound configuration section. The order summary holds no
 * logic of its own beyond deriving its action flags and delivery kind from LocalState, OrderType,
 * PlacedAtUtc and Items, so changing those strings changes which actions are offered. The options
 * class fills empty endpoint settings from the Sandbox flag, and CanCallApi is the gate for making
 * API calls. Its computed members are kept out of JSON serialization.
 */
using System.Text.Json;
using MySqlConnector;
using Microsoft.Extensions.Options;
using RenmeVia.Data;

namespace RenmeVia.Services;

public sealed class UberEatsIntegrationStatus
{
    public bool Enabled { get; set; }
    public bool CanCallApi { get; set; }
    public int StoredOrderCount { get; set; }
    public DateTime? LastActivityUtc { get; set; }
}

public sealed class UberEatsOrderSummary
{
    public string OrderId { get; set; } = string.Empty;
    public string StoreId { get; set; }
    public string DisplayCode { get; set; } = string.Empty;
    public string RemoteState { get; set; }
    /// <summary>
    /// Defaults to "NEW", so a freshly built summary counts as approvable until LocalState is set
    /// otherwise.
    /// </summary>
    public string LocalState { get; set; } = "NEW";
    public string CustomerName { get; set; }
    public string CustomerPhone { get; set; }
    public string AddressText { get; set; }
    public string DeliveryText { get; set; }
    public string OrderType { get; set; }
    public int ItemCount { get; set; }
    public decimal Total { get; set; }
    public string Currency { get; set; }
    public DateTime? CreatedAtUtc { get; set; }
    public DateTime? PlacedAtUtc { get; set; }
    /// <summary>
    /// Null unless the order is still approvable and has a placement time; placed at 12:00:00 gives
    /// a deadline of 12:11:30, and once LocalState leaves NEW the deadline disappears.
    /// </summary>
    public DateTime? AcceptDeadlineUtc => CanApprove && PlacedAtUtc.HasValue
        ? PlacedAtUtc.Value.AddSeconds(690)
        : null;
    public string RawJson { get; set; }
    public List<UberEatsOrderItem> Items { get; set; } = new();
    /// <summary>
    /// Case-insensitive, so "new" also counts; rejecting uses this same condition.
    /// </summary>
    public bool CanApprove => string.Equals(LocalState, "NEW", StringComparison.OrdinalIgnoreCase);
    public bool CanReject => CanApprove;
    public bool IsRestaurantDelivery => string.Equals(OrderType, "DELIVERY_BY_RESTAURANT", StringComparison.OrdinalIgnoreCase);
    public bool IsAccepted => string.Equals(LocalState, "ACCEPTED", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Handover and delivery need the same state: accepted and delivered by the restaurant.
    /// </summary>
    public bool CanHandover => IsAccepted && IsRestaurantDelivery;

    public bool CanDeliver => IsAccepted && IsRestaurantDelivery;

    /// <summary>
    /// Matching is case-insensitive; a null OrderType becomes an empty string and, like any unknown
    /// type, yields null.
    /// </summary>
    public string? DeliveryKind => (OrderType ?? string.Empty).ToUpperInvariant() switch
    {
        "DELIVERY_BY_UBER" => "uber_courier",
        "DELIVERY_BY_RESTAURANT" => "own_courier",
        "PICK_UP" => "pickup",
        "DINE_IN" => "dine_in",
        _ => null,
    };
    /// <summary>
    /// Needs at least one item with a non-blank InstanceId, so an empty Items list gives false.
    /// </summary>
    public bool CanPartial => CanApprove && Items.Any(i => !string.IsNullOrWhiteSpace(i.InstanceId));
}

public sealed class UberEatsOrderItem
{
    public string InstanceId { get; set; } = string.Empty;
    public string StoreItemId { get; set; }
    public string Title { get; set; } = string.Empty;
    public int Quantity { get; set; }
}

public sealed class UberEatsOptions
{
    public const string SectionName = "UberEats";

    public bool Enabled { get; set; }
    public bool Sandbox { get; set; } = true;

    // Bos birakilirsa Sandbox flag'ine gore otomatik secilir.
    public string ApiBaseUrl { get; set; } = string.Empty;
    public string TokenEndpoint { get; set; } = string.Empty;

    /// <summary>
    /// An explicit ApiBaseUrl wins, and a whitespace-only value counts as empty.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string ResolvedApiBaseUrl
        => string.IsNullOrWhiteSpace(ApiBaseUrl)
            ? (Sandbox ? "https://test-api.uber.com" : "https://api.uber.com")
            : ApiBaseUrl;
    [System.Text.Json.Serialization.JsonIgnore]
    public string ResolvedTokenEndpoint
        => string.IsNullOrWhiteSpace(TokenEndpoint)
            ? (Sandbox ? "https://sandbox-login.uber.com/oauth/v2/token" : "https://auth.uber.com/oauth/v2/token")
            : TokenEndpoint;

    public string ClientId { get; set; } = string.Empty;
    public string ClientSecret { get; set; } = string.Empty;
    public string StoreId { get; set; } = string.Empty;
    public string Scopes { get; set; } = "eats.store eats.order eats.store.status.write eats.store.orders.read";
    public int RequestTimeoutSeconds { get; set; } = 25;
    public int ProcessIntervalSeconds { get; set; } = 20;
    public int ProcessBatchSize { get; set; } = 10;

    /// <summary>
    /// Checks only Enabled and non-blank client credentials; StoreId is not required here.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool CanCallApi => Enabled && !string.IsNullOrWhiteSpace(ClientId) && !string.IsNullOrWhiteSpace(ClientSecret);
}
