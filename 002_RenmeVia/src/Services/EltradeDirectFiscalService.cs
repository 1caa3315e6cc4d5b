/*
 * Prints a fiscal receipt for an order on an Eltrade A3 device attached by serial port, then marks
 * the order's pending payment rows as settled. StartReceiptOnlyAsync loads the POS settings, order
 * header, pending payments and items from MySQL, checks that they agree in BuildReceiptPlan, and
 * then runs a fixed command sequence in ExecuteDirectFiscalReceipt while holding a semaphore for
 * that COM port. Each device command goes through the nested EltradeFiscalProtocolClient, which
 * frames, checksums, sends and retries packets and turns the reply status bytes into log text or
 * errors. Payments are confirmed and the order's paid state refreshed in one transaction only
 * after the device session succeeds. Any attempt that gets past loading and planning is then
 * written, best effort, to eltrade_fis together with a readable command log.
 */
using System.IO.Ports;
using System.Collections.Concurrent;
using System.Globalization;
using System.Text;
using System.Text.Json;
using MySqlConnector;
using RenmeVia.Data;
using RenmeVia.Models;

namespace RenmeVia.Services;

/// <summary>
/// The service holds no per-call state, so one instance can serve concurrent requests. Concurrent
/// use of the same serial port is kept apart by the static PortLocks map.
/// </summary>
public sealed class EltradeDirectFiscalService
{
    private const int DefaultBaudRate = 115200;
    /// <summary>
    /// Every POS config gets this timeout, giving 20000 ms. It is the write timeout and the overall
    /// read deadline for each response packet.
    /// </summary>
    private const int DefaultTimeoutSeconds = 20;
    /// <summary>
    /// Used when Logical_Yazici_No is missing or outside 1..8. It is also the placeholder group on
    /// freshly loaded items before BuildReceiptPlan replaces it with the POS value.
    /// </summary>
    private const int DefaultTaxGroup = 2;
    /// <summary>
    /// Null, blank or "PrintServerHttp" modes in the pos table are mapped to this value. Any other
    /// stored mode is rejected.
    /// </summary>
    private const string DefaultIntegrationMode = "DirectFiscalProtocol";
    /// <summary>
    /// A payment row whose note equals this marker counts as a discount, not a tender. The same
    /// marker is also recognized in SQL by ComputeRemainingAmountAsync.
    /// </summary>
    private const string DiscountNoteMarker = "__DISCOUNT__";
    /// <summary>
    /// Notes starting with this prefix also mark a discount row. ComputeRemainingAmountAsync
    /// matches it with LIKE by appending "%".
    /// </summary>
    private const string DiscountPercentNotePrefix = "__DISCOUNT_PERCENT__:";
    /// <summary>
    /// Static and keyed case-insensitively by port name, so "com5" and "COM5" share one semaphore
    /// across all instances. Entries are created on first use and kept for the life of the process.
    /// </summary>
    private static readonly ConcurrentDictionary<string, SemaphoreSlim> PortLocks = new(StringComparer.OrdinalIgnoreCase);
    private readonly ILogger<EltradeDirectFiscalService> _logger;
    private readonly CatalogSyncService _sync;

    /// <summary>
    /// Windows-1251 is not built into .NET Core and later. Without registering the code-pages
    /// provider, Encoding.GetEncoding(1251) in GetDirectFiscalEncoding would throw.
    /// </summary>
    static EltradeDirectFiscalService()
    {
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
    }

    public EltradeDirectFiscalService(
        ILogger<EltradeDirectFiscalService> logger,
        CatalogSyncService sync)
    {
        _logger = logger;
        _sync = sync;
    }

    /// <summary>
    /// Returns a response with the remaining balance only after the device accepted the
    /// close-receipt command. Validation and planning errors throw before any attempt row is
    /// written, while failures from the device step onward are recorded and rethrown as
    /// InvalidOperationException.
    /// </summary>
    public async Task<PrintOperationResponse> StartReceiptOnlyAsync(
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
            throw new InvalidOperationException("Eltrade fiscal fis gonderimi icin siparis kimligi gereklidir.");
        }

        // Offline collection and invoiced receipts are rejected before the database is touched.
        if (string.Equals(paymentMode?.Trim(), "offline", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("Eltrade A3 direct fiscal icin offline tahsilat desteklenmiyor.");
        }

        if (invoiceCustomer is not null)
        {
            throw new InvalidOperationException("Eltrade A3 faturali tahsilat akisi henuz hazir degil.");
        }

        // Zero or negative amounts are treated as if no amount had been given; requestedAmount is
        // not used after this point.
        if (requestedAmount.HasValue && requestedAmount.Value <= 0m)
        {
            requestedAmount = null;
        }

        // This one connection is reused for the loads, the confirming transaction, the attempt log
        // and the final balance query.
        await using var connection = DatabaseHelper.GetConnection();
        await connection.OpenAsync(cancellationToken);

        var normalizedPosId = (selectedPosId ?? string.Empty).Trim();
        if (normalizedPosId.Length == 0)
        {
            throw new InvalidOperationException("Eltrade fiscal fis gonderimi icin secili POS gereklidir.");
        }

        var normalizedOrderId = orderId.Trim();
        // Passing null or an empty list for paymentIds or detailQuantities means all pending
        // payments and all order lines are used.
        var normalizedPaymentIds = NormalizePaymentIds(paymentIds);
        var normalizedDetailQuantities = NormalizeDetailQuantities(detailQuantities);
        var pos = await LoadPosAsync(connection, normalizedPosId, cancellationToken);
        var orderHeader = await LoadOrderHeaderAsync(connection, normalizedOrderId, cancellationToken);
        var localPayments = await LoadLocalReceiptPaymentsAsync(
            connection,
            normalizedOrderId,
            normalizedPaymentIds,
            cancellationToken);
        var items = await LoadOrderItemsAsync(
            connection,
            normalizedOrderId,
            normalizedDetailQuantities,
            cancellationToken);
        // BuildReceiptPlan throws if item total minus discounts does not match the tender total.
        // That happens before the try block, so such mismatches leave no attempt row.
        var receiptPlan = BuildReceiptPlan(orderHeader, pos, localPayments, items);
        // The attempt id is a fresh GUID per call, so each call writes its own eltrade_fis row and
        // its own detail rows.
        var attemptId = Guid.NewGuid().ToString();
        var requestName = BuildRequestFileName(orderHeader.OrderId);
        var requestBody = BuildRequestPreview(receiptPlan);
        // Stays null if the device step never ran, for example when waiting on the port lock is
        // cancelled. Yanit_Icerigi is then stored as NULL.
        DirectFiscalSessionResult? protocolResponse = null;

        _logger.LogInformation(
            "Eltrade direct fiscal receipt prepared for order {OrderId}, POS {PosId}, port {ComPort} at {BaudRate}.",
            orderHeader.OrderId,
            pos.Id,
            pos.ComPort,
            pos.BaudRate);

        try
        {
            // Only one receipt runs per COM port at a time. A second request for the same port
            // waits here until the first releases the semaphore.
            var portLock = PortLocks.GetOrAdd(pos.ComPort, static _ => new SemaphoreSlim(1, 1));
            await portLock.WaitAsync(cancellationToken);
            try
            {
                // The blocking serial I/O runs on a thread-pool thread. The token only prevents
                // the work from starting; once ExecuteDirectFiscalReceipt is running it goes on
                // until it finishes or times out.
                protocolResponse = await Task.Run(() => ExecuteDirectFiscalReceipt(
                    receiptPlan,
                    pos.ComPort,
                    pos.BaudRate,
                    pos.TimeoutMilliseconds), cancellationToken);
            }
            finally
            {
                portLock.Release();
            }

            // ExecuteDirectFiscalReceipt catches its own exceptions and reports them through
            // Success and ErrorMessage, so device failures are turned into an exception here.
            if (!protocolResponse.Success)
            {
                throw new InvalidOperationException(
                    protocolResponse.ErrorMessage ?? "Eltrade direct fiscal komut akisi basarisiz oldu.");
            }

            // By this point the receipt is already printed and closed on the device. A rollback
            // below only undoes the database updates.
            await using var transaction = await connection.BeginTransactionAsync(cancellationToken);
            try
            {
                await ConfirmLocalPaymentsAsync(
                    connection,
                    transaction,
                    localPayments.Select(payment => payment.PaymentId).ToList(),
                    cancellationToken);
                // Passing true lets the order be marked paid and closed when settled payments plus
                // manually closed amounts reach the order total.
                await RefreshOrderPaymentStateAsync(connection, transaction, orderHeader.OrderId, allowAutoCloseWhenSettled: true, cancellationToken);

                await transaction.CommitAsync(cancellationToken);
            }
            catch
            {
                await transaction.RollbackAsync(cancellationToken);
                throw;
            }

            // Runs outside the transaction and swallows its own errors, so a logging failure does
            // not undo a successful receipt.
            await TryPersistReceiptAttemptAsync(
                connection,
                attemptId,
                orderHeader.OrderId,
                pos.Id,
                requestName,
                requestBody,
                localPayments,
                receiptPlan.Items,
                receiptPlan.TotalAmount,
                protocolResponse,
                isSuccessful: true,
                errorMessage: null,
                cancellationToken);
        }
        catch (InvalidOperationException ex)
        {
            await TryPersistReceiptAttemptAsync(
                connection,
                attemptId,
                orderHeader.OrderId,
                pos.Id,
                requestName,
                requestBody,
                localPayments,
                receiptPlan.Items,
                receiptPlan.TotalAmount,
                protocolResponse,
                isSuccessful: false,
                errorMessage: ex.Message,
                cancellationToken);
            throw;
        }
        catch (Exception ex)
        {
            await TryPersistReceiptAttemptAsync(
                connection,
                attemptId,
                orderHeader.OrderId,
                pos.Id,
                requestName,
                requestBody,
                localPayments,
                receiptPlan.Items,
                receiptPlan.TotalAmount,
                protocolResponse,
                isSuccessful: false,
                errorMessage: ex.Message,
                cancellationToken);
            throw new InvalidOperationException("Eltrade A3 direct fiscal islemi tamamlanamadi.", ex);
        }

        // Reached only on full success, after commit and logging.
        _sync.TriggerPushSoon();
        // Read after the commit on the same connection, so it already sees the payments settled
        // above.
        var remainingAmount = await ComputeRemainingAmountAsync(connection, orderHeader.OrderId, cancellationToken);
        return new PrintOperationResponse
        {
            Message = $"Eltrade A3 fiscal fis basildi. UNP={receiptPlan.Unp}, COM={pos.ComPort}",
            PendingOffline = false,
            StatusId = 6,
            RemainingAmount = remainingAmount
        };
    }

