/*
 * Defines the private data shapes the device service uses: rows and JSON payloads for pending
 * offline payments, a cursor that hands out transaction sequence numbers, and the request bodies
 * sent to the device. Each request body carries a PavoTransactionHandle with sequence, serial
 * number, date and fingerprint, and most add an operation-specific payload under "Sale" or
 * "DeviceInfo". JsonPropertyName attributes fix every wire name, so a serializer naming policy
 * does not rename them. PavoSequenceCursor is the only type with behavior, and it keeps mutable
 * state with no locking of its own.
 */
using System.Collections.Concurrent;
using System.Net.NetworkInformation;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text.Json;
using MySqlConnector;
using RenmeVia.Models;

namespace RenmeVia.Services;

public sealed partial class PavoDeviceService
{
    /// <summary>
    /// Positional record, so two instances are equal when all four strings match.
    /// </summary>
    private sealed record DevicePendingCandidateSale(
        string SaleGroupId,
        string OrderId,
        string PosId,
        string SaleNumber);
    /// <summary>
    /// Every column except Id is nullable, so code reading these rows must handle null in any of
    /// them.
    /// </summary>
    private sealed record PendingOfflineDbRow(
        int Id,
        string? OdemeUuid,
        string? MasaNo,
        int? PavoId,
        int? PavoTypeId,
        int? PavoStatusId,
        bool? PavoIsOffline,
        string? PavoOrderNo,
        string? PavoSaleNumber,
        string? PavoSaleUid,
        bool? PavoIsInFlightSale,
        bool? PavoCancelRequested,
        bool? PavoIsSuspendedSale,
        string? PayloadJson);
    /// <summary>
    /// Settable properties with defaults: if deserialized JSON omits a list, it stays an empty list
    /// rather than null, and any omitted flag stays false.
    /// </summary>
    private sealed class PendingOfflinePaymentPayload
    {
        public string OrderId { get; set; } = string.Empty;
        public string? PosId { get; set; }
        public bool LocalPaymentsRestored { get; set; }
        public bool ClientDelivered { get; set; }
        public bool FailureDelivered { get; set; }
        public InvoiceCustomerInfo? InvoiceCustomer { get; set; }
        public List<PendingOfflineLocalPayment> Payments { get; set; } = new();
        public List<DetailQuantityItem> DetailQuantities { get; set; } = new();
    }

    /// <summary>
    /// Has the same members as PendingOfflineLocalPayment, but the two are distinct types, so
    /// moving data between them means copying each property.
    /// </summary>
    private sealed class PersistedPavoSalePayment
    {
        public string PaymentId { get; set; } = string.Empty;
        public DateTime PaymentDate { get; set; }
        public decimal Amount { get; set; }
        public string PaymentType { get; set; } = string.Empty;
        public string? PosId { get; set; }
        public string? Note { get; set; }
    }

    private sealed class PendingOfflineLocalPayment
    {
        public string PaymentId { get; set; } = string.Empty;
        public DateTime PaymentDate { get; set; }
        public decimal Amount { get; set; }
        public string PaymentType { get; set; } = string.Empty;
        public string? PosId { get; set; }
        public string? Note { get; set; }
    }

    /// <summary>
    /// Tracks the next sequence number to hand out; the constructor clamps it to at least 1, so new
    /// PavoSequenceCursor(0) or (-3) starts at 1.
    /// </summary>
    private sealed class PavoSequenceCursor
    {
        private int _nextSequence;

        public PavoSequenceCursor(int currentSequence)
        {
            _nextSequence = currentSequence < 1 ? 1 : currentSequence;
        }

        /// <summary>
        /// Returns the current value, then advances: with next at 5 it returns 5 and leaves next at
        /// 6.
        /// </summary>
        public int Consume()
        {
            var sequence = _nextSequence;
            _nextSequence++;
            return sequence;
        }

        /// <summary>
        /// Undoes only the most recent Consume. After Consume returned 5 (next 6), Rewind(5) sets
        /// next back to 5; if another Consume already ran (next 7), Rewind(5) changes nothing.
        /// Rewind(0) with next at 1 keeps next at 1 because of the clamp.
        /// </summary>
        public void Rewind(int consumedSequence)
        {
            if (_nextSequence == consumedSequence + 1)
            {
                _nextSequence = consumedSequence < 1 ? 1 : consumedSequence;
            }
        }

