/*
 * Turns the payment device's JSON replies into result objects and sorts error text into
 * categories. Sale, maintenance and payment-mediator replies are handled the same way: blank input
 * is rejected, the JSON is parsed, the transaction sequence is read from TransactionHandle, and
 * InvalidOperationException is thrown when HasError is set, with any positive sequence added to
 * the message. The message predicates further down test exception text, so they search for the
 * same phrases that these parsers and BuildHttpError write. Other helpers tidy whitespace, choose
 * a card mediator, turn status numbers into names and map nullable values to DBNull for database
 * parameters.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.RegularExpressions;
using MySqlConnector;
using RenmeVia.Models;

namespace RenmeVia.Services
{
    public sealed partial class PavoDeviceService
    {
        /// <summary>
        /// Returns a result even when the reply has no Data object; in that case only the root
        /// Message and the transaction sequence are filled in. Malformed JSON is not caught here,
        /// so the JsonException from JsonDocument.Parse reaches the caller.
        /// </summary>
        private static PavoPaymentResult ParseSaleResponse(string responseJson)
        {
            if (string.IsNullOrWhiteSpace(responseJson))
            {
                throw new InvalidOperationException("Pavo cihazindan bos yanit alindi.");
            }

            using var document = JsonDocument.Parse(responseJson);
            var root = document.RootElement;
            // Read before the HasError check so that error messages can carry the sequence the
            // device expects.
            var responseTransactionSequence = TryReadResponseTransactionSequence(root);

            if (ReadBool(root, "HasError"))
            {
                // The code is placed in parentheses, as in "(129)", because
                // TryExtractPavoErrorCode and IsRecoverableExistingSaleError look for that exact
                // pattern in the exception text.
                var errorCode = ReadNullableInt(root, "ErrorCode");
                var rootMessageWithSequence = AppendSuggestedTransactionSequence(
                    ReadString(root, "Message"),
                    responseTransactionSequence);
                if (errorCode.HasValue)
                {
                    throw new InvalidOperationException($"Pavo hatasi ({errorCode.Value}): {rootMessageWithSequence}");
                }

                throw new InvalidOperationException($"Pavo hatasi: {rootMessageWithSequence}");
            }

            // A reply that is not an error but has a missing or non-object Data gives a result
            // that only holds the message and sequence, with every boolean flag set to false.
            if (!root.TryGetProperty("Data", out var data) || data.ValueKind != JsonValueKind.Object)
            {
                return new PavoPaymentResult(
                    null,
                    null,
                    null,
                    null,
                    ReadString(root, "Message"),
                    responseTransactionSequence,
                    null,
                    null,
                    null,
                    null,
                    null,
                    null,
                    null,
                    false,
                    null,
                    null,
                    null,
                    null,
                    null,
                    false,
                    false);
            }

            // The payment totals come from the AddedPayments array, not from the sale-level price
            // fields read below.
            var paymentSummary = ExtractPaymentSummary(data);
            return new PavoPaymentResult(
                ReadString(data, "SaleNumber"),
                ReadString(data, "SaleUid"),
                ReadNullableInt(data, "StatusId"),
                ReadNullableBool(data, "IsInFlightSale"),
                ReadString(root, "Message"),
                responseTransactionSequence,
                null,
                ReadNullableInt(data, "Id"),
                ReadNullableBool(data, "IsOffline"),
                ReadString(data, "OrderNo"),
                ReadNullableInt(data, "TypeId"),
                ReadNullableBool(data, "CancelRequested"),
                ReadNullableBool(data, "IsSuspendedSale"),
                false,
                ReadNullableDecimal(data, "GrossPrice"),
                ReadNullableDecimal(data, "TotalPrice"),
                ReadNullableDecimal(data, "RemainingPaymentAmount"),
                paymentSummary.FailureMessage,
                paymentSummary.SuccessfulAmount,
                paymentSummary.IncludesCash,
                paymentSummary.IncludesCard);
        }

        /// <summary>
        /// Goes through each entry of AddedPayments and adds up only the payments judged
        /// successful, records whether any of them were cash or card, and collects a distinct
        /// message for each card reply with a non-approval code. When the array is missing or not
        /// an array it returns PavoPaymentSummary.Empty.
        /// </summary>
        private static PavoPaymentSummary ExtractPaymentSummary(JsonElement data)
        {
            if (!data.TryGetProperty("AddedPayments", out var addedPayments) || addedPayments.ValueKind != JsonValueKind.Array)
            {
                return PavoPaymentSummary.Empty;
            }

            var failureMessages = new List<string>();
            var successfulAmount = 0m;
            var includesCash = false;
            var includesCard = false;

            foreach (var payment in addedPayments.EnumerateArray())
            {
                if (payment.ValueKind != JsonValueKind.Object)
                {
                    continue;
                }

                // A mediator id of 1 or a payment type id of 1 is treated as cash, both for
                // deciding success and for the cash/card flag.
                var mediatorId = ReadNullableInt(payment, "PaymentMediatorId");
                var paymentTypeId = ReadNullableInt(payment, "PaymentTypeId");
                var statusId = ReadNullableInt(payment, "StatusId");
                // PaymentAmount is used first, then ConvertedTotal, then 0; a zero amount never
                // counts as successful.
                var amount = ReadNullableDecimal(payment, "PaymentAmount") ?? ReadNullableDecimal(payment, "ConvertedTotal") ?? 0m;
                string? onlineResponseCode = null;
                var onlineFailed = false;

                if (payment.TryGetProperty("OnlinePayment", out var onlinePayment) && onlinePayment.ValueKind == JsonValueKind.Object)
                {
                    onlineResponseCode = ReadString(onlinePayment, "ResponseCode")?.Trim();
                    // "00" and "0000" count as approval; any other non-blank code counts as a
                    // failed card reply.
                    onlineFailed = !string.IsNullOrWhiteSpace(onlineResponseCode) &&
                        !onlineResponseCode.Equals("00", StringComparison.OrdinalIgnoreCase) &&
                        !onlineResponseCode.Equals("0000", StringComparison.OrdinalIgnoreCase);

                    if (onlineFailed)
                    {
                        var responseDescription = NormalizeWhitespace(ReadString(onlinePayment, "ResponseDescription"));
                        var message = string.IsNullOrWhiteSpace(responseDescription)
                            ? $"Kart cevabi basarisiz dondu (ResponseCode={onlineResponseCode})."
                            : $"Kart cevabi basarisiz dondu: {responseDescription} (ResponseCode={onlineResponseCode}).";
                        // The same description and code are reported once, even if several
                        // payments return them; case is ignored.
                        if (!failureMessages.Contains(message, StringComparer.OrdinalIgnoreCase))
                        {
                            failureMessages.Add(message);
                        }
                    }
                }

                // A payment with no OnlinePayment object passes this check. A code that is blank
                // after trimming is neither reported as a failure nor counted as a success,
                // because it is not null and is not an approval code.
                var onlineSucceeded = onlineResponseCode is null ||
                    onlineResponseCode.Equals("00", StringComparison.OrdinalIgnoreCase) ||
                    onlineResponseCode.Equals("0000", StringComparison.OrdinalIgnoreCase);
                // Example: a cash entry (mediator 1, no StatusId, amount 50) passes through the
                // fallback branch, while a card entry of 100 with ResponseCode "05" fails
                // onlineSucceeded; the summary is 50, cash true, card false, and one failure
                // message.
                var paymentSucceeded = amount > 0m &&
                    onlineSucceeded &&
                    (IsSuccessfulPaymentStatus(statusId) || (!statusId.HasValue && (mediatorId == 1 || paymentTypeId == 1)));

                if (!paymentSucceeded)
                {
                    continue;
                }

                successfulAmount += amount;

                // Any successful payment that is not cash is counted as card, whatever its
                // mediator.
                if (mediatorId == 1 || paymentTypeId == 1)
                {
                    includesCash = true;
                    continue;
                }

                includesCard = true;
            }

            return new PavoPaymentSummary(
                failureMessages.Count == 0 ? null : string.Join(' ', failureMessages),
                successfulAmount,
                includesCash,
                includesCard);
        }

        /// <summary>
        /// Parses a maintenance reply in the same way as a sale reply, but the error text says
        /// "bakim hatasi". Because of that word, TryExtractPavoErrorCode's regex does not match
        /// these messages. The response is always marked Completed and stamped with the current UTC
        /// time.
        /// </summary>
        private static PavoDeviceMaintenanceResponse ParseMaintenanceResponse(
            PavoPosConfig pos,
            string action,
            string responseJson)
        {
            if (string.IsNullOrWhiteSpace(responseJson))
            {
                throw new InvalidOperationException("Pavo cihazindan bos bakim yaniti alindi.");
            }

            using var document = JsonDocument.Parse(responseJson);
            var root = document.RootElement;
            var responseTransactionSequence = TryReadResponseTransactionSequence(root);

            if (ReadBool(root, "HasError"))
            {
                var errorCode = ReadNullableInt(root, "ErrorCode");
                var message = AppendSuggestedTransactionSequence(ReadString(root, "Message"), responseTransactionSequence);
                throw new InvalidOperationException(
                    errorCode.HasValue
                        ? $"Pavo bakim hatasi ({errorCode.Value}): {message}"
                        : $"Pavo bakim hatasi: {message}");
            }

            // The root Message takes priority; the fields inside Data are used only when it is
            // blank after whitespace is collapsed.
            var resultMessage = NormalizeWhitespace(ReadString(root, "Message"));
            if (root.TryGetProperty("Data", out var data) && data.ValueKind == JsonValueKind.Object)
            {
                resultMessage = FirstNotEmpty(
                    resultMessage,
                    NormalizeWhitespace(ReadString(data, "Response")),
                    NormalizeWhitespace(ReadString(data, "gunSonu")),
                    NormalizeWhitespace(ReadString(data, "GunSonu")),
                    NormalizeWhitespace(ReadString(data, "eodResult")));
            }

            if (string.IsNullOrWhiteSpace(resultMessage))
            {
                // The comparison is exact, so the end-of-day default only applies when the caller
                // passes the canonical value returned by NormalizePavoDeviceMaintenanceAction.
                resultMessage = action == "performEod"
                    ? "Pavo BKM Techpos gunsonu istegi tamamlandi."
                    : "Pavo terminal verisi guncellendi.";
            }

            return new PavoDeviceMaintenanceResponse
            {
                Completed = true,
                Action = action,
                PosId = pos.Id,
                PosName = pos.DisplayName,
                Message = resultMessage,
                CheckedAt = DateTime.UtcNow,
                ResponseTransactionSequence = responseTransactionSequence
            };
        }

        /// <summary>
        /// Maps free-form action text to one of two canonical values after trimming, lowercasing
        /// and removing all whitespace. For example, " Gun Sonu " becomes "gunsonu", which maps to
        /// "performEod". Null, empty or unrecognised text throws.
        /// </summary>
        private static string NormalizePavoDeviceMaintenanceAction(string? action)
        {
            return NormalizeForComparison(action) switch
            {
                "updateterminaldata" or "terminal" or "refresh" or "yenile" => "updateTerminalData",
                "gunsonu" or "günsonu" or "performeod" or "eod" or "gunsonual" => "performEod",
                _ => throw new InvalidOperationException(
                    "Pavo bakim islemi icin Action 'updateTerminalData' veya 'performEod' olmalidir.")
            };
        }

        /// <summary>
        /// Returns the first value that is not null, empty or whitespace, or null when there is
        /// none; the order of the arguments sets the priority.
        /// </summary>
        private static string? FirstNotEmpty(params string?[] values)
        {
            foreach (var value in values)
            {
                if (!string.IsNullOrWhiteSpace(value))
                {
                    return value;
                }
            }

            return null;
        }

        private static string NormalizeForComparison(string? value)
        {
            // Invariant lowercasing keeps the result the same under any current culture; the regex
            // removes inner whitespace as well, not just the ends.
            return Regex.Replace((value ?? string.Empty).Trim().ToLowerInvariant(), "\\s+", string.Empty);
        }

        /// <summary>
        /// Converts values for database parameters: a blank string becomes DBNull.Value, and any
        /// other string is trimmed first.
        /// </summary>
        private static object DbString(string? value)
        {
            return string.IsNullOrWhiteSpace(value) ? DBNull.Value : value.Trim();
        }

        /// <summary>
        /// Converts a null int to DBNull.Value, so a missing value is stored as SQL NULL rather
        /// than 0.
        /// </summary>
        private static object DbInt(int? value)
        {
            return value.HasValue ? value.Value : DBNull.Value;
        }

        /// <summary>
        /// Converts a null bool to DBNull.Value, so a missing value is stored as SQL NULL rather
        /// than false.
        /// </summary>
        private static object DbBool(bool? value)
        {
            return value.HasValue ? value.Value : DBNull.Value;
        }

        /// <summary>
        /// Collapses each run of whitespace to one space after trimming. For example, "  a \n  b "
        /// becomes "a b". Whitespace-only or null input gives null, which lets FirstNotEmpty skip
        /// it.
        /// </summary>
        private static string? NormalizeWhitespace(string? value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return null;
            }

            return Regex.Replace(value.Trim(), "\\s+", " ");
        }

        /// <summary>
        /// Builds the list of payment mediators from Data.PaymentMediators. A missing Data or list
        /// gives an empty list rather than an error; only HasError or a blank reply throws.
        /// </summary>
        private static PavoPaymentMediatorsResult ParsePaymentMediatorsResponse(string responseJson)
        {
            if (string.IsNullOrWhiteSpace(responseJson))
            {
                throw new InvalidOperationException("Pavo PaymentMediators bos yanit dondu.");
            }

            using var document = JsonDocument.Parse(responseJson);
            var root = document.RootElement;
            var responseTransactionSequence = TryReadResponseTransactionSequence(root);

            if (ReadBool(root, "HasError"))
            {
                var errorCode = ReadNullableInt(root, "ErrorCode");
                var message = AppendSuggestedTransactionSequence(ReadString(root, "Message"), responseTransactionSequence);
                if (errorCode.HasValue)
                {
                    throw new InvalidOperationException($"Pavo hatasi ({errorCode.Value}): {message}");
                }

                throw new InvalidOperationException($"Pavo hatasi: {message}");
            }

            var items = new List<PavoPaymentMediator>();
            if (root.TryGetProperty("Data", out var data) &&
                data.ValueKind == JsonValueKind.Object &&
                data.TryGetProperty("PaymentMediators", out var mediators) &&
                mediators.ValueKind == JsonValueKind.Array)
            {
                foreach (var mediator in mediators.EnumerateArray())
                {
                    if (mediator.ValueKind != JsonValueKind.Object)
                    {
                        continue;
                    }

                    var operationTypeIds = new List<int>();
                    // An operation type entry without a readable OperationTypeId is skipped. An
                    // empty list means no restriction, as SelectCardPaymentMediator reads it.
                    if (mediator.TryGetProperty("PaymentMediatorOperationTypes", out var operationTypes) && operationTypes.ValueKind == JsonValueKind.Array)
                    {
                        foreach (var operationType in operationTypes.EnumerateArray())
                        {
                            var operationTypeId = ReadNullableInt(operationType, "OperationTypeId");
                            if (operationTypeId.HasValue)
                            {
                                operationTypeIds.Add(operationTypeId.Value);
                            }
                        }
                    }

                    items.Add(new PavoPaymentMediator(
                        ReadNullableInt(mediator, "Id") ?? 0,
                        ReadString(mediator, "Name") ?? string.Empty,
                        ReadNullableInt(mediator, "PaymentTypeId") ?? 0,
                        ReadNullableBool(mediator, "IsExternal") ?? false,
                        ReadNullableBool(mediator, "IsOffline") ?? false,
                        operationTypeIds));
                }
            }

            return new PavoPaymentMediatorsResult(items, responseTransactionSequence);
        }

        /// <summary>
        /// Keeps internal mediators with a positive id and payment type 2 that either list no
        /// operation types or include type 1. It then ranks them: online before offline, then id 2,
        /// then names containing "BKM", "Tech" or "Pos", then names containing "Aktif", then the
        /// lowest id. For example, an offline mediator with id 2 loses to an online one with id 5.
        /// Returns null when none qualify.
        /// </summary>
        private static PavoPaymentMediator? SelectCardPaymentMediator(IReadOnlyList<PavoPaymentMediator> mediators)
        {
            return mediators
                .Where(mediator => mediator.Id > 0)
                .Where(mediator => mediator.PaymentTypeId == 2)
                .Where(mediator => !mediator.IsExternal)
                .Where(mediator => mediator.OperationTypeIds.Count == 0 || mediator.OperationTypeIds.Contains(1))
                .OrderBy(mediator => mediator.IsOffline)
                .ThenByDescending(mediator => mediator.Id == 2)
                .ThenByDescending(mediator =>
                    mediator.Name.Contains("BKM", StringComparison.OrdinalIgnoreCase) ||
                    mediator.Name.Contains("Tech", StringComparison.OrdinalIgnoreCase) ||
                    mediator.Name.Contains("Pos", StringComparison.OrdinalIgnoreCase))
                .ThenByDescending(mediator => mediator.Name.Contains("Aktif", StringComparison.OrdinalIgnoreCase))
                .ThenBy(mediator => mediator.Id)
                .FirstOrDefault();
        }
        /// <summary>
        /// Flattens a parsed sale into a list item for display. The POS name falls back to the
        /// serial number when the display name is blank, and the numeric status is turned into text
        /// by GetSaleStatusText.
        /// </summary>
        private static PavoDevicePendingSaleItem ToDevicePendingSaleItem(
            PavoPosConfig pos,
            PavoPaymentResult result,
            string source,
            bool isKnownLocally,
            string? localSaleId,
            string? localOrderId)
        {
            return new PavoDevicePendingSaleItem
            {
                PosId = pos.Id,
                PosName = string.IsNullOrWhiteSpace(pos.DisplayName) ? pos.SerialNumber : pos.DisplayName,
                Source = source,
                IsKnownLocally = isKnownLocally,
                LocalSaleId = localSaleId,
                LocalOrderId = localOrderId,
                SaleNumber = result.SaleNumber,
                SaleUid = result.SaleUid,
                OrderNo = result.OrderNo,
                SaleId = result.SaleId,
                StatusId = result.StatusId,
                StatusText = GetSaleStatusText(result.StatusId),
                TypeId = result.TypeId,
                IsOffline = result.IsOffline,
                IsInFlightSale = result.IsInFlightSale,
                CancelRequested = result.CancelRequested,
                IsSuspendedSale = result.IsSuspendedSale,
                GrossPrice = result.GrossPrice,
                TotalPrice = result.TotalPrice,
                RemainingPaymentAmount = result.RemainingPaymentAmount,
                Message = result.Message
            };
        }

        /// <summary>
        /// Builds the error text for a non-success HTTP status: a fixed prefix for common codes, or
        /// one that holds the numeric code otherwise (for example 502), followed by the reply's
        /// message and expected sequence when present. The 404, 405 and 501 prefixes contain
        /// phrases that IsRestaurantSaleEndpointUnsupported looks for.
        /// </summary>
        private static string BuildHttpError(HttpStatusCode statusCode, string responseJson)
        {
            var prefix = statusCode switch
            {
                HttpStatusCode.BadRequest => "Pavo istegi reddetti (400).",
                HttpStatusCode.Unauthorized => "Pavo kimlik dogrulamasi reddetti (401).",
                HttpStatusCode.Forbidden => "Pavo erisimi reddetti (403).",
                HttpStatusCode.NotFound => "Pavo endpoint'i bulunamadi (404).",
                HttpStatusCode.MethodNotAllowed => "Pavo gecersiz istek yontemi dondu (405).",
                HttpStatusCode.InternalServerError => "Pavo cihazı sunucu hatasi dondu (500).",
                HttpStatusCode.NotImplemented => "Pavo istegi desteklemiyor (501).",
                HttpStatusCode.ServiceUnavailable => "Pavo hizmeti gecici olarak kullanilamiyor (503).",
                _ => $"Pavo baglanti hatasi ({(int)statusCode})."
            };

            var details = AppendSuggestedTransactionSequence(
                TryExtractResponseMessage(responseJson),
                TryExtractResponseTransactionSequence(responseJson));
            // When the body yields neither a message nor a positive sequence, only the prefix is
            // returned.
            return string.IsNullOrWhiteSpace(details) ? prefix : $"{prefix} {details}";
        }

        /// <summary>
        /// Unlike the parsers, this version swallows JsonException and returns null, because HTTP
        /// error bodies may not be JSON.
        /// </summary>
        private static int? TryExtractResponseTransactionSequence(string? responseJson)
        {
            if (string.IsNullOrWhiteSpace(responseJson))
            {
                return null;
            }

            try
            {
                using var document = JsonDocument.Parse(responseJson);
                return TryReadResponseTransactionSequence(document.RootElement);
            }
            catch (JsonException)
            {
                return null;
            }
        }

        /// <summary>
        /// Returns null unless TransactionHandle is an object; the sequence inside it may also be
        /// missing.
        /// </summary>
        private static int? TryReadResponseTransactionSequence(JsonElement root)
        {
            if (!root.TryGetProperty("TransactionHandle", out var transactionHandle) ||
                transactionHandle.ValueKind != JsonValueKind.Object)
            {
                return null;
            }

            return ReadNullableInt(transactionHandle, "TransactionSequence");
        }

        /// <summary>
        /// Adds the expected sequence to the message only when it is positive. For example, "X"
        /// with 42 gives "X Beklenen TransactionSequence: 42", while 0, a negative value or null
        /// leaves the message unchanged.
        /// </summary>
        private static string? AppendSuggestedTransactionSequence(string? message, int? transactionSequence)
        {
            if (!transactionSequence.HasValue || transactionSequence.Value <= 0)
            {
                return message;
            }

            var suffix = $"Beklenen TransactionSequence: {transactionSequence.Value}";
            return string.IsNullOrWhiteSpace(message) ? suffix : $"{message} {suffix}";
        }

        /// <summary>
        /// Reads the numeric code from text shaped like the parser exceptions, for example "Pavo
        /// hatasi (129): ..." gives 129. The regex needs the unaccented spelling directly after the
        /// prefix, and a number too large for int gives null.
        /// </summary>
        private static int? TryExtractPavoErrorCode(string? message)
        {
            var normalized = (message ?? string.Empty).Trim();
            if (normalized.Length == 0)
            {
                return null;
            }

            var match = Regex.Match(
                normalized,
                "Pavo\\s+hatasi\\s*\\((\\d+)\\)",
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            if (!match.Success)
            {
                return null;
            }

            return int.TryParse(match.Groups[1].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var errorCode)
                ? errorCode
                : null;
        }

        /// <summary>
        /// Case-insensitive substring checks, each phrase given in both ASCII and Turkish
        /// spellings. Because "busy" is among them, any message containing that word counts as this
        /// error.
        /// </summary>
        private static bool IsSlipPrintingInProgressError(string? message)
        {
            var normalized = (message ?? string.Empty).Trim();
            if (normalized.Length == 0)
            {
                return false;
            }

            return normalized.Contains("slip yazdirma islemi devam", StringComparison.OrdinalIgnoreCase) ||
                   normalized.Contains("slip yazdırma işlemi devam", StringComparison.OrdinalIgnoreCase) ||
                   normalized.Contains("odeme alinamam", StringComparison.OrdinalIgnoreCase) ||
                   normalized.Contains("ödeme alınamam", StringComparison.OrdinalIgnoreCase) ||
                   normalized.Contains("cihaz mesgul", StringComparison.OrdinalIgnoreCase) ||
                   normalized.Contains("cihaz meşgul", StringComparison.OrdinalIgnoreCase) ||
                   normalized.Contains("busy", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Matches the 404, 405 and 501 prefixes from BuildHttpError, their English equivalents,
        /// error code 9 as formatted by the sale parser, and phrases about an incorrect model.
        /// </summary>
        private static bool IsRestaurantSaleEndpointUnsupported(string? message)
        {
            var normalized = (message ?? string.Empty).Trim();
            if (normalized.Length == 0)
            {
                return false;
            }

            return normalized.Contains("endpoint'i bulunamadi", StringComparison.OrdinalIgnoreCase) ||
                   normalized.Contains("endpoint'i bulunamadı", StringComparison.OrdinalIgnoreCase) ||
                   normalized.Contains("gecersiz istek yontemi", StringComparison.OrdinalIgnoreCase) ||
                   normalized.Contains("geçersiz istek yöntemi", StringComparison.OrdinalIgnoreCase) ||
                   normalized.Contains("desteklemiyor", StringComparison.OrdinalIgnoreCase) ||
                   normalized.Contains("not found", StringComparison.OrdinalIgnoreCase) ||
                   normalized.Contains("not implemented", StringComparison.OrdinalIgnoreCase) ||
                   normalized.Contains("method not allowed", StringComparison.OrdinalIgnoreCase) ||
                   normalized.Contains("Pavo hatasi (9)", StringComparison.OrdinalIgnoreCase) ||
                   normalized.Contains("Pavo hatası (9)", StringComparison.OrdinalIgnoreCase) ||
                   normalized.Contains("hatali model", StringComparison.OrdinalIgnoreCase) ||
                   normalized.Contains("hatalı model", StringComparison.OrdinalIgnoreCase) ||
                   normalized.Contains("incorrect model", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Matches error codes 129, 130 and 30 as the parsers format them, several identifiers that
        /// may appear in the device message, and the order-number phrase only when both of its
        /// parts are present. The parentheses keep "(30)" from matching "(130)".
        /// </summary>
        private static bool IsRecoverableExistingSaleError(string? message)
        {
            var normalized = (message ?? string.Empty).Trim();
            if (normalized.Length == 0)
            {
                return false;
            }

            return normalized.Contains("Pavo hatasi (129)", StringComparison.OrdinalIgnoreCase) ||
                   normalized.Contains("Pavo hatası (129)", StringComparison.OrdinalIgnoreCase) ||
                   normalized.Contains("Pavo hatasi (130)", StringComparison.OrdinalIgnoreCase) ||
                   normalized.Contains("Pavo hatası (130)", StringComparison.OrdinalIgnoreCase) ||
                   normalized.Contains("Pavo hatasi (30)", StringComparison.OrdinalIgnoreCase) ||
                   normalized.Contains("Pavo hatası (30)", StringComparison.OrdinalIgnoreCase) ||
                   normalized.Contains("repeatedOrderNo", StringComparison.OrdinalIgnoreCase) ||
                   normalized.Contains("ongoingSale", StringComparison.OrdinalIgnoreCase) ||
                   normalized.Contains("alreadyProcessingSale", StringComparison.OrdinalIgnoreCase) ||
                   normalized.Contains("devam eden satis", StringComparison.OrdinalIgnoreCase) ||
                   normalized.Contains("devam eden satış", StringComparison.OrdinalIgnoreCase) ||
                   (normalized.Contains("order no", StringComparison.OrdinalIgnoreCase) &&
                    normalized.Contains("aynidir", StringComparison.OrdinalIgnoreCase)) ||
                   (normalized.Contains("order no", StringComparison.OrdinalIgnoreCase) &&
                    normalized.Contains("aynıdır", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Moves the cursor forward only. A suggested sequence at or below the current next value
        /// is ignored, so a stale message cannot move the cursor back.
        /// </summary>
        private static void SyncSequenceFromException(PavoSequenceCursor sequenceCursor, string? message)
        {
            if (TryExtractSuggestedTransactionSequence(message, out var suggestedSequence) &&
                suggestedSequence > sequenceCursor.NextSequence)
            {
                sequenceCursor.ResetNextSequence(suggestedSequence);
            }
        }

        /// <summary>
        /// Detects sequence complaints from phrase fragments, so "sira numar" covers both the
        /// singular and plural word endings.
        /// </summary>
        private static bool IsTransactionSequenceError(string? message)
        {
            var normalized = (message ?? string.Empty).Trim();
            if (normalized.Length == 0)
            {
                return false;
            }

            return normalized.Contains("islem sira", StringComparison.OrdinalIgnoreCase) ||
                   normalized.Contains("işlem sıra", StringComparison.OrdinalIgnoreCase) ||
                   normalized.Contains("sira numar", StringComparison.OrdinalIgnoreCase) ||
                   normalized.Contains("sıra numar", StringComparison.OrdinalIgnoreCase) ||
                   normalized.Contains("transaction sequence", StringComparison.OrdinalIgnoreCase) ||
                   normalized.Contains("transactionsequence", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// A broad match: it is also true for any message containing these words, including the 404
        /// prefix built by BuildHttpError.
        /// </summary>
        private static bool IsPavoSaleNotFoundError(string? message)
        {
            var normalized = (message ?? string.Empty).Trim();
            if (normalized.Length == 0)
            {
                return false;
            }

            return normalized.Contains("bulunamadi", StringComparison.OrdinalIgnoreCase) ||
                   normalized.Contains("bulunamadı", StringComparison.OrdinalIgnoreCase) ||
                   normalized.Contains("not found", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Builds a result for a locally stored suspended sale that the device no longer knows
        /// about. It keeps the stored identifiers, sets status 7 (which GetSaleStatusText shows as
        /// "Abandoned"), and clears every in-flight, cancel and suspended flag.
        /// </summary>
        private static PavoPaymentResult BuildSaleNotFoundAsAbandonedResult(
            PersistedPavoSale sale,
            string? message,
            int nextSequence)
        {
            // Uses the sequence suggested in the message when there is one; otherwise it uses the
            // one before the cursor's next value, for example 15 gives 14.
            var transactionSequence = TryExtractSuggestedTransactionSequence(message, out var suggestedSequence)
                ? suggestedSequence
                : nextSequence - 1;

            return new PavoPaymentResult(
                sale.SaleNumber,
                sale.SaleUid,
                7,
                false,
                "Pavo cihazinda askida satis bulunamadi; yerel askida kayit kapatildi.",
                transactionSequence,
                null,
                sale.SaleId,
                sale.IsOffline,
                sale.OrderNo,
                sale.TypeId,
                false,
                false,
                false,
                null,
                null,
                null,
                null,
                null,
                false,
                false);
        }

        /// <summary>
        /// True when any listed condition holds; null flags count as false, and the two status
        /// checks decide on the numeric StatusId.
        /// </summary>
        private static bool IsDeviceAttentionStatus(PavoPaymentResult result)
        {
            return IsPendingStatus(result.StatusId) ||
                   IsCancellationPendingStatus(result.StatusId) ||
                   result.IsInFlightSale == true ||
                   result.CancelRequested == true ||
                   result.IsSuspendedSale == true;
        }

        /// <summary>
        /// Maps known status numbers 1 to 23 to names. Null gives "Bilinmiyor", and any other
        /// number gives text such as "Status 24", so this method never throws.
        /// </summary>
        private static string GetSaleStatusText(int? statusId)
        {
            if (!statusId.HasValue)
            {
                return "Bilinmiyor";
            }

            return statusId.Value switch
            {
                1 => "Suspended",
                2 => "PaymentWaiting",
                3 => "DocumentCreating",
                4 => "DocumentPending",
                5 => "DocumentCreated",
                6 => "Completed",
                7 => "Abandoned",
                8 => "DocumentFailed",
                9 => "Signing",
                10 => "SigningFailed",
                11 => "Cancelled",
                12 => "PaymentCancelling",
                13 => "PaymentCancelled",
                14 => "PaymentCancelFailed",
                15 => "DocumentCancelling",
                16 => "DocumentCancelFailed",
                17 => "DocumentCancelPending",
                18 => "Signed",
                19 => "ERPProcessing",
                20 => "DocumentApproved",
                21 => "DocumentNotApproved",
                22 => "InspectionPending",
                23 => "UnCompletedSale",
                _ => $"Status {statusId.Value}"
            };
        }
    }
}
