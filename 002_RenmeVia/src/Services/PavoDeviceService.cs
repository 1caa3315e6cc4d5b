/*
 * Runs a register's card-terminal sales for orders against a MySQL database. It loads the local
 * receipt payments for an order and starts online or offline receipt sales. It records simulated
 * sales and cancellations for test-printer POS entries, reports offline receipts that are still
 * pending, and queries or closes sales a device still holds in an attention state. Each public
 * method opens its own connection through DatabaseHelper. Device work is serialized per POS by the
 * static DeviceLocks semaphores. A PavoSequenceCursor is seeded from the POS row's stored
 * sequence, and its next value is written back in a finally block, so the next call continues from
 * it even after a failed device query.
 */
using System.Collections.Concurrent;
using System.Data;
using System.Globalization;
using System.Net.Http.Headers;
using System.Net.Sockets;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using MySqlConnector;
using RenmeVia.Data;
using RenmeVia.Models;

namespace RenmeVia.Services;

public sealed partial class PavoDeviceService
{
    private const int DefaultPavoPort = 4567;
    private const int PostCompletionSettleDelayMilliseconds = 2000;
    private const int FallbackCompletionCheckDelayMilliseconds = 3500;
    private const int SaleResultPollDelayMilliseconds = 2000;
    private const int SaleResultPollMaxAttempts = 10;
    private const int BusyRetryDelayMilliseconds = 2000;
    private const int BusyRetryMaxAttempts = 20;
    private const int SaleAttemptRecoveryMaxSeconds = 90;
    private const int SaleAttemptRecoveryPollDelayMilliseconds = 3000;
    private const int SaleAttemptRecoveryMaxQueryFailures = 2;
    private const string DiscountNoteMarker = "__DISCOUNT__";
    private const string DiscountPercentNotePrefix = "__DISCOUNT_PERCENT__:";
    private readonly HttpClient _httpClient;
    private readonly ILogger<PavoDeviceService> _logger;
    private readonly PavoOptions _options;
    private readonly CatalogSyncService _sync;
    private readonly ReceiptPrintService _receiptPrintService;
    private const string TestSimulatedSaleNumberPrefix = "TESTSIM-";
    /// <summary>
    /// Static, so every instance of the service shares it. GetOrAdd gives each POS id one
    /// single-slot semaphore, and ids are compared case-insensitively, so "pos1" and "POS1" wait on
    /// the same lock and cannot talk to one device at the same time.
    /// </summary>
    private static readonly ConcurrentDictionary<string, SemaphoreSlim> DeviceLocks = new(StringComparer.OrdinalIgnoreCase);

    public PavoDeviceService(HttpClient httpClient, IOptions<PavoOptions> options, ILogger<PavoDeviceService> logger, CatalogSyncService sync, ReceiptPrintService receiptPrintService)
    {
        this._httpClient = httpClient;
        this._logger = logger;
        // Reads options.Value once at construction; the service keeps that snapshot for its
        // lifetime.
        this._options = options.Value;
        this._sync = sync;
        this._receiptPrintService = receiptPrintService;
    }


    /// <summary>
    /// Records a sale as if a device had completed it, without any device call. A blank order or
    /// POS id returns without doing anything. Payment ids are trimmed, blank ones are dropped and
    /// duplicates are removed case-insensitively, so ["a ", "A", ""] becomes ["a"].
    /// </summary>
    public async Task SimulateTestSaleAsync(
        string orderId,
        string posId,
        IReadOnlyList<string>? paymentIds,
        IReadOnlyList<DetailQuantityItem>? detailQuantities,
        CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(orderId) || string.IsNullOrWhiteSpace(posId))
        {
            return;
        }