    /// <summary>
    /// Drops blank ids, trims the rest and removes case-insensitive duplicates: [" a1", "A1", ""]
    /// becomes ["a1"]. An empty result becomes null, which means no payment filter.
    /// </summary>
    private static IReadOnlyList<string>? NormalizePaymentIds(IReadOnlyList<string>? paymentIds)
    {
        var normalized = paymentIds?
            .Where(id => !string.IsNullOrWhiteSpace(id))
            .Select(id => id.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        return normalized is { Count: > 0 } ? normalized : null;
    }

    /// <summary>
    /// Drops entries with a blank id or a quantity of zero or less, and rounds quantities to three
    /// decimals. Duplicate ids are kept here and summed later in LoadOrderItemsAsync.
    /// </summary>
    private static IReadOnlyList<DetailQuantityItem>? NormalizeDetailQuantities(IReadOnlyList<DetailQuantityItem>? detailQuantities)
    {
        var normalized = detailQuantities?
            .Where(item => !string.IsNullOrWhiteSpace(item.DetailId) && item.Quantity > 0m)
            .Select(item => new DetailQuantityItem
            {
                DetailId = item.DetailId.Trim(),
                Quantity = decimal.Round(item.Quantity, 3)
            })
            .ToList();

        return normalized is { Count: > 0 } ? normalized : null;
    }

    /// <summary>
    /// Only a non-deleted, active POS whose normalized brand is EltradeA3 and whose mode is direct
    /// protocol is accepted. The COM port is read from Pos_IP, the baud rate from Baglanti_Port and
    /// the tax group from Logical_Yazici_No.
    /// </summary>
    private async Task<EltradePosConfig> LoadPosAsync(
        MySqlConnection connection,
        string posId,
        CancellationToken cancellationToken)
    {
        const string sql =
"""
SELECT Pos_UUID, Gorunen_Adi, Makine_No, Pos_Marka, Entegrasyon_Modu, Pos_IP, Baglanti_Port, Logical_Yazici_No, Cihaz_Seri_No, Lisans_Referansi, Aktif
FROM pos
WHERE Pos_UUID = @id AND isDeleted = 0
LIMIT 1;
""";
        await using var command = new MySqlCommand(sql, connection);
        command.Parameters.AddWithValue("@id", posId);
        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        if (!await reader.ReadAsync(cancellationToken))
        {
            throw new InvalidOperationException("Eltrade tahsilati icin secilen POS bulunamadi.");
        }

        var paymentProvider = PaymentDeviceProviderCatalog.Normalize(
            reader.IsDBNull(reader.GetOrdinal("Pos_Marka")) ? "Pavo" : reader.GetString("Pos_Marka"));
        if (!paymentProvider.Equals("EltradeA3", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("Secilen POS Eltrade A3 olarak isaretli degil.");
        }

        if (!reader.GetBoolean("Aktif"))
        {
            throw new InvalidOperationException("Secilen Eltrade POS aktif degil.");
        }

        var integrationModeOrdinal = reader.GetOrdinal("Entegrasyon_Modu");
        var integrationMode = reader.IsDBNull(integrationModeOrdinal)
            ? DefaultIntegrationMode
            : reader.GetString("Entegrasyon_Modu").Trim();
        if (integrationMode.Length == 0 ||
            integrationMode.Equals("PrintServerHttp", StringComparison.OrdinalIgnoreCase))
        {
            integrationMode = DefaultIntegrationMode;
        }

        if (!integrationMode.Equals(DefaultIntegrationMode, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("Eltrade entegrasyon modu desteklenmiyor: " + integrationMode);
        }

        var comPort = NormalizeComPort(reader.IsDBNull(reader.GetOrdinal("Pos_IP")) ? string.Empty : reader.GetString("Pos_IP"));

        var baudOrdinal = reader.GetOrdinal("Baglanti_Port");
        // Null, zero or negative baud values fall back to 115200.
        var baudRate = reader.IsDBNull(baudOrdinal) ? DefaultBaudRate : reader.GetInt32("Baglanti_Port");
        if (baudRate <= 0)
        {
            baudRate = DefaultBaudRate;
        }

        var taxGroupOrdinal = reader.GetOrdinal("Logical_Yazici_No");
        var rawTaxGroup = reader.IsDBNull(taxGroupOrdinal) ? null : reader.GetString("Logical_Yazici_No").Trim();
        var taxGroup = ParseTaxGroup(rawTaxGroup);
        var serialOrdinal = reader.GetOrdinal("Cihaz_Seri_No");
        var licenseOrdinal = reader.GetOrdinal("Lisans_Referansi");

        // Display name, serial number and license reference are trimmed. The serial number is
        // later used to build the receipt's UNP.
        return new EltradePosConfig(
            reader.GetString("Pos_UUID").Trim(),
            reader.GetString("Gorunen_Adi").Trim(),
            comPort,
            baudRate,
            integrationMode,
            taxGroup,
            reader.IsDBNull(serialOrdinal) ? null : reader.GetString("Cihaz_Seri_No").Trim(),
            reader.IsDBNull(licenseOrdinal) ? null : reader.GetString("Lisans_Referansi").Trim(),
            TimeoutMilliseconds: DefaultTimeoutSeconds * 1000);
    }

    /// <summary>
    /// Accepts device paths starting with \\.\ unchanged. Otherwise it needs "COM" followed by
    /// digits: " com 5 " becomes "COM5", while "COM5a", "COM" or "USB1" throw.
    /// </summary>
    private static string NormalizeComPort(string rawValue)
    {
        var normalized = (rawValue ?? string.Empty).Trim();
        if (normalized.Length == 0)
        {
            throw new InvalidOperationException("Eltrade direct fiscal COM port bos. POS kaydinda COM5 gibi bir port girin.");
        }

        if (normalized.StartsWith(@"\\.\", StringComparison.Ordinal))
        {
            return normalized;
        }

        if (!normalized.StartsWith("COM", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("Eltrade COM port gecersiz: " + normalized + ". Ornek: COM5");
        }

        var suffix = normalized[3..].Trim();
        if (suffix.Length == 0 || suffix.Any(ch => !char.IsDigit(ch)))
        {
            throw new InvalidOperationException("Eltrade COM port gecersiz: " + normalized + ". Ornek: COM5");
        }

        return "COM" + suffix;
    }

    /// <summary>
    /// Parses with invariant culture and keeps only 1..8: "3" gives 3, while "9", "abc", blank or
    /// null give the default 2.
    /// </summary>
    private static int ParseTaxGroup(string? value)
    {
        if (int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed) && parsed is >= 1 and <= 8)
        {
            return parsed;
        }

        return DefaultTaxGroup;
    }

    /// <summary>
    /// Orders without a table get an empty table number from the COALESCE, and that suppresses the
    /// table free-text line on the receipt.
    /// </summary>
    private static async Task<OrderHeader> LoadOrderHeaderAsync(
        MySqlConnection connection,
        string orderId,
        CancellationToken cancellationToken)
    {
        const string sql =
"""
SELECT s.Siparis_UUID, s.Siparis_Tarih, COALESCE(m.Masa_No, '') AS Masa_No
FROM siparis s
LEFT JOIN masa m ON m.Masa_UUID = s.Masa_UUID
WHERE s.Siparis_UUID = @id
LIMIT 1;
""";
        await using var command = new MySqlCommand(sql, connection);
        command.Parameters.AddWithValue("@id", orderId);
        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        if (!await reader.ReadAsync(cancellationToken))
        {
            throw new InvalidOperationException("Siparis bulunamadi.");
        }

        return new OrderHeader(
            reader.GetString("Siparis_UUID").Trim(),
            reader.GetDateTime("Siparis_Tarih"),
            reader.GetString("Masa_No").Trim());
    }

    /// <summary>
    /// Loads only rows with Odeme_Kontrol = 1, which ConfirmLocalPaymentsAsync later sets to 0 once
    /// the receipt is printed. Rows with an amount of zero or less are skipped, and amounts are
    /// rounded to two decimals. If no row is left, it throws.
    /// </summary>
    private static async Task<List<LocalReceiptPayment>> LoadLocalReceiptPaymentsAsync(
        MySqlConnection connection,
        string orderId,
        IReadOnlyList<string>? paymentIds,
        CancellationToken cancellationToken)
    {
        var payments = new List<LocalReceiptPayment>();
        var sql = new StringBuilder(
            """
SELECT Siparis_Odeme_UUID, Odeme_Tarih, Odeme_Tipi, Tutar, Pos_UUID, COALESCE(Aciklama, '') AS Aciklama
FROM siparis_odeme
WHERE Siparis_UUID = @id
  AND COALESCE(Odeme_Kontrol, 0) = 1
""");

        // Each requested id gets its own parameter, @pid0, @pid1 and so on. For two ids the clause
        // becomes "AND Siparis_Odeme_UUID IN (@pid0,@pid1)".
        if (paymentIds is { Count: > 0 })
        {
            sql.Append(" AND Siparis_Odeme_UUID IN (");
            for (var index = 0; index < paymentIds.Count; index++)
            {
                if (index > 0)
                {
                    sql.Append(',');
                }

                sql.Append($"@pid{index}");
            }

            sql.Append(')');
        }

        // Ordering by date and then id gives a stable order. That order sets the sequence of the
        // 35h payment commands on the receipt.
        sql.Append(" ORDER BY Odeme_Tarih ASC, Siparis_Odeme_UUID ASC;");

        await using var command = new MySqlCommand(sql.ToString(), connection);
        command.Parameters.AddWithValue("@id", orderId);
        if (paymentIds is { Count: > 0 })
        {
            for (var index = 0; index < paymentIds.Count; index++)
            {
                command.Parameters.AddWithValue($"@pid{index}", paymentIds[index]);
            }
        }

        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        var posOrdinal = reader.GetOrdinal("Pos_UUID");
        while (await reader.ReadAsync(cancellationToken))
        {
            var amount = reader.GetDecimal("Tutar");
            if (amount <= 0)
            {
                continue;
            }

            payments.Add(new LocalReceiptPayment(
                reader.GetString("Siparis_Odeme_UUID").Trim(),
                reader.GetDateTime("Odeme_Tarih"),
                reader.GetString("Odeme_Tipi").Trim(),
                RoundMoney(amount),
                reader.IsDBNull(posOrdinal) ? null : reader.GetString("Pos_UUID").Trim(),
                reader.GetString("Aciklama").Trim()));
        }

        if (payments.Count == 0)
        {
            throw new InvalidOperationException("Odeme tablosu bos. Once tahsilat ekranindaki tabloyu hazirlayin.");
        }

        return payments;
    }

    /// <summary>
    /// With detail quantities it bills only the listed lines, at the requested quantities, and
    /// computes each total from the requested quantity times the unit price. Without them it bills
    /// every line with a positive Miktar, using the stored quantity and total. It throws if no item
    /// results.
    /// </summary>
    private static async Task<List<OrderItem>> LoadOrderItemsAsync(
        MySqlConnection connection,
        string orderId,
        IReadOnlyList<DetailQuantityItem>? detailQuantities,
        CancellationToken cancellationToken)
    {
        var items = new List<OrderItem>();
        if (detailQuantities is { Count: > 0 })
        {
            // Sums repeated ids case-insensitively: entries ("d1", 1) and ("D1", 0.5) give one
            // entry of 1.5.
            var quantityMap = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);
            foreach (var entry in detailQuantities)
            {
                if (string.IsNullOrWhiteSpace(entry.DetailId) || entry.Quantity <= 0m)
                {
                    continue;
                }

                quantityMap.TryGetValue(entry.DetailId, out var current);
                quantityMap[entry.DetailId] = current + entry.Quantity;
            }

            var detailIds = quantityMap.Keys.ToList();
            if (detailIds.Count == 0)
            {
                return items;
            }

            var sql = new StringBuilder(
                """
SELECT Siparis_Detay_UUID, Urun_Adi, Birim, Birim_Fiyat, COALESCE(Kdv_Oran, 0) AS Kdv_Oran
FROM siparis_detay
WHERE Siparis_UUID = @id AND Miktar > 0 AND Siparis_Detay_UUID IN (
""");

            for (var index = 0; index < detailIds.Count; index++)
            {
                if (index > 0)
                {
                    sql.Append(',');
                }

                sql.Append($"@did{index}");
            }

            sql.Append(") ORDER BY Sira, Siparis_Detay_UUID;");

            await using var detailCommand = new MySqlCommand(sql.ToString(), connection);
            detailCommand.Parameters.AddWithValue("@id", orderId);
            for (var index = 0; index < detailIds.Count; index++)
            {
                detailCommand.Parameters.AddWithValue($"@did{index}", detailIds[index]);
            }

            await using var detailReader = await detailCommand.ExecuteReaderAsync(cancellationToken);
            while (await detailReader.ReadAsync(cancellationToken))
            {
                var detailId = detailReader.GetString("Siparis_Detay_UUID").Trim();
                var requestedQuantity = quantityMap.TryGetValue(detailId, out var selectedQty)
                    ? selectedQty
                    : 0m;
                // Skips database rows whose id was not in the map after trimming.
                if (requestedQuantity <= 0m)
                {
                    continue;
                }

                var unitPrice = detailReader.GetDecimal("Birim_Fiyat");
                // The total comes from the unrounded unit price. For quantity 1.5 and price 12.345
                // the total is 18.52, while the stored unit price rounds half-to-even to 12.34.
                items.Add(new OrderItem(
                    detailId,
                    detailReader.GetString("Urun_Adi").Trim(),
                    RoundQuantity(requestedQuantity),
                    RoundMoney(unitPrice),
                    RoundMoney(requestedQuantity * unitPrice),
                    detailReader.GetDecimal("Kdv_Oran"),
                    DefaultTaxGroup,
                    detailReader.IsDBNull(detailReader.GetOrdinal("Birim")) ? null : detailReader.GetString("Birim")));
            }
        }
        else
        {
            // In this branch the stored Tutar is used as the line total, not quantity times price.
            const string sql =
"""
SELECT Siparis_Detay_UUID, Urun_Adi, Miktar, Birim, Birim_Fiyat, Tutar, COALESCE(Kdv_Oran, 0) AS Kdv_Oran
FROM siparis_detay
WHERE Siparis_UUID = @id AND Miktar > 0
ORDER BY Sira, Siparis_Detay_UUID;
""";
            await using var command = new MySqlCommand(sql, connection);
            command.Parameters.AddWithValue("@id", orderId);
            await using var reader = await command.ExecuteReaderAsync(cancellationToken);
            while (await reader.ReadAsync(cancellationToken))
            {
                items.Add(new OrderItem(
                    reader.GetString("Siparis_Detay_UUID").Trim(),
                    reader.GetString("Urun_Adi").Trim(),
                    RoundQuantity(reader.GetDecimal("Miktar")),
                    RoundMoney(reader.GetDecimal("Birim_Fiyat")),
                    RoundMoney(reader.GetDecimal("Tutar")),
                    reader.GetDecimal("Kdv_Oran"),
                    DefaultTaxGroup,
                    reader.IsDBNull(reader.GetOrdinal("Birim")) ? null : reader.GetString("Birim")));
            }
        }

        if (items.Count == 0)
        {
            throw new InvalidOperationException("Eltrade A3 icin gonderilecek siparis kalemi bulunamadi.");
        }

        return items;
    }

    /// <summary>
    /// Splits payments into tenders and discounts and requires item total minus discounts to be
    /// positive and within 0.01 of the tender total. Example: items 100.00, discount row 10.00,
    /// cash 50.00 and card 40.00 give an expected total of 90.00 and pass; card 39.98 would fail.
    /// </summary>
    private static FiscalReceiptPlan BuildReceiptPlan(
        OrderHeader order,
        EltradePosConfig pos,
        IReadOnlyList<LocalReceiptPayment> localPayments,
        IReadOnlyList<OrderItem> items)
    {
        var paidPayments = localPayments.Where(payment => !IsDiscountPayment(payment.PaymentType, payment.Note)).ToList();
        if (paidPayments.Count == 0)
        {
            throw new InvalidOperationException("Eltrade A3 icin gonderilecek odeme satiri bulunamadi.");
        }

        var discountPayments = localPayments
            .Where(payment => IsDiscountPayment(payment.PaymentType, payment.Note))
            .ToList();
        var itemsTotal = RoundMoney(items.Sum(item => item.Total));
        var discountTotal = RoundMoney(discountPayments.Sum(payment => payment.Amount));
        var paymentTotal = RoundMoney(paidPayments.Sum(payment => payment.Amount));
        var expectedTotal = RoundMoney(itemsTotal - discountTotal);
        if (expectedTotal <= 0m)
        {
            throw new InvalidOperationException("Eltrade A3 fis tutari sifir veya negatif olamaz.");
        }

        // A difference of exactly 0.01 is still accepted. Only a larger gap throws.
        if (Math.Abs(paymentTotal - expectedTotal) > 0.01m)
        {
            throw new InvalidOperationException(
                $"Eltrade A3 fis tutari ile tahsilat tutari uyusmuyor. Kalem={FormatAmount(itemsTotal)}, Indirim={FormatAmount(discountTotal)}, Tahsilat={FormatAmount(paymentTotal)}.");
        }

        // Every item's tax group is replaced with the POS setting, so the fiscal tax letter comes
        // only from the POS record. KdvRate is kept only in the attempt log JSON.
        var taxedItems = items.Select(item => item with { TaxGroup = pos.DefaultTaxGroup }).ToList();
        var labels = FiscalReceiptTextLabels.ForItems(taxedItems.Select(item => item.Name));
        var payments = paidPayments
            .Select(payment => new ReceiptPayment(
                payment.PaymentType,
                MapTenderName(payment.PaymentType, labels),
                RoundMoney(payment.Amount)))
            .ToList();
        // Discount labels go only into the request preview. The device receives just the summed
        // discount amount.
        var discounts = discountPayments
            .Select(payment => new ReceiptDiscount(
                BuildDiscountName(payment, labels),
                RoundMoney(payment.Amount)))
            .ToList();
        var unp = BuildDirectFiscalUnp(order.OrderId, pos.SerialNumber);

        // TotalAmount is the item total minus discounts, not the sum of tenders, and is what gets
        // logged.
        return new FiscalReceiptPlan(
            order,
            pos,
            taxedItems,
            payments,
            discounts,
            labels,
            unp,
            expectedTotal);
    }

    /// <summary>
    /// Opens the port, checks device and transaction status, and then sends open receipt, an
    /// optional table line, one sale per item, an optional subtotal discount, one command per
    /// tender, and close. Any failure is returned as an unsuccessful result carrying the commands
    /// logged so far, instead of being thrown.
    /// </summary>
    private static DirectFiscalSessionResult ExecuteDirectFiscalReceipt(
        FiscalReceiptPlan plan,
        string portName,
        int baudRate,
        int timeoutMilliseconds)
    {
        var logs = new List<DirectFiscalCommandLog>();
        EltradeFiscalProtocolClient? client = null;
        // These two flags decide the error path: a receipt that was opened gets a cancel command
        // only if no payment command had been accepted yet.
        var fiscalReceiptOpened = false;
        var paymentCommandAccepted = false;

        try
        {
            using var serialPort = CreateDirectFiscalSerialPort(portName, baudRate, timeoutMilliseconds);
            serialPort.Open();
            // Clears stale bytes left on the port by an earlier session before the first command.
            serialPort.DiscardInBuffer();
            serialPort.DiscardOutBuffer();

            client = new EltradeFiscalProtocolClient(serialPort, GetDirectFiscalEncoding(), timeoutMilliseconds);

            var statusOptions = client.Send(0x4A, "X", "4Ah status options");
            logs.Add(statusOptions);
            ThrowIfDirectFiscalStatusFailed(statusOptions);

            var transactionState = client.Send(0x4C, "T", "4Ch fiscal transaction status");
            logs.Add(transactionState);
            ThrowIfDirectFiscalStatusFailed(transactionState);
            // A receipt still open on the device stops the run before anything is opened, so a new
            // receipt is never stacked on an old one.
            if (IsDirectFiscalReceiptOpen(transactionState.ResponseData))
            {
                throw new InvalidOperationException("Cihazda acik fiscal veya non-fiscal fis var. Once cihazdaki acik belgeyi kapatin veya iptal edin.");
            }

            var openReceipt = client.Send(0x90, BuildDirectFiscalOpenReceiptData(plan), "90h open fiscal receipt");
            logs.Add(openReceipt);
            ThrowIfDirectFiscalStatusFailed(openReceipt);
            fiscalReceiptOpened = true;

            foreach (var line in BuildDirectFiscalFreeTextLines(plan))
            {
                var freeText = client.Send(0x36, line, "36h fiscal free text");
                logs.Add(freeText);
                ThrowIfDirectFiscalStatusFailed(freeText);
            }

            foreach (var item in plan.Items)
            {
                var sale = client.Send(0x31, BuildDirectFiscalSaleData(item), "31h register goods");
                logs.Add(sale);
                ThrowIfDirectFiscalStatusFailed(sale);
            }

            // All discounts are summed and sent as one negative amount after all sale lines. With
            // discounts of 5.00 and 2.50 the data is "11;-7.50".
            var totalDiscount = RoundMoney(plan.Discounts.Sum(discount => discount.Amount));
            if (totalDiscount > 0m)
            {
                var subtotal = client.Send(0x33, "11;-" + FormatAmount(totalDiscount), "33h subtotal discount");
                logs.Add(subtotal);
                ThrowIfDirectFiscalStatusFailed(subtotal);
            }

            foreach (var payment in plan.Payments)
            {
                var totalPayment = client.Send(0x35, BuildDirectFiscalPaymentData(payment), "35h total/payment");
                logs.Add(totalPayment);
                ThrowIfDirectFiscalStatusFailed(totalPayment);
                // Set after the first accepted tender. From then on, a failure later in the run
                // leaves the receipt uncancelled.
                paymentCommandAccepted = true;
            }

            var close = client.Send(0x38, string.Empty, "38h close fiscal receipt");
            logs.Add(close);
            ThrowIfDirectFiscalStatusFailed(close);

            // Cleared before returning so that nothing can treat a closed receipt as open.
            fiscalReceiptOpened = false;
            return BuildDirectFiscalSessionResult("DIRECT FISCAL RECEIPT", true, logs, null);
        }
        catch (Exception ex)
        {
            var returnedException = ex;
            // A failed cancel does not hide the original error: both messages are merged into one
            // exception, with the original kept as the inner exception.
            if (fiscalReceiptOpened && !paymentCommandAccepted && client is not null)
            {
                try
                {
                    var cancel = client.Send(0x3C, string.Empty, "3Ch cancel fiscal receipt after error");
                    logs.Add(cancel);
                }
                catch (Exception cancelEx)
                {
                    returnedException = new InvalidOperationException(
                        ex.Message + " Ayrica acilan fisi otomatik iptal denemesi basarisiz oldu: " + cancelEx.Message,
                        ex);
                }
            }

            return BuildDirectFiscalSessionResult("DIRECT FISCAL RECEIPT", false, logs, returnedException);
        }
    }

    /// <summary>
    /// Uses 8N1 with no handshake and DTR and RTS raised. ReadTimeout is capped at 500 ms so
    /// ReadByteUntil can poll in short steps against its own deadline, while writes may take the
    /// full timeout.
    /// </summary>
    private static SerialPort CreateDirectFiscalSerialPort(string portName, int baudRate, int timeoutMilliseconds)
    {
        return new SerialPort(portName, baudRate, Parity.None, 8, StopBits.One)
        {
            Handshake = Handshake.None,
            ReadTimeout = Math.Min(timeoutMilliseconds, 500),
            WriteTimeout = timeoutMilliseconds,
            DtrEnable = true,
            RtsEnable = true
        };
    }

    /// <summary>
    /// Builds the plain-text session log stored as Yanit_Icerigi. Each command shows its name,
    /// command and sequence bytes, sent data, hex packet, reply data, status flags and any status
    /// error. ErrorMessage is the exception's message, or null on success.
    /// </summary>
    private static DirectFiscalSessionResult BuildDirectFiscalSessionResult(
        string title,
        bool success,
        IReadOnlyList<DirectFiscalCommandLog> logs,
        Exception? exception)
    {
        var builder = new StringBuilder();
        builder.AppendLine(title);
        builder.AppendLine($"Sonuc: {(success ? "BASARILI" : "HATALI")}");
        builder.AppendLine("Protokol: <01><LEN><SEQ><CMD><DATA><05><BCC><03>, Windows-1251, 115200 8N1");
        builder.AppendLine();

        if (exception is not null)
        {
            builder.AppendLine("Hata:");
            builder.AppendLine(exception.Message);
            builder.AppendLine();
        }

        if (logs.Count == 0)
        {
            builder.AppendLine("Komut logu yok; port acma/yazma asamasinda hata olmus olabilir.");
        }

        for (var index = 0; index < logs.Count; index++)
        {
            var log = logs[index];
            builder.AppendLine($"[{index + 1}] {log.Name}");
            builder.AppendLine($"  CMD: 0x{log.Command:X2}  SEQ: 0x{log.Sequence:X2}");
            builder.AppendLine($"  DATA: {ValueOrDash(log.RequestData)}");
            builder.AppendLine($"  TX: {log.RequestHex}");
            builder.AppendLine($"  RX DATA: {ValueOrDash(log.ResponseData)}");
            builder.AppendLine($"  RX STATUS: {log.StatusHex} {log.StatusText}");
            if (!string.IsNullOrWhiteSpace(log.StatusErrorText))
            {
                builder.AppendLine($"  STATUS HATA: {log.StatusErrorText}");
            }

            builder.AppendLine($"  RX: {log.ResponseHex}");
            builder.AppendLine();
        }

        return new DirectFiscalSessionResult(success, builder.ToString(), exception?.Message);
    }

    /// <summary>
    /// Builds the human-readable summary stored as Istek_Icerigi. It describes the plan rather than
    /// the bytes sent; the actual packets appear only in the session log.
    /// </summary>
    private static string BuildRequestPreview(FiscalReceiptPlan plan)
    {
        var builder = new StringBuilder();
        builder.AppendLine("DirectFiscal=DirectFiscalProtocol");
        builder.AppendLine($"COM={plan.Pos.ComPort}");
        builder.AppendLine($"Baud={plan.Pos.BaudRate.ToString(CultureInfo.InvariantCulture)}");
        builder.AppendLine($"UNP={plan.Unp}");
        builder.AppendLine($"Total={FormatAmount(plan.TotalAmount)}");
        builder.AppendLine("Commands=4Ah,4Ch,90h,36h,31h,33h,35h,38h");
        builder.AppendLine();
        builder.AppendLine("Items:");
        foreach (var item in plan.Items)
        {
            builder.AppendLine($"- {item.DetailId} {item.Name} qty={FormatQuantity(item.Quantity)} unit={FormatAmount(item.UnitPrice)} taxGroup={item.TaxGroup}");
        }

        builder.AppendLine("Payments:");
        foreach (var payment in plan.Payments)
        {
            builder.AppendLine($"- {payment.Type} {FormatAmount(payment.Amount)}");
        }

        if (plan.Discounts.Count > 0)
        {
            builder.AppendLine("Discounts:");
            foreach (var discount in plan.Discounts)
            {
                builder.AppendLine($"- {discount.Label} {FormatAmount(discount.Amount)}");
            }
        }

        return builder.ToString();
    }

    /// <summary>
    /// The open command's data is "op1," followed by the UNP, for example
    /// "op1,ED345678-0001-0390012".
    /// </summary>
    private static string BuildDirectFiscalOpenReceiptData(FiscalReceiptPlan plan)
    {
        return "op1," + plan.Unp;
    }

    /// <summary>
    /// Yields at most one line, "&lt;table label&gt;: &lt;table no&gt;" cut to 46 bytes, and
    /// nothing when the order has no table number.
    /// </summary>
    private static IEnumerable<string> BuildDirectFiscalFreeTextLines(FiscalReceiptPlan plan)
    {
        if (!string.IsNullOrWhiteSpace(plan.Order.TableNo))
        {
            yield return TruncateDirectFiscalText(plan.Labels.Table + ": " + plan.Order.TableNo, 46);
        }
    }

    /// <summary>
    /// The data is the name (with unit suffix, cut to 30 bytes), a newline, a tab, the tax letter
    /// and the price, plus "*quantity" when the quantity is not 1. Example: "Cay", group 2, 15.00,
    /// quantity 2 gives "Cay\n\tБ15.00*2".
    /// </summary>
    private static string BuildDirectFiscalSaleData(OrderItem item)
    {
        var name = TruncateDirectFiscalText(AppendUnitToName(item.Name, item.Unit), 30);
        var taxCode = MapDirectFiscalTaxCode(item.TaxGroup);
        var data = new StringBuilder();
        data.Append(name);
        data.Append('\n');
        data.Append('\t');
        data.Append(taxCode);
        data.Append(FormatAmount(item.UnitPrice));
        if (RoundQuantity(item.Quantity) != 1.000m)
        {
            data.Append('*');
            data.Append(FormatDirectFiscalQuantity(item.Quantity));
        }

        return data.ToString();
    }

    /// <summary>
    /// The data is a tab, a one-letter tender code and the amount, for example "\tP50.00" for cash.
    /// A non-blank label is put before it on its own line, cut to 36 bytes.
    /// </summary>
    private static string BuildDirectFiscalPaymentData(ReceiptPayment payment)
    {
        var paymentLine = "\t" + MapDirectFiscalPaymentCode(payment.Type) + FormatAmount(payment.Amount);
        if (string.IsNullOrWhiteSpace(payment.Label))
        {
            return paymentLine;
        }

        var line = TruncateDirectFiscalText(payment.Label, 36);
        return line + "\n" + paymentLine;
    }

    /// <summary>
    /// Only units that normalize to "Kg" or "Dakika" change the printed name, adding " (KG)" or "
    /// (DK)"; all other units leave the name as it is.
    /// </summary>
    private static string AppendUnitToName(string name, string? unit)
    {
        var normalized = SatisBirimi.Normalize(unit);
        return normalized switch
        {
            "Kg" => name + " (KG)",
            "Dakika" => name + " (DK)",
            _ => name
        };
    }

    /// <summary>
    /// Clamps the group through ParseTaxGroup, so values outside 1..8 map to group 2, and returns a
    /// Cyrillic letter that is sent in Windows-1251.
    /// </summary>
    private static string MapDirectFiscalTaxCode(int taxGroup)
    {
        var normalized = ParseTaxGroup(taxGroup.ToString(CultureInfo.InvariantCulture));
        return normalized switch
        {
            1 => "А",
            2 => "Б",
            3 => "В",
            4 => "Г",
            5 => "Д",
            6 => "Е",
            7 => "Ж",
            8 => "З",
            _ => "Б"
        };
    }

    /// <summary>
    /// Cash payments ("Nakit" or "cash", in any case) send "P"; every other tender type sends "L".
    /// </summary>
    private static string MapDirectFiscalPaymentCode(string? paymentType)
    {
        if (IsCashPayment(paymentType))
        {
            return "P";
        }

        return "L";
    }

    /// <summary>
    /// Looks only at the first comma-separated field of the 4Ch reply: "1,..." means a receipt is
    /// open. Null or empty replies mean none is.
    /// </summary>
    private static bool IsDirectFiscalReceiptOpen(string? responseData)
    {
        var first = (responseData ?? string.Empty).Split(',').FirstOrDefault()?.Trim();
        return first == "1";
    }

    /// <summary>
    /// Any error bit found by BuildDirectFiscalStatusError, or a status block shorter than six
    /// bytes, makes the command fail. The informational flags from DescribeDirectFiscalStatus do
    /// not.
    /// </summary>
    private static void ThrowIfDirectFiscalStatusFailed(DirectFiscalCommandLog log)
    {
        if (!string.IsNullOrWhiteSpace(log.StatusErrorText))
        {
            throw new InvalidOperationException(log.Name + " cihaz status hatasi: " + log.StatusErrorText);
        }
    }

    /// <summary>
    /// Returns readable flags for the log only, such as "fiscal-open, fiscal-mode". It returns
    /// "normal" when no listed bit is set and "-" when there are no status bytes.
    /// </summary>
    private static string DescribeDirectFiscalStatus(byte[] status)
    {
        if (status.Length == 0)
        {
            return "-";
        }

        var flags = new List<string>();
        if (status.Length >= 3)
        {
            if ((status[2] & 0x20) != 0)
            {
                flags.Add("non-fiscal-open");
            }

            if ((status[2] & 0x08) != 0)
            {
                flags.Add("fiscal-open");
            }

            if ((status[2] & 0x01) != 0)
            {
                flags.Add("no-paper");
            }
        }

        if (status.Length >= 6)
        {
            if ((status[5] & 0x08) != 0)
            {
                flags.Add("fiscal-mode");
            }

            if ((status[5] & 0x10) != 0)
            {
                flags.Add("tax-rates-set");
            }
        }

        return flags.Count == 0 ? "normal" : string.Join(", ", flags);
    }

    /// <summary>
    /// Returns the error bits set in the six status bytes as one "; "-joined string, which is empty
    /// when none is set. A short status block is itself reported as an error.
    /// </summary>
    private static string BuildDirectFiscalStatusError(byte[] status)
    {
        if (status.Length < 6)
        {
            return "Status alani 6 byte degil.";
        }

        var errors = new List<string>();
        if ((status[0] & 0x01) != 0) errors.Add("incoming data syntax error");
        if ((status[0] & 0x02) != 0) errors.Add("invalid incoming command code");
        if ((status[0] & 0x04) != 0) errors.Add("clock needs setting");
        if ((status[0] & 0x10) != 0) errors.Add("printing mechanism failure");
        if ((status[0] & 0x20) != 0) errors.Add("general device error");
        if ((status[0] & 0x40) != 0) errors.Add("paper cover open");
        if ((status[1] & 0x01) != 0) errors.Add("sum overflow");
        if ((status[1] & 0x02) != 0) errors.Add("command cannot be performed in current fiscal mode");
        if ((status[1] & 0x20) != 0) errors.Add("paper cutter error");
        if ((status[1] & 0x40) != 0) errors.Add("operator password incorrect");
        if ((status[2] & 0x01) != 0) errors.Add("no paper");
        if ((status[2] & 0x04) != 0) errors.Add("end of KLEN");
        if ((status[4] & 0x10) != 0) errors.Add("fiscal memory full");
        if ((status[4] & 0x20) != 0) errors.Add("fiscal memory warning/error");
        if ((status[5] & 0x04) != 0) errors.Add("last fiscal memory entry unsuccessful");
        if ((status[5] & 0x20) != 0) errors.Add("fiscal memory error");

        return string.Join("; ", errors);
    }

    /// <summary>
    /// Builds "ED" + six serial digits + "-0001-" + seven order digits. Serial "AB12345678" gives
    /// "345678" and order "f3a9-0012" gives "0390012", so the result is "ED345678-0001-0390012".
    /// </summary>
    private static string BuildDirectFiscalUnp(string orderId, string? deviceSerialNumber)
    {
        var serialDigits = DigitsOnly(deviceSerialNumber);
        var terminalPrefix = serialDigits.Length >= 6
            ? serialDigits[^6..]
            : serialDigits.PadLeft(6, '0');
        // A serial with no digits would give "000000", so it is replaced with "000001".
        if (terminalPrefix == "000000")
        {
            terminalPrefix = "000001";
        }

        var orderDigits = DigitsOnly(orderId);
        var orderSequence = orderDigits.Length >= 7
            ? orderDigits[^7..]
            : orderDigits.PadLeft(7, '0');
        // An order id with no digits falls back to the local time as HHmmss, left-padded to seven
        // digits. Two such orders in the same second would therefore share a number.
        if (orderSequence == "0000000")
        {
            orderSequence = DateTime.Now.ToString("HHmmss", CultureInfo.InvariantCulture).PadLeft(7, '0');
        }

        return $"ED{terminalPrefix}-0001-{orderSequence}";
    }

    /// <summary>
    /// Windows-1251 uses one byte per character, so maxBytes works as a character limit after
    /// Turkish letters are mapped to Latin. An empty result is printed as "-".
    /// </summary>
    private static string TruncateDirectFiscalText(string value, int maxBytes)
    {
        var encoding = GetDirectFiscalEncoding();
        var safe = SanitizeFiscalProtocolText(value);
        var builder = new StringBuilder(safe.Length);
        foreach (var ch in safe)
        {
            var candidate = builder.ToString() + ch;
            if (encoding.GetByteCount(candidate) > maxBytes)
            {
                break;
            }

            builder.Append(ch);
        }

        return builder.Length == 0 ? "-" : builder.ToString();
    }

    /// <summary>
    /// Turns tabs and line breaks into spaces and collapses runs of spaces, because the sale and
    /// payment data use newline and tab as field separators. Blank input becomes "-".
    /// </summary>
    private static string SanitizeFiscalProtocolText(string value)
    {
        var normalized = NormalizeTurkishLatin(value ?? string.Empty)
            .Replace('\t', ' ')
            .Replace('\r', ' ')
            .Replace('\n', ' ')
            .Trim();

        while (normalized.Contains("  ", StringComparison.Ordinal))
        {
            normalized = normalized.Replace("  ", " ", StringComparison.Ordinal);
        }

        return normalized.Length == 0 ? "-" : normalized;
    }

    /// <summary>
    /// Maps the twelve Turkish-specific letters to plain Latin ones, so "Çay Şişe" becomes "Cay
    /// Sise" before encoding to Windows-1251.
    /// </summary>
    private static string NormalizeTurkishLatin(string value)
    {
        return value
            .Replace('İ', 'I')
            .Replace('ı', 'i')
            .Replace('Ğ', 'G')
            .Replace('ğ', 'g')
            .Replace('Ş', 'S')
            .Replace('ş', 's')
            .Replace('Ç', 'C')
            .Replace('ç', 'c')
            .Replace('Ö', 'O')
            .Replace('ö', 'o')
            .Replace('Ü', 'U')
            .Replace('ü', 'u');
    }

    private static Encoding GetDirectFiscalEncoding()
    {
        return Encoding.GetEncoding(1251);
    }

    /// <summary>
    /// A row counts as a discount if its type is "Indirim" or "Indirim%", its note is a discount
    /// marker, its note is exactly "indirim", or it is a "Nakit" row whose note contains "indirim".
    /// Example: type "Nakit" with note "Masa indirimi" is a discount and is left out of the
    /// tenders.
    /// </summary>
    private static bool IsDiscountPayment(string? paymentType, string? note)
    {
        var normalizedType = (paymentType ?? string.Empty).Trim();
        var normalizedNote = (note ?? string.Empty).Trim();
        return normalizedType.Equals("Indirim", StringComparison.OrdinalIgnoreCase)
            || normalizedType.Equals("Indirim%", StringComparison.OrdinalIgnoreCase)
            || normalizedNote.Equals(DiscountNoteMarker, StringComparison.OrdinalIgnoreCase)
            || normalizedNote.StartsWith(DiscountPercentNotePrefix, StringComparison.OrdinalIgnoreCase)
            || normalizedNote.Equals("indirim", StringComparison.OrdinalIgnoreCase)
            || (normalizedType.Equals("Nakit", StringComparison.OrdinalIgnoreCase)
                && normalizedNote.Contains("indirim", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// "Indirim%" rows and rows with a marker or blank note use the generic discount label.
    /// Otherwise the row's own note becomes the label.
    /// </summary>
    private static string BuildDiscountName(LocalReceiptPayment payment, FiscalReceiptTextLabels labels)
    {
        if (payment.PaymentType.Equals("Indirim%", StringComparison.OrdinalIgnoreCase))
        {
            return labels.Discount;
        }

        if (!string.IsNullOrWhiteSpace(payment.Note)
            && !payment.Note.Equals(DiscountNoteMarker, StringComparison.OrdinalIgnoreCase)
            && !payment.Note.StartsWith(DiscountPercentNotePrefix, StringComparison.OrdinalIgnoreCase))
        {
            return payment.Note;
        }

        return labels.Discount;
    }

    private static string MapTenderName(string? paymentType, FiscalReceiptTextLabels labels)
    {
        return string.Empty;
    }

    private static bool IsCashPayment(string? paymentType)
    {
        var normalized = (paymentType ?? string.Empty).Trim();
        return normalized.Equals("Nakit", StringComparison.OrdinalIgnoreCase)
            || normalized.Equals("cash", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Sets Odeme_Kontrol to 0 for the given rows, which now include discount rows as well, and
    /// only touches rows still nonzero. It runs inside the caller's transaction and does nothing
    /// for an empty id list.
    /// </summary>
    private static async Task ConfirmLocalPaymentsAsync(
        MySqlConnection connection,
        MySqlTransaction transaction,
        IReadOnlyList<string> paymentIds,
        CancellationToken cancellationToken)
    {
        var distinctIds = paymentIds
            .Where(paymentId => !string.IsNullOrWhiteSpace(paymentId))
            .Select(paymentId => paymentId.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        if (distinctIds.Count == 0)
        {
            return;
        }

        var sql = new StringBuilder(
            """
UPDATE siparis_odeme
SET Odeme_Kontrol = 0
WHERE Siparis_Odeme_UUID IN (
""");

        for (var index = 0; index < distinctIds.Count; index++)
        {
            if (index > 0)
            {
                sql.Append(',');
            }

            sql.Append($"@pid{index}");
        }

        sql.Append(") AND COALESCE(Odeme_Kontrol, 0) <> 0;");

        await using var command = new MySqlCommand(sql.ToString(), connection, transaction);
        for (var index = 0; index < distinctIds.Count; index++)
        {
            command.Parameters.AddWithValue($"@pid{index}", distinctIds[index]);
        }

        await command.ExecuteNonQueryAsync(cancellationToken);
    }

    /// <summary>
    /// Recomputes the order's paid flag from the order total, the manually closed amount and the
    /// settled payments (Odeme_Kontrol = 0). It also writes Odendi = 0 and clears Odeme_Zamani when
    /// the order is not paid or auto-close is off.
    /// </summary>
    internal static async Task RefreshOrderPaymentStateAsync(
        MySqlConnection connection,
        MySqlTransaction transaction,
        string orderId,
        bool allowAutoCloseWhenSettled,
        CancellationToken cancellationToken)
    {
        var manualClosedAmountSql = OrderPaymentState.ManualClosedAmountSql("@id");

        decimal orderTotal;
        decimal manualClosedAmount;
        decimal settledAmount;
        DateTime? paidAt;
        // The manual-closed SQL fragment is placed in the select list as a scalar expression that
        // uses the same @id parameter.
        await using (var totalsCommand = new MySqlCommand(
            """
SELECT
    COALESCE((SELECT SUM(Tutar) FROM siparis_detay WHERE Siparis_UUID = @id), 0) AS OrderTotal,
""" + "\n    " + manualClosedAmountSql + """
 AS ManualClosedAmount,
    COALESCE((SELECT SUM(Tutar) FROM siparis_odeme WHERE Siparis_UUID = @id AND COALESCE(Odeme_Kontrol, 0) = 0), 0) AS SettledAmount,
    (SELECT MAX(Odeme_Tarih) FROM siparis_odeme WHERE Siparis_UUID = @id AND COALESCE(Odeme_Kontrol, 0) = 0) AS LastSettlementAt;
""",
            connection,
            transaction))
        {
            totalsCommand.Parameters.AddWithValue("@id", orderId);
            await using var reader = await totalsCommand.ExecuteReaderAsync(cancellationToken);
            if (!await reader.ReadAsync(cancellationToken))
            {
                return;
            }

            orderTotal = reader.GetDecimal("OrderTotal");
            manualClosedAmount = reader.GetDecimal("ManualClosedAmount");
            settledAmount = reader.GetDecimal("SettledAmount");
            paidAt = reader.IsDBNull(reader.GetOrdinal("LastSettlementAt"))
                ? null
                : reader.GetDateTime("LastSettlementAt");
        }

        var isPaid = OrderPaymentState.IsOrderPaid(orderTotal, settledAmount + manualClosedAmount);
        var shouldCloseOrder = allowAutoCloseWhenSettled && isPaid;

        await using var updateCommand = new MySqlCommand(
            """
UPDATE siparis
SET Odendi = @odendi,
    Odeme_Zamani = @odemeZamani
WHERE Siparis_UUID = @id;
""",
            connection,
            transaction);
        updateCommand.Parameters.AddWithValue("@odendi", shouldCloseOrder ? 1 : 0);
        // The paid time is the latest settled payment's date, or the current local time if no
        // settled payment has a date.
        updateCommand.Parameters.AddWithValue("@odemeZamani", shouldCloseOrder ? (object?)(paidAt ?? DateTime.Now) : DBNull.Value);
        updateCommand.Parameters.AddWithValue("@id", orderId);
        await updateCommand.ExecuteNonQueryAsync(cancellationToken);
    }

    private static async Task<decimal> ComputeRemainingAmountAsync(
        MySqlConnection connection,
        string orderId,
        CancellationToken cancellationToken)
    {
        var sql =
            "SELECT\r\n    COALESCE((SELECT SUM(Tutar) FROM siparis_detay WHERE Siparis_UUID = @id), 0)\r\n      - " + OrderPaymentState.ManualClosedAmountSql("@id") + "\r\n      - COALESCE((SELECT SUM(Tutar)\r\n                   FROM siparis_odeme p\r\n                   WHERE p.Siparis_UUID = @id\r\n                     AND (\r\n                         COALESCE(p.Odeme_Kontrol, 0) = 0\r\n                         OR p.Aciklama = @discountNoteMarker\r\n                         OR p.Aciklama LIKE @discountPercentPrefix\r\n                         OR LOWER(TRIM(COALESCE(p.Aciklama, ''))) = 'indirim'\r\n                         OR (\r\n                             p.Odeme_Tipi = 'Nakit'\r\n                             AND LOWER(TRIM(COALESCE(p.Aciklama, ''))) LIKE '%indirim'\r\n                         )\r\n                     )), 0) AS remaining;";

        await using var command = new MySqlCommand(sql, connection);
        command.Parameters.AddWithValue("@id", orderId);
        command.Parameters.AddWithValue("@discountNoteMarker", DiscountNoteMarker);
        command.Parameters.AddWithValue("@discountPercentPrefix", DiscountPercentNotePrefix + "%");

        var scalar = await command.ExecuteScalarAsync(cancellationToken);
        return scalar is null or DBNull ? 0m : Convert.ToDecimal(scalar, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Upserts one eltrade_fis row per attempt with the payments and items as JSON, the preview
    /// text and the session log. Detail quantities are stored only for successful attempts, and any
    /// exception is logged as a warning instead of being thrown.
    /// </summary>
    private async Task TryPersistReceiptAttemptAsync(
        MySqlConnection connection,
        string attemptId,
        string orderId,
        string posId,
        string requestName,
        string requestBody,
        IReadOnlyList<LocalReceiptPayment> localPayments,
        IReadOnlyList<OrderItem> orderItems,
        decimal totalAmount,
        DirectFiscalSessionResult? response,
        bool isSuccessful,
        string? errorMessage,
        CancellationToken cancellationToken)
    {
        try
        {
            // Anonymous types give the JSON camelCase property names such as paymentId and amount;
            // item JSON includes the KDV rate and the tax group that was actually sent.
            var paymentJson = JsonSerializer.Serialize(localPayments.Select(payment => new
            {
                paymentId = payment.PaymentId,
                paymentDate = payment.PaymentDate,
                paymentType = payment.PaymentType,
                amount = payment.Amount,
                posId = payment.PosId,
                note = payment.Note
            }));
            var itemsJson = JsonSerializer.Serialize(orderItems.Select(item => new
            {
                detailId = item.DetailId,
                name = item.Name,
                quantity = item.Quantity,
                unitPrice = item.UnitPrice,
                total = item.Total,
                kdvRate = item.KdvRate,
                taxGroup = item.TaxGroup
            }));
            var now = DateTime.Now;

            const string insertSql =
"""
INSERT INTO eltrade_fis (
    Eltrade_Fis_UUID,
    Siparis_UUID,
    Pos_UUID,
    Istek_Adi,
    Fis_Tipi,
    Toplam_Tutar,
    Odeme_Bilgileri_Json,
    Kalem_Bilgileri_Json,
    Istek_Icerigi,
    Yanit_Icerigi,
    Http_Durum_Kodu,
    Basarili,
    Hata_Mesaji,
    Olusturma_Zamani,
    Guncelleme_Zamani)
VALUES (
    @Eltrade_Fis_UUID,
    @Siparis_UUID,
    @Pos_UUID,
    @Istek_Adi,
    'PaymentReceipt',
    @Toplam_Tutar,
    @Odeme_Bilgileri_Json,
    @Kalem_Bilgileri_Json,
    @Istek_Icerigi,
    @Yanit_Icerigi,
    @Http_Durum_Kodu,
    @Basarili,
    @Hata_Mesaji,
    @Olusturma_Zamani,
    @Guncelleme_Zamani)
ON DUPLICATE KEY UPDATE
    Pos_UUID = VALUES(Pos_UUID),
    Istek_Adi = VALUES(Istek_Adi),
    Toplam_Tutar = VALUES(Toplam_Tutar),
    Odeme_Bilgileri_Json = VALUES(Odeme_Bilgileri_Json),
    Kalem_Bilgileri_Json = VALUES(Kalem_Bilgileri_Json),
    Istek_Icerigi = VALUES(Istek_Icerigi),
    Yanit_Icerigi = VALUES(Yanit_Icerigi),
    Http_Durum_Kodu = VALUES(Http_Durum_Kodu),
    Basarili = VALUES(Basarili),
    Hata_Mesaji = VALUES(Hata_Mesaji),
    Guncelleme_Zamani = VALUES(Guncelleme_Zamani);
""";

            await using var command = new MySqlCommand(insertSql, connection);
            command.Parameters.AddWithValue("@Eltrade_Fis_UUID", attemptId);
            command.Parameters.AddWithValue("@Siparis_UUID", orderId);
            command.Parameters.AddWithValue("@Pos_UUID", posId);
            command.Parameters.AddWithValue("@Istek_Adi", requestName);
            command.Parameters.AddWithValue("@Toplam_Tutar", totalAmount);
            command.Parameters.AddWithValue("@Odeme_Bilgileri_Json", paymentJson);
            command.Parameters.AddWithValue("@Kalem_Bilgileri_Json", itemsJson);
            command.Parameters.AddWithValue("@Istek_Icerigi", requestBody);
            command.Parameters.AddWithValue("@Yanit_Icerigi", response?.RawBody ?? (object)DBNull.Value);
            // This direct protocol has no HTTP status, so the column is stored as NULL.
            command.Parameters.AddWithValue("@Http_Durum_Kodu", DBNull.Value);
            command.Parameters.AddWithValue("@Basarili", isSuccessful);
            command.Parameters.AddWithValue("@Hata_Mesaji", errorMessage ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("@Olusturma_Zamani", now);
            command.Parameters.AddWithValue("@Guncelleme_Zamani", now);
            await command.ExecuteNonQueryAsync(cancellationToken);

            if (isSuccessful)
            {
                await PersistReceiptDetailQuantitiesAsync(
                    connection,
                    attemptId,
                    orderId,
                    orderItems,
                    now,
                    cancellationToken);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex,
                "Eltrade direct fiscal receipt attempt log could not be persisted for order {OrderId}.",
                orderId);
        }
    }

    /// <summary>
    /// Records how much of each order line this successful receipt billed, summing quantities
    /// case-insensitively per detail id. Existing rows for the attempt are deleted first, so
    /// repeated calls with the same attempt id do not pile up.
    /// </summary>
    private static async Task PersistReceiptDetailQuantitiesAsync(
        MySqlConnection connection,
        string attemptId,
        string orderId,
        IReadOnlyList<OrderItem> orderItems,
        DateTime now,
        CancellationToken cancellationToken)
    {
        var detailGroups = orderItems
            .Where(item => !string.IsNullOrWhiteSpace(item.DetailId) && item.Quantity > 0m)
            .GroupBy(item => item.DetailId, StringComparer.OrdinalIgnoreCase)
            .Select(group => new
            {
                DetailId = group.Key,
                Quantity = group.Sum(item => item.Quantity)
            })
            .ToList();
        if (detailGroups.Count == 0)
        {
            return;
        }

        await using var deleteCommand = new MySqlCommand(
            """
DELETE FROM eltrade_fis_detay WHERE Eltrade_Fis_UUID = @id;
""",
            connection);
        deleteCommand.Parameters.AddWithValue("@id", attemptId);
        await deleteCommand.ExecuteNonQueryAsync(cancellationToken);

        foreach (var group in detailGroups)
        {
            await using var insertCommand = new MySqlCommand(
                """
INSERT INTO eltrade_fis_detay (
    Eltrade_Fis_UUID,
    Siparis_UUID,
    Siparis_Detay_UUID,
    Miktar,
    Olusturma_Zamani,
    Guncelleme_Zamani)
VALUES (
    @attemptId,
    @orderId,
    @detailId,
    @quantity,
    @createdAt,
    @updatedAt)
ON DUPLICATE KEY UPDATE
    Miktar = VALUES(Miktar),
    Guncelleme_Zamani = VALUES(Guncelleme_Zamani);
""",
                connection);
            insertCommand.Parameters.AddWithValue("@attemptId", attemptId);
            insertCommand.Parameters.AddWithValue("@orderId", orderId);
            insertCommand.Parameters.AddWithValue("@detailId", group.DetailId);
            insertCommand.Parameters.AddWithValue("@quantity", RoundQuantity(group.Quantity));
            insertCommand.Parameters.AddWithValue("@createdAt", now);
            insertCommand.Parameters.AddWithValue("@updatedAt", now);
            await insertCommand.ExecuteNonQueryAsync(cancellationToken);
        }
    }

    /// <summary>
    /// decimal.Round rounds half to even by default, so 0.125 becomes 0.12 and 0.135 becomes 0.14.
    /// </summary>
    private static decimal RoundMoney(decimal value) => decimal.Round(value, 2);

    private static decimal RoundQuantity(decimal value) => decimal.Round(value, 3);

    /// <summary>
    /// Invariant culture keeps a dot as the decimal separator on the device and in logs: 12.5
    /// becomes "12.50".
    /// </summary>
    private static string FormatAmount(decimal value)
        => RoundMoney(value).ToString("0.00", CultureInfo.InvariantCulture);

    private static string FormatQuantity(decimal value)
        => RoundQuantity(value).ToString("0.000", CultureInfo.InvariantCulture);

    /// <summary>
    /// Drops trailing zeros for the "*quantity" part of a sale: 1.500 becomes "1.5", and 2 becomes
    /// "2".
    /// </summary>
    private static string FormatDirectFiscalQuantity(decimal value)
        => RoundQuantity(value).ToString("0.###", CultureInfo.InvariantCulture);

    /// <summary>
    /// Uses the last eight characters of the order id and the local timestamp, for example
    /// "adisyon-eltrade-direct-14174000-20240101120000.txt".
    /// </summary>
    private static string BuildRequestFileName(string orderId)
    {
        return $"adisyon-eltrade-direct-{ShortOrderNumber(orderId)}-{DateTime.Now:yyyyMMddHHmmss}.txt";
    }

    private static string ShortOrderNumber(string orderId)
    {
        var normalized = (orderId ?? string.Empty).Trim();
        return normalized.Length > 8 ? normalized[^8..] : normalized;
    }

    private static string DigitsOnly(string? value)
    {
        return new string((value ?? string.Empty).Where(char.IsDigit).ToArray());
    }

    private static string ValueOrDash(string? value)
    {
        return string.IsNullOrWhiteSpace(value) ? "-" : value;
    }

    /// <summary>
    /// Shows at most the first 120 bytes as spaced hex pairs and adds " ..." when more were cut. An
    /// empty input gives "-".
    /// </summary>
    private static string ToHexPreview(IReadOnlyList<byte> bytes)
    {
        if (bytes.Count == 0)
        {
            return "-";
        }

        var count = Math.Min(bytes.Count, 120);
        var preview = string.Join(" ", bytes.Take(count).Select(value => value.ToString("X2", CultureInfo.InvariantCulture)));
        return bytes.Count <= count ? preview : preview + " ...";
    }

    /// <summary>
    /// Frames commands as 01, LEN, SEQ, CMD, DATA, 05, four BCC bytes, 03, and reads back replies
    /// in the form 01, LEN, SEQ, CMD, DATA, 04, six status bytes, 05, BCC, 03. One instance lives
    /// for one session and keeps the sequence counter.
    /// </summary>
    private sealed class EltradeFiscalProtocolClient
    {
        private const byte Preamble = 0x01;
        private const byte Postamble = 0x05;
        private const byte Terminator = 0x03;
        private const byte Delimiter = 0x04;
        private const byte Nak = 0x15;
        private const byte Syn = 0x16;
        private const byte StartSequence = 0x20;
        private const byte EndSequence = 0x7F;
        /// <summary>
        /// LEN is data length plus 36, so three data bytes give LEN 39 (0x27). MaxDataLength of 213
        /// keeps LEN at 249 or below, inside one byte.
        /// </summary>
        private const byte LengthOffset = 36;
        private const int MaxDataLength = 213;

        private readonly SerialPort _serialPort;
        private readonly Encoding _encoding;
        private readonly int _timeoutMilliseconds;
        /// <summary>
        /// Starts at 0x20 but NextSequence increments before use, so the first command goes out
        /// with 0x21.
        /// </summary>
        private byte _sequence = StartSequence;

        public EltradeFiscalProtocolClient(SerialPort serialPort, Encoding encoding, int timeoutMilliseconds)
        {
            _serialPort = serialPort;
            _encoding = encoding;
            _timeoutMilliseconds = timeoutMilliseconds;
        }

        /// <summary>
        /// Encodes the data, takes a new sequence number and tries up to three times on NAK or read
        /// timeout, reusing the same packet and sequence. Format, sequence or BCC errors in a reply
        /// are not retried. After three failed tries it throws a TimeoutException that carries the
        /// last failure.
        /// </summary>
        public DirectFiscalCommandLog Send(byte command, string data, string name)
        {
            var dataBytes = string.IsNullOrEmpty(data) ? Array.Empty<byte>() : _encoding.GetBytes(data);
            var sequence = NextSequence();
            var requestPacket = BuildRequestPacket(command, sequence, dataBytes);
            DirectFiscalResponse? response = null;
            Exception? lastException = null;

            for (var attempt = 1; attempt <= 3; attempt++)
            {
                try
                {
                    // Clears leftover bytes before each try, so an earlier reply cannot be read as
                    // this one.
                    _serialPort.DiscardInBuffer();
                    _serialPort.Write(requestPacket, 0, requestPacket.Length);
                    _serialPort.BaseStream.Flush();

                    var responsePacket = ReadResponsePacket();
                    response = ParseResponsePacket(responsePacket, sequence, command);
                    break;
                }
                catch (DirectFiscalNakException ex)
                {
                    lastException = ex;
                }
                catch (TimeoutException ex)
                {
                    lastException = ex;
                }
            }

            if (response is null)
            {
                throw new TimeoutException(name + " komutu icin cihazdan gecerli yanit alinamadi.", lastException);
            }

            var responseData = response.Data.Length == 0
                ? string.Empty
                : _encoding.GetString(response.Data);
            var statusText = DescribeDirectFiscalStatus(response.Status);
            var statusError = BuildDirectFiscalStatusError(response.Status);
            return new DirectFiscalCommandLog(
                name,
                command,
                sequence,
                data,
                ToHexPreview(requestPacket),
                responseData,
                ToHexPreview(response.RawPacket),
                ToHexPreview(response.Status),
                statusText,
                statusError);
        }

        /// <summary>
        /// Counts 0x21 … 0x7F and then wraps to 0x20, so the first session command uses 0x21 and
        /// the command after 0x7F uses 0x20.
        /// </summary>
        private byte NextSequence()
        {
            _sequence++;
            if (_sequence > EndSequence)
            {
                _sequence = StartSequence;
            }

            return _sequence;
        }

        /// <summary>
        /// BCC covers LEN through the 05 postamble. Oversized data throws before anything is sent.
        /// </summary>
        private static byte[] BuildRequestPacket(byte command, byte sequence, byte[] data)
        {
            if (data.Length > MaxDataLength)
            {
                throw new InvalidOperationException($"Direct fiscal DATA alani {MaxDataLength} byte sinirini asti: {data.Length} byte.");
            }

            var body = new List<byte>(data.Length + 8)
            {
                Preamble,
                checked((byte)(data.Length + LengthOffset)),
                sequence,
                command
            };
            body.AddRange(data);
            body.Add(Postamble);

            var bcc = CalculateBcc(body, startIndex: 1, endIndexInclusive: body.Count - 1);
            body.AddRange(bcc);
            body.Add(Terminator);
            return body.ToArray();
        }

        /// <summary>
        /// Waits for the 01 preamble, skipping any other bytes such as SYN, and throws the NAK
        /// exception if 15h comes first. It then collects bytes up to the 03 terminator. One
        /// deadline covers the whole packet, and packets over 512 bytes are rejected.
        /// </summary>
        private byte[] ReadResponsePacket()
        {
            var deadline = DateTime.UtcNow.AddMilliseconds(_timeoutMilliseconds);
            var bytes = new List<byte>();

            var first = ReadByteUntil(deadline);
            while (first != Preamble)
            {
                if (first == Nak)
                {
                    throw new DirectFiscalNakException();
                }

                first = ReadByteUntil(deadline);
            }

            bytes.Add(first);
            while (true)
            {
                var next = ReadByteUntil(deadline);
                bytes.Add(next);
                if (next == Terminator)
                {
                    break;
                }

                if (bytes.Count > 512)
                {
                    throw new InvalidOperationException("Direct fiscal yanit paketi beklenen boyutu asti.");
                }
            }

            return bytes.ToArray();
        }

        /// <summary>
        /// Polls ReadByte in steps of at most 500 ms until the deadline passes, so one silent
        /// interval does not end the wait early.
        /// </summary>
        private byte ReadByteUntil(DateTime deadline)
        {
            while (DateTime.UtcNow <= deadline)
            {
                try
                {
                    return (byte)_serialPort.ReadByte();
                }
                catch (TimeoutException)
                {
                }
            }

            throw new TimeoutException("Seri port okuma zaman asimina ugradi.");
        }

        /// <summary>
        /// Checks framing, the echoed SEQ and CMD, the 04 delimiter, the 05 after six status bytes
        /// and the BCC over LEN through postamble. Reply data is taken as the bytes between CMD and
        /// the first 04 found after it.
        /// </summary>
        private static DirectFiscalResponse ParseResponsePacket(byte[] packet, byte expectedSequence, byte expectedCommand)
        {
            if (packet.Length < 13 || packet[0] != Preamble || packet[^1] != Terminator)
            {
                throw new InvalidOperationException("Direct fiscal yanit paketi gecersiz: " + ToHexPreview(packet));
            }

            var sequence = packet[2];
            var command = packet[3];
            if (sequence != expectedSequence || command != expectedCommand)
            {
                throw new InvalidOperationException(
                    $"Direct fiscal yanit SEQ/CMD uyusmuyor. Beklenen SEQ=0x{expectedSequence:X2}, CMD=0x{expectedCommand:X2}; gelen SEQ=0x{sequence:X2}, CMD=0x{command:X2}.");
            }

            var delimiter = Array.IndexOf(packet, Delimiter, startIndex: 4);
            if (delimiter < 0)
            {
                throw new InvalidOperationException("Direct fiscal yanitta 04 delimiter yok: " + ToHexPreview(packet));
            }

            var dataStart = delimiter + 1;
            var statusStart = dataStart + 6;
            if (statusStart >= packet.Length || packet[statusStart] != Postamble)
            {
                throw new InvalidOperationException("Direct fiscal yanit status/postamble alani gecersiz: " + ToHexPreview(packet));
            }

            var bccStart = statusStart + 1;
            // Needs four BCC bytes plus the terminator after the postamble.
            if (bccStart + 4 >= packet.Length)
            {
                throw new InvalidOperationException("Direct fiscal yanit BCC alani eksik: " + ToHexPreview(packet));
            }

            var expectedBcc = CalculateBcc(packet, startIndex: 1, endIndexInclusive: statusStart);
            for (var index = 0; index < expectedBcc.Length; index++)
            {
                if (packet[bccStart + index] != expectedBcc[index])
                {
                    throw new InvalidOperationException(
                        $"Direct fiscal yanit BCC hatali. Beklenen={ToHexPreview(expectedBcc)}, Gelen={ToHexPreview(packet.Skip(bccStart).Take(4).ToArray())}.");
                }
            }

            var data = packet.Skip(4).Take(delimiter - 4).ToArray();
            var status = packet.Skip(dataStart).Take(6).ToArray();
            return new DirectFiscalResponse(sequence, command, data, status, packet);
        }

        /// <summary>
        /// Sums the bytes, keeps the low 16 bits and emits each nibble plus 0x30. A sum of 0x01A3
        /// gives the bytes 30 31 3A 33 ("01:3").
        /// </summary>
        private static byte[] CalculateBcc(IReadOnlyList<byte> packet, int startIndex, int endIndexInclusive)
        {
            var sum = 0;
            for (var index = startIndex; index <= endIndexInclusive; index++)
            {
                sum += packet[index];
            }

            sum &= 0xFFFF;
            return new[]
            {
                (byte)(((sum & 0xF000) >> 12) + 48),
                (byte)(((sum & 0x0F00) >> 8) + 48),
                (byte)(((sum & 0x00F0) >> 4) + 48),
                (byte)((sum & 0x000F) + 48)
            };
        }
    }

    /// <summary>
    /// Thrown only by ReadResponsePacket when a NAK arrives before a packet; Send catches it and
    /// retries.
    /// </summary>
    private sealed class DirectFiscalNakException : Exception
    {
        public DirectFiscalNakException()
            : base("Cihaz NAK (15h) dondu; BCC veya paket formu reddedildi.")
        {
        }
    }

    /// <summary>
    /// Settings from one pos row, validated in LoadPosAsync. DefaultTaxGroup is the tax group
    /// applied to every item on the receipt.
    /// </summary>
    private sealed record EltradePosConfig(
        string Id,
        string DisplayName,
        string ComPort,
        int BaudRate,
        string IntegrationMode,
        int DefaultTaxGroup,
        string? SerialNumber,
        string? LicenseReference,
        int TimeoutMilliseconds);

    private sealed record OrderHeader(
        string OrderId,
        DateTime OrderDate,
        string TableNo);

    /// <summary>
    /// One pending siparis_odeme row with its amount already rounded. Note is empty rather than
    /// null, because of the COALESCE in the query.
    /// </summary>
    private sealed record LocalReceiptPayment(
        string PaymentId,
        DateTime PaymentDate,
        string PaymentType,
        decimal Amount,
        string? PosId,
        string Note);

    /// <summary>
    /// One billed order line. Quantity and Total reflect the requested part when a line is billed
    /// in part.
    /// </summary>
    private sealed record OrderItem(
        string DetailId,
        string Name,
        decimal Quantity,
        decimal UnitPrice,
        decimal Total,
        decimal KdvRate,
        int TaxGroup,
        string? Unit = null);

    private sealed record ReceiptPayment(
        string Type,
        string Label,
        decimal Amount);

    private sealed record ReceiptDiscount(
        string Label,
        decimal Amount);

    /// <summary>
    /// The checked receipt content handed to the device step and the logging. TotalAmount is item
    /// total minus discounts.
    /// </summary>
    private sealed record FiscalReceiptPlan(
        OrderHeader Order,
        EltradePosConfig Pos,
        IReadOnlyList<OrderItem> Items,
        IReadOnlyList<ReceiptPayment> Payments,
        IReadOnlyList<ReceiptDiscount> Discounts,
        FiscalReceiptTextLabels Labels,
        string Unp,
        decimal TotalAmount);

    /// <summary>
    /// RawBody is the text session log built by BuildDirectFiscalSessionResult.
    /// </summary>
    private sealed record DirectFiscalSessionResult(
        bool Success,
        string RawBody,
        string? ErrorMessage);

    /// <summary>
    /// Readable record of one command exchange; StatusErrorText is empty when the device reported
    /// no error bits.
    /// </summary>
    private sealed record DirectFiscalCommandLog(
        string Name,
        byte Command,
        byte Sequence,
        string RequestData,
        string RequestHex,
        string ResponseData,
        string ResponseHex,
        string StatusHex,
        string StatusText,
        string StatusErrorText);

    /// <summary>
    /// Data and Status are copied out of RawPacket by ParseResponsePacket. Status always holds six
    /// bytes once parsing has succeeded.
    /// </summary>
    private sealed record DirectFiscalResponse(
        byte Sequence,
        byte Command,
        byte[] Data,
        byte[] Status,
        byte[] RawPacket);
}
