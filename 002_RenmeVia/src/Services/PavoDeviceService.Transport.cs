/*
 * Cancels stored Pavo sales, starts receipt sales, and posts sale, query and maintenance requests
 * to named device endpoints. Most requests are serialized to JSON and posted through PostAsync.
 * Sale replies are parsed into PavoPaymentResult, and HTTP errors become
 * InvalidOperationException, whose message text the retry loops use to tell error kinds apart. A
 * PavoSequenceCursor is passed through the calls: each request consumes a transaction sequence
 * number, a device reply can move the cursor to the device's number, and a lost reply or a
 * sequence error hands the number back. The cancellation and the device query both hold a per-POS
 * SemaphoreSlim from DeviceLocks, and write the cursor's next number back to the database in a
 * finally block before releasing it.
 */
using System.Text;
using System.Text.Json;
using MySqlConnector;
using RenmeVia.Data;
using RenmeVia.Models;

namespace RenmeVia.Services;

public sealed partial class PavoDeviceService
{
    /// <summary>
    /// Cancels a stored Pavo sale on its device: a sale still open there (suspended or waiting for
    /// payment) is abandoned, a finished one is cancelled and followed until the device reports a
    /// final state. The device answer is written onto the pavo_satis row.
    /// </summary>
    public async Task<PavoPaymentCancellationResult> CancelPersistedSaleAsync(string localSaleId, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(localSaleId))
            throw new InvalidOperationException("Pavo iptali icin satis kimligi gereklidir.");

        // One connection serves every database step of this call: loading the sale, the test
        // check, the status write and the sequence advance in the finally block. It is disposed
        // when the method returns or throws.
        await using var connection = DatabaseHelper.GetConnection();
        await connection.OpenAsync(cancellationToken);

        var sale = await LoadPersistedSaleAsync(connection, localSaleId, cancellationToken)
            ?? throw new InvalidOperationException("Pavo satis kaydi bulunamadi.");
        // A sale that is already cancelled returns at once, without taking the device lock or
        // sending anything.
        if (IsCancelledStatus(sale.StatusId))
            return new PavoPaymentCancellationResult("Pavo satisi zaten iptal edilmis.", sale.StatusId, sale.SaleUid);
        if (string.IsNullOrWhiteSpace(sale.PosId))
            throw new InvalidOperationException("Pavo iptali icin bagli POS kaydi bulunamadi.");
        // A test-simulated POS is handled before the lock is taken, so no device request is made
        // and no sequence number is advanced.
        if (await IsTestSimulatedSaleAsync(connection, sale.PosId, cancellationToken))
            return await SimulateTestSaleCancellationAsync(connection, sale, cancellationToken);