        var normalizedOrderId = orderId.Trim();
        var normalizedPaymentIds = (paymentIds ?? Array.Empty<string>())
            .Where(id => !string.IsNullOrWhiteSpace(id))
            .Select(id => id.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        using var connection = DatabaseHelper.GetConnection();
        await connection.OpenAsync(cancellationToken);

        List<LocalReceiptPayment> payments;
        try
        {
            // An empty payment-id list is passed as null rather than as an empty list.
            payments = await LoadLocalReceiptPaymentsAsync(
                connection,
                normalizedOrderId,
                normalizedPaymentIds.Count > 0 ? normalizedPaymentIds : null,
                cancellationToken);
        }
        catch (InvalidOperationException)
        {
            return;
        }

        // With nothing loaded there is no amount to record, so no sale row is written.
        if (payments.Count == 0)
        {
            return;
        }

        // One GUID serves as the sale uid and as the tenth positional value. The sale number is
        // the test prefix plus the GUID's first eight hex characters, e.g. "TESTSIM-3f2a9c1b",
        // which keeps simulated numbers recognizable.
        var saleUid = Guid.NewGuid().ToString();
        // Positional record arguments: sale number, sale uid and status id 6 come first, and all
        // remaining optional data is null or false.
        var pavoResult = new PavoPaymentResult(
            TestSimulatedSaleNumberPrefix + saleUid[..8],
            saleUid,
            6,
            false,
            "Test cihazi simulasyonu",
            null,
            null,
            null,
            false,
            saleUid,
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

        // Writes the simulated result on the same open connection. The POS id is trimmed here,
        // because the earlier validation only checked it for blankness.
        await PersistReceiptSaleAsync(
            connection,
            normalizedOrderId,
            saleUid,
            posId.Trim(),
            payments,
            detailQuantities,
            pavoResult,
            cancellationToken,
            false);
    }

    /// <summary>
    /// Decides from the POS row's brand column whether a POS is the test printer. MySQL trims and
    /// uppercases the value and turns NULL into an empty string. Both the plain ASCII spelling and
    /// the dotted-capital-İ spelling are accepted. A missing row makes ExecuteScalar return null,
    /// and the method then returns false.
    /// </summary>
    private static async Task<bool> IsTestSimulatedSaleAsync(
        MySqlConnection connection,
        string posId,
        CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(posId))
        {
            return false;
        }

        await using var cmd = new MySqlCommand(
            "SELECT UPPER(TRIM(COALESCE(Pos_Marka, ''))) FROM pos WHERE Pos_UUID = @id LIMIT 1;",
            connection);
        cmd.Parameters.AddWithValue("@id", posId.Trim());
        var value = await cmd.ExecuteScalarAsync(cancellationToken);
        var brand = value?.ToString();
        return brand is "FISYAZICI" or "FİŞYAZICI";
    }

    /// <summary>
    /// Cancels a simulated sale without a device. It reads the stored total, starts a cancellation
    /// receipt print, and stamps the sale row with status 11. It then returns the same status
    /// together with the sale uid, not the group id used for the row lookup.
    /// </summary>
    private async Task<PavoPaymentCancellationResult> SimulateTestSaleCancellationAsync(
        MySqlConnection connection,
        PersistedPavoSale persistedSale,
        CancellationToken cancellationToken)
    {
        var amount = 0m;
        await using (var amountCmd = new MySqlCommand(
            "SELECT COALESCE(Toplam_Tutar, 0) FROM pavo_satis WHERE Pavo_Satis_UUID = @id LIMIT 1;",
            connection))
        {
            amountCmd.Parameters.AddWithValue("@id", persistedSale.SaleGroupId);
            var value = await amountCmd.ExecuteScalarAsync(cancellationToken);
            // A missing row yields null and a NULL column yields DBNull; both leave the amount at
            // 0, so the receipt still prints with a zero total.
            if (value is not null and not DBNull)
            {
                amount = Convert.ToDecimal(value, CultureInfo.InvariantCulture);
            }
        }

        // Copied into a local before the lambda so the background task captures only the order id,
        // not the whole persisted sale.
        var receiptOrderId = persistedSale.OrderId;
        // Printing is detached and not awaited. It has its own 30-second timeout, independent of
        // the caller's token. The empty catch discards any print failure, so the database update
        // and the returned result never depend on the printer.
        _ = Task.Run(async () =>
        {
            try
            {
                using var receiptCts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
                await _receiptPrintService.PrintTestCancellationReceiptAsync(receiptOrderId, amount, receiptCts.Token);
            }
            catch
            {
            }
        });

        // A single local timestamp is shared by all three columns, so completion and update times
        // match exactly.
        var now = DateTime.Now;

        // COALESCE keeps an earlier cancellation-request time if one exists and only fills it when
        // empty. The two completion columns are always overwritten.
        await using (var cmd = new MySqlCommand(
            "UPDATE pavo_satis\r\nSET Pavo_StatusId = 11,\r\n    Iptal_Istek_Zamani = COALESCE(Iptal_Istek_Zamani, @now),\r\n    Iptal_Tamamlanma_Zamani = @now,\r\n    Guncelleme_Zamani = @now\r\nWHERE Pavo_Satis_UUID = @id;",
            connection))
        {
            cmd.Parameters.AddWithValue("@now", now);
            cmd.Parameters.AddWithValue("@id", persistedSale.SaleGroupId);
            await cmd.ExecuteNonQueryAsync(cancellationToken);
        }

        return new PavoPaymentCancellationResult(
            "Test cihazi: satis iptal edildi (simulasyon). Iptal fisi yazdiriliyor.",
            11,
            persistedSale.SaleUid);
    }

