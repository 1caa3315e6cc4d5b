/*
 * Plain data classes whose only behaviour is default values and one computed flag. They cover
 * print requests (order, transfer, discount and cancel slips, detail lists), print results,
 * offline receipt sync results, and device request/response pairs for pending sales, close,
 * reconcile and maintenance. Request types mostly leave optional collections null. Response and
 * archive types start their lists empty, so readers can enumerate them without null checks unless
 * a list is reassigned. DetailQuantityItem is shared between order print requests and offline sync
 * items.
 */
using System;
using System.Collections.Generic;

namespace RenmeVia.Models
{
    /// <summary>
    /// Only OrderId starts non-null, as an empty string; every other member stays null until
    /// assigned, so an omitted payment mode, POS, amount or list is distinguishable from an
    /// explicit empty or zero value.
    /// </summary>
    public class OrderPrintRequest
    {
        public string OrderId { get; set; } = string.Empty;
        public bool IncludePrinted { get; set; }
        public string? PaymentMode { get; set; }
        public string? PosId { get; set; }
        public decimal? Amount { get; set; }
        public List<string>? PaymentIds { get; set; }
        public List<DetailQuantityItem>? DetailQuantities { get; set; }
        public InvoiceCustomerInfo? InvoiceCustomer { get; set; }
    }

    public class TransferSlipPrintRequest
    {
        public string SourceTableNo { get; set; } = string.Empty;
        public string TargetTableNo { get; set; } = string.Empty;
        public DateTime? TransferredAt { get; set; }
        public List<TransferSlipLineItem>? Lines { get; set; }
    }

    public class TransferSlipLineItem
    {
        public string ProductName { get; set; } = string.Empty;
        /// <summary>
        /// Decimal, so fractional quantities such as 0.5 are kept exactly.
        /// </summary>
        public decimal Quantity { get; set; }
        public List<string>? Options { get; set; }
    }

    public class DiscountSlipPrintRequest
    {
        public string? OrderId { get; set; }
        public string TableNo { get; set; } = string.Empty;
        public DateTime? ClosedAt { get; set; }
        public List<DiscountSlipLineItem>? Lines { get; set; }
    }

    public class DiscountSlipLineItem
    {
        public string Label { get; set; } = string.Empty;
        public decimal Amount { get; set; }
        public string? Description { get; set; }
    }

    public class CancelSlipPrintRequest
    {
        public string? OrderId { get; set; }
        public string TableNo { get; set; } = string.Empty;
        public DateTime? CancelledAt { get; set; }
        public List<CancelSlipLineItem>? Lines { get; set; }
    }

    public class CancelSlipLineItem
    {
        public string? ProductId { get; set; }
        public string? CategoryId { get; set; }
        public string ProductName { get; set; } = string.Empty;
        public decimal Quantity { get; set; }
        public List<string>? Options { get; set; }
        public string? Note { get; set; }
    }

    /// <summary>
    /// ItemCount and TotalQuantity are stored values, not computed from Lines, so whoever fills
    /// Lines has to keep them in step. CancelledAt is non-nullable here, unlike on
    /// CancelSlipPrintRequest, and reads DateTime.MinValue when never set.
    /// </summary>
    public class CancelSlipArchiveItem
    {
        public string Id { get; set; } = string.Empty;
        public string? OrderId { get; set; }
        public string TableNo { get; set; } = string.Empty;
        public DateTime CancelledAt { get; set; }
        public int ItemCount { get; set; }
        public decimal TotalQuantity { get; set; }
        public string? CreatedBy { get; set; }
        public bool Printed { get; set; }
        public List<CancelSlipLineItem> Lines { get; set; } = new List<CancelSlipLineItem>();
    }

    public class DetailQuantityItem
    {
        public string DetailId { get; set; } = string.Empty;
        public decimal Quantity { get; set; }
    }

    public class PaymentItemsPrintRequest
    {
        public string PaymentUuid { get; set; } = string.Empty;
    }

    /// <summary>
    /// StatusId and RemainingAmount are nullable so an absent value differs from zero, and both
    /// payload members stay null unless assigned.
    /// </summary>
    public class PrintOperationResponse
    {
        public string Message { get; set; } = string.Empty;
        public bool PendingOffline { get; set; }
        public int? StatusId { get; set; }
        public decimal? RemainingAmount { get; set; }
        public PayGoAndroidUriPayload? PayGoAndroidUri { get; set; }
        public BekoTokenPendingPayload? BekoTokenPending { get; set; }
    }

    public class BekoTokenPendingPayload
    {
        public string SepetUuid { get; set; } = string.Empty;
        public string BasketId { get; set; } = string.Empty;
        public decimal Amount { get; set; }
    }

    public class PayGoAndroidUriPayload
    {
        public string TransactionId { get; set; } = string.Empty;
        /// <summary>
        /// A long holds no fraction, so any decimal amount must be scaled to whole units before it
        /// is stored here.
        /// </summary>
        public long AmountCents { get; set; }
        public int CurrencyCode { get; set; } = 949;
    }

    public class PendingOfflineReceiptSyncResponse
    {
        public List<PendingOfflineReceiptSyncItem> PendingPayments { get; set; } = new List<PendingOfflineReceiptSyncItem>();
        public List<PendingOfflineReceiptSyncItem> CompletedPayments { get; set; } = new List<PendingOfflineReceiptSyncItem>();
        public List<PendingOfflineReceiptSyncFailedItem> FailedPayments { get; set; } = new List<PendingOfflineReceiptSyncFailedItem>();
        /// <summary>
        /// Stored independently of PendingPayments; nothing here derives it from that list, so it
        /// must be set alongside the list to stay consistent.
        /// </summary>
        public bool HasPendingPayments { get; set; }
    }

