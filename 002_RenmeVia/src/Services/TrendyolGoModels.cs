/*
 * Data shapes for the order pull: a per-run result, plus summary and detail views of locally
 * stored orders with their line items. Package creation and modification times are epoch
 * milliseconds, while pull and import times are UTC DateTime values. Nested payload parts such as
 * customer, address, payment, cancellation, promotions and modifiers are held as JSON text, not
 * typed objects.
 */
using System.Text.Json;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using RenmeVia.Services;

namespace RenmeVia.Services;

/// <summary>
/// Enabled and CanCallMealApi are init-only, fixed at construction. The remaining properties can be
/// assigned afterwards, so counts, the request window, the outcome and the completion time can be
/// filled in later.
/// </summary>
public sealed class TrendyolGoSyncRunResult
{
    public bool Enabled { get; init; }
    public bool CanCallMealApi { get; init; }
    public bool Succeeded { get; set; }
    public bool Skipped { get; set; }
    public string? Message { get; set; }
    public string? Error { get; set; }
    public int? ErrorStatusCode { get; set; }
    public int PackageSummaryCount { get; set; }
    public int PackageDetailCount { get; set; }
    /// <summary>
    /// The window and cursor values are nullable epoch milliseconds, so an unset value stays null
    /// instead of zero.
    /// </summary>
    public long? RequestStartPackageModificationMs { get; set; }
    public long? RequestEndPackageModificationMs { get; set; }
    public long? NewCursorPackageModificationMs { get; set; }
    public DateTime StartedAtUtc { get; set; }
    /// <summary>
    /// Null until assigned. StartedAtUtc is non-nullable and is DateTime.MinValue if it is never
    /// set.
    /// </summary>
    public DateTime? CompletedAtUtc { get; set; }
}

/// <summary>
/// Listing row for one stored order. ItemCount gives the number of lines without carrying them, and
/// AddressJson is the only nested payload kept.
/// </summary>
public sealed class TrendyolGoStoredOrderSummary
{
    public string OrderUuid { get; init; } = string.Empty;
    public string StoreId { get; init; } = string.Empty;
    public string SupplierId { get; init; } = string.Empty;
    public string OrderId { get; init; } = string.Empty;
    public string? OrderNumber { get; init; }
    public string? OrderCode { get; init; }
    public string? DeliveryType { get; init; }
    public decimal TotalPrice { get; init; }
    public long? PackageCreationEpochMs { get; init; }
    public long? PackageModificationEpochMs { get; init; }
    public string PackageId { get; init; } = string.Empty;
    public string PackageStatus { get; init; } = string.Empty;
    public string ImportStatus { get; init; } = string.Empty;
    public string? AddressJson { get; init; }
    public DateTime? LastPullAtUtc { get; init; }
    public int ItemCount { get; init; }
}

/// <summary>
/// Full view of one stored order. Every property except Items is init-only. Items is settable and
/// defaults to an empty array, so lines can be attached after the order object is built and are not
/// null by default.
/// </summary>
public sealed class TrendyolGoStoredOrderDetail
{
    public string OrderUuid { get; init; } = string.Empty;
    public string StoreId { get; init; } = string.Empty;
    public string SupplierId { get; init; } = string.Empty;
    public string OrderId { get; init; } = string.Empty;
    public string? OrderNumber { get; init; }
    public string? OrderCode { get; init; }
    public string? DeliveryType { get; init; }
    public bool StorePickupSelected { get; init; }
    public int? PreparationTime { get; init; }
    public decimal TotalPrice { get; init; }
    public string? CallCenterPhone { get; init; }
    public string? CustomerNote { get; init; }
    public string? PaymentType { get; init; }
    public string? CustomerJson { get; init; }
    public string? AddressJson { get; init; }
    public string? PaymentJson { get; init; }
    public string? CancelJson { get; init; }
    public string? EtaText { get; init; }
    public bool IsCourierNearby { get; init; }
    public string? PickupEtaState { get; init; }
    public long? EstimatedPickupTimeMin { get; init; }
    public long? EstimatedPickupTimeMax { get; init; }
    public long? PackageCreationEpochMs { get; init; }
    public long? PackageModificationEpochMs { get; init; }
    public long? LastModifiedEpochMs { get; init; }
    public string PackageId { get; init; } = string.Empty;
    public string PackageStatus { get; init; } = string.Empty;
    /// <summary>
    /// Defaults to empty JSON object text rather than null, so anything parsing it still gets valid
    /// JSON when no payload was assigned.
    /// </summary>
    public string RawPayloadJson { get; init; } = "{}";
    public string ImportStatus { get; init; } = string.Empty;
    public DateTime? LastPullAtUtc { get; init; }
    public DateTime? ImportedAtUtc { get; init; }
    public string? LastImportError { get; init; }
    public IReadOnlyList<TrendyolGoStoredOrderItem> Items { get; set; } = Array.Empty<TrendyolGoStoredOrderItem>();
}

/// <summary>
/// One order line. Quantity is decimal, so fractional quantities can be represented. TotalPrice is
/// stored next to UnitPrice, not computed from them here.
/// </summary>
public sealed class TrendyolGoStoredOrderItem
{
    public string? PackageItemId { get; init; }
    public string? LineItemId { get; init; }
    public string? ProductId { get; init; }
    public string? Description { get; init; }
    public string ProductName { get; init; } = string.Empty;
    public decimal Quantity { get; init; }
    public decimal UnitPrice { get; init; }
    public decimal TotalPrice { get; init; }
    public string Status { get; init; } = string.Empty;
    public string? PromotionJson { get; init; }
    public string? CouponJson { get; init; }
    public string? ModifierJson { get; init; }
    public string? ExtraIngredientsJson { get; init; }
    public string? RemovedIngredientsJson { get; init; }
    /// <summary>
    /// Uses the same empty-object default as RawPayloadJson.
    /// </summary>
    public string RawItemJson { get; init; } = "{}";
}