    /// <summary>
    /// Sends the order's receipt payments to a device, either online or through the offline path.
    /// Validation order matters: the order id is checked first, then the POS is resolved, then
    /// payments are loaded and planned. Only after that is an offline request with invoice data
    /// rejected, so loader or plan errors surface before the mode check does.
    /// </summary>
    public async Task<PavoPaymentResult> StartReceiptOnlyAsync(
        string orderId,
        decimal? requestedAmount,
        CancellationToken cancellationToken,
        IReadOnlyList<string>? paymentIds = null,
        IReadOnlyList<DetailQuantityItem>? detailQuantities = null,
        string? paymentMode = null,
        string? selectedPosId = null,
        InvoiceCustomerInfo? invoiceCustomer = null)
    {
        if (string.IsNullOrWhiteSpace(orderId))
        {
            throw new InvalidOperationException("Pavo fis gonderimi icin siparis kimligi gereklidir.");
        }

        using var connection = DatabaseHelper.GetConnection();
        await connection.OpenAsync(cancellationToken);

        // An explicitly selected POS wins; only when none is given is the stored default looked
        // up.
        var posId = string.IsNullOrWhiteSpace(selectedPosId)
            ? await LoadDefaultPosIdAsync(connection, cancellationToken)
            : selectedPosId.Trim();
        if (string.IsNullOrWhiteSpace(posId))
        {
            throw new InvalidOperationException("Pavo fis gonderimi icin varsayilan POS tanimli degil. Baglanti sekmesinden 'Varsayilan POS' secin.");
        }

        var normalizedOrderId = orderId.Trim();
        // Unlike the simulation path, duplicates are not removed here; ids are only trimmed and
        // blanks dropped. An empty result becomes null below.
        var normalizedPaymentIds = paymentIds?
            .Where(id => !string.IsNullOrWhiteSpace(id))
            .Select(id => id.Trim())
            .ToList();
        if (normalizedPaymentIds?.Count == 0)
        {
            normalizedPaymentIds = null;
        }

        var localPayments = await LoadLocalReceiptPaymentsAsync(connection, normalizedOrderId, normalizedPaymentIds, cancellationToken);
        var receiptPlan = BuildReceiptPlan(localPayments);

        var normalizedMode = NormalizePaymentMode(paymentMode);
        if (normalizedMode == "offline" && invoiceCustomer is not null)
        {
            throw new InvalidOperationException("Faturali Pavo gonderimi offline yapilamaz. Fatura icin online POS baglantisi gereklidir.");
        }

        // The POS that completes the receipt follows a fixed order: an explicit selection first,
        // then the first planned payment with a non-blank POS id, then the default. For example,
        // with no selection and planned POS ids [null, "P2", "P3"], "P2" is used.
        var receiptCompletionPos = !string.IsNullOrWhiteSpace(selectedPosId)
            ? posId
            : receiptPlan.Payments
                .Select(payment => payment.PosId)
                .FirstOrDefault(id => !string.IsNullOrWhiteSpace(id)) ?? posId;

        // Entries with a blank detail id or a quantity of zero or less are dropped. Ids are
        // trimmed and rebuilt into new items, so the caller's list is not modified.
        var normalizedDetailQuantities = detailQuantities?
            .Where(dq => !string.IsNullOrWhiteSpace(dq.DetailId) && dq.Quantity > 0)
            .Select(dq => new DetailQuantityItem { DetailId = dq.DetailId.Trim(), Quantity = dq.Quantity })
            .ToList();
        if (normalizedDetailQuantities?.Count == 0)
        {
            normalizedDetailQuantities = null;
        }

        // The offline result is returned as-is, without the remaining-amount recalculation the
        // online path adds below.
        if (normalizedMode == "offline")
        {
            return await StartOfflineReceiptPaymentAsync(
                connection,
                normalizedOrderId,
                localPayments,
                receiptPlan.Payments,
                receiptCompletionPos,
                normalizedDetailQuantities,
                invoiceCustomer,
                cancellationToken);
        }

        // Each online attempt gets a fresh GUID as its payment id.
        var paymentId = Guid.NewGuid().ToString();
        var pavoResult = await StartReceiptPaymentAsync(
            connection,
            normalizedOrderId,
            paymentId,
            localPayments,
            receiptPlan.Payments,
            receiptCompletionPos,
            normalizedDetailQuantities,
            invoiceCustomer,
            cancellationToken);
        // CancellationToken.None lets the remaining-amount query run even if the caller cancels
        // after the device call has already returned. The `with` expression returns a copy of the
        // device result with only RemainingAmount replaced.
        var remainingAfterAttempt = await ComputeRemainingAmountAsync(connection, normalizedOrderId, CancellationToken.None);
        return pavoResult with { RemainingAmount = remainingAfterAttempt };
    }

