/*
 * Handles the local database side of offline payments and the polling of a Pavo device for sale,
 * completion, cancellation and pending-sale results. EnsurePendingLocalPaymentsRestoredAsync
 * upserts a stored payload's payments into siparis_odeme, links them to the sale and refreshes the
 * order in one transaction. It also saves the payload back with LocalPaymentsRestored set, so
 * later calls return early. The status predicates sort device status ids into sets that decide
 * when the wait loops stop. WaitForSaleCompletionAsync and WaitForCancellationCompletionAsync poll
 * after fixed delays through the *WithRetryAsync wrappers, which share one PavoSequenceCursor:
 * each request consumes a number, syncs to the device's response sequence on success, and rewinds
 * or resets on failure. Cancellation waits end with a device-state check against the pending sale
 * and then the last processed sale.
 */
using System.Data;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Text.Json;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using MySqlConnector;

namespace RenmeVia.Services
{
    public sealed partial class PavoDeviceService
    {
        /// <summary>
        /// Runs once per payload: rows, order state and the flag that short-circuits later calls
        /// are all written in one transaction, so a later call repeats the work only if no earlier
        /// call committed.
        /// </summary>
        private async Task EnsurePendingLocalPaymentsRestoredAsync(
            MySqlConnection connection,
            string paymentId,
            PendingOfflinePaymentPayload payload,
            CancellationToken cancellationToken)
        {
            if (payload.LocalPaymentsRestored)
                return;

            // Blank ids are dropped, and the rest are trimmed and deduplicated case-insensitively,
            // keeping the first spelling; for example "A1", " a1 " and "" yield the single entry
            // "A1".
            List<string> distinctPaymentIds = payload.Payments
                .Where(payment => !string.IsNullOrWhiteSpace(payment.PaymentId))
                .Select(payment => payment.PaymentId.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            // Read before the transaction begins, so it is passed a null transaction and its
            // result is fixed for the whole restore.
            bool allowAutoCloseWhenSettled = await LoadOfflineAutoCloseSettingAsync(
                connection,
                transaction: null,
                cancellationToken);

            // Every write below joins this transaction, so the rows, the sale link, the order
            // refresh and the saved payload commit or roll back together.
            MySqlTransaction transaction = await connection.BeginTransactionAsync(cancellationToken);
            try
            {
                // Decides after commit whether a sync push is requested; a restore that reports no
                // affected rows does not trigger one.
                bool insertedAny = false;

                foreach (PendingOfflineLocalPayment offlinePayment in payload.Payments)
                {
                    // Skips the same blank ids that were excluded from distinctPaymentIds, keeping
                    // the upserts and the attach list consistent.
                    if (string.IsNullOrWhiteSpace(offlinePayment.PaymentId))
                        continue;

                    // The upsert makes replaying a payload idempotent on the row key: a row with
                    // the same Siparis_Odeme_UUID is overwritten with these values instead of
                    // failing.
                    await using MySqlCommand insertCommand = new(
                        @"INSERT INTO siparis_odeme (
    Siparis_Odeme_UUID,
    Siparis_UUID,
    Odeme_Tarih,
    Odeme_Tipi,
    Tutar,
    Pos_UUID,
    Pavo_Satis_UUID,
    Odeme_Kontrol,
    Aciklama)
VALUES (
    @Siparis_Odeme_UUID,
    @Siparis_UUID,
    @Odeme_Tarih,
    @Odeme_Tipi,
    @Tutar,
    @Pos_UUID,
    @Pavo_Satis_UUID,
    @Odeme_Kontrol,
    @Aciklama)
ON DUPLICATE KEY UPDATE
    Siparis_UUID = VALUES(Siparis_UUID),
    Odeme_Tarih = VALUES(Odeme_Tarih),
    Odeme_Tipi = VALUES(Odeme_Tipi),
    Tutar = VALUES(Tutar),
    Pos_UUID = VALUES(Pos_UUID),
    Pavo_Satis_UUID = VALUES(Pavo_Satis_UUID),
    Odeme_Kontrol = VALUES(Odeme_Kontrol),
    Aciklama = VALUES(Aciklama);",
                        connection,
                        transaction);

                    insertCommand.Parameters.AddWithValue("@Siparis_Odeme_UUID", offlinePayment.PaymentId);
                    insertCommand.Parameters.AddWithValue("@Siparis_UUID", payload.OrderId);
                    insertCommand.Parameters.AddWithValue("@Odeme_Tarih", offlinePayment.PaymentDate);
                    insertCommand.Parameters.AddWithValue("@Odeme_Tipi", offlinePayment.PaymentType);
                    insertCommand.Parameters.AddWithValue("@Tutar", offlinePayment.Amount);
                    // Blank POS ids and notes are stored as NULL rather than as empty or
                    // whitespace strings.
                    insertCommand.Parameters.AddWithValue("@Pos_UUID", string.IsNullOrWhiteSpace(offlinePayment.PosId) ? DBNull.Value : offlinePayment.PosId);
                    // Every restored row gets the same Pavo_Satis_UUID, tying all of the payload's
                    // payments to the one device payment being processed.
                    insertCommand.Parameters.AddWithValue("@Pavo_Satis_UUID", paymentId);
                    // Rows start unchecked, so Odeme_Kontrol must be set elsewhere.
                    insertCommand.Parameters.AddWithValue("@Odeme_Kontrol", false);
                    insertCommand.Parameters.AddWithValue("@Aciklama", string.IsNullOrWhiteSpace(offlinePayment.Note) ? DBNull.Value : offlinePayment.Note);

                    // Any positive affected-row count marks a change, and the |= keeps insertedAny
                    // true once any row reports one.
                    insertedAny |= await insertCommand.ExecuteNonQueryAsync(cancellationToken) > 0;
                }

                // Runs after all upserts, so the attach and the order refresh read the restored
                // rows inside the same uncommitted transaction.
                await AttachLocalPaymentsToSaleAsync(
                    connection,
                    transaction,
                    paymentId,
                    distinctPaymentIds,
                    cancellationToken);
                await RefreshOrderPaymentStateAsync(
                    connection,
                    transaction,
                    payload.OrderId,
                    allowAutoCloseWhenSettled,
                    cancellationToken);

                // Set before serializing, so the JSON saved below already records the restore as
                // done.
                payload.LocalPaymentsRestored = true;
                await UpdatePendingOfflinePayloadAsync(
                    connection,
                    transaction,
                    paymentId,
                    payload,
                    cancellationToken);

                // The commit comes before the push trigger, so a push that starts soon after never
                // sees uncommitted rows.
                await transaction.CommitAsync(cancellationToken);
                if (insertedAny)
                    _sync.TriggerPushSoon();
            }
            catch
            {
                // Any failure undoes the rows, the order refresh and the saved flag, then rethrows
                // to the caller.
                await transaction.RollbackAsync(cancellationToken);
                throw;
            }
            finally
            {
                await transaction.DisposeAsync();
            }
        }

