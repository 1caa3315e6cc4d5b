/*
 * Polls a cloud queue of SelfQR events for this device, applies each one to the local MySQL
 * database, and reports the outcome back to the cloud. RunOnceAsync pulls a batch and hands each
 * event to ProcessAndAcknowledgeAsync. That method calls ApplyEventAsync, which opens one
 * connection and transaction, records the event in selfqr_cloud_event, and by event type either
 * adds order lines to a table's open order or raises a waiter call. The event row is locked and
 * stays 'applied' once committed, so a redelivered event is acknowledged again without being
 * reapplied. Static helpers parse the payload from JsonElement and accept several spellings of
 * each property name.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using MySqlConnector;
using RenmeVia.Data;
using System.Text;
using System.Globalization;
using System.Text.Json;

namespace RenmeVia.Services;

public sealed class SelfQrCloudEventService
{
    private const string ImportedBy = "SelfQR Cloud";

    private readonly ILogger<SelfQrCloudEventService> _logger;
    private readonly IOptionsMonitor<SelfQrMenuOptions> _options;
    private readonly SelfQrMenuClient _selfQrMenuClient;
    private readonly CatalogSyncService _catalogSyncService;
    private readonly ReceiptPrintService _receiptPrintService;
    /// <summary>
    /// Single-slot gate held for a whole RunOnceAsync pass. RunOnceAsync waits on it with a zero
    /// timeout, so a pass that finds it taken returns at once instead of queuing behind the running
    /// one.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    public SelfQrCloudEventService(
        ILogger<SelfQrCloudEventService> logger,
        IOptionsMonitor<SelfQrMenuOptions> options,
        SelfQrMenuClient selfQrMenuClient,
        CatalogSyncService catalogSyncService,
        ReceiptPrintService receiptPrintService)
    {
        _logger = logger;
        _options = options;
        _selfQrMenuClient = selfQrMenuClient;
        _catalogSyncService = catalogSyncService;
        _receiptPrintService = receiptPrintService;
    }

    /// <summary>
    /// Reads the interval from the options monitor on each call, so a changed setting takes effect
    /// on the next poll. The value is clamped to 2–60 seconds: 0 becomes 2, 90 becomes 60 and 15
    /// stays 15.
    /// </summary>
    public TimeSpan GetPollDelay()
    {
        var seconds = Math.Clamp(_options.CurrentValue.CloudEventPollSeconds, 2, 60);
        return TimeSpan.FromSeconds(seconds);
    }

    /// <summary>
    /// Runs one poll pass. It does nothing when options are not configured or no device key is
    /// stored, and it returns without work if another pass holds the gate. Events in a pulled batch
    /// are handled one at a time in the order returned, and each is applied and acknowledged before
    /// the next starts.
    /// </summary>
    public async Task RunOnceAsync(CancellationToken cancellationToken)
    {
        var options = _options.CurrentValue;
        if (!options.IsConfigured)
            return;

        var deviceKey = _catalogSyncService.GetSelfQrDeviceKey();
        if (string.IsNullOrWhiteSpace(deviceKey))
            return;

        // WaitAsync with a zero timeout returns false immediately instead of waiting, so
        // overlapping passes are dropped rather than stacked. The release in finally is reached
        // only when the gate was actually taken here.
        if (!await _gate.WaitAsync(0, cancellationToken))
            return;

        try
        {
            var pull = await _selfQrMenuClient.PullCloudEventsAsync(options, deviceKey, 20, cancellationToken);
            // The device key returned by the pull is saved before the empty-batch check. It is
            // therefore stored after every successful pull, including pulls that bring no events.
            _catalogSyncService.SaveSelfQrDeviceKey(pull.CihazKey);

            // An empty batch returns straight away, and the finally block still releases the gate.
            if (pull.Events.Count == 0)
                return;

            foreach (var cloudEvent in pull.Events)
                await ProcessAndAcknowledgeAsync(options, deviceKey, cloudEvent, cancellationToken);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Applies one event and makes at most one acknowledgement attempt for it: status "applied" on
    /// success, or "failed" with the exception message otherwise. All exceptions are caught and
    /// logged here, so a bad event or a failed acknowledgement never stops the loop in RunOnceAsync
    /// from moving on to the next event.
    /// </summary>
    private async Task ProcessAndAcknowledgeAsync(
        SelfQrMenuOptions options,
        string deviceKey,
        RemoteCloudEvent cloudEvent,
        CancellationToken cancellationToken)
    {
        // An event whose id is not a parseable GUID is skipped without an acknowledgement or a log
        // entry, because there is no id to acknowledge it under.
        var eventId = NormalizeUuid(cloudEvent.CloudEventUuid);
        if (eventId is null)
            return;

        // Declared outside the try so the catch can tell an apply failure from an acknowledgement
        // failure. It is still null if ApplyEventAsync threw, and non-null after a successful
        // apply, since ApplyEventAsync always returns a response object.
        object? result = null;
        try
        {
            result = await ApplyEventAsync(cloudEvent, cancellationToken);
            // This acknowledgement is sent only after ApplyEventAsync has returned, which happens
            // only after its commit. As a result, "applied" is reported only for work that is
            // stored.
            await _selfQrMenuClient.AckCloudEventsAsync(options, deviceKey, [new RemoteCloudEventAck
            {
                CloudEventUuid = eventId,
                Status = "applied",
                LocalResult = result
            }], cancellationToken);
        }
        catch (Exception ex)
        {
            // The event is already committed locally, so only the acknowledgement failed. The
            // cloud redelivers it later and the already-applied path acknowledges it again.
            if (result is not null)
            {
                _logger.LogWarning(ex, "SelfQR bulut olayi basari onayi gonderilemedi. EventId={EventId}", eventId);
                return;
            }

            // Reaching here means ApplyEventAsync threw before returning a result. The cloud is
            // told the event failed, with the exception message used as both the error and the
            // local result.
            _logger.LogWarning(ex, "SelfQR bulut olayi yerelde uygulanamadi. EventId={EventId}", eventId);
            try
            {
                await _selfQrMenuClient.AckCloudEventsAsync(options, deviceKey, [new RemoteCloudEventAck
                {
                    CloudEventUuid = eventId,
                    Status = "failed",
                    Error = ex.Message,
                    LocalResult = new { error = ex.Message }
                }], cancellationToken);
            }
            catch (Exception ackEx)
            {
                _logger.LogWarning(ackEx, "SelfQR bulut olayi hata onayi gonderilemedi. EventId={EventId}", eventId);
            }
        }
    }

    /// <summary>
    /// Applies one event inside a single transaction and returns the response object that is stored
    /// locally and sent back in the acknowledgement. The steps run in this order: validate id and
    /// type, lock the event row, return early if already applied, mark it processing, run the
    /// type-specific handler, mark it applied with the serialized response, then commit. Any
    /// exception inside the try rolls back every write, including the processing mark and inserted
    /// order lines, and is rethrown.
    /// </summary>
    private async Task<object> ApplyEventAsync(RemoteCloudEvent cloudEvent, CancellationToken cancellationToken)
    {
        // The id and type are validated before any connection is opened, so a malformed event
        // throws without touching the database. After trimming and lowercasing, the type must be
        // "order" or "waiter_call".
        var eventId = NormalizeUuid(cloudEvent.CloudEventUuid)
                      ?? throw new InvalidOperationException("Bulut olay anahtari gecersiz.");
        var eventType = NormalizeEventType(cloudEvent.EventType)
                        ?? throw new InvalidOperationException("Bulut olay tipi gecersiz.");

        await using var connection = DatabaseHelper.GetConnection();
        await connection.OpenAsync(cancellationToken);
        await using var transaction = await connection.BeginTransactionAsync(cancellationToken);

        try
        {
            // The FOR UPDATE read locks this event's row when it exists. Two transactions applying
            // the same redelivered event therefore wait on each other, and the second one sees
            // "applied".
            var localEvent = await LoadLocalEventAsync(connection, transaction, eventId, cancellationToken);
            // Status is compared case-insensitively. A missing row (null) or any other status,
            // such as "processing", falls through and the event is applied.
            if (string.Equals(localEvent?.Status, "applied", StringComparison.OrdinalIgnoreCase))
            {
                // Committing here only ends the transaction and releases the lock, since nothing
                // was written. This path skips printing and TriggerPushSoon, and the caller
                // acknowledges the event as applied again.
                await transaction.CommitAsync(cancellationToken);
                return new { message = "Bulut olayi daha once uygulanmis.", alreadyApplied = true };
            }

            await MarkLocalEventProcessingAsync(connection, transaction, eventId, eventType, cancellationToken);

            // Both handlers write through the same connection and transaction. An exception inside
            // them, such as an inactive session or an unknown product, undoes everything through
            // the catch below.
            var applyResult = eventType switch
            {
                "order" => await ApplyOrderEventAsync(connection, transaction, cloudEvent, cancellationToken),
                "waiter_call" => await ApplyWaiterCallEventAsync(connection, transaction, cloudEvent, cancellationToken),
                _ => throw new InvalidOperationException("Bulut olay tipi desteklenmiyor.")
            };

            // The applied mark and serialized response are written in the same transaction as the
            // order lines or waiter call, so either both persist or neither does.
            await MarkLocalEventAppliedAsync(connection, transaction, eventId, applyResult.Response, cancellationToken);
            await transaction.CommitAsync(cancellationToken);

            // Kitchen printing runs only after commit and only when the handler set an order id,
            // which the order handler does when the direct-print flag is on. A print error is
            // logged and swallowed, so the event still counts as applied.
            if (!string.IsNullOrWhiteSpace(applyResult.AutoPrintOrderId))
            {
                try
                {
                    await _receiptPrintService.PrintUnprintedKitchenTicketsAsync(applyResult.AutoPrintOrderId, cancellationToken);
                }
                catch (Exception printEx)
                {
                    _logger.LogWarning(
                        printEx,
                        "SelfQR siparisi otomatik mutfak yazdirma sirasinda hata olustu. OrderId={OrderId}, TableNo={TableNo}",
                        applyResult.AutoPrintOrderId,
                        applyResult.AutoPrintTableNo ?? string.Empty);
                }
            }

            // Called after every newly applied event, whether or not printing happened.
            _catalogSyncService.TriggerPushSoon();

            return applyResult.Response;
        }
        catch
        {
            await transaction.RollbackAsync(cancellationToken);
            throw;
        }
    }

    /// <summary>
    /// Adds every usable item of an order event as new lines on the session's existing order. The
    /// checks run in this order: a session id from the payload or the event, a matching session
    /// row, an active session, customer ordering enabled for the table, and at least one usable
    /// item. Prices come from the local urun and urun_secenek rows. Each line gets the next Sira
    /// value, and its chosen options are stored as child rows.
    /// </summary>
    private static async Task<ApplyEventResult> ApplyOrderEventAsync(
        MySqlConnection connection,
        MySqlTransaction transaction,
        RemoteCloudEvent cloudEvent,
        CancellationToken cancellationToken)
    {
        var payload = cloudEvent.Payload;
        // The payload's session id takes precedence over the event's SessionUuid. The event field
        // is used only when the payload has no such property, or the property is not a string,
        // number or boolean. Whichever value is used must parse as a GUID.
        var sessionUuid = NormalizeUuid(ReadJsonString(payload, "SessionUuid", "sessionUuid") ?? cloudEvent.SessionUuid)
                          ?? throw new InvalidOperationException("SelfQR masa oturumu gecersiz.");

        var session = await LoadSessionAsync(connection, transaction, sessionUuid, cancellationToken)
                      ?? throw new InvalidOperationException("SelfQR masa oturumu bulunamadi. Lutfen QR kodu yeniden okutun.");

        if (!session.SessionActive)
            throw new InvalidOperationException("SelfQR masa oturumu artik aktif degil. Lutfen QR kodu yeniden okutun.");

        if (!session.CustomerOrderingEnabled)
            throw new InvalidOperationException($"{session.TableNo} masasi musteri siparisine kapali.");

        // ReadOrderGroups silently drops groups and items that fail parsing, so this count covers
        // only usable items. An order with none is rejected as a whole.
        var groups = ReadOrderGroups(payload);

        if (groups.Count == 0)
            throw new InvalidOperationException("Aktarilacak urun bulunamadi.");

        // This is read before any line is inserted. The flag only decides whether the result
        // carries an order id for automatic printing after commit.
        var directKitchenPrintEnabled = await LoadSelfQrDirectKitchenPrintEnabledAsync(connection, transaction, cancellationToken);

        // Numbering starts after the highest existing Sira on the order. If the order already has
        // lines up to 3, the first new line gets 4 and the next gets 5.
        var nextSequence = await LoadNextSequenceAsync(connection, transaction, session.OrderId, cancellationToken);
        var addedLineCount = 0;

        foreach (var group in groups)
        {
            foreach (var item in group.Items)
            {
                // Products are looked up one by one inside the loop, so earlier lines are already
                // inserted when a later product is missing. The rollback in ApplyEventAsync
                // removes them.
                var product = await LoadProductAsync(connection, transaction, item.ProductUuid, cancellationToken)
                              ?? throw new InvalidOperationException("Urun yerel adisyonda bulunamadi: " + item.ProductUuid);

                var selectedOptions = await ResolveSelectedOptionsAsync(
                    connection,
                    transaction,
                    product,
                    item,
                    cancellationToken);

                // The unit price is the product's local price plus the sum of the chosen options'
                // local price differences, rounded to 2 places with halves away from zero. For
                // example, 50.00 plus options of 5.50 and 2.25 gives 57.75.
                var unitPrice = decimal.Round(
                    product.UnitPrice + selectedOptions.Sum(option => option.PriceDifference),
                    2,
                    MidpointRounding.AwayFromZero);
                // The item's own note wins over the generated options summary, which is used only
                // when the item has no note. CombineOrderDetailNote then places the group note in
                // front of the result.
                var note = CombineOrderDetailNote(
                    NormalizeOptionalText(group.Note, 500),
                    NormalizeOptionalText(item.ItemNote, 500) ?? BuildSelectedOptionNote(selectedOptions));
                var detailId = await InsertOrderDetailAsync(
                    connection,
                    transaction,
                    session.OrderId,
                    product,
                    item.Quantity,
                    nextSequence,
                    note,
                    unitPrice,
                    cancellationToken);

                // Options are inserted in the order they were listed in the payload, and each is
                // linked to the line id just returned.
                foreach (var option in selectedOptions)
                    await InsertOrderDetailOptionAsync(connection, transaction, detailId, option, cancellationToken);

                nextSequence++;
                addedLineCount++;
            }
        }

        return new ApplyEventResult(
            new
            {
                message = $"Bulut siparisi {session.TableNo} masasina eklendi.",
                tableNo = session.TableNo,
                orderId = session.OrderId,
                addedLineCount
            },
            directKitchenPrintEnabled ? session.OrderId : null,
            directKitchenPrintEnabled ? session.TableNo : null);
    }

    /// <summary>
    /// Raises or refreshes a waiter call for the session's table. It runs the same session checks
    /// as orders, except that it requires waiter calls rather than customer ordering to be enabled.
    /// It writes no order lines and never requests printing.
    /// </summary>
    private static async Task<ApplyEventResult> ApplyWaiterCallEventAsync(
        MySqlConnection connection,
        MySqlTransaction transaction,
        RemoteCloudEvent cloudEvent,
        CancellationToken cancellationToken)
    {
        var payload = cloudEvent.Payload;
        var sessionUuid = NormalizeUuid(ReadJsonString(payload, "SessionUuid", "sessionUuid") ?? cloudEvent.SessionUuid)
                          ?? throw new InvalidOperationException("SelfQR masa oturumu gecersiz.");

        var session = await LoadSessionAsync(connection, transaction, sessionUuid, cancellationToken)
                      ?? throw new InvalidOperationException("SelfQR masa oturumu bulunamadi. Lutfen QR kodu yeniden okutun.");

        if (!session.SessionActive)
            throw new InvalidOperationException("SelfQR masa oturumu artik aktif degil. Lutfen QR kodu yeniden okutun.");

        if (!session.WaiterCallEnabled)
            throw new InvalidOperationException("Bu masa icin garson cagirma kapali.");

        // The reason is looked up under several property spellings. A missing value, or anything
        // other than "hesap", "siparis" or "diger" after trimming and lowercasing, falls back to
        // "diger".
        var waiterCallReason = NormalizeWaiterCallReason(ReadJsonString(payload, "WaiterCallReason", "waiterCallReason", "CallReason", "callReason", "Reason", "reason")) ?? "diger";
        var callId = await UpsertWaiterCallAsync(connection, transaction, session, waiterCallReason, cancellationToken);

        return new ApplyEventResult(
            new
            {
                message = "Garson cagrisi yerel ekrana iletildi.",
                tableNo = session.TableNo,
                orderId = session.OrderId,
                callId,
                reason = waiterCallReason
            },
            null,
            null);
    }

    /// <summary>
    /// Reads the direct-print flag from the newest row of program, ordered by atTime and then by
    /// ID. No row, a NULL value or 0 yields false, and any other integer yields true.
    /// </summary>
    private static async Task<bool> LoadSelfQrDirectKitchenPrintEnabledAsync(
        MySqlConnection connection,
        MySqlTransaction transaction,
        CancellationToken cancellationToken)
    {
        const string sql = @"SELECT SelfQr_Siparis_Dogrudan_Yazdir
              FROM program
              ORDER BY atTime DESC, ID DESC
              LIMIT 1";

        await using var command = new MySqlCommand(sql, connection, transaction);
        var value = await command.ExecuteScalarAsync(cancellationToken);
        return value is not null && value is not DBNull && Convert.ToInt32(value) != 0;
    }

    /// <summary>
    /// Returns the stored status and result JSON for an event id, or null when the event has never
    /// been recorded locally. FOR UPDATE keeps the found row locked until the caller's transaction
    /// commits or rolls back.
    /// </summary>
    private static async Task<LocalCloudEventRecord?> LoadLocalEventAsync(
        MySqlConnection connection,
        MySqlTransaction transaction,
        string eventId,
        CancellationToken cancellationToken)
    {
        const string sql = @"SELECT Durum, Local_Result_Json
              FROM selfqr_cloud_event
              WHERE SelfQr_Cloud_Event_UUID = @EventId
              LIMIT 1
              FOR UPDATE";

        await using var command = new MySqlCommand(sql, connection, transaction);
        command.Parameters.AddWithValue("@EventId", eventId);

        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        if (!await reader.ReadAsync(cancellationToken))
            return null;

        return new LocalCloudEventRecord(
            reader.GetString("Durum"),
            reader.IsDBNull(reader.GetOrdinal("Local_Result_Json")) ? null : reader.GetString("Local_Result_Json"));
    }

    /// <summary>
    /// Inserts the event as 'processing'. For a repeat id it updates the existing row instead and
    /// never downgrades an 'applied' status. On update the creation time is kept, and only the
    /// type, error and update time change. Because this runs in the apply transaction, a failed
    /// apply rolls the mark back too.
    /// </summary>
    private static async Task MarkLocalEventProcessingAsync(
        MySqlConnection connection,
        MySqlTransaction transaction,
        string eventId,
        string eventType,
        CancellationToken cancellationToken)
    {
        const string sql = @"INSERT INTO selfqr_cloud_event (
                    SelfQr_Cloud_Event_UUID, Event_Type, Durum, Local_Result_Json, Last_Error,
                    Olusturma_Zamani, Guncelleme_Zamani, Uygulama_Zamani)
              VALUES (@EventId, @EventType, 'processing', NULL, NULL, @Now, @Now, NULL)
              ON DUPLICATE KEY UPDATE
                    Event_Type = VALUES(Event_Type),
                    Durum = CASE WHEN Durum = 'applied' THEN Durum ELSE 'processing' END,
                    Last_Error = NULL,
                    Guncelleme_Zamani = VALUES(Guncelleme_Zamani)";

        await using var command = new MySqlCommand(sql, connection, transaction);
        command.Parameters.AddWithValue("@EventId", eventId);
        command.Parameters.AddWithValue("@EventType", eventType);
        // DateTime.Now stores the machine's local time, as do the other timestamps written in this
        // class.
        command.Parameters.AddWithValue("@Now", DateTime.Now);

        await command.ExecuteNonQueryAsync(cancellationToken);
    }

    /// <summary>
    /// Sets the row to 'applied' and stores the response object serialized with System.Text.Json.
    /// The anonymous type's property names, such as message and tableNo, become the JSON keys. The
    /// row is the one written by MarkLocalEventProcessingAsync earlier in the same transaction.
    /// </summary>
    private static async Task MarkLocalEventAppliedAsync(
        MySqlConnection connection,
        MySqlTransaction transaction,
        string eventId,
        object result,
        CancellationToken cancellationToken)
    {
        const string sql = @"UPDATE selfqr_cloud_event
              SET Durum = 'applied',
                  Local_Result_Json = @ResultJson,
                  Last_Error = NULL,
                  Uygulama_Zamani = @Now,
                  Guncelleme_Zamani = @Now
              WHERE SelfQr_Cloud_Event_UUID = @EventId";

        await using var command = new MySqlCommand(sql, connection, transaction);
        command.Parameters.AddWithValue("@EventId", eventId);
        command.Parameters.AddWithValue("@ResultJson", JsonSerializer.Serialize(result));
        command.Parameters.AddWithValue("@Now", DateTime.Now);

        await command.ExecuteNonQueryAsync(cancellationToken);
    }

    /// <summary>
    /// Loads a table session together with its table flags and linked order, locking the rows read
    /// until the transaction ends. Returns null when the session id is unknown or its table row is
    /// missing, because the table join is an inner join.
    /// </summary>
    private static async Task<CloudSessionRecord?> LoadSessionAsync(
        MySqlConnection connection,
        MySqlTransaction transaction,
        string sessionUuid,
        CancellationToken cancellationToken)
    {
        const string sql = @"SELECT s.SelfQr_Masa_Oturum_UUID,
                     s.Alan_Adi,
                     s.Masa_UUID,
                     s.Masa_No,
                     s.Siparis_UUID,
                     s.Kapanis_Zamani,
                     m.isDeleted AS Masa_Silindi,
                     m.SelfQr_Menu_Siparis_Aktif,
                     m.SelfQr_Garson_Cagri_Aktif,
                     o.Siparis_UUID AS Siparis_Satir_UUID,
                     o.Odendi
              FROM selfqr_masa_oturum s
              INNER JOIN masa m ON m.Masa_UUID = s.Masa_UUID
              LEFT JOIN siparis o ON o.Siparis_UUID = s.Siparis_UUID
              WHERE s.SelfQr_Masa_Oturum_UUID = @SessionUuid
              LIMIT 1
              FOR UPDATE";

        await using var command = new MySqlCommand(sql, connection, transaction);
        command.Parameters.AddWithValue("@SessionUuid", sessionUuid);

        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        if (!await reader.ReadAsync(cancellationToken))
            return null;

        // SessionActive below needs all four conditions: no close time, table not deleted, an
        // order row found by the left join, and that order not paid. A session whose order row is
        // gone counts as inactive.
        var isClosed = !reader.IsDBNull(reader.GetOrdinal("Kapanis_Zamani"));
        var deleted = reader.GetBoolean("Masa_Silindi");
        var hasOrderLine = !reader.IsDBNull(reader.GetOrdinal("Siparis_Satir_UUID"));
        // Odendi is read only when the left join found the order, because without a matched order
        // the column is NULL.
        var paid = hasOrderLine && reader.GetBoolean("Odendi");
        var alanAdiOrdinal = reader.GetOrdinal("Alan_Adi");

        return new CloudSessionRecord(
            reader.GetString("SelfQr_Masa_Oturum_UUID"),
            reader.IsDBNull(alanAdiOrdinal) ? null : reader.GetString(alanAdiOrdinal),
            reader.GetString("Masa_UUID"),
            reader.GetString("Masa_No"),
            reader.GetString("Siparis_UUID"),
            !isClosed && !deleted && hasOrderLine && !paid,
            reader.GetBoolean("SelfQr_Menu_Siparis_Aktif"),
            reader.GetBoolean("SelfQr_Garson_Cagri_Aktif"));
    }

    /// <summary>
    /// Returns one more than the highest Sira already on the order. COALESCE makes an order with no
    /// lines yield 0, so its first new line gets 1.
    /// </summary>
    private static async Task<int> LoadNextSequenceAsync(
        MySqlConnection connection,
        MySqlTransaction transaction,
        string orderId,
        CancellationToken cancellationToken)
    {
        const string sql = @"SELECT COALESCE(MAX(Sira), 0)
              FROM siparis_detay
              WHERE Siparis_UUID = @Siparis_UUID";

        await using var command = new MySqlCommand(sql, connection, transaction);
        command.Parameters.AddWithValue("@Siparis_UUID", orderId);

        var value = await command.ExecuteScalarAsync(cancellationToken);
        return (value == null || value == DBNull.Value ? 0 : Convert.ToInt32(value)) + 1;
    }

    /// <summary>
    /// Finds a product only if it is not deleted and is active. Otherwise it returns null, and the
    /// order handler throws with the product id. The line's name, price and KDV rate are taken from
    /// this row.
    /// </summary>
    private static async Task<ProductRecord?> LoadProductAsync(
        MySqlConnection connection,
        MySqlTransaction transaction,
        string productUuid,
        CancellationToken cancellationToken)
    {
        const string sql = @"SELECT Urun_UUID, Urun_Adi, Birim_Fiyati, Kdv_Oran
              FROM urun
              WHERE Urun_UUID = @Urun_UUID AND isDeleted = 0 AND Aktif = 1
              LIMIT 1";

        await using var command = new MySqlCommand(sql, connection, transaction);
        command.Parameters.AddWithValue("@Urun_UUID", productUuid);

        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        if (!await reader.ReadAsync(cancellationToken))
            return null;

        return new ProductRecord(
            reader.GetString("Urun_UUID"),
            reader.GetString("Urun_Adi"),
            reader.GetDecimal("Birim_Fiyati"),
            reader.GetDecimal("Kdv_Oran"));
    }

    /// <summary>
    /// Resolves every selected option of an item against the product's local options, in payload
    /// order. The first option that cannot be matched throws with its option name, which aborts the
    /// whole event.
    /// </summary>
    private static async Task<List<ProductOptionRecord>> ResolveSelectedOptionsAsync(
        MySqlConnection connection,
        MySqlTransaction transaction,
        ProductRecord product,
        CloudOrderItem item,
        CancellationToken cancellationToken)
    {
        var resolved = new List<ProductOptionRecord>();
        foreach (var selectedOption in item.SelectedOptions)
        {
            var option = await LoadProductOptionAsync(
                       connection,
                       transaction,
                       product.ProductUuid,
                       selectedOption,
                       cancellationToken)
                   ?? throw new InvalidOperationException("Urun secenegi yerel adisyonda bulunamadi: " + selectedOption.OptionName);

            resolved.Add(option);
        }

        return resolved;
    }

    /// <summary>
    /// Matches a chosen option to an active, non-deleted option of this product whose group is also
    /// not deleted. Returns null without querying when the option has no option id, group id or
    /// group name, or has no option name. The query applies one rule by precedence: option id alone
    /// if given, otherwise group id plus option name, otherwise group name plus option name.
    /// </summary>
    private static async Task<ProductOptionRecord?> LoadProductOptionAsync(
        MySqlConnection connection,
        MySqlTransaction transaction,
        string productUuid,
        CloudOrderSelectedOption selectedOption,
        CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(selectedOption.OptionUuid) &&
            string.IsNullOrWhiteSpace(selectedOption.GroupUuid) &&
            string.IsNullOrWhiteSpace(selectedOption.GroupName))
        {
            return null;
        }

        // The option name is required even when an option id is present, although the id rule in
        // the query does not compare names.
        if (string.IsNullOrWhiteSpace(selectedOption.OptionName))
        {
            return null;
        }

        const string sql = @"SELECT us.Urun_Secenek_UUID,
                     ug.Urun_Secenek_Grup_UUID,
                     ug.Urun_Secenek_Grup,
                     us.Secenek_Adi,
                     us.Fiyat_Farki
              FROM urun_secenek us
              INNER JOIN urun_secenek_grup ug ON ug.Urun_Secenek_Grup_UUID = us.Urun_Secenek_Grup_UUID
              WHERE ug.Urun_UUID = @Urun_UUID
                AND ug.isDeleted = 0
                AND us.isDeleted = 0
                AND us.Aktif = 1
                AND (
                    (@OptionUuid IS NOT NULL AND us.Urun_Secenek_UUID = @OptionUuid)
                    OR (
                        @OptionUuid IS NULL
                        AND @GroupUuid IS NOT NULL
                        AND ug.Urun_Secenek_Grup_UUID = @GroupUuid
                        AND us.Secenek_Adi = @Secenek_Adi
                    )
                    OR (
                        @OptionUuid IS NULL
                        AND @GroupUuid IS NULL
                        AND @GroupName IS NOT NULL
                        AND ug.Urun_Secenek_Grup = @GroupName
                        AND us.Secenek_Adi = @Secenek_Adi
                    )
                )
              LIMIT 1";

        await using var command = new MySqlCommand(sql, connection, transaction);
        command.Parameters.AddWithValue("@Urun_UUID", productUuid);
        // Passing DBNull makes the query's IS NULL tests true, which is how it chooses between the
        // three matching rules. An id that is not a valid GUID is also sent as NULL.
        command.Parameters.AddWithValue("@OptionUuid", NormalizeUuid(selectedOption.OptionUuid) ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("@GroupUuid", NormalizeUuid(selectedOption.GroupUuid) ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("@GroupName", NormalizeOptionalText(selectedOption.GroupName, 150) ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("@Secenek_Adi", selectedOption.OptionName);

        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        if (!await reader.ReadAsync(cancellationToken))
            return null;

        return new ProductOptionRecord(
            reader.GetString("Urun_Secenek_UUID"),
            reader.GetString("Urun_Secenek_Grup_UUID"),
            reader.GetString("Urun_Secenek_Grup"),
            reader.GetString("Secenek_Adi"),
            reader.GetDecimal("Fiyat_Farki"));
    }

    /// <summary>
    /// Builds a one-line summary of options grouped by group name, with groups in first-seen order.
    /// For example, Size: Large plus Sauce: Ketchup and Sauce: Mayo gives "Secenekler: Size: Large
    /// | Sauce: Ketchup, Mayo". Returns null when there are no options and cuts the text to 500
    /// characters.
    /// </summary>
    private static string BuildSelectedOptionNote(IReadOnlyCollection<ProductOptionRecord> selectedOptions)
    {
        if (selectedOptions.Count == 0)
            return null;

        var groups = selectedOptions.GroupBy(option => option.GroupName)
            .Select(group => $"{group.Key}: {string.Join(", ", group.Select(option => option.OptionName))}");
        return NormalizeOptionalText("Secenekler: " + string.Join(" | ", groups), 500);
    }

    /// <summary>
    /// Joins the group note and item note with " | " after trimming each. When one is blank it
    /// returns the other, and when both are identical it returns a single copy. For example, "No
    /// onions" and "Extra hot" give "No onions | Extra hot", and the result is cut to 500
    /// characters.
    /// </summary>
    private static string CombineOrderDetailNote(string groupNote, string itemNote)
    {
        var group = NormalizeOptionalText(groupNote, 500);
        var item = NormalizeOptionalText(itemNote, 500);

        if (string.IsNullOrWhiteSpace(group))
            return item;

        if (string.IsNullOrWhiteSpace(item))
            return group;

        if (string.Equals(group, item, StringComparison.Ordinal))
            return group;

        return NormalizeOptionalText(group + " | " + item, 500);
    }

    /// <summary>
    /// Inserts one order line with a fresh GUID id and returns that id for its option rows. Tutar
    /// is unit price times quantity, so 57.75 × 2 gives 115.50. Lines are written with Onaylandi
    /// and Yazdirildi set to 0 and no print time, and a null note is stored as NULL.
    /// </summary>
    private static async Task<string> InsertOrderDetailAsync(
        MySqlConnection connection,
        MySqlTransaction transaction,
        string orderId,
        ProductRecord product,
        decimal quantity,
        int sequence,
        string note,
        decimal unitPrice,
        CancellationToken cancellationToken)
    {
        var detailId = Guid.NewGuid().ToString();
        const string sql = @"INSERT INTO siparis_detay (
                    Siparis_Detay_UUID, Siparis_UUID, Urun_UUID, Urun_Adi, Miktar,
                    Birim_Fiyat, Tutar, Kdv_Oran, Onaylandi, Yazdirildi, Yazdirma_Zamani, Aciklama, Sira)
              VALUES (
                    @Siparis_Detay_UUID, @Siparis_UUID, @Urun_UUID, @Urun_Adi, @Miktar,
                    @Birim_Fiyat, @Tutar, @Kdv_Oran, 0, 0, NULL, @Aciklama, @Sira)";

        await using var command = new MySqlCommand(sql, connection, transaction);
        command.Parameters.AddWithValue("@Siparis_Detay_UUID", detailId);
        command.Parameters.AddWithValue("@Siparis_UUID", orderId);
        command.Parameters.AddWithValue("@Urun_UUID", product.ProductUuid);
        command.Parameters.AddWithValue("@Urun_Adi", product.ProductName);
        command.Parameters.AddWithValue("@Miktar", quantity);
        command.Parameters.AddWithValue("@Birim_Fiyat", unitPrice);
        command.Parameters.AddWithValue("@Tutar", unitPrice * quantity);
        command.Parameters.AddWithValue("@Kdv_Oran", product.KdvRate);
        command.Parameters.AddWithValue("@Aciklama", note ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("@Sira", sequence);

        await command.ExecuteNonQueryAsync(cancellationToken);
        return detailId;
    }

    /// <summary>
    /// Writes one option row under a line, with a fresh id and the option's name and price
    /// difference copied from the local option record.
    /// </summary>
    private static async Task InsertOrderDetailOptionAsync(
        MySqlConnection connection,
        MySqlTransaction transaction,
        string detailId,
        ProductOptionRecord option,
        CancellationToken cancellationToken)
    {
        const string sql = @"INSERT INTO siparis_detay_secenek (
                    Siparis_Detay_Secenek_UUID, Siparis_Detay_UUID, Urun_Secenek_UUID, Secenek_Adi, Fiyat_Farki)
              VALUES (
                    @Siparis_Detay_Secenek_UUID, @Siparis_Detay_UUID, @Urun_Secenek_UUID, @Secenek_Adi, @Fiyat_Farki)";

        await using var command = new MySqlCommand(sql, connection, transaction);
        command.Parameters.AddWithValue("@Siparis_Detay_Secenek_UUID", Guid.NewGuid().ToString());
        command.Parameters.AddWithValue("@Siparis_Detay_UUID", detailId);
        command.Parameters.AddWithValue("@Urun_Secenek_UUID", option.OptionUuid);
        command.Parameters.AddWithValue("@Secenek_Adi", option.OptionName);
        command.Parameters.AddWithValue("@Fiyat_Farki", option.PriceDifference);
        await command.ExecuteNonQueryAsync(cancellationToken);
    }

    /// <summary>
    /// Creates or reopens the waiter call for a session and returns the id of its open call. A
    /// fresh GUID is sent each time, so the update branch runs only when another unique key on the
    /// table collides, and the existing row then keeps its id. An open call keeps its original call
    /// and seen times. A closed call gets a new call time and a cleared seen time, and is reopened.
    /// </summary>
    private static async Task<string> UpsertWaiterCallAsync(
        MySqlConnection connection,
        MySqlTransaction transaction,
        CloudSessionRecord session,
        string waiterCallReason,
        CancellationToken cancellationToken)
    {
        // Kapanis_Zamani is cleared last because MySQL applies these assignments left to right.
        // That way the CASE tests above still see the row's old close time.
        const string upsertSql = @"INSERT INTO selfqr_garson_cagri (
                    SelfQr_Garson_Cagri_UUID, SelfQr_Masa_Oturum_UUID, Alan_Adi, Masa_UUID, Masa_No,
                    Siparis_UUID, Cagri_Nedeni, Cagri_Zamani, Guncelleme_Zamani, Goruldu_Zamani, Kapanis_Zamani)
              VALUES (
                    @CallId, @SessionUuid, @AlanAdi, @MasaUuid, @TableNo,
                    @OrderId, @Cagri_Nedeni, @Now, @Now, NULL, NULL)
              ON DUPLICATE KEY UPDATE
                    Alan_Adi = VALUES(Alan_Adi),
                    Masa_UUID = VALUES(Masa_UUID),
                    Masa_No = VALUES(Masa_No),
                    Siparis_UUID = VALUES(Siparis_UUID),
                    Cagri_Nedeni = VALUES(Cagri_Nedeni),
                    Cagri_Zamani = CASE WHEN Kapanis_Zamani IS NULL THEN Cagri_Zamani ELSE VALUES(Cagri_Zamani) END,
                    Guncelleme_Zamani = VALUES(Guncelleme_Zamani),
                    Goruldu_Zamani = CASE WHEN Kapanis_Zamani IS NULL THEN Goruldu_Zamani ELSE NULL END,
                    Kapanis_Zamani = NULL";

        await using (var command = new MySqlCommand(upsertSql, connection, transaction))
        {
            command.Parameters.AddWithValue("@CallId", Guid.NewGuid().ToString());
            command.Parameters.AddWithValue("@SessionUuid", session.SessionUuid);
            command.Parameters.AddWithValue("@AlanAdi", session.AlanAdi ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("@MasaUuid", session.MasaUuid);
            command.Parameters.AddWithValue("@TableNo", session.TableNo);
            command.Parameters.AddWithValue("@OrderId", session.OrderId);
            command.Parameters.AddWithValue("@Cagri_Nedeni", waiterCallReason ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("@Now", DateTime.Now);
            await command.ExecuteNonQueryAsync(cancellationToken);
        }

        // Reads the call back by session rather than by the generated id, because after an update
        // the stored id belongs to the existing row, not the one just sent. An empty string is
        // returned if no open call is found.
        const string selectSql = @"SELECT SelfQr_Garson_Cagri_UUID
              FROM selfqr_garson_cagri
              WHERE SelfQr_Masa_Oturum_UUID = @SessionUuid
                AND Kapanis_Zamani IS NULL
              LIMIT 1";

        await using var select = new MySqlCommand(selectSql, connection, transaction);
        select.Parameters.AddWithValue("@SessionUuid", session.SessionUuid);
        var value = await select.ExecuteScalarAsync(cancellationToken);
        return value?.ToString() ?? string.Empty;
    }

    /// <summary>
    /// Parses the payload's Groups array into groups of items. It skips non-object groups, items
    /// without a valid product GUID, and items whose quantity is missing, non-numeric or not above
    /// zero. A group left with no items is dropped, and a missing or non-array Groups yields an
    /// empty list.
    /// </summary>
    private static List<CloudOrderGroup> ReadOrderGroups(JsonElement payload)
    {
        var groups = new List<CloudOrderGroup>();
        if (!TryGetProperty(payload, out var groupsElement, "Groups", "groups") || groupsElement.ValueKind != JsonValueKind.Array)
            return groups;

        foreach (var groupElement in groupsElement.EnumerateArray())
        {
            if (groupElement.ValueKind != JsonValueKind.Object)
                continue;

            var items = new List<CloudOrderItem>();
            if (TryGetProperty(groupElement, out var itemsElement, "Items", "items") && itemsElement.ValueKind == JsonValueKind.Array)
            {
                foreach (var itemElement in itemsElement.EnumerateArray())
                {
                    var productUuid = NormalizeUuid(ReadJsonString(itemElement, "ProductUuid", "productUuid"));
                    var quantity = ReadJsonDecimal(itemElement, "Quantity", "quantity");
                    if (productUuid is null || quantity <= 0)
                        continue;

                    // Item notes are trimmed and cut to 500 characters here. Group notes are kept
                    // as read and are normalized later, when the order lines are built.
                    items.Add(new CloudOrderItem(
                        productUuid,
                        quantity,
                        NormalizeOptionalText(ReadJsonString(itemElement, "ItemNote", "itemNote"), 500),
                        ReadJsonNullableDecimal(itemElement, "UnitPrice", "unitPrice"),
                        ReadSelectedOptions(itemElement)));
                }
            }

            if (items.Count > 0)
                groups.Add(new CloudOrderGroup(ReadJsonString(groupElement, "Note", "note"), items));
        }

        return groups;
    }

    /// <summary>
    /// Tries each name exactly first, in the given order. If none matches, it scans
    /// case-insensitively, and the first property in document order that matches any name wins.
    /// Returns false with a default value when the element is not an object or nothing matches.
    /// </summary>
    private static bool TryGetProperty(JsonElement element, out JsonElement value, params string[] names)
    {
        value = default;
        if (element.ValueKind != JsonValueKind.Object)
            return false;

        foreach (var name in names)
        {
            if (element.TryGetProperty(name, out value))
                return true;
        }

        foreach (var property in element.EnumerateObject())
        {
            foreach (var name in names)
            {
                if (string.Equals(property.Name, name, StringComparison.OrdinalIgnoreCase))
                {
                    value = property.Value;
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Reads a property as text. Strings are returned as is, and integers that fit in a long become
    /// invariant digits. Other numbers go through double, so 1.5 becomes "1.5". True becomes "1"
    /// and false becomes "0". Null, objects, arrays or a missing property give null.
    /// </summary>
    private static string ReadJsonString(JsonElement element, params string[] names)
    {
        if (!TryGetProperty(element, out var value, names))
            return null;

        return value.ValueKind switch
        {
            JsonValueKind.String => value.GetString(),
            JsonValueKind.Number => value.TryGetInt64(out var intValue)
                ? intValue.ToString(CultureInfo.InvariantCulture)
                : value.GetDouble().ToString(CultureInfo.InvariantCulture),
            JsonValueKind.True => "1",
            JsonValueKind.False => "0",
            _ => null
        };
    }

    /// <summary>
    /// Returns 0 for a missing property, a non-numeric string or any other value kind. Numeric
    /// strings are parsed with invariant culture and NumberStyles.Any, so "1,000.5" gives 1000.5.
    /// ReadOrderGroups treats the 0 as no quantity and skips the item.
    /// </summary>
    private static decimal ReadJsonDecimal(JsonElement element, params string[] names)
    {
        if (!TryGetProperty(element, out var value, names))
            return 0;

        if (value.ValueKind == JsonValueKind.Number && value.TryGetDecimal(out var decimalValue))
            return decimalValue;

        if (value.ValueKind == JsonValueKind.String &&
            decimal.TryParse(value.GetString(), NumberStyles.Any, CultureInfo.InvariantCulture, out var parsed))
            return parsed;

        return 0;
    }

    /// <summary>
    /// Works like ReadJsonDecimal but returns null instead of 0 for missing, JSON null or
    /// unparseable values. An absent price therefore stays distinct from a zero price.
    /// </summary>
    private static decimal? ReadJsonNullableDecimal(JsonElement element, params string[] names)
    {
        if (!TryGetProperty(element, out var value, names))
            return null;

        if (value.ValueKind == JsonValueKind.Null)
            return null;

        if (value.ValueKind == JsonValueKind.Number && value.TryGetDecimal(out var decimalValue))
            return decimalValue;

        if (value.ValueKind == JsonValueKind.String &&
            decimal.TryParse(value.GetString(), NumberStyles.Any, CultureInfo.InvariantCulture, out var parsed))
            return parsed;

        return null;
    }

    /// <summary>
    /// Reads an item's SelectedOptions array, accepting camel, Pascal and snake-case spellings for
    /// each field. Entries that are not objects or have a blank option name are skipped. Ids that
    /// are not GUIDs become null, names are trimmed and cut to 150 characters, and a missing price
    /// difference becomes 0.
    /// </summary>
    private static List<CloudOrderSelectedOption> ReadSelectedOptions(JsonElement itemElement)
    {
        var options = new List<CloudOrderSelectedOption>();
        if (!TryGetProperty(itemElement, out var optionsElement, "SelectedOptions", "selectedOptions") || optionsElement.ValueKind != JsonValueKind.Array)
            return options;

        foreach (var optionElement in optionsElement.EnumerateArray())
        {
            if (optionElement.ValueKind != JsonValueKind.Object)
                continue;

            var optionName = NormalizeOptionalText(
                ReadJsonString(optionElement, "SecenekAdi", "secenekAdi", "secenek_adi", "OptionName", "optionName"),
                150);
            if (string.IsNullOrWhiteSpace(optionName))
                continue;

            options.Add(new CloudOrderSelectedOption(
                NormalizeUuid(ReadJsonString(optionElement, "UrunSecenekUuid", "urunSecenekUuid", "Urun_Secenek_UUID", "urun_secenek_uuid", "OptionUuid", "optionUuid")),
                NormalizeUuid(ReadJsonString(optionElement, "UrunSecenekGrupUuid", "urunSecenekGrupUuid", "Urun_Secenek_Grup_UUID", "urun_secenek_grup_uuid", "GroupUuid", "groupUuid")),
                NormalizeOptionalText(ReadJsonString(optionElement, "UrunSecenekGrup", "urunSecenekGrup", "Urun_Secenek_Grup", "urun_secenek_grup", "GroupName", "groupName"), 150),
                optionName,
                ReadJsonDecimal(optionElement, "FiyatFarki", "fiyatFarki", "fiyat_farki", "PriceDifference", "priceDifference")));
        }

        return options;
    }

    /// <summary>
    /// Trims the input and parses any format Guid.TryParse accepts, then returns the lowercase
    /// hyphenated form. The same id therefore always yields the same string, whether it arrived
    /// braced or upper-case. Null, blank or invalid input gives null.
    /// </summary>
    private static string NormalizeUuid(string value)
    {
        return Guid.TryParse(value?.Trim(), out var guid) ? guid.ToString() : null;
    }

    /// <summary>
    /// Trims and lowercases the value, so " Order " becomes "order". Only "order" and "waiter_call"
    /// are kept, and anything else gives null.
    /// </summary>
    private static string NormalizeEventType(string value)
    {
        var normalized = value?.Trim().ToLowerInvariant();
        return normalized is "order" or "waiter_call" ? normalized : null;
    }

    private static string NormalizeWaiterCallReason(string value)
    {
        return value?.Trim().ToLowerInvariant() switch
        {
            "hesap" => "hesap",
            "siparis" => "siparis",
            "diger" => "diger",
            _ => null
        };
    }

    /// <summary>
    /// Blank or null input gives null. Otherwise the trimmed text is returned, cut to maxLength
    /// characters when longer, so a 600-character note keeps its first 500.
    /// </summary>
    private static string NormalizeOptionalText(string value, int maxLength)
    {
        if (string.IsNullOrWhiteSpace(value))
            return null;

        var trimmed = value.Trim();
        return trimmed.Length <= maxLength ? trimmed : trimmed[..maxLength];
    }

    private sealed record LocalCloudEventRecord(string Status, string ResultJson);
    /// <summary>
    /// AutoPrintOrderId and AutoPrintTableNo are non-null only when the order handler found direct
    /// kitchen printing on. ApplyEventAsync prints only when the order id is set.
    /// </summary>
    private sealed record ApplyEventResult(object Response, string AutoPrintOrderId = null, string AutoPrintTableNo = null);
    /// <summary>
    /// SessionActive is computed in LoadSessionAsync from the close time, the table's deleted flag,
    /// and the order's presence and paid state.
    /// </summary>
    private sealed record CloudSessionRecord(string SessionUuid, string AlanAdi, string MasaUuid, string TableNo, string OrderId, bool SessionActive, bool CustomerOrderingEnabled, bool WaiterCallEnabled);
    private sealed record CloudOrderGroup(string Note, List<CloudOrderItem> Items);
    private sealed record CloudOrderItem(string ProductUuid, decimal Quantity, string ItemNote, decimal? UnitPrice, List<CloudOrderSelectedOption> SelectedOptions);
    private sealed record CloudOrderSelectedOption(string OptionUuid, string GroupUuid, string GroupName, string OptionName, decimal PriceDifference);
    private sealed record ProductRecord(string ProductUuid, string ProductName, decimal UnitPrice, decimal KdvRate);
    private sealed record ProductOptionRecord(string OptionUuid, string GroupUuid, string GroupName, string OptionName, decimal PriceDifference);
}