    /// <summary>
    /// Reports the state of stored offline receipts for one order. All pending offline rows are
    /// loaded, and those whose payload order id differs (ignoring case) or whose payload does not
    /// parse are skipped. Each remaining row falls into exactly one case: not captured and still
    /// pending, not captured and finished, or captured. Delivery flags are written back into the
    /// payload, so repeated calls report failures and completions only once.
    /// </summary>
    public async Task<PendingOfflineReceiptSyncResponse> SyncPendingOfflineReceiptsAsync(
        string orderId,
        CancellationToken cancellationToken)
    {
        var normalizedOrderId = orderId?.Trim() ?? string.Empty;
        if (normalizedOrderId.Length == 0)
        {
            throw new InvalidOperationException("Pending offline senkronu icin siparis kimligi gereklidir.");
        }

        using var connection = DatabaseHelper.GetConnection();
        await connection.OpenAsync(cancellationToken);
        var response = new PendingOfflineReceiptSyncResponse();

        var rows = await LoadPendingOfflineRowsAsync(connection, cancellationToken);
        foreach (var row in rows)
        {
            var payload = ParsePendingOfflinePayload(row.PayloadJson);
            if (payload is null || !payload.OrderId.Equals(normalizedOrderId, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // Payment still in progress is reported on every call and carries no delivery flag, so
            // the client keeps seeing it until its status changes.
            if (!IsPaymentCapturedStatus(row.PavoStatusId) && IsPendingStatus(row.PavoStatusId))
            {
                response.HasPendingPayments = true;
                response.PendingPayments.Add(new PendingOfflineReceiptSyncItem
                {
                    OdemeUUID = row.OdemeUuid,
                    DetailQuantities = payload.DetailQuantities.Select(item => new DetailQuantityItem
                    {
                        DetailId = item.DetailId,
                        Quantity = item.Quantity
                    }).ToList()
                });
                continue;
            }

            // Not captured and no longer pending counts as failed. It is reported once, then
            // FailureDelivered is stored so later calls stay silent.
            if (!IsPaymentCapturedStatus(row.PavoStatusId))
            {
                if (!payload.FailureDelivered)
                {
                    response.FailedPayments.Add(new PendingOfflineReceiptSyncFailedItem
                    {
                        OdemeUUID = row.OdemeUuid,
                        StatusId = row.PavoStatusId
                    });
                    payload.FailureDelivered = true;
                    await UpdatePendingOfflinePayloadAsync(connection, null, row.OdemeUuid, payload, cancellationToken);
                }

                continue;
            }

            // Captured payments have their local payment rows restored at most once; the payload
            // flag guards against restoring them again.
            if (!payload.LocalPaymentsRestored)
            {
                await EnsurePendingLocalPaymentsRestoredAsync(connection, row.OdemeUuid, payload, cancellationToken);
            }

            // A completion is reported only if there are detail quantities to hand back; a
            // captured row with an empty list is restored but never listed as completed.
            if (!payload.ClientDelivered && payload.DetailQuantities.Count > 0)
            {
                response.CompletedPayments.Add(new PendingOfflineReceiptSyncItem
                {
                    OdemeUUID = row.OdemeUuid,
                    DetailQuantities = payload.DetailQuantities.Select(item => new DetailQuantityItem
                    {
                        DetailId = item.DetailId,
                        Quantity = item.Quantity
                    }).ToList()
                });
                payload.ClientDelivered = true;
                await UpdatePendingOfflinePayloadAsync(connection, null, row.OdemeUuid, payload, cancellationToken);
            }
        }

        return response;
    }

    /// <summary>
    /// Collects sales that active terminals still report in an attention state. For each POS, under
    /// its device lock, it queries the last processed sale and then checks every locally known
    /// candidate sale number for that POS. Errors are collected per POS and per candidate instead
    /// of aborting the whole scan. CheckedAt is recorded in UTC.
    /// </summary>
    public async Task<PavoDevicePendingSalesResponse> GetDevicePendingSalesAsync(CancellationToken cancellationToken)
    {
        using var connection = DatabaseHelper.GetConnection();
        await connection.OpenAsync(cancellationToken);

        var response = new PavoDevicePendingSalesResponse
        {
            CheckedAt = DateTime.UtcNow,
            Message = "Cihazdan LastProcessedSale cekildi; bilinen askida/pending satis numaralari CheckPendingSale ile cihazda dogrulandi. Pavo REST dokumani SaleNumber olmadan tum eski askida satislari listeleyen bir servis sunmuyor."
        };

        // The position list is built before the empty check, so an empty response still carries an
        // empty Positions list and an explanatory message.
        var positions = await LoadActivePavoPositionsAsync(connection, cancellationToken);
        response.Positions = positions
            .Select(pos => new PavoDevicePosItem
            {
                PosId = pos.Id,
                PosName = pos.DisplayName,
                SerialNumber = pos.SerialNumber,
                Endpoint = $"https://{pos.Endpoint.Host}:{pos.Endpoint.Port}"
            })
            .ToList();

        if (positions.Count == 0)
        {
            response.Message = "Aktif Pavo POS bulunamadi.";
            return response;
        }

        // Candidates are loaded once for all terminals and filtered per POS inside the loop by a
        // case-insensitive POS id match.
        var candidates = await LoadDevicePendingCandidatesAsync(connection, cancellationToken);
        foreach (var pos in positions)
        {
            var deviceLock = DeviceLocks.GetOrAdd(pos.Id, _ => new SemaphoreSlim(1, 1));
            await deviceLock.WaitAsync(cancellationToken);
            var sequenceCursor = new PavoSequenceCursor(pos.Sequence);
            try
            {
                try
                {
                    // Only attention-state results are listed; a last processed sale in any other
                    // state adds nothing.
                    var lastProcessed = await QueryLastProcessedSaleWithRetryAsync(pos, sequenceCursor, cancellationToken);
                    if (IsDeviceAttentionStatus(lastProcessed))
                    {
                        response.Items.Add(ToDevicePendingSaleItem(pos, lastProcessed, "LastProcessedSale", false, null, null));
                    }

                    foreach (var candidate in candidates.Where(candidate => string.Equals(candidate.PosId, pos.Id, StringComparison.OrdinalIgnoreCase)))
                    {
                        if (string.IsNullOrWhiteSpace(candidate.SaleNumber))
                        {
                            continue;
                        }

                        // A failing candidate check is recorded under "CheckPendingSale:" plus its
                        // number, e.g. "CheckPendingSale:1042", and the loop moves on to the next
                        // candidate.
                        try
                        {
                            var pendingResult = await QueryPendingSaleWithRetryAsync(pos, candidate.SaleNumber!, sequenceCursor, cancellationToken);
                            if (IsDeviceAttentionStatus(pendingResult))
                            {
                                response.Items.Add(ToDevicePendingSaleItem(
                                    pos,
                                    pendingResult,
                                    "CheckPendingSale",
                                    true,
                                    candidate.SaleGroupId,
                                    candidate.OrderId));
                            }
                        }
                        catch (InvalidOperationException ex)
                        {
                            response.Errors.Add(new PavoDevicePendingSaleError
                            {
                                PosId = pos.Id,
                                PosName = pos.DisplayName,
                                Source = "CheckPendingSale:" + candidate.SaleNumber,
                                Message = ex.Message
                            });
                        }
                    }
                }
                catch (Exception ex) when (IsDeviceQueryFallbackException(ex, cancellationToken))
                {
                    response.Errors.Add(new PavoDevicePendingSaleError
                    {
                        PosId = pos.Id,
                        PosName = pos.DisplayName,
                        Source = "LastProcessedSale",
                        Message = ex.Message
                    });
                }
            }
            finally
            {
                try
                {
                    // The cursor's next sequence is saved even after a failed query, with no
                    // cancellation token. The nested finally releases the lock even if saving the
                    // sequence throws.
                    await AdvanceSequenceAsync(connection, pos.Id, sequenceCursor.NextSequence, CancellationToken.None);
                }
                finally
                {
                    deviceLock.Release();
                }
            }
        }

        // Drops repeated entries whose POS id, source, sale number, order number and local sale id
        // all match (ignoring case). The first entry of each group is kept, in scan order.
        response.Items = response.Items
            .GroupBy(item => $"{item.PosId}|{item.Source}|{item.SaleNumber}|{item.OrderNo}|{item.LocalSaleId}", StringComparer.OrdinalIgnoreCase)
            .Select(group => group.First())
            .ToList();
        return response;
    }

    /// <summary>
    /// Closes one sale that is pending on a device. At least one of LocalSaleId, SaleNumber or
    /// OrderNo is required. A LocalSaleId takes precedence and goes through persisted-sale
    /// cancellation without opening a device lock here. Otherwise the device is queried under its
    /// lock, a sale still in an attention state is abandoned there, and local records are aligned
    /// with the device result.
    /// </summary>
    public async Task<PavoDevicePendingCloseResponse> CloseDevicePendingSaleAsync(
        PavoDevicePendingCloseRequest request,
        CancellationToken cancellationToken)
    {
        var posId = request.PosId?.Trim() ?? string.Empty;
        var localSaleId = request.LocalSaleId?.Trim() ?? string.Empty;
        var saleNumber = request.SaleNumber?.Trim() ?? string.Empty;
        var orderNo = request.OrderNo?.Trim() ?? string.Empty;

        if (string.IsNullOrWhiteSpace(localSaleId) && string.IsNullOrWhiteSpace(saleNumber) && string.IsNullOrWhiteSpace(orderNo))
        {
            throw new InvalidOperationException("Pavo satisini kapatmak icin LocalSaleId, SaleNumber veya OrderNo gerekir.");
        }

        if (!string.IsNullOrWhiteSpace(localSaleId))
        {
            // Completed reflects whether the returned status counts as cancelled; the other
            // request fields are only echoed back in the item.
            var local = await CancelPersistedSaleAsync(localSaleId, cancellationToken);
            return new PavoDevicePendingCloseResponse
            {
                Completed = IsCancelledStatus(local.StatusId),
                Message = local.Message,
                Item = new PavoDevicePendingSaleItem
                {
                    PosId = posId,
                    Source = "LocalPersistedSale",
                    SaleNumber = string.IsNullOrWhiteSpace(saleNumber) ? null : saleNumber,
                    OrderNo = string.IsNullOrWhiteSpace(orderNo) ? null : orderNo,
                    SaleUid = local.SaleUuid,
                    StatusId = local.StatusId,
                    StatusText = GetSaleStatusText(local.StatusId),
                    IsKnownLocally = true,
                    LocalSaleId = localSaleId
                }
            };
        }

        using var connection = DatabaseHelper.GetConnection();
        await connection.OpenAsync(cancellationToken);

        // A blank POS id falls back to the default active terminal.
        var pos = string.IsNullOrWhiteSpace(posId)
            ? await LoadDefaultActivePavoPositionAsync(connection, cancellationToken)
            : await LoadPosAsync(connection, posId, cancellationToken);

        var deviceLock = DeviceLocks.GetOrAdd(pos.Id, _ => new SemaphoreSlim(1, 1));
        await deviceLock.WaitAsync(cancellationToken);
        PavoSequenceCursor? sequenceCursor = null;
        try
        {
            // The cursor is created inside the try block; the null check in finally skips saving
            // the sequence if an exception occurs before this assignment.
            sequenceCursor = new PavoSequenceCursor(pos.Sequence);

            // An order number selects the sale-result query; otherwise the sale number is checked
            // as a pending sale.
            var result = !string.IsNullOrWhiteSpace(orderNo)
                ? await QuerySaleResultWithRetryAsync(pos, orderNo, sequenceCursor, cancellationToken)
                : !string.IsNullOrWhiteSpace(saleNumber)
                    ? await QueryPendingSaleWithRetryAsync(pos, saleNumber, sequenceCursor, cancellationToken)
                    : await QuerySaleResultWithRetryAsync(pos, orderNo, sequenceCursor, cancellationToken);

            var localBookkeepingCleared = 0;
            var localBookkeepingPayments = 0;
            var localBookkeepingDetails = 0;
            if (IsDeviceAttentionStatus(result))
            {
                // The device result is turned into a temporary persisted-sale shape so the abandon
                // call can target it. The abandon call's own result replaces the query result, so
                // completion is judged on the state after abandoning.
                var transient = BuildTransientPersistedSaleForDeviceClose(result, saleNumber, orderNo, pos.Id);
                result = await AbandonSuspendedSaleWithRetryAsync(pos, transient, sequenceCursor, cancellationToken);

                var localCleanup = await CloseLocalSalesForAbandonedDeviceResultAsync(connection, pos, result, cancellationToken);
                localBookkeepingCleared = localCleanup.SaleCount;
                localBookkeepingPayments = localCleanup.PaymentCount;
                localBookkeepingDetails = localCleanup.DetailCount;
            }

            var item = ToDevicePendingSaleItem(pos, result, string.IsNullOrWhiteSpace(orderNo) ? "CheckPendingSale" : "GetSaleResult", false, null, null);
            var completed = !IsDeviceAttentionStatus(result);
            var message = completed
                ? "Pavo satisi cihazda kapandi/tamamlandi. Liste cihazdan yenilendiginde kayit artik bekleyen olarak gorunmemeli."
                : $"Pavo yanit verdi ama satis halen bekleyen durumda: {item.StatusId} {item.StatusText}";

            // Local alignment counts are appended only when at least one sale record was changed.
            if (localBookkeepingCleared > 0)
            {
                message += $" Yerel DB'de {localBookkeepingCleared} Pavo kaydi, {localBookkeepingPayments} odeme satiri ve {localBookkeepingDetails} detay satiri cihaz sonucuyla esitlendi.";
            }

            return new PavoDevicePendingCloseResponse
            {
                Completed = completed,
                Message = string.IsNullOrWhiteSpace(result.Message) ? message : message + " " + result.Message,
                Item = item
            };
        }
        finally
        {
            try
            {
                if (sequenceCursor is not null)
                {
                    await AdvanceSequenceAsync(connection, pos.Id, sequenceCursor.NextSequence, CancellationToken.None);
                }
            }
            finally
            {
                deviceLock.Release();
            }
        }
    }

}