        /// <summary>
        /// Sets next unconditionally, clamped to at least 1, so unlike SyncToResponseSequence it
        /// can move the cursor backwards.
        /// </summary>
        public void ResetNextSequence(int nextSequence)
        {
            _nextSequence = nextSequence < 1 ? 1 : nextSequence;
        }

        /// <summary>
        /// Only moves forward and sets next to the response value itself, not one past it: with
        /// next 6, a response of 9 makes next 9, while a response of 4 leaves it at 6.
        /// </summary>
        public void SyncToResponseSequence(int responseSequence)
        {
            if (responseSequence > _nextSequence)
            {
                _nextSequence = responseSequence;
            }
        }

        /// <summary>
        /// Reads the pending value without consuming it.
        /// </summary>
        public int NextSequence => _nextSequence;
    }

    /// <summary>
    /// Both properties default to new instances, so serializing a bare request still writes a
    /// "TransactionHandle" object and a "Sale" object.
    /// </summary>
    private sealed class PavoRestaurantSaleRequest
    {
        [System.Text.Json.Serialization.JsonPropertyName("TransactionHandle")]
        public PavoTransactionHandle TransactionHandle { get; init; } = new();

        [System.Text.Json.Serialization.JsonPropertyName("Sale")]
        public PavoRestaurantSalePayload Sale { get; init; } = new();
    }

    private sealed class PavoCancelSaleRequest
    {
        [System.Text.Json.Serialization.JsonPropertyName("TransactionHandle")]
        public PavoTransactionHandle TransactionHandle { get; init; } = new();

        [System.Text.Json.Serialization.JsonPropertyName("Sale")]
        public PavoCancelSalePayload Sale { get; init; } = new();
    }

    private sealed class PavoCompletedSaleRequest
    {
        [System.Text.Json.Serialization.JsonPropertyName("TransactionHandle")]
        public PavoTransactionHandle TransactionHandle { get; init; } = new();

        [System.Text.Json.Serialization.JsonPropertyName("Sale")]
        public PavoCompletedSalePayload Sale { get; init; } = new();
    }

    private sealed class PavoGetSaleResultRequest
    {
        [System.Text.Json.Serialization.JsonPropertyName("TransactionHandle")]
        public PavoTransactionHandle TransactionHandle { get; init; } = new();

        [System.Text.Json.Serialization.JsonPropertyName("Sale")]
        public PavoGetSaleResultPayload Sale { get; init; } = new();
    }

    /// <summary>
    /// Unlike the sale requests, this body holds only the transaction handle.
    /// </summary>
    private sealed class PavoLastProcessedSaleRequest
    {
        [System.Text.Json.Serialization.JsonPropertyName("TransactionHandle")]
        public PavoTransactionHandle TransactionHandle { get; init; } = new();
    }

    /// <summary>
    /// Body with only the transaction handle.
    /// </summary>
    private sealed class PavoPaymentMediatorsRequest
    {
        [System.Text.Json.Serialization.JsonPropertyName("TransactionHandle")]
        public PavoTransactionHandle TransactionHandle { get; init; } = new();
    }

    /// <summary>
    /// Body with only the transaction handle.
    /// </summary>
    private sealed class PavoPairingRequest
    {
        [System.Text.Json.Serialization.JsonPropertyName("TransactionHandle")]
        public PavoTransactionHandle TransactionHandle { get; init; } = new();
    }

    /// <summary>
    /// Wraps the handle with a DeviceInfo query whose flags all default to true.
    /// </summary>
    private sealed class PavoGetDeviceInfoRequest
    {
        [System.Text.Json.Serialization.JsonPropertyName("TransactionHandle")]
        public PavoTransactionHandle TransactionHandle { get; init; } = new();

        [System.Text.Json.Serialization.JsonPropertyName("DeviceInfo")]
        public PavoDeviceInfoQuery DeviceInfo { get; init; } = new();
    }

    private sealed class PavoDeviceInfoQuery
    {
        [System.Text.Json.Serialization.JsonPropertyName("AdditionalInfo")]
        public PavoDeviceInfoAdditionalInfo AdditionalInfo { get; init; } = new();
    }

    /// <summary>
    /// All five flags default to true, so a default query asks for every listed kind of device
    /// information.
    /// </summary>
    private sealed class PavoDeviceInfoAdditionalInfo
    {
        [System.Text.Json.Serialization.JsonPropertyName("serialNumber")]
        public bool SerialNumber { get; init; } = true;

