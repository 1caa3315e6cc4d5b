/*
 * Records cancellation results and failures on pavo_satis rows, and sends cancel,
 * abandon-suspended-sale and restaurant sale requests to a Pavo device over HTTP with retries.
 * Each retry loop takes a transaction sequence from a shared PavoSequenceCursor before sending. It
 * hands the number back with Rewind when the send fails with a busy, timeout, transport or
 * sequence-mismatch error. On success it syncs the cursor to the sequence the device reports. Busy
 * errors are retried after a delay up to BusyRetryMaxAttempts, and sequence mismatches retry with
 * a candidate derived from the device's suggested number. A failed sale send can be recovered by
 * querying the device instead.
 */
using MySqlConnector;
using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace RenmeVia.Services;

public sealed partial class PavoDeviceService
{
    /// <summary>
    /// Copies every device field from result onto the row whose Pavo_Satis_UUID equals saleGroupId,
    /// and clears the last error code and message. The request time is set only if it was still
    /// empty, while the completion time is rewritten on every call.
    /// </summary>
    private async Task UpdatePersistedSaleCancellationAsync(
        MySqlConnection connection,
        string saleGroupId,
        PavoPaymentResult result,
        CancellationToken cancellationToken)
    {
        // One timestamp feeds all three time columns, so the update, request and completion times
        // on a row written here match exactly.
        var now = DateTime.Now;
        await using var command = new MySqlCommand(
            """
            UPDATE pavo_satis
            SET Pavo_OrderNo = @Pavo_OrderNo,
                Pavo_ID = @Pavo_ID,
                Pavo_TypeId = @Pavo_TypeId,
                Pavo_StatusId = @Pavo_StatusId,
                Pavo_IsOffline = @Pavo_IsOffline,
                Pavo_SaleNumber = @Pavo_SaleNumber,
                Pavo_SaleUid = @Pavo_SaleUid,
                Pavo_IsInFlightSale = @Pavo_IsInFlightSale,
                Pavo_CancelRequested = @Pavo_CancelRequested,
                Pavo_IsSuspendedSale = @Pavo_IsSuspendedSale,
                Son_Hata_Kodu = NULL,
                Son_Hata_Mesaji = NULL,
                Guncelleme_Zamani = @Guncelleme_Zamani,
                Iptal_Istek_Zamani = COALESCE(Iptal_Istek_Zamani, @Iptal_Istek_Zamani),
                Iptal_Tamamlanma_Zamani = @Iptal_Tamamlanma_Zamani
            WHERE Pavo_Satis_UUID = @Pavo_Satis_UUID;
            """,
            connection);

        // Falls back to saleGroupId when the device returned no order number, so this update never
        // writes NULL into Pavo_OrderNo.
        command.Parameters.AddWithValue("@Pavo_OrderNo", result.OrderNo ?? saleGroupId);
        command.Parameters.AddWithValue("@Pavo_ID", result.SaleId ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("@Pavo_TypeId", result.TypeId ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("@Pavo_StatusId", result.StatusId ?? (object)DBNull.Value);
        // Nullable device flags are stored as NULL, not false, when the response omitted them.
        // This keeps "not reported" apart from a reported false.
        command.Parameters.AddWithValue("@Pavo_IsOffline", result.IsOffline.HasValue ? result.IsOffline.Value : DBNull.Value);
        command.Parameters.AddWithValue("@Pavo_SaleNumber", result.SaleNumber ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("@Pavo_SaleUid", result.SaleUid ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("@Pavo_IsInFlightSale", result.IsInFlightSale.HasValue ? result.IsInFlightSale.Value : DBNull.Value);
        command.Parameters.AddWithValue("@Pavo_CancelRequested", result.CancelRequested.HasValue ? result.CancelRequested.Value : DBNull.Value);
        command.Parameters.AddWithValue("@Pavo_IsSuspendedSale", result.IsSuspendedSale.HasValue ? result.IsSuspendedSale.Value : DBNull.Value);
        command.Parameters.AddWithValue("@Guncelleme_Zamani", now);
        command.Parameters.AddWithValue("@Iptal_Istek_Zamani", now);
        // The completion time is only set when IsCancelledStatus accepts the returned status. Any
        // other status writes NULL and overwrites a completion time stored earlier.
        command.Parameters.AddWithValue("@Iptal_Tamamlanma_Zamani", IsCancelledStatus(result.StatusId) ? now : DBNull.Value);
        command.Parameters.AddWithValue("@Pavo_Satis_UUID", saleGroupId);

        // The affected-row count is not checked, so an unknown saleGroupId updates nothing and
        // raises no error.
        await command.ExecuteNonQueryAsync(cancellationToken);
    }

    /// <summary>
    /// Stores a cancellation error code and message without touching the device fields. It also
    /// stamps the request time if the row has none yet, so a failed first attempt still records
    /// when cancellation was asked for.
    /// </summary>
    private async Task MarkPersistedSaleCancellationFailureAsync(
        MySqlConnection connection,
        string saleGroupId,
        int? errorCode,
        string? message,
        CancellationToken cancellationToken)
    {
        var now = DateTime.Now;
        // Null becomes empty, the text is trimmed and cut to its first 1000 characters. For
        // example, a 1500-character message keeps characters 0 to 999. An empty or whitespace-only
        // result is later stored as NULL.
        var normalizedMessage = (message ?? string.Empty).Trim();
        if (normalizedMessage.Length > 1000)
        {
            normalizedMessage = normalizedMessage[..1000];
        }

        await using var command = new MySqlCommand(
            """
            UPDATE pavo_satis
            SET Son_Hata_Kodu = @Son_Hata_Kodu,
                Son_Hata_Mesaji = @Son_Hata_Mesaji,
                Guncelleme_Zamani = @Guncelleme_Zamani,
                Iptal_Istek_Zamani = COALESCE(Iptal_Istek_Zamani, @Iptal_Istek_Zamani)
            WHERE Pavo_Satis_UUID = @Pavo_Satis_UUID;
            """,
            connection);

        command.Parameters.AddWithValue("@Son_Hata_Kodu", errorCode ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("@Son_Hata_Mesaji", string.IsNullOrWhiteSpace(normalizedMessage) ? (object)DBNull.Value : normalizedMessage);
        command.Parameters.AddWithValue("@Guncelleme_Zamani", now);
        command.Parameters.AddWithValue("@Iptal_Istek_Zamani", now);
        command.Parameters.AddWithValue("@Pavo_Satis_UUID", saleGroupId);

        await command.ExecuteNonQueryAsync(cancellationToken);
    }

    /// <summary>
    /// Stores a failure message for a sale rather than a cancellation, clearing the error code to
    /// NULL and leaving both cancellation timestamps as they are.
    /// </summary>
    private async Task MarkPersistedSaleFailureAsync(
        MySqlConnection connection,
        string saleGroupId,
        string? message,
        CancellationToken cancellationToken)
    {
        var now = DateTime.Now;
        // Same normalization as the cancellation failure path: trim, cap at 1000 characters, and
        // store NULL when nothing is left.
        var normalizedMessage = (message ?? string.Empty).Trim();
        if (normalizedMessage.Length > 1000)
        {
            normalizedMessage = normalizedMessage[..1000];
        }

        await using var command = new MySqlCommand(
            """
            UPDATE pavo_satis
            SET Son_Hata_Kodu = NULL,
                Son_Hata_Mesaji = @Son_Hata_Mesaji,
                Guncelleme_Zamani = @Guncelleme_Zamani
            WHERE Pavo_Satis_UUID = @Pavo_Satis_UUID;
            """,
            connection);

        command.Parameters.AddWithValue("@Son_Hata_Mesaji", string.IsNullOrWhiteSpace(normalizedMessage) ? (object)DBNull.Value : normalizedMessage);
        command.Parameters.AddWithValue("@Guncelleme_Zamani", now);
        command.Parameters.AddWithValue("@Pavo_Satis_UUID", saleGroupId);

        await command.ExecuteNonQueryAsync(cancellationToken);
    }

    /// <summary>
    /// Sends InitiateCancellation until it succeeds, or a non-retryable error occurs, or
    /// BusyRetryMaxAttempts attempts are used. Busy retries and sequence resyncs both use up
    /// attempts from that same budget.
    /// </summary>
    private async Task<PavoPaymentResult> CancelSaleWithRetryAsync(
        PavoPosConfig pos,
        PersistedPavoSale sale,
        PavoSequenceCursor sequenceCursor,
        CancellationToken cancellationToken)
    {
        // Holds the most recent busy error so its text can be appended to the final "still busy"
        // exception.
        InvalidOperationException? lastBusyException = null;
        // Passed to TrySelectSequenceRetryCandidate on each mismatch, so the choice of retry
        // sequence can take earlier resyncs within this call into account.
        var attemptedSequenceResyncs = new HashSet<int>();

        for (var attempt = 0; attempt < BusyRetryMaxAttempts; attempt++)
        {
            // Consume takes a sequence number for this attempt. The catch blocks below decide
            // whether the device used it: the busy, timeout, transport and mismatch paths hand it
            // back with Rewind, while the not-found path does not.
            var transactionSequence = sequenceCursor.Consume();
            try
            {
                var result = await SendInitiateCancellationAsync(
                    pos,
                    sale,
                    transactionSequence,
                    cancellationToken);

                if (result.ResponseTransactionSequence.HasValue)
                {
                    // Aligns the cursor with the number the device echoed back, so the next
                    // request follows the device's own numbering even if it differs from the one
                    // sent.
                    sequenceCursor.SyncToResponseSequence(result.ResponseTransactionSequence.Value);
                    _logger.LogDebug(
                        "Pavo cancel sequence synced for sale {SaleUuid}: sent={Sent}, posReturned={PosReturned}, nextLocal={NextLocal}",
                        sale.SaleGroupId,
                        transactionSequence,
                        result.ResponseTransactionSequence.Value,
                        sequenceCursor.NextSequence);
                }

                return result;
            }
            catch (InvalidOperationException ex) when (IsSlipPrintingInProgressError(ex.Message))
            {
                // A busy device did not use the number, so it is given back before the loop
                // consumes again. For example, Consume yields 41, busy arrives, Rewind(41) runs,
                // and the next attempt consumes again.
                sequenceCursor.Rewind(transactionSequence);
                lastBusyException = ex;
                _logger.LogInformation(
                    "Pavo cihazı iptal isteginde mesgul. SaleUUID={SaleUuid}, Attempt={Attempt}/{MaxAttempts}. {Message}",
                    sale.SaleGroupId,
                    attempt + 1,
                    BusyRetryMaxAttempts,
                    ex.Message);

                // On the last attempt the loop breaks without waiting and falls through to the
                // busy exception at the end. With N attempts there are at most N−1 delays.
                if (attempt == BusyRetryMaxAttempts - 1)
                {
                    break;
                }

                // The delay observes the token. Its cancellation exception is thrown from inside a
                // catch block, so none of the sibling catch clauses intercept it.
                await Task.Delay(BusyRetryDelayMilliseconds, cancellationToken);
            }
            catch (InvalidOperationException ex) when (IsPavoSaleNotFoundError(ex.Message))
            {
                // The device reported the sale as not found. The cursor is not rewound, and it is
                // moved to the device's suggested sequence only when one can be parsed from the
                // message.
                if (TryExtractSuggestedTransactionSequence(ex.Message, out var suggestedSequence))
                {
                    sequenceCursor.SyncToResponseSequence(suggestedSequence);
                }

                // Turns the not-found error into a result that treats the sale as abandoned,
                // instead of throwing.
                return BuildSaleNotFoundAsAbandonedResult(
                    sale,
                    ex.Message,
                    sequenceCursor.NextSequence);
            }
            catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                sequenceCursor.Rewind(transactionSequence);
                throw;
            }
            catch (HttpRequestException)
            {
                // A transport failure means the device may never have seen the number, so it is
                // handed back before rethrowing.
                sequenceCursor.Rewind(transactionSequence);
                throw;
            }
            catch (InvalidOperationException ex) when (IsTransactionSequenceError(ex.Message))
            {
                // The number is handed back first. If no retry candidate is found, the cursor
                // stays where it was before this attempt.
                sequenceCursor.Rewind(transactionSequence);
                if (TryExtractSuggestedTransactionSequence(ex.Message, out var suggestedSequence)
                    && TrySelectSequenceRetryCandidate(
                        transactionSequence,
                        suggestedSequence,
                        attemptedSequenceResyncs,
                        out var retrySequence))
                {
                    // The next Consume starts from the chosen candidate. The continue uses up an
                    // attempt, so repeated mismatches can exhaust the loop and reach the busy
                    // exception below with no busy message attached.
                    sequenceCursor.ResetNextSequence(retrySequence);
                    _logger.LogWarning(
                        ex,
                        "Pavo cancel transaction sequence mismatch for sale {SaleUuid}. AttemptedSequence={AttemptedSequence}, SuggestedSequence={SuggestedSequence}, RetrySequence={RetrySequence}.",
                        sale.SaleGroupId,
                        transactionSequence,
                        suggestedSequence,
                        retrySequence);
                    continue;
                }

                // No suggested sequence could be parsed, or no candidate was accepted. The error
                // is raised with the device text attached, and the local counter is not pushed
                // further.
                throw new InvalidOperationException(
                    ("Pavo iptal islem sira numarasi uyusmazligi algiladi. Yerel sayac daha fazla ilerletilmedi. " +
                     "POS ayarlarindaki PavoSequence degerini kontrol edin. " + ex.Message).Trim());
            }
        }

        // A null lastBusyException concatenates as empty text, and Trim removes the trailing space
        // the prefix would leave.
        throw new InvalidOperationException(
            ("Pavo cihazi iptal isteginde mesgul kaldi. " + lastBusyException?.Message).Trim());
    }

    /// <summary>
    /// Same retry scheme as the cancel loop, but aimed at AbandonSuspendedSale. There is no
    /// not-found branch, so a not-found error passes through uncaught, and its consumed sequence is
    /// not handed back.
    /// </summary>
    private async Task<PavoPaymentResult> AbandonSuspendedSaleWithRetryAsync(
        PavoPosConfig pos,
        PersistedPavoSale sale,
        PavoSequenceCursor sequenceCursor,
        CancellationToken cancellationToken)
    {
        InvalidOperationException? lastBusyException = null;
        var attemptedSequenceResyncs = new HashSet<int>();

        for (var attempt = 0; attempt < BusyRetryMaxAttempts; attempt++)
        {
            // The number taken here is handed back by every catch below, so a failed attempt never
            // advances the cursor.
            var transactionSequence = sequenceCursor.Consume();
            try
            {
                var result = await SendAbandonSuspendedSaleAsync(
                    pos,
                    sale,
                    transactionSequence,
                    cancellationToken);

                if (result.ResponseTransactionSequence.HasValue)
                {
                    // Success syncs to the sequence the device echoed back, exactly as in the
                    // cancel loop.
                    sequenceCursor.SyncToResponseSequence(result.ResponseTransactionSequence.Value);
                    _logger.LogDebug(
                        "Pavo abandon suspended sale sequence synced for sale {SaleUuid}: sent={Sent}, posReturned={PosReturned}, nextLocal={NextLocal}",
                        sale.SaleGroupId,
                        transactionSequence,
                        result.ResponseTransactionSequence.Value,
                        sequenceCursor.NextSequence);
                }

                return result;
            }
            catch (InvalidOperationException ex) when (IsSlipPrintingInProgressError(ex.Message))
            {
                // Busy handling matches the cancel loop: hand the number back, remember the error,
                // and delay unless this is the last attempt.
                sequenceCursor.Rewind(transactionSequence);
                lastBusyException = ex;
                _logger.LogInformation(
                    "Pavo cihazi askidaki satis vazgecme isteginde mesgul. SaleUUID={SaleUuid}, Attempt={Attempt}/{MaxAttempts}. {Message}",
                    sale.SaleGroupId,
                    attempt + 1,
                    BusyRetryMaxAttempts,
                    ex.Message);

                if (attempt == BusyRetryMaxAttempts - 1)
                {
                    break;
                }

                await Task.Delay(BusyRetryDelayMilliseconds, cancellationToken);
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
                // A mismatch either resets the cursor to an accepted candidate and retries, or
                // throws with the device message appended.
                sequenceCursor.Rewind(transactionSequence);
                if (TryExtractSuggestedTransactionSequence(ex.Message, out var suggestedSequence)
                    && TrySelectSequenceRetryCandidate(
                        transactionSequence,
                        suggestedSequence,
                        attemptedSequenceResyncs,
                        out var retrySequence))
                {
                    sequenceCursor.ResetNextSequence(retrySequence);
                    _logger.LogWarning(
                        ex,
                        "Pavo abandon suspended sale transaction sequence mismatch for sale {SaleUuid}. AttemptedSequence={AttemptedSequence}, SuggestedSequence={SuggestedSequence}, RetrySequence={RetrySequence}.",
                        sale.SaleGroupId,
                        transactionSequence,
                        suggestedSequence,
                        retrySequence);
                    continue;
                }

                throw new InvalidOperationException(
                    ("Pavo askidaki satis vazgecme islem sira numarasi uyusmazligi algiladi. Yerel sayac daha fazla ilerletilmedi. " +
                     "POS ayarlarindaki PavoSequence degerini kontrol edin. " + ex.Message).Trim());
            }
        }

        throw new InvalidOperationException(
            ("Pavo cihazi askidaki satis vazgecme isteginde mesgul kaldi. " + lastBusyException?.Message).Trim());
    }

    /// <summary>
    /// Builds the cancel payload for the given sequence, serializes it with JsonOptions, and POSTs
    /// it to the InitiateCancellation endpoint under pos.Endpoint. A non-success status becomes an
    /// InvalidOperationException whose message is the text the retry filters inspect.
    /// </summary>
    private async Task<PavoPaymentResult> SendInitiateCancellationAsync(
        PavoPosConfig pos,
        PersistedPavoSale sale,
        int transactionSequence,
        CancellationToken cancellationToken)
    {
        var requestPayload = BuildCancelSaleRequest(pos, sale, transactionSequence);
        var requestJson = JsonSerializer.Serialize(requestPayload, JsonOptions);
        var requestUri = BuildEndpointUri(pos.Endpoint, "InitiateCancellation");

        using var requestMessage = new HttpRequestMessage(HttpMethod.Post, requestUri)
        {
            Content = new StringContent(requestJson, Encoding.UTF8, "application/json")
        };

        // Request and response bodies are logged at Information level in full.
        _logger.LogInformation(
            "Pavo InitiateCancellation request for sale {SaleUuid} to {RequestUri}: {RequestJson}",
            sale.SaleGroupId,
            requestUri,
            requestJson);

        using var response = await _httpClient.SendAsync(requestMessage, cancellationToken);
        // The body is read before the status check, so BuildHttpError can put the device's error
        // text into the exception message.
        var responseJson = await response.Content.ReadAsStringAsync(cancellationToken);
        _logger.LogInformation(
            "Pavo InitiateCancellation response for sale {SaleUuid}: {ResponseJson}",
            sale.SaleGroupId,
            responseJson);

        if (!response.IsSuccessStatusCode)
        {
            throw new InvalidOperationException(BuildHttpError(response.StatusCode, responseJson));
        }

        // Only a success status reaches ParseSaleResponse, which produces the result, including
        // any echoed transaction sequence.
        return ParseSaleResponse(responseJson);
    }

    /// <summary>
    /// Same request pattern as the cancel send, using the abandon-suspended-sale payload and the
    /// AbandonSuspendedSale endpoint.
    /// </summary>
    private async Task<PavoPaymentResult> SendAbandonSuspendedSaleAsync(
        PavoPosConfig pos,
        PersistedPavoSale sale,
        int transactionSequence,
        CancellationToken cancellationToken)
    {
        var requestPayload = BuildAbandonSuspendedSaleRequest(pos, sale, transactionSequence);
        var requestJson = JsonSerializer.Serialize(requestPayload, JsonOptions);
        var requestUri = BuildEndpointUri(pos.Endpoint, "AbandonSuspendedSale");

        using var requestMessage = new HttpRequestMessage(HttpMethod.Post, requestUri)
        {
            Content = new StringContent(requestJson, Encoding.UTF8, "application/json")
        };

        _logger.LogInformation(
            "Pavo AbandonSuspendedSale request for sale {SaleUuid} to {RequestUri}: {RequestJson}",
            sale.SaleGroupId,
            requestUri,
            requestJson);

        using var response = await _httpClient.SendAsync(requestMessage, cancellationToken);
        var responseJson = await response.Content.ReadAsStringAsync(cancellationToken);
        _logger.LogInformation(
            "Pavo AbandonSuspendedSale response for sale {SaleUuid}: {ResponseJson}",
            sale.SaleGroupId,
            responseJson);

        if (!response.IsSuccessStatusCode)
        {
            throw new InvalidOperationException(BuildHttpError(response.StatusCode, responseJson));
        }

        return ParseSaleResponse(responseJson);
    }

    /// <summary>
    /// Sends a restaurant sale with the same busy and sequence retries as the cancel loop. It adds
    /// two branches: one switches back to CompleteSale when the endpoint is rejected, and one
    /// handles the device reporting an existing or ongoing sale by querying the result.
    /// </summary>
    private async Task<PavoPaymentResult> SendRestaurantSaleWithRetryAsync(
        PavoPosConfig pos,
        string paymentId,
        PavoSaleContext saleContext,
        PavoSequenceCursor sequenceCursor,
        int? cardPaymentMediator,
        CancellationToken cancellationToken)
    {
        InvalidOperationException? lastBusyException = null;
        var attemptedSequenceResyncs = new HashSet<int>();
        // The endpoint name and document-type flag are sent on every attempt. The
        // unsupported-endpoint branch is what resets them.
        var endpointName = "CompleteSale";
        var includeMainDocumentType = true;

        for (var attempt = 0; attempt < BusyRetryMaxAttempts; attempt++)
        {
            var transactionSequence = sequenceCursor.Consume();
            try
            {
                var result = await SendRestaurantSaleAsync(
                    pos,
                    paymentId,
                    saleContext,
                    transactionSequence,
                    endpointName,
                    includeMainDocumentType,
                    cardPaymentMediator,
                    cancellationToken);

                // On success the cursor follows the echoed sequence, keyed in logs by paymentId
                // rather than a sale UUID.
                if (result.ResponseTransactionSequence.HasValue)
                {
                    sequenceCursor.SyncToResponseSequence(result.ResponseTransactionSequence.Value);
                    _logger.LogDebug(
                        "Pavo sequence synced from response for payment {PaymentId}: sent={Sent}, posReturned={PosReturned}, nextLocal={NextLocal}",
                        paymentId,
                        transactionSequence,
                        result.ResponseTransactionSequence.Value,
                        sequenceCursor.NextSequence);
                }

                return result;
            }
            catch (InvalidOperationException ex) when (!includeMainDocumentType && IsRestaurantSaleEndpointUnsupported(ex.Message))
            {
                // The number is not handed back here. Instead, the cursor is synced from whatever
                // sequence the error message carries.
                SyncSequenceFromException(sequenceCursor, ex.Message);
                endpointName = "CompleteSale";
                includeMainDocumentType = true;
                _logger.LogWarning(
                    ex,
                    "Pavo RestaurantSale endpoint is not accepted for payment {PaymentId}. Retrying with documented CompleteSale endpoint.",
                    paymentId);
                continue;
            }
            catch (InvalidOperationException ex) when (IsRecoverableExistingSaleError(ex.Message))
            {
                // The device says the sale already exists or is running, so the outcome is fetched
                // by OrderNo through QuerySaleResultWithRetryAsync on the same cursor rather than
                // sent again.
                SyncSequenceFromException(sequenceCursor, ex.Message);
                _logger.LogWarning(
                    ex,
                    "Pavo sale send reported an existing/ongoing sale for payment {PaymentId}. Querying GetSaleResult with OrderNo.",
                    paymentId);

                try
                {
                    return await QuerySaleResultWithRetryAsync(pos, paymentId, sequenceCursor, cancellationToken);
                }
                catch (Exception queryEx) when (queryEx is InvalidOperationException or HttpRequestException or TaskCanceledException)
                {
                    // Only query failures of these three types are wrapped, combining both
                    // messages with the query error as the inner exception. Other exception types
                    // propagate unchanged.
                    throw new InvalidOperationException(
                        "Pavo satis istegi mevcut/devam eden islem olarak dondu ancak OrderNo ile sonuc alinamadi. " +
                        $"Gonderim hatasi: {ex.Message} Sorgu hatasi: {queryEx.Message}",
                        queryEx);
                }
            }
            catch (InvalidOperationException ex) when (IsSlipPrintingInProgressError(ex.Message))
            {
                // Busy handling matches the cancel loop: hand the number back, log the attempt
                // count, and delay unless this is the last attempt.
                sequenceCursor.Rewind(transactionSequence);
                lastBusyException = ex;
                _logger.LogInformation(
                    "Pavo cihazı satis satiri gonderiminde mesgul. PaymentId={PaymentId}, Attempt={Attempt}/{MaxAttempts}. {Message}",
                    paymentId,
                    attempt + 1,
                    BusyRetryMaxAttempts,
                    ex.Message);

                if (attempt == BusyRetryMaxAttempts - 1)
                {
                    break;
                }

                await Task.Delay(BusyRetryDelayMilliseconds, cancellationToken);
            }
            catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                // Timeouts and transport errors hand the number back and rethrow.
                // SendRestaurantSaleWithTransportRecoveryAsync may then attempt recovery.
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
                // A mismatch hands the number back, then either resets the cursor to an accepted
                // candidate and retries, or logs and throws.
                sequenceCursor.Rewind(transactionSequence);
                if (TryExtractSuggestedTransactionSequence(ex.Message, out var suggestedSequence)
                    && TrySelectSequenceRetryCandidate(
                        transactionSequence,
                        suggestedSequence,
                        attemptedSequenceResyncs,
                        out var retrySequence))
                {
                    sequenceCursor.ResetNextSequence(retrySequence);
                    _logger.LogWarning(
                        ex,
                        "Pavo transaction sequence mismatch for payment {PaymentId}. AttemptedSequence={AttemptedSequence}, SuggestedSequence={SuggestedSequence}, RetrySequence={RetrySequence}.",
                        paymentId,
                        transactionSequence,
                        suggestedSequence,
                        retrySequence);
                    continue;
                }

                // Unlike the cancel loops, the unrecoverable mismatch is logged here with the
                // attempted sequence before the exception is raised.
                _logger.LogWarning(
                    ex,
                    "Pavo transaction sequence mismatch for payment {PaymentId}. Sequence={Sequence}.",
                    paymentId,
                    transactionSequence);
                throw new InvalidOperationException(
                    ("Pavo islem sira numarasi uyusmazligi algiladi. Yerel sayac daha fazla ilerletilmedi. " +
                     "POS ayarlarindaki PavoSequence degerini kontrol edin. " + ex.Message).Trim());
            }
        }

        // Reached only after the loop ends, either on the last busy attempt or when resync retries
        // use up the attempt budget.
        throw new InvalidOperationException(
            ("Pavo cihazi slip yazdirma islemi tamamlanana kadar beklendi ancak cihaz mesgul kaldi. " + lastBusyException?.Message).Trim());
    }

    /// <summary>
    /// Wraps the sale send. When IsPavoSaleTransportFailure classifies the exception as a transport
    /// failure for this token, recovery is attempted before giving up.
    /// </summary>
    private async Task<PavoPaymentResult> SendRestaurantSaleWithTransportRecoveryAsync(
        PavoPosConfig pos,
        string paymentId,
        PavoSaleContext saleContext,
        PavoSequenceCursor sequenceCursor,
        int? cardPaymentMediator,
        CancellationToken cancellationToken)
    {
        try
        {
            return await SendRestaurantSaleWithRetryAsync(
                pos,
                paymentId,
                saleContext,
                sequenceCursor,
                cardPaymentMediator,
                cancellationToken);
        }
        catch (Exception ex) when (IsPavoSaleTransportFailure(ex, cancellationToken))
        {
            // Gets the original exception and the same cursor, so it can decide from the failure
            // and the current numbering whether the device still finished the sale.
            var recovered = await TryRecoverRestaurantSaleAfterTransportFailureAsync(
                pos,
                paymentId,
                sequenceCursor,
                ex,
                cancellationToken);
            // A non-null result counts as recovered and is returned in place of the error.
            if (recovered is not null)
            {
                return recovered;
            }

            // A bare throw rethrows the original send exception with its stack trace intact, not a
            // recovery error.
            throw;
        }
    }
}
