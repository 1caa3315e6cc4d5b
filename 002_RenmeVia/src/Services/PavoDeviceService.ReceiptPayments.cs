/*
 * Settles order payments through a Pavo payment device and keeps the local order, payment and sale
 * tables in line with what the device reports. An order's pending payment rows are loaded,
 * stripped of discounts into a receipt plan, and either sent to the device directly or, on the
 * offline path, stored as a pending record, removed from the order and passed to a background task
 * that starts the device payment later and restores the rows once the device reports capture.
 * Reconciliation asks the device about an earlier sale and settles the order's pending rows in one
 * transaction only when capture is confirmed. Device work is serialized per POS through the shared
 * DeviceLocks semaphores, and reconciliation saves the advanced sequence number after its device
 * queries.
 */
using System.Globalization;
using System.Collections.Concurrent;
using System.Net.Sockets;
using System.Text;
using MySqlConnector;
using RenmeVia.Data;
using RenmeVia.Models;


namespace RenmeVia.Services;

public sealed partial class PavoDeviceService
{
    /// <summary>
    /// Asks the device for the authoritative result of a pending sale and only then touches local
    /// tables; if it confirms capture the in-flight flags are cleared, the order's pending payment
    /// rows are linked to the sale and marked paid, and the order state is refreshed.
    /// </summary>
    public async Task<PavoDevicePendingReconcileResponse> ReconcileDevicePendingSaleAsync(
        PavoDevicePendingReconcileRequest request,
        CancellationToken cancellationToken)
    {
        // A null request or blank LocalSaleId is rejected here, before any database connection is
        // opened.
        var localSaleId = (request?.LocalSaleId ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(localSaleId))
            throw new InvalidOperationException("Pavo satisini dogrulamak icin LocalSaleId gerekir.");

        await using var connection = DatabaseHelper.GetConnection();
        await connection.OpenAsync(cancellationToken);

        // A sale without a linked POS cannot be checked, because the POS record supplies the
        // device connection and the lock key.
        var persistedSale = await LoadPersistedSaleAsync(connection, localSaleId, cancellationToken);
        if (persistedSale is null)
            throw new InvalidOperationException("Pavo satis kaydi bulunamadi.");
        if (string.IsNullOrWhiteSpace(persistedSale.PosId))
            throw new InvalidOperationException("Pavo dogrulamasi icin bagli POS kaydi bulunamadi.");

        // Sales on the test printer return their stored status unchanged, without taking the
        // device lock or contacting the device.
        if (await IsTestSimulatedSaleAsync(connection, persistedSale.PosId, cancellationToken))
        {
            return new PavoDevicePendingReconcileResponse
            {
                Reconciled = false,
                Message = "Test (FisYazici) satisi cihazdan dogrulanamaz.",
                StatusId = persistedSale.StatusId,
                StatusText = GetSaleStatusText(persistedSale.StatusId)
            };
        }

        // Every caller for the same PosId waits on the one semaphore stored in DeviceLocks, so
        // only one reconcile or drain talks to a given device at a time.
        var deviceLock = DeviceLocks.GetOrAdd(persistedSale.PosId, _ => new SemaphoreSlim(1, 1));
        await deviceLock.WaitAsync(cancellationToken);
        // Declared outside the try so the finally block can tell whether the POS loaded; if
        // LoadPosAsync throws, no sequence number is written back.
        PavoPosConfig? pos = null;
        PavoSequenceCursor? sequenceCursor = null;
        try
        {
            pos = await LoadPosAsync(connection, persistedSale.PosId, cancellationToken);
            sequenceCursor = new PavoSequenceCursor(pos.Sequence);

            PavoPaymentResult result;
            // A stored sale number lets the device be queried for that exact sale; without one the
            // lookup falls back to the order number.
            if (!string.IsNullOrWhiteSpace(persistedSale.SaleNumber))
            {
                result = await QueryPendingSaleWithRetryAsync(
                    pos, persistedSale.SaleNumber, sequenceCursor, cancellationToken);
            }
            else
            {
                result = await QuerySaleResultWithRetryAsync(
                    pos, persistedSale.OrderNo, sequenceCursor, cancellationToken);
            }

            // A captured status alone is not enough: the successfully paid amount must also cover
            // the sale, as DoesSuccessfulPaymentCoverSale decides.
            var confirmed =
                IsPaymentCapturedStatus(result.StatusId)
                && DoesSuccessfulPaymentCoverSale(result);

            // Returning here leaves every local table untouched; the rejection detail is appended
            // when the builder yields one and dropped when it returns null.
            if (!confirmed)
            {
                return new PavoDevicePendingReconcileResponse
                {
                    Reconciled = false,
                    Message =
                        "Cihaz bu satis icin tahsilat dogrulamadi; yerel kayitlar degistirilmedi. "
                        + (BuildPavoPaymentRejectedMessage(result, true) ?? string.Empty).Trim(),
                    StatusId = result.StatusId,
                    StatusText = GetSaleStatusText(result.StatusId)
                };
            }

            var confirmedCount = 0;
            // The sale update, payment settlement, order refresh and paid-flag read form one unit;
            // if any step throws, the transaction is disposed without a commit and rolled back.
            var transaction = await connection.BeginTransactionAsync(cancellationToken);
            bool orderClosed;
            try
            {
                // Clears the in-flight, cancel-requested and suspended flags together with the
                // last error; the COALESCE calls keep the stored sale number and UID whenever the
                // bound value is NULL.
                await using (var saleCommand = new MySqlCommand(@"UPDATE pavo_satis
SET Pavo_StatusId = @statusId,
    Pavo_SaleNumber = COALESCE(@saleNumber, Pavo_SaleNumber),
    Pavo_SaleUid = COALESCE(@saleUid, Pavo_SaleUid),
    Pavo_IsInFlightSale = 0,
    Pavo_CancelRequested = 0,
    Pavo_IsSuspendedSale = 0,
    Son_Hata_Kodu = NULL,
    Son_Hata_Mesaji = NULL,
    Guncelleme_Zamani = @now
WHERE Pavo_Satis_UUID = @saleGroupId;", connection, transaction))
                {
                    // Falls back to the stored status when the device result carries none.
                    saleCommand.Parameters.AddWithValue("@statusId", result.StatusId ?? persistedSale.StatusId);
                    saleCommand.Parameters.AddWithValue("@saleNumber", DbString(result.SaleNumber));
                    saleCommand.Parameters.AddWithValue("@saleUid", DbString(result.SaleUid));
                    saleCommand.Parameters.AddWithValue("@now", DateTime.Now);
                    saleCommand.Parameters.AddWithValue("@saleGroupId", persistedSale.SaleGroupId);
                    await saleCommand.ExecuteNonQueryAsync(cancellationToken);
                }

                // Only the amount actually confirmed by the device may settle rows.
                var confirmedAmount = result.SuccessfulPaymentAmount ?? 0m;

                // All-or-nothing: rows are settled only when the sum of every pending non-discount
                // row fits inside the confirmed amount. Example: pending rows 40.00 and 60.00 with
                // 100.00 confirmed gives 100.00 <= 100.009, so both rows change; with 99.00
                // confirmed, no row changes and confirmedCount stays 0. Odeme_Kontrol 1 marks a
                // pending row and 0 a settled one.
                await using (var paymentCommand = new MySqlCommand(@"UPDATE siparis_odeme o
SET o.Pavo_Satis_UUID = @saleGroupId,
    o.Odeme_Kontrol = 0,
    o.Fis_Yazildi = 1
WHERE o.Siparis_UUID = @orderId
  AND COALESCE(o.Odeme_Kontrol, 0) = 1
  AND NOT (
      o.Odeme_Tipi IN ('Indirim', 'Indirim%')
      OR COALESCE(o.Aciklama, '') = @discountNoteMarker
      OR COALESCE(o.Aciklama, '') LIKE @discountPercentPrefix
  )
  AND (
      SELECT COALESCE(SUM(x.Tutar), 0)
      FROM siparis_odeme x
      WHERE x.Siparis_UUID = @orderId
        AND COALESCE(x.Odeme_Kontrol, 0) = 1
        AND NOT (
            x.Odeme_Tipi IN ('Indirim', 'Indirim%')
            OR COALESCE(x.Aciklama, '') = @discountNoteMarker
            OR COALESCE(x.Aciklama, '') LIKE @discountPercentPrefix
        )
  ) <= @confirmedAmount + 0.009;", connection, transaction))
                {
                    paymentCommand.Parameters.AddWithValue("@saleGroupId", persistedSale.SaleGroupId);
                    paymentCommand.Parameters.AddWithValue("@orderId", persistedSale.OrderId);
                    paymentCommand.Parameters.AddWithValue("@discountNoteMarker", DiscountNoteMarker);
                    // The prefix gets a trailing % so LIKE matches any note that starts with it.
                    paymentCommand.Parameters.AddWithValue("@discountPercentPrefix", DiscountPercentNotePrefix + "%");
                    paymentCommand.Parameters.AddWithValue("@confirmedAmount", confirmedAmount);
                    // The affected-row count chooses the result message below.
                    confirmedCount = await paymentCommand.ExecuteNonQueryAsync(cancellationToken);
                }

                // Runs inside the same transaction after the rows are settled, so the Odendi value
                // read next reflects them.
                await RefreshOrderPaymentStateAsync(
                    connection, transaction, persistedSale.OrderId, fisYazildi: true, cancellationToken);

                await using (var orderPaidCommand = new MySqlCommand(
                    "SELECT COALESCE(Odendi, 0) FROM siparis WHERE Siparis_UUID = @id LIMIT 1;",
                    connection,
                    transaction))
                {
                    orderPaidCommand.Parameters.AddWithValue("@id", persistedSale.OrderId);
                    var paidValue = await orderPaidCommand.ExecuteScalarAsync(cancellationToken);
                    // A missing order row reads as null and counts as not closed.
                    orderClosed = paidValue is not null
                        && Convert.ToInt32(paidValue) == 1;
                }

                await transaction.CommitAsync(cancellationToken);
            }
            finally
            {
                await transaction.DisposeAsync();
            }

            // Reached only after a successful commit, so a sync push is never requested for
            // rolled-back changes.
            _sync.TriggerPushSoon();

            var message = confirmedCount > 0
                ? $"Cihaz tahsilati dogruladi. {confirmedCount} odeme satiri bu satisa baglanip tahsil edildi olarak isaretlendi."
                : "Cihaz tahsilati dogruladi; bu adisyonda onaylanacak bekleyen odeme bulunamadi.";
            // Example: two rows settled with a balance left gives the "left open" suffix; when the
            // order closed, the closed suffix is added even if no row was settled here.
            if (confirmedCount > 0 && !orderClosed)
                message += " Adisyonda kalan bakiye oldugu icin acik birakildi.";
            else if (orderClosed)
                message += " Adisyon kapatildi.";

            return new PavoDevicePendingReconcileResponse
            {
                Reconciled = true,
                Message = message,
                StatusId = result.StatusId,
                StatusText = GetSaleStatusText(result.StatusId),
                ConfirmedPaymentCount = confirmedCount,
                OrderClosed = orderClosed
            };
        }
        finally
        {
            try
            {
                // Runs on success, early return, exception or cancellation; CancellationToken.None
                // lets the sequence numbers used by the queries be saved even after the caller
                // cancels.
                if (pos is not null && sequenceCursor is not null)
                    await AdvanceSequenceAsync(connection, pos.Id, sequenceCursor.NextSequence, CancellationToken.None);
            }
            finally
            {
                // Sits in an inner finally so the device lock is released even when saving the
                // sequence throws.
                deviceLock.Release();
            }
        }
    }

    /// <summary>
    /// Runs a maintenance operation on a Pavo device; drain operations are serialized per device lock.
    /// </summary>
    public async Task<PavoDeviceMaintenanceResponse> RunDeviceMaintenanceAsync(
        PavoDeviceMaintenanceRequest request,
        CancellationToken cancellationToken)
    {
        // Trimmed and lower-cased so "PerformEod" and "performeod" match; a null request yields an
        // empty action, which later falls to the default case.
        var operation = (request?.Action ?? string.Empty).Trim().ToLowerInvariant();
        // The terminal actions PrintController sets (refresh-terminal, perform-eod) run on the Pavo
        // maintenance path, which also picks the default POS when none is given.
        if (operation is "updateterminaldata" or "performeod")
            return await ExecuteDeviceMaintenanceAsync(request!, cancellationToken);
        // Every other action needs an explicit PosId; the two actions above return before this
        // check.
        var posId = (request?.PosId ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(posId))
            throw new InvalidOperationException("Cihaz bakimi icin PosId gerekir.");

        await using var connection = DatabaseHelper.GetConnection();
        await connection.OpenAsync(cancellationToken);

        var pos = await LoadPosAsync(connection, posId, cancellationToken);

        switch (operation)
        {
            case "query":
                // A query runs without the device lock, so it can proceed while a drain holds it.
                return await ExecuteMaintenanceQueryAsync(pos, cancellationToken);
            case "drain":
            case "drain_trayremove":
            {
                // Both drain variants share the per-device semaphore with reconciliation.
                var deviceLock = DeviceLocks.GetOrAdd(posId, _ => new SemaphoreSlim(1, 1));
                await deviceLock.WaitAsync(cancellationToken);
                try
                {
                    return await ExecuteDeviceMaintenanceAsync(
                        connection,
                        pos,
                        operation,
                        request!.CoilId,
                        cancellationToken);
                }
                finally
                {
                    deviceLock.Release();
                }
            }
            default:
                // Thrown only after the POS has been loaded, so an unknown POS fails first with
                // whatever LoadPosAsync raises.
                throw new InvalidOperationException("Geçersiz cihaz bakim operasyonu.");
        }
    }

    private static async Task<decimal> ComputeRemainingAmountAsync(MySqlConnection connection, string orderId, CancellationToken cancellationToken)
    {
        // Remaining balance is line totals minus confirmed non-discount payments. Discount rows are
        // excluded here and counted separately by callers. Example: lines 100.00 and a 30.00 paid
        // row leave 70.00.
        const string sql = @"
SELECT
    COALESCE((SELECT SUM(s.Tutar) FROM siparis_detay s WHERE s.Siparis_UUID = @id), 0) -
    COALESCE((
        SELECT SUM(o.Tutar)
        FROM siparis_odeme o
        WHERE o.Siparis_UUID = @id
          AND COALESCE(o.Odeme_Kontrol, 0) = 0
          AND NOT (
              o.Odeme_Tipi IN ('Indirim', 'Indirim%')
              OR COALESCE(o.Aciklama, '') = @discountNoteMarker OR COALESCE(o.Aciklama, '') LIKE @discountPercentPrefix
          )
    ), 0);";

        await using var command = new MySqlCommand(sql, connection);
        command.Parameters.AddWithValue("@id", orderId);
        command.Parameters.AddWithValue("@discountNoteMarker", DiscountNoteMarker);
        command.Parameters.AddWithValue("@discountPercentPrefix", DiscountPercentNotePrefix + "%");
        var value = await command.ExecuteScalarAsync(cancellationToken);
        // No result yields 0; otherwise the value is rounded to two decimals, and it can be
        // negative when settled payments exceed the line totals.
        return value is null or DBNull ? 0m : decimal.Round(Convert.ToDecimal(value), 2);
    }

    private static async Task<string?> LoadDefaultPosIdAsync(MySqlConnection connection, CancellationToken cancellationToken)
    {
        // Takes the default POS from the newest print_settings row by atTime.
        await using var command = new MySqlCommand(@"SELECT Varsayilan_Pos_UUID
FROM print_settings
ORDER BY atTime DESC
LIMIT 1;", connection);

        var value = await command.ExecuteScalarAsync(cancellationToken);
        if (value is null or DBNull)
            return null;

        // A missing row, NULL column or blank value all give null.
        var posId = Convert.ToString(value, CultureInfo.InvariantCulture)?.Trim();
        return string.IsNullOrWhiteSpace(posId) ? null : posId;
    }

    /// <summary>
    /// Only a trimmed, case-insensitive "offline" gives "offline"; null, blank or any other text
    /// gives "online".
    /// </summary>
    private static string NormalizePaymentMode(string? paymentMode) =>
        string.Equals(paymentMode?.Trim(), "offline", StringComparison.OrdinalIgnoreCase)
            ? "offline"
            : "online";

    private async Task<List<LocalReceiptPayment>> LoadLocalReceiptPaymentsAsync(
        MySqlConnection connection,
        string orderId,
        IReadOnlyList<string>? paymentIds,
        CancellationToken cancellationToken)
    {
        var payments = new List<LocalReceiptPayment>();
        // Selects pending rows only; discount rows are kept here so callers can total them
        // separately.
        var sql = new StringBuilder(@"SELECT Siparis_Odeme_UUID, Odeme_Tarih, Odeme_Tipi, Tutar, Pos_UUID, COALESCE(Aciklama, '') AS Aciklama
FROM siparis_odeme
WHERE Siparis_UUID = @id
    AND COALESCE(Odeme_Kontrol, 0) = 1");
        // A null or empty id list selects every pending row of the order.
        if (paymentIds is not null && paymentIds.Count > 0)
        {
            sql.Append(" AND Siparis_Odeme_UUID IN (");
            for (var i = 0; i < paymentIds.Count; i++)
            {
                if (i > 0)
                    sql.Append(',');
                // Example: two ids produce " AND Siparis_Odeme_UUID IN (@pid0,@pid1)", each id
                // bound as its own parameter rather than spliced into the SQL.
                sql.Append($"@pid{i}");
            }
            sql.Append(')');
        }

        // Ordering by date and then id keeps the list stable, which fixes which payment comes
        // first in later plans.
        sql.Append(@"
ORDER BY Odeme_Tarih ASC, Siparis_Odeme_UUID ASC;");

        await using var command = new MySqlCommand(sql.ToString(), connection);
        command.Parameters.AddWithValue("@id", orderId);
        if (paymentIds is not null && paymentIds.Count > 0)
        {
            for (var i = 0; i < paymentIds.Count; i++)
                command.Parameters.AddWithValue($"@pid{i}", paymentIds[i]);
        }

        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        // Pos_UUID may be NULL, and reading a NULL column as a string fails, so it is checked by
        // ordinal first.
        var posOrdinal = reader.GetOrdinal("Pos_UUID");
        while (await reader.ReadAsync(cancellationToken))
        {
            var paymentType = reader.GetString("Odeme_Tipi").Trim();
            var note = reader.GetString("Aciklama").Trim();
            var amount = reader.GetDecimal("Tutar");
            // Zero or negative rows are dropped, so a table holding only such rows also ends in
            // the empty-table error below.
            if (amount <= 0m)
                continue;
            var localPosId = reader.IsDBNull(posOrdinal) ? null : reader.GetString("Pos_UUID").Trim();
            payments.Add(new LocalReceiptPayment(
                reader.GetString("Siparis_Odeme_UUID").Trim(),
                reader.GetDateTime("Odeme_Tarih"),
                paymentType,
                decimal.Round(amount, 2),
                string.IsNullOrWhiteSpace(localPosId) ? null : localPosId,
                note));
        }

        if (payments.Count == 0)
            throw new InvalidOperationException("Odeme tablosu bos. Once tahsilat ekranindaki tabloyu hazirlayin.");

        return payments;
    }

    private static PavoReceiptPlan BuildReceiptPlan(IReadOnlyList<LocalReceiptPayment> localPayments)
    {
        // Input order is preserved, so payments[0] is the earliest non-discount row.
        var payments = new List<PavoReceiptPayment>();
        foreach (var local in localPayments)
        {
            if (local.Amount <= 0m || IsDiscountPayment(local.PaymentType, local.Note))
                continue;

            payments.Add(new PavoReceiptPayment(
                local.PaymentId,
                local.PaymentDate,
                local.Amount,
                IsCashPayment(local.PaymentType),
                local.PaymentType,
                local.PosId,
                local.Note));
        }
        // Also thrown when every row is a discount.
        if (payments.Count == 0)
            throw new InvalidOperationException("Pavo icin gonderilecek odeme satiri bulunamadi.");
        return new PavoReceiptPlan(payments);
    }

    private static bool IsDiscountPayment(string? paymentType, string? note)
    {
        var type = (paymentType ?? string.Empty).Trim();
        var description = (note ?? string.Empty).Trim();
        // Applies the same four tests as the SQL NOT (...) discount filters; the two must change
        // together or totals and settled rows will disagree.
        return type.Equals("Indirim", StringComparison.OrdinalIgnoreCase)
            || type.Equals("Indirim%", StringComparison.OrdinalIgnoreCase)
            || description.Equals(DiscountNoteMarker, StringComparison.OrdinalIgnoreCase)
            || description.StartsWith(DiscountPercentNotePrefix, StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsCashPayment(string? paymentType) =>
        (paymentType ?? string.Empty).Trim().Equals("Nakit", StringComparison.OrdinalIgnoreCase);

    private static int GetPavoPaymentMediator(PavoReceiptPayment payment) =>
        GetPavoPaymentMediator(payment, null);

    private static int GetPavoPaymentMediator(PavoReceiptPayment payment, int? cardPaymentMediator)
    {
        // Cash maps to mediator 1.
        if (payment.IsCash)
            return 1;

        var type = (payment.PaymentType ?? string.Empty).Trim().ToUpperInvariant();
        // Only "NAKIT" yields 1; the listed card names and every other type alike resolve to the
        // supplied card mediator or 2. Example: "Yemek Karti" with no override gives 2.
        return type switch
        {
            "NAKIT" => 1,
            "KART" or "KREDI KARTI" or "KREDİ KARTI" or "BANKA KARTI" or "KREDI KARTİ" or "POS" =>
                cardPaymentMediator ?? 2,
            _ => cardPaymentMediator ?? 2,
        };
    }

    private async Task<PavoPaymentResult> StartReceiptPaymentAsync(
        MySqlConnection connection,
        string orderId,
        string? paymentId,
        IReadOnlyList<LocalReceiptPayment> localPayments,
        IReadOnlyList<PavoReceiptPayment> payments,
        string posId,
        IReadOnlyList<DetailQuantityItem>? detailQuantities,
        InvoiceCustomerInfo? invoiceCustomer,
        CancellationToken cancellationToken)
    {
        var pos = await LoadPosAsync(connection, posId, cancellationToken);

        // The cursor starts at the POS's stored sequence and is passed to the payment call.
        var sequenceCursor = new PavoSequenceCursor(pos.Sequence);
        var saleNumber = BuildSaleNumber(pos.SimulatedAmount);
        var activeCustomer = await LoadActivePosCustomerProfileAsync(connection, cancellationToken);
        var receiptRequest = BuildReceiptRequest(
            pos,
            payments,
            saleNumber,
            activeCustomer,
            detailQuantities,
            hasServerInvoice: invoiceCustomer is not null);

        // Close automatically only when this receipt plus the discounts covers everything still
        // unpaid on the order; otherwise the order stays open for the remaining balance.
        bool closeOrder;
        {
            // Example: 100.00 remaining, receipt 80.00 and discounts 20.00 gives 100.009 >=
            // 100.00, so the order closes; with receipt 70.00 it stays open. The remaining amount
            // counts only settled rows, so these pending ones are not yet subtracted.
            var receiptTotal = payments.Sum(payment => payment.Amount);
            var discountTotal = localPayments.Where(p => IsDiscountPayment(p.PaymentType, p.Note)).Sum(p => p.Amount);
            var remainingBeforePayment = await ComputeRemainingAmountAsync(connection, orderId, cancellationToken);
            closeOrder = receiptTotal + discountTotal + 0.009m >= remainingBeforePayment;
        }

        var startMessage = closeOrder
            ? null
            : "Kismi tahsilat olarak isleniyor; adisyon acik kalacak ve bakiye yerel POS ile odenebilir.";

        // A blank payment id is replaced with a fresh GUID so PartnerRef always has both parts.
        var effectivePaymentId = string.IsNullOrWhiteSpace(paymentId) ? Guid.NewGuid().ToString() : paymentId.Trim();

        // PartnerRef joins order and payment id with '|', and the transaction type follows the
        // first non-discount payment only.
        var dialog = new PavoPaymentDialog
        {
            PartnerRef = $"{orderId}|{effectivePaymentId}",
            TransactionType = GetPavoPaymentMediator(payments[0]),
            OrderId = orderId,
            PaymentId = effectivePaymentId,
            PosId = posId,
            SaleNumber = saleNumber,
            ClosePartnerOrderIfFullyPaid = closeOrder,
            Receipt = receiptRequest,
            InvoiceCustomer = invoiceCustomer,
            LocalPayments = localPayments,
        };

        // The partial-payment notice is attached only when the order stays open.
        return WithStartMessage(
            await StartPaymentAsync(pos, dialog, sequenceCursor, cancellationToken),
            startMessage);
    }

    private async Task<PavoPaymentResult> StartOfflineReceiptPaymentAsync(
        MySqlConnection connection,
        string orderId,
        IReadOnlyList<LocalReceiptPayment> localPayments,
        IReadOnlyList<PavoReceiptPayment> payments,
        string posId,
        IReadOnlyList<DetailQuantityItem>? detailQuantities,
        InvoiceCustomerInfo? invoiceCustomer,
        CancellationToken cancellationToken)
    {
        // The pending id is created first because it keys both the stored pending record and the
        // later background run.
        var pendingPaymentId = Guid.NewGuid().ToString();
        var pos = await LoadPosAsync(connection, posId, cancellationToken);

        var saleContext = await LoadSaleContextAsync(connection, orderId, pendingPaymentId, payments, pos.ReceiptWidth, detailQuantities, invoiceCustomer, cancellationToken);
        var paymentTotal = localPayments.Where(payment => !IsDiscountPayment(payment.PaymentType, payment.Note)).Sum(payment => payment.Amount);
        var discountTotal = localPayments.Where(payment => IsDiscountPayment(payment.PaymentType, payment.Note)).Sum(payment => payment.Amount);
        // Without sale items the bill total falls back to payments plus discounts.
        var adisyonTotal = saleContext.Items.Count > 0 ? saleContext.Items.Sum(item => item.Total) : paymentTotal + discountTotal;

        // The payload copies every local row, discounts included, so the rows can be rebuilt after
        // they are deleted below.
        var payload = new PendingOfflinePaymentPayload
        {
            OrderId = orderId,
            PosId = posId,
            Payments = localPayments.Select(payment => new PendingOfflineLocalPayment
            {
                PaymentId = payment.PaymentId,
                PaymentDate = payment.PaymentDate,
                PaymentType = payment.PaymentType,
                Amount = payment.Amount,
                PosId = payment.PosId,
                Note = payment.Note,
            }).ToList(),
            DetailQuantities = detailQuantities?.Select(item => new DetailQuantityItem
            {
                DetailId = item.DetailId,
                Quantity = item.Quantity,
            }).ToList() ?? new List<DetailQuantityItem>(),
            InvoiceCustomer = invoiceCustomer,
        };

        // Storing the pending record, deleting the local rows and refreshing the order state
        // commit together; a failure leaves neither the record nor the deletions.
        var transaction = await connection.BeginTransactionAsync(cancellationToken);
        try
        {
            await InsertPendingOfflinePaymentAsync(
                connection,
                transaction,
                pendingPaymentId,
                saleContext,
                adisyonTotal,
                paymentTotal,
                discountTotal,
                payload,
                cancellationToken);

            // Deletes every loaded row id, discount rows included, since the payload holds them
            // all.
            await DeleteReceiptPaymentsAsync(
                connection,
                transaction,
                localPayments.Select(payment => payment.PaymentId).ToList(),
                cancellationToken);
            await RefreshOrderPaymentStateAsync(
                connection,
                transaction,
                orderId,
                fisYazildi: true,
                cancellationToken);

            await transaction.CommitAsync(cancellationToken);
        }
        finally
        {
            await transaction.DisposeAsync();
        }

        _sync.TriggerPushSoon();

        // Queued only after the commit, so the background run can find the pending record it
        // updates and reloads.
        QueuePendingOfflinePayment(
            orderId,
            pendingPaymentId,
            posId,
            localPayments.ToList(),
            payments.ToList(),
            // clone request-bound items for background processing
            detailQuantities?.Select(item => new DetailQuantityItem { DetailId = item.DetailId, Quantity = item.Quantity }).ToList(),
            invoiceCustomer);

        // No device result exists yet; the caller gets the pending id and PendingOffline set to
        // true.
        return new PavoPaymentResult(
            null,
            null,
            null,
            null,
            "Offline Pavo istegi kuyruga alindi.",
            null,
            null,
            null,
            null,
            pendingPaymentId,
            null,
            null,
            null,
            PendingOffline: true);
    }

    private void QueuePendingOfflinePayment(
        string orderId,
        string paymentId,
        string posId,
        IReadOnlyList<LocalReceiptPayment> localPayments,
        IReadOnlyList<PavoReceiptPayment> payments,
        IReadOnlyList<DetailQuantityItem>? detailQuantities,
        InvoiceCustomerInfo? invoiceCustomer)
    {
        // Fire-and-forget work with CancellationToken.None, so it continues after the originating
        // request ends.
        _ = Task.Run(async () =>
        {
            try
            {
                await ProcessPendingOfflinePaymentAsync(
                    orderId,
                    paymentId,
                    posId,
                    localPayments,
                    payments,
                    detailQuantities,
                    invoiceCustomer,
                    CancellationToken.None);
            }
            catch (Exception ex)
            {
                // Any failure is logged and the pending record marked failed.
                _logger.LogError(ex, "Pending offline Pavo islemi basarisiz oldu. OdemeUUID={PaymentId}", paymentId);
                await MarkPendingOfflinePaymentFailedAsync(paymentId, CancellationToken.None);
            }
        });
    }

    private async Task ProcessPendingOfflinePaymentAsync(
        string orderId,
        string paymentId,
        string posId,
        IReadOnlyList<LocalReceiptPayment> localPayments,
        IReadOnlyList<PavoReceiptPayment> payments,
        IReadOnlyList<DetailQuantityItem>? detailQuantities,
        InvoiceCustomerInfo? invoiceCustomer,
        CancellationToken cancellationToken)
    {
        // Opens its own connection because it runs after the request's connection has been
        // disposed.
        await using var connection = DatabaseHelper.GetConnection();
        await connection.OpenAsync(cancellationToken);

        // The pending id is reused as the payment id, so PartnerRef carries the same id stored in
        // the pending record.
        var result = await StartReceiptPaymentAsync(connection, orderId, paymentId, localPayments, payments, posId, detailQuantities, invoiceCustomer, cancellationToken);
        await UpdatePendingOfflinePaymentAsync(connection, paymentId, result, cancellationToken);

        // When the device did not capture the payment, only the recorded result changes and the
        // deleted rows stay removed.
        if (!IsPaymentCapturedStatus(result.StatusId))
            return;

        // The payload is reread from the stored record; a missing record or unparsable payload
        // means no rows are restored.
        var row = await LoadPendingOfflineRowAsync(connection, paymentId, cancellationToken);
        var payload = row is null ? null : ParsePendingOfflinePayload(row.PayloadJson);
        if (payload is null)
            return;

        await EnsurePendingLocalPaymentsRestoredAsync(connection, paymentId, payload, cancellationToken);
    }
}