        [System.Text.Json.Serialization.JsonPropertyName("fingerPrint")]
        public bool FingerPrint { get; init; } = true;

        [System.Text.Json.Serialization.JsonPropertyName("terminalSettings")]
        public bool TerminalSettings { get; init; } = true;

        [System.Text.Json.Serialization.JsonPropertyName("listTerminals")]
        public bool ListTerminals { get; init; } = true;

        [System.Text.Json.Serialization.JsonPropertyName("networkStatus")]
        public bool NetworkStatus { get; init; } = true;
    }

    private sealed class PavoPerformBatchEodRequest
    {
        [System.Text.Json.Serialization.JsonPropertyName("TransactionHandle")]
        public PavoTransactionHandle TransactionHandle { get; init; } = new();

        [System.Text.Json.Serialization.JsonPropertyName("Sale")]
        public PavoPerformBatchEodSale Sale { get; init; } = new();
    }

    /// <summary>
    /// MediatorId carries no ignore condition, so when it is null the body contains "MediatorId":
    /// null unless the serializer options drop nulls.
    /// </summary>
    private sealed class PavoPerformBatchEodSale
    {
        [System.Text.Json.Serialization.JsonPropertyName("MediatorId")]
        public int? MediatorId { get; init; }

        [System.Text.Json.Serialization.JsonPropertyName("AdditionalInfo")]
        public PavoPerformBatchEodAdditionalInfo AdditionalInfo { get; init; } = new();
    }

    /// <summary>
    /// Defaults are receiptImage false, print true and useSummary true.
    /// </summary>
    private sealed class PavoPerformBatchEodAdditionalInfo
    {
        [System.Text.Json.Serialization.JsonPropertyName("receiptImage")]
        public bool ReceiptImage { get; init; }

        [System.Text.Json.Serialization.JsonPropertyName("print")]
        public bool Print { get; init; } = true;

        [System.Text.Json.Serialization.JsonPropertyName("useSummary")]
        public bool UseSummary { get; init; } = true;
    }

    /// <summary>
    /// TransactionDate is a plain string, so its format is set wherever the handle is built.
    /// TransactionSequence defaults to 0, a value the cursor never hands out because it clamps to
    /// at least 1.
    /// </summary>
    private sealed class PavoTransactionHandle
    {
        [System.Text.Json.Serialization.JsonPropertyName("TransactionSequence")]
        public int TransactionSequence { get; init; }

        [System.Text.Json.Serialization.JsonPropertyName("SerialNumber")]
        public string SerialNumber { get; init; } = string.Empty;

        [System.Text.Json.Serialization.JsonPropertyName("TransactionDate")]
        public string TransactionDate { get; init; } = string.Empty;

        [System.Text.Json.Serialization.JsonPropertyName("Fingerprint")]
        public string Fingerprint { get; init; } = string.Empty;
    }

    /// <summary>
    /// Both fields are left out of the JSON when null, so a request can name the sale by order
    /// number, by sale number, or by both.
    /// </summary>
    private sealed class PavoCompletedSalePayload
    {
        [System.Text.Json.Serialization.JsonPropertyName("OrderNo")]
        [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
        public string? OrderNo { get; init; }

        [System.Text.Json.Serialization.JsonPropertyName("SaleNumber")]
        [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
        public string? SaleNumber { get; init; }
    }

    /// <summary>
    /// OrderNo has no ignore condition and defaults to an empty string, so it is always written, as
    /// "" when unset.
    /// </summary>
    private sealed class PavoGetSaleResultPayload
    {
        [System.Text.Json.Serialization.JsonPropertyName("OrderNo")]
        public string OrderNo { get; init; } = string.Empty;
    }

    private sealed partial class PavoCancelSalePayload
    {
        /// <summary>
        /// All three identifiers are left out of the JSON when null, so the body contains only the
        /// ones that were set.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("OrderNo")]
        [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
        public string? OrderNo { get; init; }

        [System.Text.Json.Serialization.JsonPropertyName("SaleNumber")]
        [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
        public string? SaleNumber { get; init; }

        [System.Text.Json.Serialization.JsonPropertyName("Id")]
        [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
        public int? Id { get; init; }
    }
}