        /// <summary>
        /// Overwrites the whole JSON column with the current payload in the shape
        /// ParsePendingOfflinePayload reads back; the affected-row count is ignored, so an unknown
        /// paymentId passes silently.
        /// </summary>
        private async Task UpdatePendingOfflinePayloadAsync(
            MySqlConnection connection,
            MySqlTransaction transaction,
            string paymentId,
            PendingOfflinePaymentPayload payload,
            CancellationToken cancellationToken)
        {
            await using MySqlCommand command = new(
                @"UPDATE adisyon_odeme
SET Pos_Adisyon_Siparis_IDs = @Payload
WHERE Odeme_UUID = @Odeme_UUID;",
                connection,
                transaction);

            command.Parameters.AddWithValue("@Payload", JsonSerializer.Serialize(payload, JsonOptions));
            command.Parameters.AddWithValue("@Odeme_UUID", paymentId);
            await command.ExecuteNonQueryAsync(cancellationToken);
        }

        /// <summary>
        /// Returns null both for a blank value and for JSON that fails to deserialize, so callers
        /// cannot tell a malformed payload from an absent one.
        /// </summary>
        private static PendingOfflinePaymentPayload? ParsePendingOfflinePayload(string? payloadJson)
        {
            if (string.IsNullOrWhiteSpace(payloadJson))
                return null;

            try
            {
                return JsonSerializer.Deserialize<PendingOfflinePaymentPayload>(payloadJson, JsonOptions);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Matches only status 6; a null status is never successful.
        /// </summary>
        private static bool IsSuccessfulStatus(int? statusId)
        {
            return statusId == 6;
        }

        private static bool IsPaymentCapturedStatus(int? statusId)
        {
            // Null counts as not captured; the listed ids overlap heavily with IsPendingStatus, so
            // a status can be captured and still pending.
            return statusId.HasValue && statusId.Value is 3 or 4 or 5 or 6 or 9 or 18 or 19 or 20 or 22;
        }

        /// <summary>
        /// Checks a different id, 2, than IsSuccessfulStatus, so the two predicates are not
        /// interchangeable.
        /// </summary>
        private static bool IsSuccessfulPaymentStatus(int? statusId)
        {
            return statusId == 2;
        }

        /// <summary>
        /// Requires a captured status and a positive paid amount. It then compares the paid amount
        /// with TotalPrice, or GrossPrice when TotalPrice is null, allowing a tolerance of 0.009;
        /// for example, 99.995 paid against 100.00 gives 100.004 &gt;= 100 and passes, while 99.99
        /// gives 99.999 and fails.
        /// </summary>
        private static bool DoesSuccessfulPaymentCoverSale(PavoPaymentResult result)
        {
            if (!IsPaymentCapturedStatus(result.StatusId))
                return false;

            decimal paidAmount = result.SuccessfulPaymentAmount ?? 0m;
            if (paidAmount <= 0m)
                return false;

            // If no positive sale amount is known, coverage falls back to RemainingPaymentAmount
            // being present and at most 0.009; a missing remaining amount means not covered.
            decimal? saleAmount = result.TotalPrice ?? result.GrossPrice;
            if (saleAmount.HasValue && saleAmount.Value > 0m)
                return paidAmount + 0.009m >= saleAmount.Value;

            return result.RemainingPaymentAmount.HasValue &&
                   result.RemainingPaymentAmount.Value <= 0.009m;
        }

        /// <summary>
        /// Returns null when the sale is captured and fully covered and no device failure text
        /// applies; otherwise it joins the collected Turkish messages with single spaces.
        /// </summary>
        private static string? BuildPavoPaymentRejectedMessage(
            PavoPaymentResult result,
            bool expectedCardPayment)
        {
            List<string> messages = [];

            if (!IsPaymentCapturedStatus(result.StatusId))
            {
                messages.Add(
                    "Pavo satisi tamamlanmadi. StatusId=" +
                    (result.StatusId?.ToString(CultureInfo.InvariantCulture) ?? "null") +
                    ".");
            }

            if (!DoesSuccessfulPaymentCoverSale(result))
            {
                messages.Add(
                    "Pavo odeme toplamı satis tutarini karsilamiyor veya odeme onayi bulunamadi.");
            }

            // A covered sale whose successful payment includes a card is taken as final, so any
            // leftover device failure text is ignored.
            bool hasConclusiveSuccessfulPayment =
                messages.Count == 0 &&
                result.SuccessfulPaymentIncludesCard;
            // Failure text is appended only when it is non-blank, the payment is not conclusive,
            // and either a card payment was expected or an earlier check already failed. For
            // example, a covered non-card sale with expectedCardPayment false returns null even
            // when failure text is present.
            if (!string.IsNullOrWhiteSpace(result.PaymentFailureMessage) &&
                !hasConclusiveSuccessfulPayment &&
                (expectedCardPayment || messages.Count > 0))
            {
                // The null-forgiving operator is safe here because the blank check above already
                // ran.
                messages.Add(result.PaymentFailureMessage!.Trim());
            }

            return messages.Count == 0 ? null : string.Join(' ', messages);
        }

        /// <summary>
        /// Null flags count as false, so only an explicit true, or status 1 or 2, keeps the sale
        /// open.
        /// </summary>
        private static bool IsSaleStillOpenOnDevice(PavoPaymentResult result)
        {
            return result.IsInFlightSale == true ||
                   result.IsSuspendedSale == true ||
                   result.StatusId is 1 or 2;
        }

        /// <summary>
        /// A plain case-insensitive substring test on the failure text; a null message becomes
        /// empty and yields false.
        /// </summary>
        private static bool ShouldRefreshTerminalDataForPaymentFailure(PavoPaymentResult result)
        {
            string message = result.PaymentFailureMessage ?? string.Empty;
            return message.Contains("ResponseCode=96", StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsPendingStatus(int? statusId)
        {
            // Null is pending, so a result with no status keeps the sale wait loop polling rather
            // than ending it.
            return statusId is null or 1 or 2 or 3 or 4 or 5 or 9 or 15 or 18 or 19 or 20 or 22 or 23;
        }

        private static bool IsCancellationPendingStatus(int? statusId)
        {
            // Status 15 is also in IsPendingStatus, so the caller's choice of predicate decides
            // how it is treated.
            return statusId is 12 or 15 or 17;
        }

        private static bool IsCancellationFailedStatus(int? statusId)
        {
            return statusId is 14 or 16 or 21;
        }

        /// <summary>
        /// Returns the input unchanged when the sale is already covered or neither in flight nor
        /// pending. Otherwise it waits a settle delay and polls up to SaleResultPollMaxAttempts
        /// times. The first poll waits FallbackCompletionCheckDelayMilliseconds and each later one
        /// waits SaleResultPollDelayMilliseconds. Polling stops at the first covered or
        /// no-longer-pending result, and a query exception ends the wait by propagating.
        /// </summary>
        private async Task<PavoPaymentResult> WaitForSaleCompletionAsync(
            PavoPosConfig pos,
            string paymentId,
            PavoPaymentResult saleResult,
            PavoSequenceCursor sequenceCursor,
            CancellationToken cancellationToken)
        {
            if (DoesSuccessfulPaymentCoverSale(saleResult) ||
                !(saleResult.IsInFlightSale == true || IsPendingStatus(saleResult.StatusId)))
            {
                return saleResult;
            }

            await Task.Delay(PostCompletionSettleDelayMilliseconds, cancellationToken);
            // Prefers the device's trimmed OrderNo and falls back to paymentId when the result
            // carries none.
            string orderNo = string.IsNullOrWhiteSpace(saleResult.OrderNo) ? paymentId : saleResult.OrderNo.Trim();
            PavoPaymentResult current = saleResult;

            for (int attempt = 0; attempt < SaleResultPollMaxAttempts; attempt++)
            {
                await Task.Delay(attempt == 0 ? FallbackCompletionCheckDelayMilliseconds : SaleResultPollDelayMilliseconds, cancellationToken);
                current = await QuerySaleResultWithRetryAsync(
                    pos,
                    orderNo,
                    sequenceCursor,
                    cancellationToken);

                // The coverage test comes first, because captured statuses such as 3 or 22 are
                // also pending and would otherwise keep the loop running.
                if (DoesSuccessfulPaymentCoverSale(current) ||
                    !(current.IsInFlightSale == true || IsPendingStatus(current.StatusId)))
                {
                    return current;
                }
            }

            // After the polls run out, a result that is still pending but not flagged in flight is
            // returned as it stands.
            if (current.IsInFlightSale != true)
                return current;

            // Tests the SaleNumber of the first result rather than the last polled one; without it
            // the method stops here with a warning instead of querying the completed sale.
            if (string.IsNullOrWhiteSpace(saleResult.SaleNumber))
            {
                _logger.LogWarning(
                    "Pavo RestaurantSale sonucu uzun sure pending kaldı ve SaleNumber gelmedi. OrderNo={OrderNo}",
                    orderNo);
                return current;
            }

            // Makes a single completed-sale request with a freshly consumed number; it has no
            // retry wrapper, so any error it throws propagates directly.
            int completedSaleSequence = sequenceCursor.Consume();
            PavoPaymentResult completed = await QueryCompletedSaleAsync(
                pos,
                orderNo,
                completedSaleSequence,
                cancellationToken);

            // Keeps the cursor aligned with the device's own counter so the next request uses the
            // number the device expects.
            if (completed.ResponseTransactionSequence.HasValue)
                sequenceCursor.SyncToResponseSequence(completed.ResponseTransactionSequence.Value);

            // A completed result still in flight is only logged; it is returned like any other
            // result.
            if (completed.IsInFlightSale == true)
            {
                _logger.LogWarning(
                    "Pavo sale {SaleNumber} hala inflight gorunuyor. Surekli polling yerine busy-retry korumasi ile devam edilecek.",
                    saleResult.SaleNumber);
            }

            return completed;
        }

        /// <summary>
        /// Makes up to three attempts, each consuming one sequence number. Timeouts, where a
        /// TaskCanceledException is raised but the caller's token is not cancelled, and HTTP
        /// failures rewind that number and rethrow without retrying. A cancellation by the caller
        /// propagates without a rewind. A sequence mismatch rewinds and retries only when the
        /// device suggests a number and TrySelectSequenceRetryCandidate accepts a candidate not yet
        /// tried.
        /// </summary>
        private async Task<PavoPaymentResult> QuerySaleResultWithRetryAsync(
            PavoPosConfig pos,
            string orderNo,
            PavoSequenceCursor sequenceCursor,
            CancellationToken cancellationToken)
        {
            // Scoped to this call, so candidates tried during one query do not affect the next
            // query.
            HashSet<int> attemptedSequenceResyncs = [];

            for (int attempt = 0; attempt < 3; attempt++)
            {
                int transactionSequence = sequenceCursor.Consume();
                try
                {
                    PavoPaymentResult result = await QuerySaleResultAsync(
                        pos,
                        orderNo,
                        transactionSequence,
                        cancellationToken);

                    // A response without a sequence leaves the cursor where Consume left it.
                    if (result.ResponseTransactionSequence.HasValue)
                        sequenceCursor.SyncToResponseSequence(result.ResponseTransactionSequence.Value);

                    return result;
                }
                catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
                {
                    sequenceCursor.Rewind(transactionSequence);
                    throw;
                }
                catch (HttpRequestException)
                {
                    sequenceCursor.Rewind(transactionSequence);
                    throw;
                }
                catch (InvalidOperationException ex) when (IsTransactionSequenceError(ex.Message))
                {
                    // The number is rewound before any reset, so a mismatch that cannot be
                    // resolved leaves the cursor unadvanced, as the thrown message states.
                    sequenceCursor.Rewind(transactionSequence);

                    if (TryExtractSuggestedTransactionSequence(ex.Message, out int suggestedSequence) &&
                        TrySelectSequenceRetryCandidate(
                            transactionSequence,
                            suggestedSequence,
                            attemptedSequenceResyncs,
                            out int retrySequence))
                    {
                        // The next Consume on this loop's following attempt uses retrySequence.
                        sequenceCursor.ResetNextSequence(retrySequence);
                        _logger.LogWarning(
                            ex,
                            "Pavo GetSaleResult sequence mismatch. OrderNo={OrderNo}, AttemptedSequence={AttemptedSequence}, SuggestedSequence={SuggestedSequence}, RetrySequence={RetrySequence}.",
                            orderNo,
                            transactionSequence,
                            suggestedSequence,
                            retrySequence);
                        continue;
                    }

                    // Adds a Turkish prefix to the device's message and trims the result; only
                    // sequence errors reach here, while other InvalidOperationExceptions pass
                    // through uncaught.
                    throw new InvalidOperationException(
                        ("Pavo satis sonucu sorgu sira numarasi uyusmazligi algiladi. Yerel sayac daha fazla ilerletilmedi. POS ayarlarindaki PavoSequence degerini kontrol edin. " +
                        ex.Message).Trim());
                }
            }

            // Reached only when all three attempts ended in a resync continue.
            throw new InvalidOperationException("Pavo satis sonucu sorgulanamadi.");
        }

        /// <summary>
        /// Uses the same consume, sync, rewind and resync pattern as QuerySaleResultWithRetryAsync,
        /// but against QueryCompletedSaleAsync and with its own log and error texts.
        /// </summary>
        private async Task<PavoPaymentResult> QueryCompletedSaleWithRetryAsync(
            PavoPosConfig pos,
            string orderNo,
            PavoSequenceCursor sequenceCursor,
            CancellationToken cancellationToken)
        {
            HashSet<int> attemptedSequenceResyncs = [];

            for (int attempt = 0; attempt < 3; attempt++)
            {
                int transactionSequence = sequenceCursor.Consume();
                try
                {
                    PavoPaymentResult result = await QueryCompletedSaleAsync(
                        pos,
                        orderNo,
                        transactionSequence,
                        cancellationToken);

                    if (result.ResponseTransactionSequence.HasValue)
                        sequenceCursor.SyncToResponseSequence(result.ResponseTransactionSequence.Value);

                    return result;
                }
                catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
                {
                    sequenceCursor.Rewind(transactionSequence);
                    throw;
                }
                catch (HttpRequestException)
                {
                    sequenceCursor.Rewind(transactionSequence);
                    throw;
                }
                catch (InvalidOperationException ex) when (IsTransactionSequenceError(ex.Message))
                {
                    sequenceCursor.Rewind(transactionSequence);

                    if (TryExtractSuggestedTransactionSequence(ex.Message, out int suggestedSequence) &&
                        TrySelectSequenceRetryCandidate(
                            transactionSequence,
                            suggestedSequence,
                            attemptedSequenceResyncs,
                            out int retrySequence))
                    {
                        sequenceCursor.ResetNextSequence(retrySequence);
                        _logger.LogWarning(
                            ex,
                            "Pavo CompletedSale sequence mismatch. OrderNo={OrderNo}, AttemptedSequence={AttemptedSequence}, SuggestedSequence={SuggestedSequence}, RetrySequence={RetrySequence}.",
                            orderNo,
                            transactionSequence,
                            suggestedSequence,
                            retrySequence);
                        continue;
                    }

                    throw new InvalidOperationException(
                        ("Pavo satis kapatma sira numarasi uyusmazligi algiladi. Yerel sayac daha fazla ilerletilmedi. POS ayarlarindaki PavoSequence degerini kontrol edin. " +
                        ex.Message).Trim());
                }
            }

            throw new InvalidOperationException("Pavo satisi kapatilamadi.");
        }

        /// <summary>
        /// Returns at once on a cancelled or cancellation-failed status. Otherwise it waits the
        /// settle delay and polls with the same delay schedule as the sale wait. Before returning
        /// the last result, it asks TryConfirmCancellationWithDeviceStateAsync to confirm a
        /// cancellation the polling never reported as final.
        /// </summary>
        private async Task<PavoPaymentResult> WaitForCancellationCompletionAsync(
            PavoPosConfig pos,
            PersistedPavoSale sale,
            PavoPaymentResult cancellationResult,
            PavoSequenceCursor sequenceCursor,
            CancellationToken cancellationToken)
        {
            if (IsCancelledStatus(cancellationResult.StatusId) ||
                IsCancellationFailedStatus(cancellationResult.StatusId))
            {
                return cancellationResult;
            }

            await Task.Delay(PostCompletionSettleDelayMilliseconds, cancellationToken);
            // Unlike the sale wait, this falls back to the persisted sale's OrderNo rather than a
            // payment id; both sources are trimmed.
            string orderNo = string.IsNullOrWhiteSpace(cancellationResult.OrderNo)
                ? sale.OrderNo.Trim()
                : cancellationResult.OrderNo.Trim();
            PavoPaymentResult current = cancellationResult;

            for (int attempt = 0; attempt < SaleResultPollMaxAttempts; attempt++)
            {
                await Task.Delay(attempt == 0 ? FallbackCompletionCheckDelayMilliseconds : SaleResultPollDelayMilliseconds, cancellationToken);

                try
                {
                    current = await QueryCancellationResultWithRetryAsync(
                        pos,
                        orderNo,
                        sequenceCursor,
                        cancellationToken);
                }
                catch (Exception ex) when (IsDeviceQueryFallbackException(ex, cancellationToken))
                {
                    _logger.LogInformation(
                        ex,
                        "Pavo GetCancellationResult iptal sonucu donmedi; LastProcessedSale fallback denenecek. OrderNo={OrderNo}, SaleNumber={SaleNumber}",
                        orderNo,
                        sale.SaleNumber);
                    break;
                }

                if (IsCancelledStatus(current.StatusId) || IsCancellationFailedStatus(current.StatusId))
                    return current;
            }

            // Also reached when every poll returned a non-final status, so the fallback runs
            // whenever polling gave no final answer.
            PavoPaymentResult? verifiedCancellation = await TryConfirmCancellationWithDeviceStateAsync(
                pos,
                sale,
                sequenceCursor,
                "Pavo GetCancellationResult iptal sonucu final donmedi",
                cancellationToken);
            if (verifiedCancellation is not null)
                return verifiedCancellation;

            // May still be a non-final result, or the original input if the first poll failed.
            return current;
        }

        /// <summary>
        /// Checks two device views in turn and returns the first one showing a cancelled status,
        /// with the persisted sale's identity applied; it returns null when neither confirms. The
        /// pending-sale step is skipped without a SaleNumber, and failures in either step are
        /// logged at information level and swallowed.
        /// </summary>
        private async Task<PavoPaymentResult?> TryConfirmCancellationWithDeviceStateAsync(
            PavoPosConfig pos,
            PersistedPavoSale sale,
            PavoSequenceCursor sequenceCursor,
            string reason,
            CancellationToken cancellationToken)
        {
            if (!string.IsNullOrWhiteSpace(sale.SaleNumber))
            {
                try
                {
                    PavoPaymentResult pendingResult = await QueryPendingSaleWithRetryAsync(
                        pos,
                        sale.SaleNumber,
                        sequenceCursor,
                        cancellationToken);
                    // A non-cancelled pending result is not returned; control moves on to the
                    // last-processed check.
                    if (IsCancelledStatus(pendingResult.StatusId))
                        return PreservePersistedSaleIdentity(pendingResult, sale);
                }
                catch (Exception ex) when (
                    ex is InvalidOperationException ||
                    ex is HttpRequestException ||
                    ex is TaskCanceledException)
                {
                    _logger.LogInformation(
                        ex,
                        "{Reason}; CheckPendingSale iptal fallback sorgusu tamamlanamadi. SaleUUID={SaleUuid}, SaleNumber={SaleNumber}",
                        reason,
                        sale.SaleGroupId,
                        sale.SaleNumber);
                }
            }

            try
            {
                PavoPaymentResult lastProcessedResult = await QueryLastProcessedSaleWithRetryAsync(
                    pos,
                    sequenceCursor,
                    cancellationToken);
                // The last processed sale may belong to another transaction, so it is accepted
                // only when IsSamePersistedSale matches it to this sale.
                if (IsSamePersistedSale(lastProcessedResult, sale) &&
                    IsCancelledStatus(lastProcessedResult.StatusId))
                {
                    return PreservePersistedSaleIdentity(lastProcessedResult, sale);
                }
            }
            catch (Exception ex) when (IsDeviceQueryFallbackException(ex, cancellationToken))
            {
                _logger.LogInformation(
                    ex,
                    "{Reason}; LastProcessedSale iptal fallback sorgusu tamamlanamadi. SaleUUID={SaleUuid}, OrderNo={OrderNo}, SaleNumber={SaleNumber}",
                    reason,
                    sale.SaleGroupId,
                    sale.OrderNo,
                    sale.SaleNumber);
            }

            return null;
        }

        /// <summary>
        /// Uses the same retry pattern as QuerySaleResultWithRetryAsync for GetCancellationResult;
        /// its exceptions reach WaitForCancellationCompletionAsync, which may switch to the
        /// fallback.
        /// </summary>
        private async Task<PavoPaymentResult> QueryCancellationResultWithRetryAsync(
            PavoPosConfig pos,
            string orderNo,
            PavoSequenceCursor sequenceCursor,
            CancellationToken cancellationToken)
        {
            HashSet<int> attemptedSequenceResyncs = [];

            for (int attempt = 0; attempt < 3; attempt++)
            {
                int transactionSequence = sequenceCursor.Consume();
                try
                {
                    PavoPaymentResult result = await QueryCancellationResultAsync(
                        pos,
                        orderNo,
                        transactionSequence,
                        cancellationToken);

                    if (result.ResponseTransactionSequence.HasValue)
                        sequenceCursor.SyncToResponseSequence(result.ResponseTransactionSequence.Value);

                    return result;
                }
                catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
                {
                    sequenceCursor.Rewind(transactionSequence);
                    throw;
                }
                catch (HttpRequestException)
                {
                    sequenceCursor.Rewind(transactionSequence);
                    throw;
                }
                catch (InvalidOperationException ex) when (IsTransactionSequenceError(ex.Message))
                {
                    sequenceCursor.Rewind(transactionSequence);

                    if (TryExtractSuggestedTransactionSequence(ex.Message, out int suggestedSequence) &&
                        TrySelectSequenceRetryCandidate(
                            transactionSequence,
                            suggestedSequence,
                            attemptedSequenceResyncs,
                            out int retrySequence))
                    {
                        sequenceCursor.ResetNextSequence(retrySequence);
                        _logger.LogWarning(
                            ex,
                            "Pavo GetCancellationResult sequence mismatch. OrderNo={OrderNo}, AttemptedSequence={AttemptedSequence}, SuggestedSequence={SuggestedSequence}, RetrySequence={RetrySequence}.",
                            orderNo,
                            transactionSequence,
                            suggestedSequence,
                            retrySequence);
                        continue;
                    }

                    throw new InvalidOperationException(
                        ("Pavo iptal sonucu sorgu sira numarasi uyusmazligi algiladi. Yerel sayac daha fazla ilerletilmedi. POS ayarlarindaki PavoSequence degerini kontrol edin. " +
                        ex.Message).Trim());
                }
            }

            throw new InvalidOperationException("Pavo iptal sonucu sorgulanamadi.");
        }

        /// <summary>
        /// Uses the same retry pattern, plus a sale-not-found case. Because C# takes the first
        /// catch whose filter matches, a message that satisfies both IsPavoSaleNotFoundError and
        /// IsTransactionSequenceError is handled as not-found.
        /// </summary>
        private async Task<PavoPaymentResult> QueryPendingSaleWithRetryAsync(
            PavoPosConfig pos,
            string saleNumber,
            PavoSequenceCursor sequenceCursor,
            CancellationToken cancellationToken)
        {
            HashSet<int> attemptedSequenceResyncs = [];

            for (int attempt = 0; attempt < 3; attempt++)
            {
                int transactionSequence = sequenceCursor.Consume();
                try
                {
                    PavoPaymentResult result = await QueryPendingSaleAsync(
                        pos,
                        saleNumber,
                        transactionSequence,
                        cancellationToken);

                    if (result.ResponseTransactionSequence.HasValue)
                        sequenceCursor.SyncToResponseSequence(result.ResponseTransactionSequence.Value);

                    return result;
                }
                catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
                {
                    sequenceCursor.Rewind(transactionSequence);
                    throw;
                }
                catch (HttpRequestException)
                {
                    sequenceCursor.Rewind(transactionSequence);
                    throw;
                }
                catch (InvalidOperationException ex) when (IsPavoSaleNotFoundError(ex.Message))
                {
                    // The not-found path does not rewind. Instead, if the message carries a
                    // sequence, the cursor is synced to that number and the same number is passed
                    // into the result.
                    int? suggestedSequence = null;
                    if (TryExtractSuggestedTransactionSequence(ex.Message, out int retrySequence))
                    {
                        suggestedSequence = retrySequence;
                        sequenceCursor.SyncToResponseSequence(retrySequence);
                    }

                    // Returns a synthetic result in place of an exception. It carries the sale
                    // number, the fixed value 7 and a Turkish message saying the suspended sale
                    // was not found on the device and the local suspended record was closed; the
                    // remaining fields are null or false.
                    return new PavoPaymentResult(
                        saleNumber,
                        null,
                        7,
                        false,
                        "Pavo cihazinda " + saleNumber + " numarali askida satis bulunamadi; yerel askida kayit kapatildi.",
                        suggestedSequence,
                        null,
                        null,
                        null,
                        null,
                        null,
                        null,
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
                catch (InvalidOperationException ex) when (IsTransactionSequenceError(ex.Message))
                {
                    sequenceCursor.Rewind(transactionSequence);

                    if (TryExtractSuggestedTransactionSequence(ex.Message, out int suggestedSequence) &&
                        TrySelectSequenceRetryCandidate(
                            transactionSequence,
                            suggestedSequence,
                            attemptedSequenceResyncs,
                            out int retrySequence))
                    {
                        sequenceCursor.ResetNextSequence(retrySequence);
                        _logger.LogWarning(
                            ex,
                            "Pavo CheckPendingSale sequence mismatch. SaleNumber={SaleNumber}, AttemptedSequence={AttemptedSequence}, SuggestedSequence={SuggestedSequence}, RetrySequence={RetrySequence}.",
                            saleNumber,
                            transactionSequence,
                            suggestedSequence,
                            retrySequence);
                        continue;
                    }

                    throw new InvalidOperationException(
                        ("Pavo bekleyen satis sorgu sira numarasi uyusmazligi algiladi. Yerel sayac daha fazla ilerletilmedi. POS ayarlarindaki PavoSequence degerini kontrol edin. " +
                        ex.Message).Trim());
                }
            }

            // Reached only when all three attempts ended in a resync continue.
            throw new InvalidOperationException("Pavo bekleyen satis sorgulanamadi.");
        }
    }
}
