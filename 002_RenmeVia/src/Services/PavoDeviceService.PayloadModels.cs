/*
 * Works out how much of an order is still unpaid with a MySQL query, and declares the JSON payload
 * types for sale and cancel requests. GetRemainingOrderAmountAsync runs on a connection the caller
 * supplies and does not use the payload classes. The payload classes are init-only data holders.
 * PavoRestaurantSalePayload nests customer, item, payment, allowed-mediator, receipt and
 * printable-item objects, and PavoCancelSalePayload reuses the receipt object. Wire names come
 * from JsonPropertyName attributes. Nullable members marked WhenWritingNull are left out of the
 * JSON when unset, so leaving one null is not the same as sending false or zero.
 */
using System;
using RenmeVia.Models;
using MySqlConnector;
using System.Net.Http;
using System.Net.Http.Json;
using System.Collections.Concurrent;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;

namespace RenmeVia.Services;

public sealed partial class PavoDeviceService
{
    /// <summary>
    /// Returns the sum of the order's line amounts, minus the manually closed amount, minus the
    /// payment rows that match the filter below. A payment row is subtracted only if its
    /// Odeme_Kontrol is zero or NULL, or its note is one of the marker forms. For example, lines
    /// totalling 100, nothing manually closed, a 30 payment with Odeme_Kontrol 0 and a 10 row noted
    /// 'indirim' with Odeme_Kontrol 1 give 100 - 0 - 40 = 60. The result is not clamped, so
    /// overpayment comes back negative.
    /// </summary>
    private static async Task<decimal> GetRemainingOrderAmountAsync(MySqlConnection connection, string orderId, CancellationToken cancellationToken)
    {
        // The fragment is spliced into the SQL text rather than bound as a parameter. It must be a
        // numeric expression that refers to the same @id name added below.
        var manualClosedSql = OrderPaymentState.ManualClosedAmountSql("@id");
        // Each SUM is wrapped in COALESCE so an order with no detail or payment rows counts as 0.
        // Without it, one NULL would make the whole difference NULL.
        await using var command = new MySqlCommand($@"SELECT
                COALESCE((SELECT SUM(Tutar) FROM siparis_detay  WHERE Siparis_UUID = @id), 0)
                            - {manualClosedSql}
                            - COALESCE((SELECT SUM(Tutar)
                                         FROM siparis_odeme p
                                         WHERE p.Siparis_UUID = @id
                                           AND (
                                               COALESCE(p.Odeme_Kontrol, 0) = 0
                                               OR p.Aciklama = @discountNoteMarker
                                               OR p.Aciklama LIKE @discountPercentPrefix
                                               OR LOWER(TRIM(COALESCE(p.Aciklama, ''))) = 'indirim'
                                               OR (
                                                   p.Odeme_Tipi = 'Nakit'
                                                   AND LOWER(TRIM(COALESCE(p.Aciklama, ''))) LIKE '%indirim'
                                               )
                                           )), 0)
              AS remaining;", connection);

        // These three names must match the placeholders in the query text. @id is also used inside
        // the spliced manual-closed fragment.
        command.Parameters.AddWithValue("@id", orderId);
        command.Parameters.AddWithValue("@discountNoteMarker", DiscountNoteMarker);
        // The trailing % makes LIKE match any note that begins with this prefix, whatever follows
        // the colon.
        command.Parameters.AddWithValue("@discountPercentPrefix", "__DISCOUNT_PERCENT__:%");

        var value = await command.ExecuteScalarAsync(cancellationToken);
        // A NULL result, for instance from a spliced expression that yields NULL, is reported as
        // nothing remaining.
        if (value is null || value is DBNull)
        {
            return 0m;
        }

        try
        {
            // The provider may return the scalar as decimal or double. InvariantCulture only
            // matters if it ever comes back as text.
            return Convert.ToDecimal(value, CultureInfo.InvariantCulture);
        }
        catch
        {
            // Any conversion failure also yields 0, so callers cannot tell a failed read from a
            // fully paid order.
            return 0m;
        }
    }

    private sealed partial class PavoCancelSalePayload
    {
        /// <summary>
        /// All three optional fields here are omitted from the JSON when null, so a cancel request
        /// can carry only ReceiptInformation.
        /// </summary>
        [JsonPropertyName("RefererApp")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? RefererApp { get; init; }

        [JsonPropertyName("RefererAppVersion")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? RefererAppVersion { get; init; }

        /// <summary>
        /// Nullable so the request can send true, send false, or leave the field out entirely.
        /// </summary>
        [JsonPropertyName("IsVoid")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public bool? IsVoid { get; init; }

        /// <summary>
        /// Defaults to a fresh receipt object with every flag false and an empty width, so the
        /// field is always present in the JSON.
        /// </summary>
        [JsonPropertyName("ReceiptInformation")]
        public PavoReceiptInformation ReceiptInformation { get; init; } = new();
    }

    /// <summary>
    /// The non-nullable strings default to "" and are always written as empty strings, never
    /// dropped. Currency defaults to "TRY" with rate 1 unless the caller overrides them.
    /// </summary>
    private sealed class PavoRestaurantSalePayload
    {
        [JsonPropertyName("AdisyonName")]
        public string AdisyonName { get; init; } = string.Empty;

        [JsonPropertyName("AdisyonTableName")]
        public string AdisyonTableName { get; init; } = string.Empty;

        [JsonPropertyName("AdisyonStaffName")]
        public string AdisyonStaffName { get; init; } = string.Empty;

        /// <summary>
        /// Kept as a string, so the caller alone decides the date and time format that goes on the
        /// wire.
        /// </summary>
        [JsonPropertyName("AdisyonOpenTime")]
        public string AdisyonOpenTime { get; init; } = string.Empty;

        [JsonPropertyName("RefererApp")]
        public string RefererApp { get; init; } = string.Empty;

        [JsonPropertyName("RefererAppVersion")]
        public string RefererAppVersion { get; init; } = string.Empty;

        [JsonPropertyName("OrderNo")]
        public string OrderNo { get; init; } = string.Empty;

        [JsonPropertyName("CurrencyCode")]
        public string CurrencyCode { get; init; } = "TRY";

        [JsonPropertyName("ExchangeRate")]
        public decimal ExchangeRate { get; init; } = 1m;

        /// <summary>
        /// Omitted from the JSON unless the caller sets a value.
        /// </summary>
        [JsonPropertyName("MainDocumentType")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public int? MainDocumentType { get; init; }

        /// <summary>
        /// Neither total is derived from AddedSaleItems here. The caller must fill both so they
        /// agree with the item and payment amounts.
        /// </summary>
        [JsonPropertyName("GrossPrice")]
        public decimal GrossPrice { get; init; }

        [JsonPropertyName("TotalPrice")]
        public decimal TotalPrice { get; init; }

        [JsonPropertyName("NotificationPhone")]
        public string NotificationPhone { get; init; } = string.Empty;

        [JsonPropertyName("NotificationEMail")]
        public string NotificationEMail { get; init; } = string.Empty;

        /// <summary>
        /// Plain bools are always written, so false is sent explicitly rather than left to any
        /// default on the receiving side.
        /// </summary>
        [JsonPropertyName("SendPhoneNotification")]
        public bool SendPhoneNotification { get; init; }

        [JsonPropertyName("SendEMailNotification")]
        public bool SendEMailNotification { get; init; }

        [JsonPropertyName("SendResponseBeforePrint")]
        public bool SendResponseBeforePrint { get; init; }

        [JsonPropertyName("ShowCreditCardMenu")]
        public bool ShowCreditCardMenu { get; init; }

        /// <summary>
        /// This and the following nullable options are written only when set. The receiving side's
        /// own defaults apply otherwise.
        /// </summary>
        [JsonPropertyName("SkipAmountCash")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public bool? SkipAmountCash { get; init; }

        [JsonPropertyName("CancelPaymentLater")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public bool? CancelPaymentLater { get; init; }

        [JsonPropertyName("EnableAllTerminalsOnRetry")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public bool? EnableAllTerminalsOnRetry { get; init; }

        [JsonPropertyName("AllowDismissCardRead")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public bool? AllowDismissCardRead { get; init; }

        /// <summary>
        /// Only written when the caller sets it. The unit is not stated in this code.
        /// </summary>
        [JsonPropertyName("CardReadTimeout")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public int? CardReadTimeout { get; init; }

        [JsonPropertyName("TryAgainOnPaymentFailure")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public bool? TryAgainOnPaymentFailure { get; init; }

        [JsonPropertyName("ReferOtherMediatorsToRetryPayment")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public bool? ReferOtherMediatorsToRetryPayment { get; init; }

        [JsonPropertyName("ContinuePaymentWithCardInserted")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public bool? ContinuePaymentWithCardInserted { get; init; }

        /// <summary>
        /// A null customer drops the whole CustomerParty object from the request.
        /// </summary>
        [JsonPropertyName("CustomerParty")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public PavoCustomerParty? CustomerParty { get; init; }

        /// <summary>
        /// Both arrays default to empty and serialise as [] rather than being omitted.
        /// </summary>
        [JsonPropertyName("AddedSaleItems")]
        public PavoSaleItem[] AddedSaleItems { get; init; } = Array.Empty<PavoSaleItem>();

        [JsonPropertyName("PaymentInformations")]
        public PavoPaymentInformation[] PaymentInformations { get; init; } = Array.Empty<PavoPaymentInformation>();

        /// <summary>
        /// Null leaves the field out, but an empty array is still written as [], which may be read
        /// differently.
        /// </summary>
        [JsonPropertyName("AllowedPaymentMediators")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public PavoAllowedPaymentMediator[]? AllowedPaymentMediators { get; init; }

        [JsonPropertyName("ReceiptInformation")]
        public PavoReceiptInformation ReceiptInformation { get; init; } = new();

        [JsonPropertyName("BottomPrintableItems")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public PavoPrintableItem[]? BottomPrintableItems { get; init; }
    }

    /// <summary>
    /// Every string defaults to "", so unset name, tax and address parts are sent as empty strings.
    /// </summary>
    private sealed class PavoCustomerParty
    {
        [JsonPropertyName("CustomerType")]
        public int CustomerType { get; init; }

        [JsonPropertyName("FirstName")]
        public string FirstName { get; init; } = string.Empty;

        [JsonPropertyName("MiddleName")]
        public string MiddleName { get; init; } = string.Empty;

        [JsonPropertyName("FamilyName")]
        public string FamilyName { get; init; } = string.Empty;

        [JsonPropertyName("CompanyName")]
        public string CompanyName { get; init; } = string.Empty;

        [JsonPropertyName("TaxOfficeCode")]
        public string TaxOfficeCode { get; init; } = string.Empty;

        [JsonPropertyName("TaxNumber")]
        public string TaxNumber { get; init; } = string.Empty;

        [JsonPropertyName("Phone")]
        public string Phone { get; init; } = string.Empty;

        [JsonPropertyName("EMail")]
        public string EMail { get; init; } = string.Empty;

        [JsonPropertyName("Country")]
        public string Country { get; init; } = string.Empty;

        [JsonPropertyName("City")]
        public string City { get; init; } = string.Empty;

        [JsonPropertyName("District")]
        public string District { get; init; } = string.Empty;

        [JsonPropertyName("Neighborhood")]
        public string Neighborhood { get; init; } = string.Empty;

        [JsonPropertyName("Address")]
        public string Address { get; init; } = string.Empty;
    }

    /// <summary>
    /// With no overrides, an item goes out with UnitCode "C62", TaxGroupCode "KDV1" and quantity 1.
    /// </summary>
    private sealed class PavoSaleItem
    {
        [JsonPropertyName("Name")]
        public string Name { get; init; } = string.Empty;

        [JsonPropertyName("UnitCode")]
        public string UnitCode { get; init; } = "C62";

        [JsonPropertyName("TaxGroupCode")]
        public string TaxGroupCode { get; init; } = "KDV1";

        [JsonPropertyName("ItemQuantity")]
        public decimal ItemQuantity { get; init; } = 1m;

        /// <summary>
        /// The three amounts are independent properties. Nothing here checks that UnitPriceAmount
        /// times ItemQuantity matches GrossPriceAmount or TotalPriceAmount.
        /// </summary>
        [JsonPropertyName("UnitPriceAmount")]
        public decimal UnitPriceAmount { get; init; }

        [JsonPropertyName("GrossPriceAmount")]
        public decimal GrossPriceAmount { get; init; }

        [JsonPropertyName("TotalPriceAmount")]
        public decimal TotalPriceAmount { get; init; }

        [JsonPropertyName("IsGeneric")]
        public bool IsGeneric { get; init; }

        [JsonPropertyName("ReservedText")]
        public string ReservedText { get; init; } = string.Empty;

        [JsonPropertyName("StockReference")]
        public string StockReference { get; init; } = string.Empty;

        [JsonPropertyName("Barcode")]
        public string Barcode { get; init; } = string.Empty;
    }

    /// <summary>
    /// The default currency and rate match the sale payload's, so a caller changing currency must
    /// set it in both places.
    /// </summary>
    private sealed class PavoPaymentInformation
    {
        [JsonPropertyName("Mediator")]
        public int Mediator { get; init; }

        [JsonPropertyName("Amount")]
        public decimal Amount { get; init; }

        [JsonPropertyName("CurrencyCode")]
        public string CurrencyCode { get; init; } = "TRY";

        [JsonPropertyName("ExchangeRate")]
        public decimal ExchangeRate { get; init; } = 1m;
    }

    /// <summary>
    /// Wraps a single mediator code, so the allowed list serialises as an array of objects rather
    /// than bare numbers.
    /// </summary>
    private sealed class PavoAllowedPaymentMediator
    {
        [JsonPropertyName("Mediator")]
        public int Mediator { get; init; }
    }

    /// <summary>
    /// All print flags default to false, so a receipt object left at its defaults requests no
    /// printed copies.
    /// </summary>
    private sealed class PavoReceiptInformation
    {
        [JsonPropertyName("ReceiptImageEnabled")]
        public bool ReceiptImageEnabled { get; init; }

        [JsonPropertyName("PrintCustomerReceipt")]
        public bool PrintCustomerReceipt { get; init; }

        [JsonPropertyName("PrintCustomerReceiptCopy")]
        public bool PrintCustomerReceiptCopy { get; init; }

        [JsonPropertyName("PrintMerchantReceipt")]
        public bool PrintMerchantReceipt { get; init; }

        [JsonPropertyName("EnableExchangeRateField")]
        public bool EnableExchangeRateField { get; init; }

        [JsonPropertyName("ReceiptWidth")]
        public string ReceiptWidth { get; init; } = string.Empty;
    }

    /// <summary>
    /// The JSON names here are lower camel case, unlike the PascalCase names in the other payloads.
    /// Renaming the attributes would change the wire format.
    /// </summary>
    private sealed class PavoPrintableItem
    {
        [JsonPropertyName("type")]
        public string Type { get; init; } = string.Empty;

        [JsonPropertyName("text")]
        public string Text { get; init; } = string.Empty;

        /// <summary>
        /// FontSize and Alignment are dropped when null, so an item can carry just type and text.
        /// </summary>
        [JsonPropertyName("fontSize")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public int? FontSize { get; init; }

        [JsonPropertyName("alignment")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? Alignment { get; init; }
    }
}