        // GetOrAdd returns the one semaphore stored for this PosId, so every caller that uses
        // DeviceLocks talks to this device one at a time and their sequence numbers cannot
        // interleave.
        var deviceLock = DeviceLocks.GetOrAdd(sale.PosId, _ => new SemaphoreSlim(1, 1));
        await deviceLock.WaitAsync(cancellationToken);
        // Both are declared outside the try so the finally block can tell whether LoadPosAsync
        // succeeded. If it threw, they stay null and no sequence is written.
        PavoPosConfig? pos = null;
        PavoSequenceCursor? sequenceCursor = null;
        try
        {
            pos = await LoadPosAsync(connection, sale.PosId, cancellationToken);
            // The cursor starts from the sequence stored on the POS row, which LoadPosAsync has
            // just reloaded under the lock.
            sequenceCursor = new PavoSequenceCursor(pos.Sequence);

            PavoPaymentResult result;
            try
            {
                // The sale counts as still open on the device when it is flagged suspended or its
                // status is 1 or 2. For example, status 2 goes to the abandon path, while any
                // other status, such as a finished sale, is cancelled and then followed.
                var openOnDevice = sale.IsSuspendedSale == true || sale.StatusId is 1 or 2;
                // On the cancel path, the reply from CancelSaleWithRetryAsync is handed to
                // WaitForCancellationCompletionAsync, which polls with the same cursor until the
                // device reports a final state.
                result = openOnDevice
                    ? await AbandonSuspendedSaleWithRetryAsync(pos, sale, sequenceCursor, cancellationToken)
                    : await WaitForCancellationCompletionAsync(
                        pos,
                        sale,
                        await CancelSaleWithRetryAsync(pos, sale, sequenceCursor, cancellationToken),
                        sequenceCursor,
                        cancellationToken);
            }
            catch (Exception ex) when (ex is InvalidOperationException || IsPavoSaleTransportFailure(ex, cancellationToken))
            {
                // An InvalidOperationException keeps its text as is. A transport failure gets a
                // connection-error prefix, so the stored message shows which kind it was.
                var message = ex is InvalidOperationException ? ex.Message : $"Pavo baglanti hatasi: {ex.Message}";
                // CancellationToken.None lets the failure be written to pavo_satis even when the
                // caller's token has already fired. The error code is pulled from the message
                // text.
                await MarkPersistedSaleCancellationFailureAsync(connection, sale.SaleGroupId, TryExtractPavoErrorCode(message), message, CancellationToken.None);
                // Callers always see an InvalidOperationException here, with the original
                // exception kept as the inner one.
                throw new InvalidOperationException(message, ex);
            }

            // The row is written only when the device exchange returned a result; failures were
            // recorded in the catch above.
            await UpdatePersistedSaleCancellationAsync(connection, sale.SaleGroupId, result, cancellationToken);
            _sync.TriggerPushSoon();

            // There are three outcomes: cancelled, failed on the device, or still pending. The
            // last two include the numeric status and its text.
            var statusMessage = IsCancelledStatus(result.StatusId)
                ? "Pavo satisi iptal edildi."
                : IsCancellationFailedStatus(result.StatusId)
                    ? $"Pavo iptali cihazda basarisiz oldu: {result.StatusId} {GetSaleStatusText(result.StatusId)}."
                    : $"Pavo iptali cihazda bekliyor: {result.StatusId} {GetSaleStatusText(result.StatusId)}.";
            // A device message is appended to the status sentence. The SaleUid prefers the
            // device's value, falls back to the stored one, and is empty if neither is set.
            return new PavoPaymentCancellationResult(
                string.IsNullOrWhiteSpace(result.Message) ? statusMessage : $"{statusMessage} {result.Message}",
                result.StatusId,
                FirstNotEmpty(result.SaleUid, sale.SaleUid) ?? string.Empty);
        }
        finally
        {
            try
            {
                // This runs after success and after failure alike, so any numbers the cursor
                // consumed during this call are persisted. It uses CancellationToken.None so a
                // cancelled caller does not skip the write.
                if (pos is not null && sequenceCursor is not null)
                    await AdvanceSequenceAsync(connection, pos.Id, sequenceCursor.NextSequence, CancellationToken.None);
            }
            finally
            {
                // The nested finally releases the lock even if AdvanceSequenceAsync throws.
                deviceLock.Release();
            }
        }
    }

    /// <summary>
    /// The receipt as the payment dialog carries it to the device sale: the sale reloads the POS,
    /// its sale number and the receipt width itself, so only the payments, the item quantities and
    /// the invoice flag travel.
    /// </summary>
    private static object BuildReceiptRequest(
        PavoPosConfig pos,
        IReadOnlyList<PavoReceiptPayment> payments,
        string saleNumber,
        PavoActiveCustomerProfile? activeCustomer,
        IReadOnlyList<DetailQuantityItem>? detailQuantities,
        bool hasServerInvoice)
    {
        // pos, saleNumber and activeCustomer are accepted but not stored in the request.
        return new PavoReceiptRequest(payments, detailQuantities, hasServerInvoice);
    }

    /// <summary>
    /// Runs the dialog's receipt as one device sale. The sale reloads the POS and its sequence
    /// under the device lock, so the cursor taken before the lock is not used for sending.
    /// </summary>
    private async Task<PavoPaymentResult> StartPaymentAsync(
        PavoPosConfig pos,
        PavoPaymentDialog dialog,
        PavoSequenceCursor sequenceCursor,
        CancellationToken cancellationToken)
    {
        // The receipt must be the PavoReceiptRequest built by BuildReceiptRequest; any other
        // object stops the payment before anything is sent.
        if (dialog.Receipt is not PavoReceiptRequest receipt)
            throw new InvalidOperationException("Pavo fis icerigi hazirlanamadi.");

        _logger.LogInformation(
            "Pavo odeme baslatiliyor. PartnerRef={PartnerRef}, POS={PosId}, Seri={Serial}, FisNo={SaleNumber}, Tip={TransactionType}, TamKapanis={Close}, Fatura={Invoice}",
            dialog.PartnerRef,
            pos.Id,
            pos.SerialNumber,
            dialog.SaleNumber,
            dialog.TransactionType,
            dialog.ClosePartnerOrderIfFullyPaid,
            receipt.HasServerInvoice);

        // A new connection is opened here. The pos and sequenceCursor parameters are not passed
        // on, and StartReceiptOnlyAsync works from the ids the dialog carries, including
        // dialog.PosId.
        await using var connection = DatabaseHelper.GetConnection();
        await connection.OpenAsync(cancellationToken);
        return await StartReceiptOnlyAsync(
            connection,
            dialog.OrderId,
            dialog.PaymentId,
            dialog.PosId,
            receipt.Payments,
            receipt.DetailQuantities,
            dialog.InvoiceCustomer,
            dialog.LocalPayments,
            cancellationToken);
    }

    /// <summary>
    /// Sends the sale and follows it until the device reports a final or covered state.
    /// </summary>
    private async Task<PavoPaymentResult> SendAndWaitForSaleWithDeviceRecoveryAsync(
        PavoPosConfig pos,
        string pavoSaleAttemptId,
        PavoSaleContext saleContext,
        PavoSequenceCursor sequenceCursor,
        int? cardPaymentMediator,
        CancellationToken cancellationToken)
    {
        // The send handles lost replies itself. Its result and the same cursor then go to
        // WaitForSaleCompletionAsync, so the follow-up queries keep consuming numbers from where
        // the send stopped.
        var saleResult = await SendRestaurantSaleWithTransportRecoveryAsync(
            pos,
            pavoSaleAttemptId,
            saleContext,
            sequenceCursor,
            cardPaymentMediator,
            cancellationToken);
        return await WaitForSaleCompletionAsync(pos, pavoSaleAttemptId, saleResult, sequenceCursor, cancellationToken);
    }

    private async Task<PavoPaymentResult> SendRestaurantSaleAsync(
        PavoPosConfig pos,
        string paymentId,
        PavoSaleContext saleContext,
        int transactionSequence,
        string endpointName,
        bool includeMainDocumentType,
        int? cardPaymentMediator,
        CancellationToken cancellationToken)
    {
        // The caller chooses the endpoint and whether the main document type is included.
        // paymentId serves only as the log reference for PostAsync.
        var request = BuildRestaurantSaleRequest(pos, saleContext, transactionSequence, includeMainDocumentType, cardPaymentMediator);
        return await PostSaleRequestAsync(pos, endpointName, request, paymentId, cancellationToken);
    }

    /// <summary>
    /// After a lost reply the device may have finished the sale anyway, so its result is asked for
    /// by OrderNo for up to SaleAttemptRecoveryMaxSeconds; null when the device never knew the sale.
    /// </summary>
    private async Task<PavoPaymentResult?> TryRecoverRestaurantSaleAfterTransportFailureAsync(
        PavoPosConfig pos,
        string paymentId,
        PavoSequenceCursor sequenceCursor,
        Exception exception,
        CancellationToken cancellationToken)
    {
        _logger.LogWarning(exception, "Pavo satis yaniti alinamadi; OrderNo ile sonuc sorgulanacak. OrderNo={OrderNo}", paymentId);
        // The time limit counts from the first lost reply, not from each query.
        var deadline = DateTime.UtcNow.AddSeconds(SaleAttemptRecoveryMaxSeconds);
        var queryFailures = 0;
        // Each pass sends one query. It ends with a result, a not-found answer, too many query
        // failures, or the deadline.
        while (DateTime.UtcNow < deadline)
        {
            try
            {
                // Any answer the device gives is returned as is, including a non-final state, for
                // the caller to follow.
                return await QuerySaleResultWithRetryAsync(pos, paymentId, sequenceCursor, cancellationToken);
            }
            catch (InvalidOperationException ex) when (IsPavoSaleNotFoundError(ex.Message))
            {
                // A not-found error means the device never registered this OrderNo, so null is
                // returned rather than an error.
                return null;
            }
            catch (Exception ex) when (IsDeviceQueryFallbackException(ex, cancellationToken))
            {
                // For example, if SaleAttemptRecoveryMaxQueryFailures were 3, the third failed
                // query would return null even with time left before the deadline.
                queryFailures++;
                _logger.LogInformation(ex, "Pavo satis sonucu sorgusu basarisiz ({Count}). OrderNo={OrderNo}", queryFailures, paymentId);
                if (queryFailures >= SaleAttemptRecoveryMaxQueryFailures)
                    return null;
            }

            // The delay honours the caller's token, so cancelling here throws out of the loop
            // instead of returning null.
            await Task.Delay(SaleAttemptRecoveryPollDelayMilliseconds, cancellationToken);
        }

        return null;
    }

    private Task<PavoPaymentResult> QueryCompletedSaleAsync(PavoPosConfig pos, string orderNo, int transactionSequence, CancellationToken cancellationToken)
    {
        // The handle combines the POS serial, this transaction sequence and the fingerprint. The
        // orderNo doubles as the log reference.
        var request = new PavoCompletedSaleRequest
        {
            TransactionHandle = BuildTransactionHandle(pos.SerialNumber, transactionSequence, pos.Fingerprint),
            Sale = new PavoCompletedSalePayload { OrderNo = orderNo }
        };
        return PostSaleRequestAsync(pos, "CompletedSale", request, orderNo, cancellationToken);
    }

    private Task<PavoPaymentResult> QuerySaleResultAsync(PavoPosConfig pos, string orderNo, int transactionSequence, CancellationToken cancellationToken)
    {
        var request = new PavoGetSaleResultRequest
        {
            TransactionHandle = BuildTransactionHandle(pos.SerialNumber, transactionSequence, pos.Fingerprint),
            Sale = new PavoGetSaleResultPayload { OrderNo = orderNo }
        };
        return PostSaleRequestAsync(pos, "GetSaleResult", request, orderNo, cancellationToken);
    }

    private Task<PavoPaymentResult> QueryCancellationResultAsync(PavoPosConfig pos, string orderNo, int transactionSequence, CancellationToken cancellationToken)
    {
        // This uses the same request shape as QuerySaleResultAsync; only the endpoint differs.
        var request = new PavoGetSaleResultRequest
        {
            TransactionHandle = BuildTransactionHandle(pos.SerialNumber, transactionSequence, pos.Fingerprint),
            Sale = new PavoGetSaleResultPayload { OrderNo = orderNo }
        };
        return PostSaleRequestAsync(pos, "GetCancellationResult", request, orderNo, cancellationToken);
    }

    private Task<PavoPaymentResult> QueryPendingSaleAsync(PavoPosConfig pos, string saleNumber, int transactionSequence, CancellationToken cancellationToken)
    {
        // This looks the sale up by SaleNumber instead of OrderNo, using the CompletedSale request
        // shape.
        var request = new PavoCompletedSaleRequest
        {
            TransactionHandle = BuildTransactionHandle(pos.SerialNumber, transactionSequence, pos.Fingerprint),
            Sale = new PavoCompletedSalePayload { SaleNumber = saleNumber }
        };
        return PostSaleRequestAsync(pos, "CheckPendingSale", request, saleNumber, cancellationToken);
    }

    /// <summary>
    /// One request to a sale endpoint; an HTTP error or a HasError reply becomes an
    /// InvalidOperationException whose text the retry loops sort by.
    /// </summary>
    private async Task<PavoPaymentResult> PostSaleRequestAsync(PavoPosConfig pos, string endpointName, object request, string reference, CancellationToken cancellationToken)
    {
        // A 2xx reply whose body reports an error is turned into an exception by
        // ParseSaleResponse, not by PostAsync.
        var responseJson = await PostAsync(pos.Endpoint, endpointName, request, reference, cancellationToken);
        return ParseSaleResponse(responseJson);
    }

    private async Task<string> PostAsync(PavoEndpoint endpoint, string endpointName, object request, string reference, CancellationToken cancellationToken)
    {
        // The request is serialized by its runtime type with the shared JsonOptions, because it is
        // passed in as object.
        var requestJson = JsonSerializer.Serialize(request, request.GetType(), JsonOptions);
        var requestUri = BuildEndpointUri(endpoint, endpointName);
        using var requestMessage = new HttpRequestMessage(HttpMethod.Post, requestUri)
        {
            Content = new StringContent(requestJson, Encoding.UTF8, "application/json")
        };

        // The full request and response JSON are logged at information level for every call.
        _logger.LogInformation("Pavo {Endpoint} request ({Reference}) to {RequestUri}: {RequestJson}", endpointName, reference, requestUri, requestJson);
        using var response = await _httpClient.SendAsync(requestMessage, cancellationToken);
        // The body is read before the status check so that an error reply's body can go into the
        // exception text.
        var responseJson = await response.Content.ReadAsStringAsync(cancellationToken);
        _logger.LogInformation("Pavo {Endpoint} response ({Reference}): {ResponseJson}", endpointName, reference, responseJson);

        // A non-success status becomes an InvalidOperationException built by BuildHttpError.
        // Network failures and timeouts from SendAsync pass through unchanged.
        if (!response.IsSuccessStatusCode)
            throw new InvalidOperationException(BuildHttpError(response.StatusCode, responseJson));
        return responseJson;
    }

    /// <summary>
    /// LastProcessedSale under the sequence rules of the other query loops (QuerySaleResultWithRetryAsync):
    /// a sequence error retries with the number the device names, at most 3 attempts.
    /// </summary>
    private async Task<PavoPaymentResult> QueryLastProcessedSaleWithRetryAsync(
        PavoPosConfig pos,
        PavoSequenceCursor sequenceCursor,
        CancellationToken cancellationToken)
    {
        // This set keeps the sequence numbers already tried from device suggestions across
        // attempts, and TrySelectSequenceRetryCandidate is given it each time.
        HashSet<int> attemptedSequenceResyncs = [];

        for (var attempt = 0; attempt < 3; attempt++)
        {
            // The number is read before SendWithSequenceAsync consumes it, so the catch block can
            // log it and compare it with the device's suggestion.
            var transactionSequence = sequenceCursor.NextSequence;
            try
            {
                return await SendWithSequenceAsync(
                    sequenceCursor,
                    sequence => PostSaleRequestAsync(
                        pos,
                        "LastProcessedSale",
                        new PavoLastProcessedSaleRequest { TransactionHandle = BuildTransactionHandle(pos.SerialNumber, sequence, pos.Fingerprint) },
                        pos.Id,
                        cancellationToken),
                    result => result.ResponseTransactionSequence,
                    cancellationToken);
            }
            catch (InvalidOperationException ex) when (IsTransactionSequenceError(ex.Message))
            {
                // A retry happens only when the error text yields a suggested number and a
                // candidate is accepted. For example, if 41 was sent and the device names 45, the
                // cursor is reset to the chosen retry number and the next attempt sends that.
                if (TryExtractSuggestedTransactionSequence(ex.Message, out var suggestedSequence)
                    && TrySelectSequenceRetryCandidate(transactionSequence, suggestedSequence, attemptedSequenceResyncs, out var retrySequence))
                {
                    sequenceCursor.ResetNextSequence(retrySequence);
                    _logger.LogWarning(
                        ex,
                        "Pavo LastProcessedSale sequence mismatch. POS={PosId}, AttemptedSequence={AttemptedSequence}, SuggestedSequence={SuggestedSequence}, RetrySequence={RetrySequence}.",
                        pos.Id,
                        transactionSequence,
                        suggestedSequence,
                        retrySequence);
                    continue;
                }

                // Without a usable suggestion the cursor is left as it is and the call fails with
                // instructions to check PavoSequence.
                throw new InvalidOperationException(
                    ("Pavo son islem sorgu sira numarasi uyusmazligi algiladi. Yerel sayac daha fazla ilerletilmedi. POS ayarlarindaki PavoSequence degerini kontrol edin. " +
                    ex.Message).Trim());
            }
        }

        // This is reached only when all three attempts ended in accepted sequence resyncs.
        throw new InvalidOperationException("Pavo son islenen satis sorgulanamadi.");
    }

    /// <summary>
    /// One request under the cursor's next number, as the device calls of SendPerformEodMaintenanceCommandAsync
    /// treat theirs: the sequence the device answers with is taken over; a lost reply or a sequence error
    /// gives the number back before the error goes on.
    /// </summary>
    private static async Task<T> SendWithSequenceAsync<T>(
        PavoSequenceCursor sequenceCursor,
        Func<int, Task<T>> send,
        Func<T, int?> responseSequence,
        CancellationToken cancellationToken)
    {
        // The number is taken before sending, so a reply that arrives is matched to the number
        // actually used.
        var transactionSequence = sequenceCursor.Consume();
        try
        {
            var result = await send(transactionSequence);
            // When the reply carries its own sequence, the cursor follows the device rather than
            // its own count.
            if (responseSequence(result) is int deviceSequence)
                sequenceCursor.SyncToResponseSequence(deviceSequence);
            return result;
        }
        catch (Exception ex) when ((ex is TaskCanceledException && !cancellationToken.IsCancellationRequested)
            || ex is HttpRequestException
            || (ex is InvalidOperationException && IsTransactionSequenceError(ex.Message)))
        {
            sequenceCursor.Rewind(transactionSequence);
            throw;
        }
    }

    /// <summary>
    /// Picks the card payment mediator the terminal offers; null (the default mediator 2 is then
    /// used) when the list cannot be read.
    /// </summary>
    private async Task<int?> ResolveCardPaymentMediatorAsync(
        PavoPosConfig pos,
        string paymentId,
        PavoSequenceCursor sequenceCursor,
        CancellationToken cancellationToken)
    {
        // This method consumes the number itself instead of using SendWithSequenceAsync, because
        // its failures end in a fallback, not a throw.
        var transactionSequence = sequenceCursor.Consume();
        try
        {
            var request = new PavoPaymentMediatorsRequest
            {
                TransactionHandle = BuildTransactionHandle(pos.SerialNumber, transactionSequence, pos.Fingerprint)
            };
            var result = ParsePaymentMediatorsResponse(await PostAsync(pos.Endpoint, "GetPaymentMediators", request, paymentId, cancellationToken));
            if (result.ResponseTransactionSequence.HasValue)
                sequenceCursor.SyncToResponseSequence(result.ResponseTransactionSequence.Value);
            // If SelectCardPaymentMediator finds no match, null is returned as well, and the
            // default applies.
            return SelectCardPaymentMediator(result.Mediators)?.Id;
        }
        catch (Exception ex) when (IsDeviceQueryFallbackException(ex, cancellationToken))
        {
            // An error reply can name the device's sequence, so the cursor is synced from its
            // text. Other failures hand the consumed number back.
            if (ex is InvalidOperationException invalid)
                SyncSequenceFromException(sequenceCursor, invalid.Message);
            else
                sequenceCursor.Rewind(transactionSequence);
            _logger.LogWarning(ex, "Pavo odeme araclari okunamadi; varsayilan kart araci kullanilacak. PaymentId={PaymentId}", paymentId);
            return null;
        }
    }

    private async Task RefreshTerminalDataAsync(
        PavoPosConfig pos,
        string pavoSaleAttemptId,
        PavoSequenceCursor sequenceCursor,
        CancellationToken cancellationToken)
    {
        // The device's reply message is logged together with the sale attempt id.
        var response = await SendHandleOnlyMaintenanceCommandAsync(pos, "UpdateTerminalData", "updateTerminalData", sequenceCursor, cancellationToken);
        _logger.LogInformation("Pavo terminal verisi yenilendi. POS={PosId}, Attempt={Attempt}: {Message}", pos.Id, pavoSaleAttemptId, response.Message);
    }

    /// <summary>
    /// A maintenance command that carries only the transaction handle; sequence rules as the
    /// end-of-day command.
    /// </summary>
    private Task<PavoDeviceMaintenanceResponse> SendHandleOnlyMaintenanceCommandAsync(
        PavoPosConfig pos,
        string endpointName,
        string action,
        PavoSequenceCursor sequenceCursor,
        CancellationToken cancellationToken)
    {
        // A PavoPairingRequest serves as the body because it carries only the transaction handle.
        return SendWithSequenceAsync(
            sequenceCursor,
            async sequence => ParseMaintenanceResponse(
                pos,
                action,
                await PostAsync(pos.Endpoint, endpointName, new PavoPairingRequest { TransactionHandle = BuildTransactionHandle(pos.SerialNumber, sequence, pos.Fingerprint) }, pos.Id, cancellationToken)),
            response => response.ResponseTransactionSequence,
            cancellationToken);
    }

    /// <summary>
    /// No cursor is used here: the request must already hold its transaction handle, and nothing is
    /// rewound or synced.
    /// </summary>
    private async Task<PavoDeviceMaintenanceResponse> SendMaintenanceRequestAsync(
        PavoPosConfig pos,
        string endpointName,
        string action,
        PavoPerformBatchEodRequest request,
        CancellationToken cancellationToken)
    {
        return ParseMaintenanceResponse(pos, action, await PostAsync(pos.Endpoint, endpointName, request, pos.Id, cancellationToken));
    }

    /// <summary>
    /// "query": reads the device information (serial, network, terminals) under the device lock.
    /// </summary>
    private async Task<PavoDeviceMaintenanceResponse> ExecuteMaintenanceQueryAsync(PavoPosConfig pos, CancellationToken cancellationToken)
    {
        // This is the same per-POS lock the cancellation uses, so a query cannot run in the middle
        // of a sale conversation on this device.
        var deviceLock = DeviceLocks.GetOrAdd(pos.Id, _ => new SemaphoreSlim(1, 1));
        await deviceLock.WaitAsync(cancellationToken);
        var sequenceCursor = new PavoSequenceCursor(pos.Sequence);
        try
        {
            // The number is consumed before the call and is never handed back, so the finally
            // block persists the advanced sequence even when the call fails.
            var info = await SendGetDeviceInfoAsync(pos.Endpoint, pos.SerialNumber, sequenceCursor.Consume(), cancellationToken);
            return new PavoDeviceMaintenanceResponse
            {
                Completed = true,
                Action = "query",
                PosId = pos.Id,
                PosName = pos.DisplayName,
                Message = $"Pavo cihazi yanit verdi. Seri={info.SerialNumber ?? "-"}, Ag={(info.NetworkStatus == true ? "bagli" : "bagli degil")}, Terminal={info.TerminalCount ?? 0}.",
                CheckedAt = DateTime.UtcNow
            };
        }
        finally
        {
            try
            {
                // The connection is opened inside the finally block with CancellationToken.None,
                // so the sequence is saved even after the caller cancels.
                await using var connection = DatabaseHelper.GetConnection();
                await connection.OpenAsync(CancellationToken.None);
                await AdvanceSequenceAsync(connection, pos.Id, sequenceCursor.NextSequence, CancellationToken.None);
            }
            finally
            {
                deviceLock.Release();
            }
        }
    }

    /// <summary>
    /// The Pavo REST interface has no tray or coil commands, so drain operations are refused.
    /// </summary>
    private Task<PavoDeviceMaintenanceResponse> ExecuteDeviceMaintenanceAsync(
        MySqlConnection connection,
        PavoPosConfig pos,
        string operation,
        int? coilId,
        CancellationToken cancellationToken)
    {
        // The method is not async, so the exception is thrown when it is called, not through a
        // faulted Task.
        throw new InvalidOperationException($"Pavo cihazi '{operation}' bakim islemini desteklemiyor (POS {pos.DisplayName ?? pos.Id}, Coil {coilId?.ToString() ?? "-"}).");
    }
}
