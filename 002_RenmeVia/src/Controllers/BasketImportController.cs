/*
 * Takes a POST of customer basket groups and turns them into lines on local open orders (the
 * siparis and siparis_detay tables), all inside one MySQL transaction. Import first checks the
 * caller with SelfQrLocalRequestPolicy and validates the request, then loads and locks a
 * selfqr_masa_oturum session row if a session UUID was sent. It then runs ImportGroupAsync for
 * each group: find the masa, require customer ordering, find or create the order, and append
 * detail lines with rising Sira values. Afterwards it updates the session row, or creates or
 * reuses one when every group landed on the same order, commits, and only then asks
 * CatalogSyncService to bind the session and schedule a push. Any InvalidOperationException rolls
 * back every group and returns 400, and an expired session is also closed after the rollback.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Options;
using MySqlConnector;
using RenmeVia.Data;
using RenmeVia.Models;
using RenmeVia.Services;
using System.Data;
using System.Data.Common;

namespace RenmeVia.Controllers;

/// <summary>
/// No authentication is required at this level; access is decided inside Import by
/// SelfQrLocalRequestPolicy, which returns 403 before any database work.
/// </summary>
[AllowAnonymous]
[ApiController]
[Route("api/basket-import")]
public class BasketImportController : ControllerBase
{
    /// <summary>
    /// Written as Kullanici_Adi on orders this controller creates, and used as the order note when
    /// neither the group note nor the request source is set.
    /// </summary>
    private const string ImportedBy = "SelfQR Basket";
    /// <summary>
    /// Thrown only when a bound session's order is no longer open. It carries the session UUID so
    /// Import can close that row after rolling back. Because it derives from
    /// InvalidOperationException, its catch clause must stay ahead of the general one, or the
    /// compiler rejects the later clause.
    /// </summary>
    private sealed class SessionExpiredImportException : InvalidOperationException
    {
        public SessionExpiredImportException(string sessionUuid, string message)
            : base(message)
        {
            SessionUuid = sessionUuid;
        }

        public string SessionUuid { get; }
    }

    /// <summary>
    /// Used only after a successful commit, to bind the session and schedule a push.
    /// </summary>
    private readonly CatalogSyncService _sync;
    /// <summary>
    /// Passed with each request to SelfQrLocalRequestPolicy.IsAllowedRequest.
    /// </summary>
    private readonly IOptions<SelfQrMenuOptions> _options;

    public BasketImportController(CatalogSyncService sync, IOptions<SelfQrMenuOptions> options)
    {
        _sync = sync;
        _options = options;
    }

    [HttpPost]
    public async Task<ActionResult<BasketImportResponse>> Import(
        [FromBody] BasketImportRequest request,
        CancellationToken cancellationToken)
    {
        if (!SelfQrLocalRequestPolicy.IsAllowedRequest(HttpContext, _options.Value))
            return StatusCode(403, new { error = "Bu endpoint yalnizca ayni makineden veya yetkili SelfQR sayfasindan yerel ag uzerinden cagrilabilir." });

        // A missing or empty group list is rejected before a connection is opened.
        if (request.Groups == null || request.Groups.Count == 0)
            return BadRequest(new { error = "Aktarılacak sepet grubu bulunamadı." });

        // A blank value means no session. A non-blank value that is not a parseable GUID yields
        // null, and the next check turns that into a 400 instead of quietly treating it as no
        // session.
        var requestedSessionUuid = NormalizeSessionUuid(request.SessionUuid);
        if (!string.IsNullOrWhiteSpace(request.SessionUuid) && requestedSessionUuid == null)
            return BadRequest(new { error = "SelfQR masa oturumu gecersiz." });

        // One connection and one transaction are shared by every helper below; each helper command
        // is built with both, so all reads, locks and inserts commit or roll back together.
        await using var connection = DatabaseHelper.GetConnection();
        await connection.OpenAsync(cancellationToken);
        await using var transaction = await connection.BeginTransactionAsync(cancellationToken);

        try
        {
            SelfQrSessionRecord? sessionRecord = null;
            if (requestedSessionUuid != null)
            {
                // LoadSessionAsync returns null both for a missing row and for a row whose
                // Kapanis_Zamani is set, so both cases give the same error. The row stays locked
                // until commit or rollback.
                sessionRecord = await LoadSessionAsync(connection, transaction, requestedSessionUuid, cancellationToken)
                    ?? throw new InvalidOperationException("SelfQR masa oturumu bulunamadi. Lutfen QR kodu yeniden okutun.");

                // The AlanAdi check only applies when both the request and the stored row have a
                // non-blank value. It compares case-insensitively after trimming and cutting to
                // 120 characters.
                var requestedAlanAdi = NormalizeSessionColumnValue(request.AlanAdi, 120);
                if (!string.IsNullOrWhiteSpace(requestedAlanAdi)
                    && !string.IsNullOrWhiteSpace(sessionRecord.AlanAdi)
                    && !requestedAlanAdi.Equals(sessionRecord.AlanAdi, StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidOperationException("SelfQR masa oturumu farkli bir lisansa ait. Lutfen QR kodu yeniden okutun.");
                }

            }

            // orders feeds the response, while importedGroups keeps MasaUuid so
            // TryResolveSingleSessionTarget can compare groups.
            var orders = new List<BasketImportOrderSummary>();
            var importedGroups = new List<ImportedGroupResult>();
            var importedLineCount = 0;

            foreach (var group in request.Groups)
            {
                // A throw here from any group discards the lines already inserted for earlier
                // groups, because nothing has been committed yet.
                var importedGroup = await ImportGroupAsync(connection, transaction, request, group, sessionRecord, cancellationToken);
                importedGroups.Add(importedGroup);
                orders.Add(new BasketImportOrderSummary
                {
                    TableNo = importedGroup.TableNo,
                    OrderId = importedGroup.OrderId,
                    CreatedOrder = importedGroup.CreatedOrder,
                    AddedLineCount = importedGroup.AddedLineCount,
                });
                importedLineCount += importedGroup.AddedLineCount;
            }

            // Normalized once and used for both session paths; a blank value leaves the stored
            // AlanAdi or BasketId unchanged.
            var normalizedSessionAlanAdi = NormalizeSessionColumnValue(request.AlanAdi, 120);
            var normalizedSessionBasketId = NormalizeSessionColumnValue(request.BasketId, 50);
            SelfQrSessionRecord? resolvedSession = null;

            if (sessionRecord != null)
            {
                // For an existing session, request values replace stored ones only when non-blank.
                // TouchSessionAsync then rewrites the row, refreshes its timestamps and clears
                // Kapanis_Zamani.
                resolvedSession = await TouchSessionAsync(
                    connection,
                    transaction,
                    sessionRecord with
                    {
                        AlanAdi = string.IsNullOrWhiteSpace(normalizedSessionAlanAdi) ? sessionRecord.AlanAdi : normalizedSessionAlanAdi,
                        BasketId = string.IsNullOrWhiteSpace(normalizedSessionBasketId) ? sessionRecord.BasketId : normalizedSessionBasketId,
                    },
                    normalizedSessionBasketId,
                    cancellationToken);
            }
            else if (TryResolveSingleSessionTarget(importedGroups, out var sessionTarget))
            {
                // Without a session in the request, one is found or created only when all groups
                // resolved to the same masa, table number and order. For example, two groups for
                // table 5 on order X qualify, but groups for tables 5 and 7 do not, and the
                // response then reports SessionReady false.
                resolvedSession = await GetOrCreateSessionAsync(
                    connection,
                    transaction,
                    normalizedSessionAlanAdi,
                    normalizedSessionBasketId,
                    sessionTarget,
                    cancellationToken);
            }

            // Binding and push scheduling below run only after this commit succeeds, so the sync
            // service acts on committed rows.
            await transaction.CommitAsync(cancellationToken);

            if (resolvedSession != null)
            {
                // Receives the values as last written to the session row, which TouchSessionAsync
                // or GetOrCreateSessionAsync return.
                await _sync.TryBindBasketSessionAsync(
                    resolvedSession.AlanAdi,
                    resolvedSession.BasketId,
                    resolvedSession.SessionUuid,
                    resolvedSession.TableNo,
                    resolvedSession.OrderId,
                    cancellationToken);
            }

            // Scheduled on every successful import, whether or not a session was resolved.
            _sync.TriggerPushSoon();

            // One group gives a message with its table number and line count, for example table 5
            // with 3 lines. Several groups give the group count and the summed line count instead.
            var message = orders.Count == 1
                ? $"Sepet adisyona aktarıldı. {orders[0].TableNo} masasına {importedLineCount} satır eklendi."
                : $"Sepet adisyona aktarıldı. {orders.Count} grup için toplam {importedLineCount} satır eklendi.";

            return Ok(new BasketImportResponse
            {
                Message = message,
                ImportedGroupCount = orders.Count,
                ImportedLineCount = importedLineCount,
                SessionReady = resolvedSession != null,
                SessionUuid = resolvedSession?.SessionUuid,
                SessionTableNo = resolvedSession?.TableNo,
                SessionOrderId = resolvedSession?.OrderId,
                Orders = orders,
            });
        }
        catch (SessionExpiredImportException ex)
        {
            // Rolling back first releases the session row lock taken by LoadSessionAsync. The
            // close then runs with no transaction, so the rollback does not undo it, while the
            // client still gets the 400 with the expiry message.
            await transaction.RollbackAsync(cancellationToken);
            await CloseSessionAsync(connection, null, ex.SessionUuid, cancellationToken);
            return BadRequest(new { error = ex.Message });
        }
        catch (InvalidOperationException ex)
        {
            // Every validation and not-found case in this controller throws
            // InvalidOperationException, which maps it to a 400. Exceptions of other types are not
            // caught here.
            await transaction.RollbackAsync(cancellationToken);
            return BadRequest(new { error = ex.Message });
        }
    }

    /// <summary>
    /// Imports one group onto one order and reports what it did. With a session, the table, masa
    /// and order all come from the session row; without one, they are resolved from the group's
    /// table number.
    /// </summary>
    private static async Task<ImportedGroupResult> ImportGroupAsync(
        MySqlConnection connection,
        MySqlTransaction transaction,
        BasketImportRequest request,
        BasketImportGroup group,
        SelfQrSessionRecord? sessionRecord,
        CancellationToken cancellationToken)
    {
        // The group's own table number is kept here only to compare against the session. When a
        // session is present, the session's TableNo is the one used.
        var normalizedGroupTableNo = NormalizeOptionalValue(group.TableNo);
        var tableNo = sessionRecord == null
            ? NormalizeRequiredValue(group.TableNo, "Masa bilgisi zorunludur.")
            : sessionRecord.TableNo;

        // A group naming a different table than the session is rejected, but a blank group table
        // number is accepted and uses the session table.
        if (sessionRecord != null && !string.IsNullOrWhiteSpace(normalizedGroupTableNo)
            && !normalizedGroupTableNo.Equals(sessionRecord.TableNo, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("SelfQR masa oturumu farkli bir masa ile kullanilamaz.");
        }

        // An empty item list fails the whole import, not just this group.
        if (group.Items == null || group.Items.Count == 0)
            throw new InvalidOperationException($"{tableNo} masası için aktarılacak ürün bulunamadı.");

        // The session's MasaUuid is never null, so the lookup by table number runs only when there
        // is no session. A failed lookup throws.
        var masaUuid = sessionRecord?.MasaUuid ?? await LoadTableIdAsync(connection, transaction, tableNo, cancellationToken)
            ?? throw new InvalidOperationException($"{tableNo} numaralı masa yerel adisyonda bulunamadı.");

        // Reads the masa row with FOR UPDATE, locking it until the transaction ends. This also
        // fails if the masa was deleted after the session was created.
        var tableSettings = await LoadTableSelfQrSettingsAsync(connection, transaction, masaUuid, cancellationToken)
            ?? throw new InvalidOperationException($"{tableNo} numaralı masa yerel adisyonda bulunamadı.");

        if (!tableSettings.CustomerOrderingEnabled)
            throw new InvalidOperationException($"{tableNo} masasi musteri siparisine kapali.");

        var createdOrder = false;
        string orderId;
        // Without a session, the oldest unpaid order of the masa is reused. Only when none exists
        // is a new order id generated and inserted, which is the only case where CreatedOrder
        // becomes true.
        if (sessionRecord == null)
        {
            var openOrder = await LoadOpenOrderAsync(connection, transaction, masaUuid, cancellationToken);

            orderId = openOrder?.OrderId ?? Guid.NewGuid().ToString();
            createdOrder = openOrder == null;

            if (createdOrder)
            {
                // The note is written only on newly created orders; a reused order keeps its
                // existing Aciklama.
                await InsertOrderAsync(connection, transaction, orderId, masaUuid, BuildOrderNote(request, group), cancellationToken);
            }
        }
        else
        {
            // The session's order must still exist, belong to the same masa and have Odendi = 0.
            // Otherwise the session is treated as expired, and Import closes it after the
            // rollback.
            var boundOrder = await LoadBoundOpenOrderAsync(connection, transaction, sessionRecord, cancellationToken);
            if (boundOrder == null)
                throw new SessionExpiredImportException(sessionRecord.SessionUuid, "SelfQR masa oturumu artik aktif degil. Lutfen QR kodu yeniden okutun.");

            orderId = boundOrder.OrderId;
        }

        // Read once per group and then incremented in memory. For example, if the highest Sira is
        // 4, three items get 5, 6 and 7. A later group on the same order queries again inside the
        // same transaction, sees 7, and starts at 8.
        var nextSequence = await LoadNextSequenceAsync(connection, transaction, orderId, cancellationToken);
        // The group note is copied to every line of the group as its Aciklama.
        var detailNote = NormalizeOptionalValue(group.Note);
        var addedLineCount = 0;

        foreach (var item in group.Items)
        {
            var productUuid = NormalizeRequiredValue(item.ProductUuid, $"{tableNo} masası için ürün eşleşmesi bulunamadı.");
            // Quantity is a decimal, so fractional amounts pass; zero or a negative value fails
            // the whole import.
            if (item.Quantity <= 0)
                throw new InvalidOperationException($"{tableNo} masası için ürün miktarı sıfırdan büyük olmalıdır.");

            // Name, price and VAT rate come from the active, non-deleted urun row, never from the
            // request.
            var product = await LoadProductAsync(connection, transaction, productUuid, cancellationToken)
                ?? throw new InvalidOperationException($"Ürün yerel adisyonda bulunamadı: {productUuid}");

            await InsertOrderDetailAsync(connection, transaction, orderId, product, item.Quantity, nextSequence, detailNote, cancellationToken);
            nextSequence++;
            addedLineCount++;
        }

        return new ImportedGroupResult(tableNo, masaUuid, orderId, createdOrder, addedLineCount);
    }

    /// <summary>
    /// The note is chosen in order: the group note, then the request source, then ImportedBy. The
    /// prefixed text is cut to 500 characters, so a 500-character note plus the 15-character prefix
    /// loses its last 15 characters.
    /// </summary>
    private static string BuildOrderNote(BasketImportRequest request, BasketImportGroup group)
    {
        var itemNote = NormalizeOptionalValue(group.Note);
        if (!string.IsNullOrWhiteSpace(itemNote))
            return Truncate($"SelfQR Basket: {itemNote}", 500);

        var source = NormalizeOptionalValue(request.Source);
        if (!string.IsNullOrWhiteSpace(source))
            return Truncate($"SelfQR Basket: {source}", 500);

        return ImportedBy;
    }

    /// <summary>
    /// Returns the Masa_UUID of the first non-deleted masa row with this Masa_No, or null when no
    /// row matches.
    /// </summary>
    private static async Task<string?> LoadTableIdAsync(
        MySqlConnection connection,
        MySqlTransaction transaction,
        string tableNo,
        CancellationToken cancellationToken)
    {
        const string sql = """
            SELECT Masa_UUID
              FROM masa
              WHERE isDeleted = 0 AND Masa_No = @Masa_No
              LIMIT 1
            """;

        await using var command = new MySqlCommand(sql, connection, transaction);
        command.Parameters.AddWithValue("@Masa_No", tableNo);

        var result = await command.ExecuteScalarAsync(cancellationToken);
        return result?.ToString();
    }

    /// <summary>
    /// Holds the SelfQR flags read from one masa row.
    /// </summary>
    private sealed record SelfQrTableSettings(bool CustomerOrderingEnabled, bool WaiterCallEnabled);

    private static async Task<SelfQrTableSettings?> LoadTableSelfQrSettingsAsync(
        MySqlConnection connection,
        MySqlTransaction transaction,
        string masaUuid,
        CancellationToken cancellationToken)
    {
        // FOR UPDATE keeps the masa row locked while its lines are inserted, so the settings read
        // here stay in force until the transaction ends.
        const string sql = """
            SELECT SelfQr_Menu_Siparis_Aktif, SelfQr_Garson_Cagri_Aktif
              FROM masa
              WHERE Masa_UUID = @Masa_UUID AND isDeleted = 0
              LIMIT 1
              FOR UPDATE
            """;

        await using var command = new MySqlCommand(sql, connection, transaction);
        command.Parameters.AddWithValue("@Masa_UUID", masaUuid);

        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        if (!await reader.ReadAsync(cancellationToken))
            return null;

        return new SelfQrTableSettings(
            CustomerOrderingEnabled: reader.GetBoolean("SelfQr_Menu_Siparis_Aktif"),
            WaiterCallEnabled: reader.GetBoolean("SelfQr_Garson_Cagri_Aktif"));
    }

    /// <summary>
    /// Holds only the id of an unpaid order found for a masa.
    /// </summary>
    private sealed record OpenOrderRecord(string OrderId);
    /// <summary>
    /// Holds the product values that InsertOrderDetailAsync copies into each line.
    /// </summary>
    private sealed record ProductRecord(string ProductUuid, string ProductName, decimal UnitPrice, decimal KdvRate);
    /// <summary>
    /// Mirrors one selfqr_masa_oturum row; AlanAdi and BasketId are null when the column is NULL.
    /// </summary>
    private sealed record SelfQrSessionRecord(
        string SessionUuid,
        string? AlanAdi,
        string? BasketId,
        string MasaUuid,
        string TableNo,
        string OrderId);
    /// <summary>
    /// The single masa, table and order that all imported groups share, used to find or create a
    /// session.
    /// </summary>
    private sealed record SelfQrSessionTarget(string MasaUuid, string TableNo, string OrderId);
    /// <summary>
    /// The outcome of one group, used both for the response summary and for session resolution.
    /// </summary>
    private sealed record ImportedGroupResult(string TableNo, string MasaUuid, string OrderId, bool CreatedOrder, int AddedLineCount);

    /// <summary>
    /// Returns the oldest order of the masa by Siparis_Tarih with Odendi = 0, locked for update, or
    /// null when there is none.
    /// </summary>
    private static async Task<OpenOrderRecord?> LoadOpenOrderAsync(
        MySqlConnection connection,
        MySqlTransaction transaction,
        string masaUuid,
        CancellationToken cancellationToken)
    {
        const string sql = """
            SELECT Siparis_UUID
              FROM siparis
              WHERE Masa_UUID = @Masa_UUID AND Odendi = 0
              ORDER BY Siparis_Tarih
              LIMIT 1
              FOR UPDATE
            """;

        await using var command = new MySqlCommand(sql, connection, transaction);
        command.Parameters.AddWithValue("@Masa_UUID", masaUuid);

        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        if (!await reader.ReadAsync(cancellationToken))
            return null;

        return new OpenOrderRecord(reader.GetString("Siparis_UUID"));
    }

    /// <summary>
    /// Requires the order id and the masa UUID to both match and the order to be unpaid. A paid,
    /// moved or missing order gives null.
    /// </summary>
    private static async Task<OpenOrderRecord?> LoadBoundOpenOrderAsync(
        MySqlConnection connection,
        MySqlTransaction transaction,
        SelfQrSessionRecord sessionRecord,
        CancellationToken cancellationToken)
    {
        const string sql = """
            SELECT Siparis_UUID
              FROM siparis
              WHERE Siparis_UUID = @Siparis_UUID
                AND Masa_UUID = @Masa_UUID
                AND Odendi = 0
              LIMIT 1
              FOR UPDATE
            """;

        await using var command = new MySqlCommand(sql, connection, transaction);
        command.Parameters.AddWithValue("@Siparis_UUID", sessionRecord.OrderId);
        command.Parameters.AddWithValue("@Masa_UUID", sessionRecord.MasaUuid);

        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        if (!await reader.ReadAsync(cancellationToken))
            return null;

        return new OpenOrderRecord(reader.GetString("Siparis_UUID"));
    }

    /// <summary>
    /// Locks the row with FOR UPDATE even when it then returns null because Kapanis_Zamani is set.
    /// A null in Alan_Adi or Basket_ID becomes null in the record.
    /// </summary>
    private static async Task<SelfQrSessionRecord?> LoadSessionAsync(
        MySqlConnection connection,
        MySqlTransaction transaction,
        string sessionUuid,
        CancellationToken cancellationToken)
    {
        const string sql = """
            SELECT SelfQr_Masa_Oturum_UUID, Alan_Adi, Basket_ID, Masa_UUID, Masa_No, Siparis_UUID, Kapanis_Zamani
              FROM selfqr_masa_oturum
              WHERE SelfQr_Masa_Oturum_UUID = @SessionUuid
              LIMIT 1
              FOR UPDATE
            """;

        await using var command = new MySqlCommand(sql, connection, transaction);
        command.Parameters.AddWithValue("@SessionUuid", sessionUuid);

        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        if (!await reader.ReadAsync(cancellationToken))
            return null;

        var closeOrdinal = reader.GetOrdinal("Kapanis_Zamani");
        if (!reader.IsDBNull(closeOrdinal))
            return null;

        var alanOrdinal = reader.GetOrdinal("Alan_Adi");
        var basketOrdinal = reader.GetOrdinal("Basket_ID");

        return new SelfQrSessionRecord(
            reader.GetString("SelfQr_Masa_Oturum_UUID"),
            reader.IsDBNull(alanOrdinal) ? null : reader.GetString(alanOrdinal),
            reader.IsDBNull(basketOrdinal) ? null : reader.GetString(basketOrdinal),
            reader.GetString("Masa_UUID"),
            reader.GetString("Masa_No"),
            reader.GetString("Siparis_UUID"));
    }

    /// <summary>
    /// Compares every group to the first, case-insensitively on MasaUuid, TableNo and OrderId, and
    /// fails on the first mismatch. The out value is a record of empty strings whenever this
    /// returns false, so callers must check the result.
    /// </summary>
    private static bool TryResolveSingleSessionTarget(
        IReadOnlyList<ImportedGroupResult> importedGroups,
        out SelfQrSessionTarget target)
    {
        target = new SelfQrSessionTarget(string.Empty, string.Empty, string.Empty);
        if (importedGroups.Count == 0)
            return false;

        var first = importedGroups[0];
        for (var i = 1; i < importedGroups.Count; i++)
        {
            var candidate = importedGroups[i];
            if (!string.Equals(candidate.MasaUuid, first.MasaUuid, StringComparison.OrdinalIgnoreCase)
                || !string.Equals(candidate.TableNo, first.TableNo, StringComparison.OrdinalIgnoreCase)
                || !string.Equals(candidate.OrderId, first.OrderId, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
        }

        target = new SelfQrSessionTarget(first.MasaUuid, first.TableNo, first.OrderId);
        return true;
    }

    /// <summary>
    /// Reuses an open session row already bound to the target order, or inserts a new one. A reused
    /// row takes the table and order from the target, while AlanAdi and BasketId change only when
    /// the new values are non-blank.
    /// </summary>
    private static async Task<SelfQrSessionRecord> GetOrCreateSessionAsync(
        MySqlConnection connection,
        MySqlTransaction transaction,
        string? alanAdi,
        string? basketId,
        SelfQrSessionTarget target,
        CancellationToken cancellationToken)
    {
        SelfQrSessionRecord? existingRecord = null;

        // Kapanis_Zamani IS NULL limits the match to open sessions; FOR UPDATE locks the matched
        // row until commit.
        const string existingSql = """
            SELECT SelfQr_Masa_Oturum_UUID, Alan_Adi, Basket_ID, Masa_UUID, Masa_No, Siparis_UUID
              FROM selfqr_masa_oturum
              WHERE Siparis_UUID = @Siparis_UUID
                AND Kapanis_Zamani IS NULL
              LIMIT 1
              FOR UPDATE
            """;

        await using (var existingCommand = new MySqlCommand(existingSql, connection, transaction))
        {
            existingCommand.Parameters.AddWithValue("@Siparis_UUID", target.OrderId);

            await using var reader = await existingCommand.ExecuteReaderAsync(cancellationToken);
            if (await reader.ReadAsync(cancellationToken))
            {
                var alanOrdinal = reader.GetOrdinal("Alan_Adi");
                var basketOrdinal = reader.GetOrdinal("Basket_ID");

                existingRecord = new SelfQrSessionRecord(
                    reader.GetString("SelfQr_Masa_Oturum_UUID"),
                    reader.IsDBNull(alanOrdinal) ? null : reader.GetString(alanOrdinal),
                    reader.IsDBNull(basketOrdinal) ? null : reader.GetString(basketOrdinal),
                    reader.GetString("Masa_UUID"),
                    reader.GetString("Masa_No"),
                    reader.GetString("Siparis_UUID"));
            }
        }

        var normalizedAlanAdi = NormalizeSessionColumnValue(alanAdi, 120);
        var normalizedBasketId = NormalizeSessionColumnValue(basketId, 50);
        // Truncated to fit the 50-character Masa_No column; the fallback keeps target.TableNo when
        // normalization returns null.
        var normalizedTableNo = NormalizeSessionColumnValue(target.TableNo, 50) ?? target.TableNo;

        if (existingRecord != null)
        {
            return await TouchSessionAsync(
                connection,
                transaction,
                existingRecord with
                {
                    AlanAdi = string.IsNullOrWhiteSpace(normalizedAlanAdi) ? existingRecord.AlanAdi : normalizedAlanAdi,
                    BasketId = string.IsNullOrWhiteSpace(normalizedBasketId) ? existingRecord.BasketId : normalizedBasketId,
                    MasaUuid = target.MasaUuid,
                    TableNo = normalizedTableNo,
                    OrderId = target.OrderId,
                },
                normalizedBasketId,
                cancellationToken);
        }

        // A new session gets a fresh UUID, and one local timestamp is used for all three time
        // columns.
        var sessionUuid = Guid.NewGuid().ToString();
        var now = DateTime.Now;

        const string insertSql = """
            INSERT INTO selfqr_masa_oturum (
                SelfQr_Masa_Oturum_UUID,
                Alan_Adi,
                Basket_ID,
                Masa_UUID,
                Masa_No,
                Siparis_UUID,
                Son_Aktarim_Zamani,
                Olusturma_Zamani,
                Guncelleme_Zamani,
                Kapanis_Zamani)
              VALUES (
                    @SessionUuid,
                    @Alan_Adi,
                    @Basket_ID,
                    @Masa_UUID,
                    @Masa_No,
                    @Siparis_UUID,
                    @Now,
                    @Now,
                    @Now,
                    NULL)
            """;

        await using var insertCommand = new MySqlCommand(insertSql, connection, transaction);
        insertCommand.Parameters.AddWithValue("@SessionUuid", sessionUuid);
        // Null values are sent as DBNull so the column stores NULL.
        insertCommand.Parameters.AddWithValue("@Alan_Adi", (object?)normalizedAlanAdi ?? DBNull.Value);
        insertCommand.Parameters.AddWithValue("@Basket_ID", (object?)normalizedBasketId ?? DBNull.Value);
        insertCommand.Parameters.AddWithValue("@Masa_UUID", target.MasaUuid);
        insertCommand.Parameters.AddWithValue("@Masa_No", normalizedTableNo);
        insertCommand.Parameters.AddWithValue("@Siparis_UUID", target.OrderId);
        insertCommand.Parameters.AddWithValue("@Now", now);
        await insertCommand.ExecuteNonQueryAsync(cancellationToken);

        // Built from the values just inserted, without reading the row back.
        return new SelfQrSessionRecord(sessionUuid, normalizedAlanAdi, normalizedBasketId, target.MasaUuid, normalizedTableNo, target.OrderId);
    }

    /// <summary>
    /// Rewrites every column of the session row from the record, sets Son_Aktarim_Zamani and
    /// Guncelleme_Zamani, and clears Kapanis_Zamani. A non-blank basketId argument wins over the
    /// record's BasketId; for example, a null argument with a stored BasketId keeps the stored
    /// value.
    /// </summary>
    private static async Task<SelfQrSessionRecord> TouchSessionAsync(
        MySqlConnection connection,
        MySqlTransaction transaction,
        SelfQrSessionRecord sessionRecord,
        string? basketId,
        CancellationToken cancellationToken)
    {
        // Values are normalized again here so that every write is cut to the column limits,
        // whichever caller built the record.
        var normalizedAlanAdi = NormalizeSessionColumnValue(sessionRecord.AlanAdi, 120);
        var normalizedBasketId = NormalizeSessionColumnValue(basketId, 50) ?? NormalizeSessionColumnValue(sessionRecord.BasketId, 50);
        var normalizedTableNo = NormalizeSessionColumnValue(sessionRecord.TableNo, 50) ?? sessionRecord.TableNo;
        var now = DateTime.Now;

        const string sql = """
            UPDATE selfqr_masa_oturum
              SET Alan_Adi = @Alan_Adi,
                  Basket_ID = @Basket_ID,
                  Masa_UUID = @Masa_UUID,
                  Masa_No = @Masa_No,
                  Siparis_UUID = @Siparis_UUID,
                  Son_Aktarim_Zamani = @Now,
                  Guncelleme_Zamani = @Now,
                  Kapanis_Zamani = NULL
              WHERE SelfQr_Masa_Oturum_UUID = @SessionUuid
            """;

        await using var command = new MySqlCommand(sql, connection, transaction);
        command.Parameters.AddWithValue("@SessionUuid", sessionRecord.SessionUuid);
        command.Parameters.AddWithValue("@Alan_Adi", (object?)normalizedAlanAdi ?? DBNull.Value);
        command.Parameters.AddWithValue("@Basket_ID", (object?)normalizedBasketId ?? DBNull.Value);
        command.Parameters.AddWithValue("@Masa_UUID", sessionRecord.MasaUuid);
        command.Parameters.AddWithValue("@Masa_No", normalizedTableNo);
        command.Parameters.AddWithValue("@Siparis_UUID", sessionRecord.OrderId);
        command.Parameters.AddWithValue("@Now", now);
        await command.ExecuteNonQueryAsync(cancellationToken);

        // The returned record matches what was written, including the truncated AlanAdi, BasketId
        // and TableNo.
        return sessionRecord with
        {
            AlanAdi = normalizedAlanAdi,
            BasketId = normalizedBasketId,
            TableNo = normalizedTableNo,
        };
    }

    /// <summary>
    /// COALESCE keeps an existing Kapanis_Zamani, so closing twice only moves Guncelleme_Zamani.
    /// The transaction is nullable because Import calls this after rolling back.
    /// </summary>
    private static async Task CloseSessionAsync(
        MySqlConnection connection,
        MySqlTransaction? transaction,
        string sessionUuid,
        CancellationToken cancellationToken)
    {
        const string sql = """
            UPDATE selfqr_masa_oturum
              SET Kapanis_Zamani = COALESCE(Kapanis_Zamani, @Now),
                  Guncelleme_Zamani = @Now
              WHERE SelfQr_Masa_Oturum_UUID = @SessionUuid
            """;

        await using var command = new MySqlCommand(sql, connection, transaction);
        command.Parameters.AddWithValue("@SessionUuid", sessionUuid);
        command.Parameters.AddWithValue("@Now", DateTime.Now);
        await command.ExecuteNonQueryAsync(cancellationToken);
    }

    /// <summary>
    /// New orders start with Odendi = 0 and no Odeme_Zamani, which is what lets LoadOpenOrderAsync
    /// and LoadBoundOpenOrderAsync find them on later imports.
    /// </summary>
    private static async Task InsertOrderAsync(
        MySqlConnection connection,
        MySqlTransaction transaction,
        string orderId,
        string masaUuid,
        string note,
        CancellationToken cancellationToken)
    {
        const string sql = """
            INSERT INTO siparis (
                Siparis_UUID,
                Masa_UUID,
                Siparis_Tarih,
                Aciklama,
                Kullanici_Adi,
                Odendi,
                Odeme_Zamani)
              VALUES (
                    @Siparis_UUID,
                    @Masa_UUID,
                    @Siparis_Tarih,
                    @Aciklama,
                    @Kullanici_Adi,
                    0,
                    NULL)
            """;

        await using var command = new MySqlCommand(sql, connection, transaction);
        command.Parameters.AddWithValue("@Siparis_UUID", orderId);
        command.Parameters.AddWithValue("@Masa_UUID", masaUuid);
        command.Parameters.AddWithValue("@Siparis_Tarih", DateTime.Now);
        command.Parameters.AddWithValue("@Aciklama", (object?)note ?? DBNull.Value);
        command.Parameters.AddWithValue("@Kullanici_Adi", ImportedBy);
        await command.ExecuteNonQueryAsync(cancellationToken);
    }

    /// <summary>
    /// Returns MAX(Sira) + 1 for the order, which is 1 for an order with no lines, because COALESCE
    /// turns the empty MAX into 0.
    /// </summary>
    private static async Task<int> LoadNextSequenceAsync(
        MySqlConnection connection,
        MySqlTransaction transaction,
        string orderId,
        CancellationToken cancellationToken)
    {
        const string sql = """
            SELECT COALESCE(MAX(Sira), 0)
              FROM siparis_detay
              WHERE Siparis_UUID = @Siparis_UUID
            """;

        await using var command = new MySqlCommand(sql, connection, transaction);
        command.Parameters.AddWithValue("@Siparis_UUID", orderId);

        var value = await command.ExecuteScalarAsync(cancellationToken);
        // Convert.ToInt32 accepts whatever numeric type the driver returns for the aggregate.
        var sequence = value == null || value == DBNull.Value ? 0 : Convert.ToInt32(value);
        return sequence + 1;
    }

    /// <summary>
    /// Read without a lock; the name and price at this moment are copied into the line.
    /// </summary>
    private static async Task<ProductRecord?> LoadProductAsync(
        MySqlConnection connection,
        MySqlTransaction transaction,
        string productUuid,
        CancellationToken cancellationToken)
    {
        const string sql = """
            SELECT Urun_UUID, Urun_Adi, Birim_Fiyati, Kdv_Oran
              FROM urun
              WHERE Urun_UUID = @Urun_UUID AND isDeleted = 0 AND Aktif = 1
              LIMIT 1
            """;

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
    /// Inserts one line with Onaylandi and Yazdirildi set to 0 and no print time.
    /// </summary>
    private static async Task InsertOrderDetailAsync(
        MySqlConnection connection,
        MySqlTransaction transaction,
        string orderId,
        ProductRecord product,
        decimal quantity,
        int sequence,
        string? note,
        CancellationToken cancellationToken)
    {
        const string sql = """
            INSERT INTO siparis_detay (
                    Siparis_Detay_UUID,
                    Siparis_UUID,
                    Urun_UUID,
                    Urun_Adi,
                    Miktar,
                    Birim_Fiyat,
                    Tutar,
                    Kdv_Oran,
                    Onaylandi,
                    Yazdirildi,
                    Yazdirma_Zamani,
                    Aciklama,
                    Sira)
              VALUES (
                    @Siparis_Detay_UUID,
                    @Siparis_UUID,
                    @Urun_UUID,
                    @Urun_Adi,
                    @Miktar,
                    @Birim_Fiyat,
                    @Tutar,
                    @Kdv_Oran,
                    0,
                    0,
                    NULL,
                    @Aciklama,
                    @Sira)
            """;

        await using var command = new MySqlCommand(sql, connection, transaction);
        command.Parameters.AddWithValue("@Siparis_Detay_UUID", Guid.NewGuid().ToString());
        command.Parameters.AddWithValue("@Siparis_UUID", orderId);
        command.Parameters.AddWithValue("@Urun_UUID", product.ProductUuid);
        command.Parameters.AddWithValue("@Urun_Adi", product.ProductName);
        command.Parameters.AddWithValue("@Miktar", quantity);
        // Birim_Fiyat is the unit price rounded to 2 places away from zero, and Tutar is rounded
        // from that rounded price. For example, 12.345 becomes 12.35; times 3 gives 37.05, and
        // times 1.5 gives 18.525, which becomes 18.53.
        command.Parameters.AddWithValue("@Birim_Fiyat", Math.Round(product.UnitPrice, 2, MidpointRounding.AwayFromZero));
        command.Parameters.AddWithValue("@Tutar", Math.Round(Math.Round(product.UnitPrice, 2, MidpointRounding.AwayFromZero) * quantity, 2, MidpointRounding.AwayFromZero));
        command.Parameters.AddWithValue("@Kdv_Oran", product.KdvRate);
        command.Parameters.AddWithValue("@Aciklama", (object?)note ?? DBNull.Value);
        command.Parameters.AddWithValue("@Sira", sequence);
        await command.ExecuteNonQueryAsync(cancellationToken);
    }

    /// <summary>
    /// Trims and cuts the value to 500 characters, and throws with the given message when it is
    /// null or blank, which Import reports as a 400.
    /// </summary>
    private static string NormalizeRequiredValue(string? value, string errorMessage)
    {
        var normalized = NormalizeOptionalValue(value);
        if (string.IsNullOrWhiteSpace(normalized))
            throw new InvalidOperationException(errorMessage);

        return normalized;
    }

    /// <summary>
    /// Returns null for null or whitespace input; otherwise returns the value trimmed and cut to
    /// 500 characters.
    /// </summary>
    private static string? NormalizeOptionalValue(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return null;

        return Truncate(value.Trim(), 500);
    }

    /// <summary>
    /// Same as NormalizeOptionalValue but with a caller-chosen limit: 120 for AlanAdi, and 50 for
    /// BasketId and Masa_No.
    /// </summary>
    private static string? NormalizeSessionColumnValue(string? value, int maxLength)
    {
        if (string.IsNullOrWhiteSpace(value))
            return null;

        return Truncate(value.Trim(), maxLength);
    }

    /// <summary>
    /// Returns the parsed GUID in its standard lowercase hyphenated form, so equivalent spellings
    /// of the same GUID look up the same session row. Unparseable input gives null.
    /// </summary>
    private static string? NormalizeSessionUuid(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return null;

        return Guid.TryParse(value.Trim(), out var parsed)
            ? parsed.ToString()
            : null;
    }

    private static string Truncate(string value, int maxLength)
    {
        // Cuts by UTF-16 code units and returns the same string when it already fits.
        return value.Length <= maxLength ? value : value[..maxLength];
    }
}