    public class PendingOfflineReceiptSyncItem
    {
        public string OdemeUUID { get; set; } = string.Empty;
        public List<DetailQuantityItem> DetailQuantities { get; set; } = new List<DetailQuantityItem>();
    }

    public class PendingOfflineReceiptSyncFailedItem
    {
        public string OdemeUUID { get; set; } = string.Empty;
        public int? StatusId { get; set; }
    }

    public class PavoDevicePendingSalesResponse
    {
        /// <summary>
        /// Derived on each read rather than stored: true once Items has at least one entry,
        /// regardless of Positions or Errors, so reassigning Items changes it.
        /// </summary>
        public bool HasDeviceBackedData => Items.Count > 0;
        /// <summary>
        /// Each instance captures the UTC time of its construction; a caller or deserializer may
        /// overwrite it afterwards.
        /// </summary>
        public DateTime CheckedAt { get; set; } = DateTime.UtcNow;
        public string Message { get; set; } = string.Empty;
        public List<PavoDevicePosItem> Positions { get; set; } = new List<PavoDevicePosItem>();
        public List<PavoDevicePendingSaleItem> Items { get; set; } = new List<PavoDevicePendingSaleItem>();
        public List<PavoDevicePendingSaleError> Errors { get; set; } = new List<PavoDevicePendingSaleError>();
    }

    public class PavoDevicePosItem
    {
        public string PosId { get; set; } = string.Empty;
        public string PosName { get; set; } = string.Empty;
        public string SerialNumber { get; set; } = string.Empty;
        public string Endpoint { get; set; } = string.Empty;
    }

    /// <summary>
    /// Almost every device-reported field is nullable, so a value the device did not report stays
    /// null rather than zero or false; StatusText and Source default to empty strings instead.
    /// </summary>
    public class PavoDevicePendingSaleItem
    {
        public string PosId { get; set; } = string.Empty;
        public string PosName { get; set; } = string.Empty;
        public bool IsKnownLocally { get; set; }
        public string? LocalSaleId { get; set; }
        public string? LocalOrderId { get; set; }
        public string? SaleNumber { get; set; }
        public string? SaleUid { get; set; }
        public string? OrderNo { get; set; }
        public int? SaleId { get; set; }
        public int? StatusId { get; set; }
        public string StatusText { get; set; } = string.Empty;
        public int? TypeId { get; set; }
        public bool? IsOffline { get; set; }
        public bool? IsInFlightSale { get; set; }
        public bool? CancelRequested { get; set; }
        public bool? IsSuspendedSale { get; set; }
        public decimal? GrossPrice { get; set; }
        public decimal? TotalPrice { get; set; }
        public decimal? RemainingPaymentAmount { get; set; }
        public string Source { get; set; } = string.Empty;
        public string? Message { get; set; }
    }

    public class PavoDevicePendingSaleError
    {
        public string PosId { get; set; } = string.Empty;
        public string PosName { get; set; } = string.Empty;
        public string Source { get; set; } = string.Empty;
        public string Message { get; set; } = string.Empty;
    }

    public class PavoDevicePendingCloseRequest
    {
        public string PosId { get; set; } = string.Empty;
        public string? LocalSaleId { get; set; }
        public string? SaleNumber { get; set; }
        public string? OrderNo { get; set; }
    }

    public class PavoDevicePendingCloseResponse
    {
        public bool Completed { get; set; }
        public string Message { get; set; } = string.Empty;
        public PavoDevicePendingSaleItem? Item { get; set; }
    }

    public class PavoDevicePendingReconcileRequest
    {
        public string PosId { get; set; } = string.Empty;
        public string? LocalSaleId { get; set; }
    }

    public class PavoDevicePendingReconcileResponse
    {
        public bool Reconciled { get; set; }
        public string Message { get; set; } = string.Empty;
        public int? StatusId { get; set; }
        public string? StatusText { get; set; }
        public int ConfirmedPaymentCount { get; set; }
        public bool OrderClosed { get; set; }
    }

    /// <summary>
    /// PosId is nullable here, unlike in the close and reconcile requests, while Action defaults to
    /// an empty string rather than null.
    /// </summary>
    public class PavoDeviceMaintenanceRequest
    {
        public string? PosId { get; set; }
        public string Action { get; set; } = string.Empty;
        public string? Confirmation { get; set; }
        public int? MediatorId { get; set; }
        public int? CoilId { get; set; }
    }

    public class PavoDeviceMaintenanceResponse
    {
        public bool Completed { get; set; }
        public string Action { get; set; } = string.Empty;
        public string? PosId { get; set; }
        public string? PosName { get; set; }
        public string Message { get; set; } = string.Empty;
        public int? ErrorCode { get; set; }
        public int? ResponseTransactionSequence { get; set; }
        /// <summary>
        /// Like the pending-sales response, this takes the UTC time of construction unless
        /// overwritten.
        /// </summary>
        public DateTime CheckedAt { get; set; } = DateTime.UtcNow;
    }

    public class DetailsPrintRequest
    {
        /// <summary>
        /// Starts as an empty list, so a request built without ids enumerates zero entries instead
        /// of failing on null.
        /// </summary>
        public List<string> DetailIds { get; set; } = new List<string>();
    }

    public class KitchenPrintResponse
    {
        public string Message { get; set; } = string.Empty;
        public int PrintedItemCount { get; set; }
        public int PrintedTicketCount { get; set; }
    }
}
