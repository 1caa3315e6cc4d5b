/*
 * Exposes HTTP endpoints over order detail rows stored in the MySQL table siparis_detay: list,
 * create, update, delete, bulk approve, bulk print-mark and partial or full cancellation. Each
 * action opens its own connection from DatabaseHelper. After a successful write, each action calls
 * _sync.TriggerPushSoon. Delete and Cancel both go through
 * RemovePendingPaymentCoverageForDetailAsync to release quantity held by payments that are not yet
 * finalized. Cancel runs its reads and writes inside one transaction. It first ensures the
 * Iptal_Tutar column exists, using a static flag shared by all requests in the process.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using MySqlConnector;
using RenmeVia.Data;
using RenmeVia.Models;
using RenmeVia.Security;
using RenmeVia.Services;
using System.Data;

namespace RenmeVia.Controllers
{
    /// <summary>
    /// Every action requires an authenticated user plus the "kasa" permission. ApiController turns
    /// model-binding failures into automatic 400 responses before an action body runs.
    /// </summary>
    [Authorize]
    [ApiController]
    [Route("api/[controller]")]
    [RequiresPermission("kasa")]
    public class SiparisDetayController : ControllerBase
    {
        /// <summary>
        /// Sync service that is nudged after each write. GetAll never calls it because it only
        /// reads.
        /// </summary>
        private readonly CatalogSyncService _sync;
        /// <summary>
        /// Process-wide flag, 0 or 1, toggled only through Interlocked. 1 means the ALTER has been
        /// attempted and did not throw a MySqlException. It is reset to 0 on that failure so a
        /// later request retries.
        /// </summary>
        private static int _cancelAmountColumnEnsured;

        public SiparisDetayController(CatalogSyncService sync)
        {
            _sync = sync;
        }

        /// <summary>
        /// Adds Iptal_Tutar to siparis_detay_kapanis at most once per process before Cancel writes
        /// that column. Callers arriving after the first return at once, without waiting for the
        /// first caller's ALTER to finish.
        /// </summary>
        internal static async Task EnsureCancelAmountColumnAsync(MySqlConnection conn, CancellationToken cancellationToken)
        {
            // Exchange stores 1 and returns the previous value. Only the caller that saw 0 goes on
            // to run the ALTER.
            if (Interlocked.Exchange(ref _cancelAmountColumnEnsured, 1) == 1)
                return;

            try
            {
                // IF NOT EXISTS lets the statement run against a table that already has the column
                // without adding a second one. AFTER positions it next to Iptal_Miktar, and
                // existing rows get 0 through the default.
                await using var cmd = new MySqlCommand(@"ALTER TABLE `siparis_detay_kapanis` ADD COLUMN IF NOT EXISTS `Iptal_Tutar` decimal(20,6) NOT NULL DEFAULT 0.000000 AFTER `Iptal_Miktar`;", conn);
                await cmd.ExecuteNonQueryAsync(cancellationToken);
            }
            catch (MySqlException)
            {
                // The MySqlException is swallowed and the flag is cleared, so the caller continues
                // and the next Cancel tries the ALTER again.
                Interlocked.Exchange(ref _cancelAmountColumnEnsured, 0);
            }
        }

        /// <summary>
        /// Returns every siparis_detay row, unfiltered and unpaged. Baslangic_Zamani, Bitis_Zamani,
        /// Bolme_Grup_UUID and Eklenme_Zamani are not selected, so those properties keep their
        /// defaults in the response.
        /// </summary>
        [HttpGet]
        public async Task<ActionResult<List<SiparisDetay>>> GetAll()
        {
            List<SiparisDetay> list = new List<SiparisDetay>();
            using MySqlConnection conn = DatabaseHelper.GetConnection();
            // No cancellation token is passed, so an aborted request still runs the query to
            // completion.
            await conn.OpenAsync();
            const string sql = @"SELECT Siparis_Detay_UUID, Siparis_UUID, Urun_UUID, Urun_Adi, Miktar, Birim, Birim_Fiyat, Tutar, Kdv_Oran, Onaylandi, Yazdirildi, Yazdirma_Zamani, Aciklama, Sira FROM siparis_detay";
            using MySqlCommand cmd = new MySqlCommand(sql, conn);
            using MySqlDataReader reader = await cmd.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                // Only Urun_UUID, Birim, Yazdirma_Zamani and Aciklama are null-checked. A NULL in
                // any other selected column makes the typed getter throw.
                list.Add(new SiparisDetay
                {
                    Siparis_Detay_UUID = reader.GetString("Siparis_Detay_UUID"),
                    Siparis_UUID = reader.GetString("Siparis_UUID"),
                    Urun_UUID = reader.IsDBNull(reader.GetOrdinal("Urun_UUID")) ? null : reader.GetString("Urun_UUID"),
                    Urun_Adi = reader.GetString("Urun_Adi"),
                    Miktar = reader.GetDecimal("Miktar"),
                    Birim = reader.IsDBNull(reader.GetOrdinal("Birim")) ? null : reader.GetString("Birim"),
                    Birim_Fiyat = reader.GetDecimal("Birim_Fiyat"),
                    Tutar = reader.GetDecimal("Tutar"),
                    Kdv_Oran = reader.GetDecimal("Kdv_Oran"),
                    Onaylandi = reader.GetBoolean("Onaylandi"),
                    Yazdirildi = reader.GetBoolean("Yazdirildi"),
                    Yazdirma_Zamani = reader.IsDBNull(reader.GetOrdinal("Yazdirma_Zamani")) ? null : reader.GetDateTime("Yazdirma_Zamani"),
                    Aciklama = reader.IsDBNull(reader.GetOrdinal("Aciklama")) ? null : reader.GetString("Aciklama"),
                    Sira = reader.GetInt32("Sira")
                });
            }
            // An empty table yields 200 with an empty JSON array.
            return Ok(list);
        }

        // POST: api/SiparisDetay
        [HttpPost]
        public async Task<ActionResult<SiparisDetay>> Create([FromBody] SiparisDetay item)
        {
            using MySqlConnection conn = DatabaseHelper.GetConnection();
            // Creates a detail row. Server-side values are filled into the same object, which is
            // then echoed back.
            await conn.OpenAsync();
            // A client-supplied id is kept as is; only a null, empty or whitespace id is replaced
            // with a new GUID string.
            item.Siparis_Detay_UUID = string.IsNullOrWhiteSpace(item.Siparis_Detay_UUID) ? Guid.NewGuid().ToString() : item.Siparis_Detay_UUID;
            // May query urun for the product's sales unit. A result of "Adet" comes back as null
            // and is stored as NULL.
            item.Birim = await ResolveDetailUnitAsync(conn, item.Birim, item.Urun_UUID);

            // Stays null for every non-minute item, so those rows get Baslangic_Zamani NULL even
            // if the client sent a start time.
            DateTime? timedStart = null;
            // Minute-billed items start their clock now on the server; any client-sent end time is
            // cleared.
            if (SatisBirimi.Normalize(item.Birim) == "Dakika")
            {
                timedStart = DateTime.Now;
                item.Baslangic_Zamani = timedStart;
                item.Bitis_Zamani = null;
                // Saatlik fiyatı dakikalık fiyata çevir; miktar 1 ile başlar.
                item.Birim_Fiyat = TimedItemService.HourlyToPerMinute(item.Birim_Fiyat);
                // A timed line always starts at quantity 1, whatever quantity the client sent.
                item.Miktar = 1m;
                // Amount is one minute's price rounded to 2 decimals. For example, a per-minute
                // price of 0.833333 stores Tutar 0.83 while Birim_Fiyat keeps 0.833333.
                item.Tutar = decimal.Round(item.Birim_Fiyat, 2);
            }

            // Bitis_Zamani is written as a literal NULL for every new row, and Baslangic_Zamani
            // comes from timedStart rather than the item.
            string sql = @"INSERT INTO siparis_detay (Siparis_Detay_UUID, Siparis_UUID, Urun_UUID, Urun_Adi, Miktar, Birim, Baslangic_Zamani, Bitis_Zamani, Birim_Fiyat, Tutar, Kdv_Oran, Onaylandi, Yazdirildi, Yazdirma_Zamani, Aciklama, Sira, Bolme_Grup_UUID, Eklenme_Zamani)
                            VALUES (@Siparis_Detay_UUID, @Siparis_UUID, @Urun_UUID, @Urun_Adi, @Miktar, @Birim, @Baslangic_Zamani, NULL, @Birim_Fiyat, @Tutar, @Kdv_Oran, @Onaylandi, @Yazdirildi, @Yazdirma_Zamani, @Aciklama, @Sira, @Bolme_Grup_UUID, @Eklenme_Zamani)";
            using MySqlCommand cmd = new MySqlCommand(sql, conn);
            // Parameter order does not matter here because MySqlConnector binds parameters by
            // name.
            cmd.Parameters.AddWithValue("@Baslangic_Zamani", (object?)timedStart ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@Siparis_Detay_UUID", item.Siparis_Detay_UUID);
            cmd.Parameters.AddWithValue("@Siparis_UUID", item.Siparis_UUID);
            cmd.Parameters.AddWithValue("@Urun_UUID", (object?)item.Urun_UUID ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@Urun_Adi", item.Urun_Adi);
            cmd.Parameters.AddWithValue("@Miktar", item.Miktar);
            cmd.Parameters.AddWithValue("@Birim", (object?)item.Birim ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@Birim_Fiyat", item.Birim_Fiyat);
            cmd.Parameters.AddWithValue("@Tutar", item.Tutar);
            cmd.Parameters.AddWithValue("@Kdv_Oran", item.Kdv_Oran);
            cmd.Parameters.AddWithValue("@Onaylandi", item.Onaylandi);
            cmd.Parameters.AddWithValue("@Yazdirildi", item.Yazdirildi);
            cmd.Parameters.AddWithValue("@Yazdirma_Zamani", (object?)item.Yazdirma_Zamani ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@Aciklama", (object?)item.Aciklama ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@Sira", item.Sira);
            cmd.Parameters.AddWithValue("@Bolme_Grup_UUID", (object?)item.Bolme_Grup_UUID ?? DBNull.Value);
            // One server timestamp, used to cap Eklenme_Zamani.
            var now = DateTime.Now;
            // A client-supplied insertion time is kept only if it is not in the future. For
            // example, a client sending 10:05 when the server reads 10:00 gets 10:00 stored.
            item.Eklenme_Zamani = item.Eklenme_Zamani is { } added && added <= now ? added : now;
            cmd.Parameters.AddWithValue("@Eklenme_Zamani", item.Eklenme_Zamani);
            // The affected row count is not checked. A failed insert surfaces as an exception
            // before the sync push.
            await cmd.ExecuteNonQueryAsync();
            _sync.TriggerPushSoon();
            // Echoes the item including server changes: generated id, resolved unit, timed pricing
            // and the clamped Eklenme_Zamani.
            return Ok(item);
        }

        /// <summary>
        /// Normalizes the requested unit. Only when that gives "Adet" and a product id is present
        /// does it fall back to the product's Satis_Birimi. A final result of "Adet" is returned as
        /// null despite the string return type. A null or blank product id skips the lookup.
        /// </summary>
        private static async Task<string> ResolveDetailUnitAsync(MySqlConnection conn, string? requested, string productId)
        {
            var normalized = SatisBirimi.Normalize(requested);
            if (normalized == "Adet" && !string.IsNullOrWhiteSpace(productId))
            {
                // LIMIT 1 with ExecuteScalar reads a single value. A missing product yields null.
                await using MySqlCommand unitCmd = new MySqlCommand("SELECT Satis_Birimi FROM urun WHERE Urun_UUID = @id LIMIT 1", conn);
                unitCmd.Parameters.AddWithValue("@id", productId.Trim());
                object? raw = await unitCmd.ExecuteScalarAsync();
                // A missing product or a NULL Satis_Birimi is passed to Normalize as null.
                normalized = SatisBirimi.Normalize(raw is null or DBNull ? null : Convert.ToString(raw));
            }

            // "Adet" is represented by a NULL Birim column, so only non-default units are stored
            // explicitly.
            return normalized == "Adet" ? null! : normalized;
        }

        // PUT: api/SiparisDetay
        [HttpPut]
        public async Task<ActionResult> Update([FromBody] SiparisDetay item)
        {
            using MySqlConnection conn = DatabaseHelper.GetConnection();
            // Overwrites the listed columns of the row named by Siparis_Detay_UUID with the body's
            // values.
            await conn.OpenAsync();
            // Baslangic_Zamani, Bitis_Zamani and Eklenme_Zamani are not in the SET list and keep
            // their stored values. An unknown id updates zero rows and still returns
            // "Güncellendi".
            string sql = @"UPDATE siparis_detay SET Siparis_UUID=@Siparis_UUID, Urun_UUID=@Urun_UUID, Urun_Adi=@Urun_Adi, 
              Miktar=@Miktar, Birim=COALESCE(@Birim, Birim), Birim_Fiyat=@Birim_Fiyat, Tutar=@Tutar, Kdv_Oran=@Kdv_Oran,
              Onaylandi=@Onaylandi, Yazdirildi=@Yazdirildi, Yazdirma_Zamani=@Yazdirma_Zamani, Aciklama=@Aciklama, Sira=@Sira, Bolme_Grup_UUID=@Bolme_Grup_UUID
              WHERE Siparis_Detay_UUID=@Siparis_Detay_UUID";
            using MySqlCommand cmd = new MySqlCommand(sql, conn);
            cmd.Parameters.AddWithValue("@Siparis_Detay_UUID", item.Siparis_Detay_UUID);
            cmd.Parameters.AddWithValue("@Siparis_UUID", item.Siparis_UUID);
            cmd.Parameters.AddWithValue("@Urun_UUID", (object?)item.Urun_UUID ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@Urun_Adi", item.Urun_Adi);
            cmd.Parameters.AddWithValue("@Miktar", item.Miktar);
            var unit = SatisBirimi.Normalize(item.Birim);
            // A blank unit or one normalizing to "Adet" is sent as NULL, and COALESCE then keeps
            // the stored Birim. As a result, this endpoint cannot change a stored unit back to the
            // NULL "Adet" form.
            cmd.Parameters.AddWithValue("@Birim", !string.IsNullOrWhiteSpace(item.Birim) && unit != "Adet" ? unit : DBNull.Value);
            cmd.Parameters.AddWithValue("@Birim_Fiyat", item.Birim_Fiyat);
            cmd.Parameters.AddWithValue("@Tutar", item.Tutar);
            cmd.Parameters.AddWithValue("@Kdv_Oran", item.Kdv_Oran);
            cmd.Parameters.AddWithValue("@Onaylandi", item.Onaylandi);
            cmd.Parameters.AddWithValue("@Yazdirildi", item.Yazdirildi);
            cmd.Parameters.AddWithValue("@Yazdirma_Zamani", (object?)item.Yazdirma_Zamani ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@Aciklama", (object?)item.Aciklama ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@Sira", item.Sira);
            cmd.Parameters.AddWithValue("@Bolme_Grup_UUID", (object?)item.Bolme_Grup_UUID ?? DBNull.Value);
            await cmd.ExecuteNonQueryAsync();
            // Pushed even when no row matched, since the affected count is ignored.
            _sync.TriggerPushSoon();
            return Ok("Güncellendi");
        }

        /// <summary>
        /// Sets Onaylandi for a batch of detail ids and returns how many rows the server reported
        /// as affected.
        /// </summary>
        [HttpPost("mark-approved")]
        public async Task<ActionResult> MarkApproved([FromBody] MarkSiparisDetayApprovedRequest request)
        {
            // Drops blank ids, trims the rest and removes duplicates case-insensitively. A null
            // request or null list becomes empty and is rejected below.
            var detailIds = (request?.DetailIds ?? new List<string>())
                .Where(id => !string.IsNullOrWhiteSpace(id))
                .Select(id => id.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            // Also guarantees SetOnaylayanAdiAsync never builds an empty IN list.
            if (detailIds.Count == 0)
                return BadRequest("Siparis detay listesi bos olamaz.");

            using MySqlConnection conn = DatabaseHelper.GetConnection();
            await conn.OpenAsync();

            var updated = 0;
            // Each id runs as its own UPDATE with no surrounding transaction, so earlier updates
            // stay applied if a later one throws.
            foreach (var id in detailIds)
            {
                await using var cmd = new MySqlCommand(@"UPDATE siparis_detay
                  SET Onaylandi = 1
                  WHERE Siparis_Detay_UUID = @id", conn);
                cmd.Parameters.AddWithValue("@id", id);
                // Sums the affected counts reported by the server. Unknown ids contribute 0.
                updated += await cmd.ExecuteNonQueryAsync();
            }

            // The approver name and the sync push happen only if at least one row was reported as
            // affected.
            if (updated > 0)
            {
                // KullaniciAdi may be null; the callee returns immediately for a null or blank
                // name.
                await SetOnaylayanAdiAsync(conn, detailIds, request?.KullaniciAdi!);
                _sync.TriggerPushSoon();
            }

            return Ok(new { updated });
        }

        /// <summary>
        /// Like MarkApproved, but printing also sets Onaylandi. It reuses the same request type.
        /// </summary>
        [HttpPost("mark-printed")]
        public async Task<ActionResult> MarkPrinted([FromBody] MarkSiparisDetayApprovedRequest request)
        {
            var detailIds = (request?.DetailIds ?? new List<string>())
                .Where(id => !string.IsNullOrWhiteSpace(id))
                .Select(id => id.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            if (detailIds.Count == 0)
                return BadRequest("Siparis detay listesi bos olamaz.");

            using MySqlConnection conn = DatabaseHelper.GetConnection();
            await conn.OpenAsync();

            var updated = 0;
            // One timestamp is taken for the whole batch, so every row printed in this call gets
            // the same Yazdirma_Zamani.
            var markedAt = DateTime.Now;
            foreach (var id in detailIds)
            {
                // COALESCE keeps an existing print time, so a reprint does not move
                // Yazdirma_Zamani forward.
                await using var cmd = new MySqlCommand(@"UPDATE siparis_detay
                  SET Onaylandi = 1,
                      Yazdirildi = 1,
                      Yazdirma_Zamani = COALESCE(Yazdirma_Zamani, @markedAt)
                  WHERE Siparis_Detay_UUID = @id", conn);
                cmd.Parameters.AddWithValue("@markedAt", markedAt);
                cmd.Parameters.AddWithValue("@id", id);
                updated += await cmd.ExecuteNonQueryAsync();
            }

            if (updated > 0)
            {
                await SetOnaylayanAdiAsync(conn, detailIds, request?.KullaniciAdi!);
                _sync.TriggerPushSoon();
            }

            return Ok(new { updated });
        }

        /// <summary>
        /// Writes the approver name onto the parent siparis rows of the given details. It applies
        /// only to orders whose Kullanici_Adi is the literal 'SelfQR Basket' and whose
        /// Onaylayan_Adi is still NULL, so the first approver recorded is kept.
        /// </summary>
        private static async Task SetOnaylayanAdiAsync(MySqlConnection conn, List<string> detailIds, string kullaniciAdi)
        {
            if (string.IsNullOrWhiteSpace(kullaniciAdi))
                return;

            // Builds one named placeholder per id. For example, three ids give "@p0, @p1, @p2";
            // the ids themselves are bound as parameters, not concatenated.
            var placeholders = detailIds.Select((_, i) => $"@p{i}").ToList();
            var inClause = string.Join(", ", placeholders);
            await using var cmd = new MySqlCommand(
                $@"UPDATE siparis s
               INNER JOIN siparis_detay sd ON sd.Siparis_UUID = s.Siparis_UUID
               SET s.Onaylayan_Adi = @adi
               WHERE sd.Siparis_Detay_UUID IN ({inClause})
                 AND s.Kullanici_Adi = 'SelfQR Basket'
                 AND s.Onaylayan_Adi IS NULL", conn);
            // The name is trimmed before storage.
            cmd.Parameters.AddWithValue("@adi", kullaniciAdi.Trim());
            for (var i = 0; i < detailIds.Count; i++)
                cmd.Parameters.AddWithValue(placeholders[i], detailIds[i]);

            await cmd.ExecuteNonQueryAsync();
        }

        // DELETE: api/SiparisDetay/uuid
        [HttpDelete("{uuid}")]
        public async Task<ActionResult> Delete(string uuid)
        {
            using MySqlConnection conn = DatabaseHelper.GetConnection();
            // Removes a detail row and everything hanging off it, with no transaction between the
            // steps.
            await conn.OpenAsync();
            // Option rows for the detail are deleted before the detail row itself.
            using (var optsCmd = new MySqlCommand(@"DELETE FROM siparis_detay_secenek WHERE Siparis_Detay_UUID=@Siparis_Detay_UUID", conn))
            {
                optsCmd.Parameters.AddWithValue("@Siparis_Detay_UUID", uuid);
                await optsCmd.ExecuteNonQueryAsync();
            }

            string sql = @"DELETE FROM siparis_detay WHERE Siparis_Detay_UUID=@Siparis_Detay_UUID";
            using MySqlCommand cmd = new MySqlCommand(sql, conn);
            cmd.Parameters.AddWithValue("@Siparis_Detay_UUID", uuid);
            // Whether a row existed is not checked; the response is "Silindi" either way.
            await cmd.ExecuteNonQueryAsync();
            // A null transaction means this runs as its own statement on the same connection.
            await DatabaseHelper.TombstoneOrderDetailAsync(conn, null, uuid);
            // A null cancelled quantity removes every pending payment link for this detail, not
            // just part of one.
            await RemovePendingPaymentCoverageForDetailAsync(conn, null, uuid, null, CancellationToken.None);
            _sync.TriggerPushSoon();
            return Ok("Silindi");
        }

        /// <summary>
        /// Cancels part or all of one detail's quantity. It accumulates the cancellation in
        /// siparis_detay_kapanis, then either shrinks the line or deletes it together with its
        /// options and pending payment coverage. All of this is committed together.
        /// </summary>
        [HttpPost("cancel")]
        public async Task<ActionResult<CancelSiparisDetayResponse>> Cancel([FromBody] CancelSiparisDetayRequest request, CancellationToken cancellationToken)
        {
            // A null request gives empty strings here, which fail the required-id check.
            string siparisId = (request?.Siparis_UUID ?? "").Trim();
            string detailId = (request?.Siparis_Detay_UUID ?? "").Trim();
            string reason = (request?.Aciklama ?? "").Trim();
            if (string.IsNullOrWhiteSpace(siparisId) || string.IsNullOrWhiteSpace(detailId))
                return BadRequest("Siparis ve detay kimligi zorunludur.");
            // The quantity to cancel must be positive.
            if (request == null || request.Miktar <= 0m)
                return BadRequest("Iptal miktari sifirdan buyuk olmalidir.");

            using MySqlConnection conn = DatabaseHelper.GetConnection();
            await conn.OpenAsync(cancellationToken);

            // Runs before BeginTransaction because an ALTER in MySQL commits implicitly and would
            // otherwise end the transaction.
            await EnsureCancelAmountColumnAsync(conn, cancellationToken);
            await using var transaction = await conn.BeginTransactionAsync(cancellationToken);

            string? parentId = null;
            decimal orderedQuantity = 0m;
            decimal unitPrice = 0m;

            // Filtering on both ids means a detail id belonging to another order is reported as
            // not found.
            await using
                (var getCmd = new MySqlCommand(
                    @"SELECT Siparis_UUID, Siparis_Detay_UUID, Miktar, Birim_Fiyat
FROM siparis_detay
WHERE Siparis_UUID = @siparisId
  AND Siparis_Detay_UUID = @detailId",
                    conn, transaction))
            {
                getCmd.Parameters.AddWithValue("@siparisId", siparisId);
                getCmd.Parameters.AddWithValue("@detailId", detailId);

                await using var reader = await getCmd.ExecuteReaderAsync(cancellationToken);
                if (!await reader.ReadAsync(cancellationToken))
                {
                    // The reader is closed first because the connection cannot run the rollback
                    // while a reader is still open.
                    await reader.DisposeAsync();
                    await transaction.RollbackAsync(cancellationToken);
                    return NotFound("Siparis detayi bulunamadi.");
                }

                parentId = reader.GetString("Siparis_UUID");
                orderedQuantity = reader.GetDecimal("Miktar");
                unitPrice = reader.GetDecimal("Birim_Fiyat");
            }

            // Requests larger than the ordered quantity are clamped. For example, 3 ordered and 5
            // requested cancels 3 and leaves 0.
            var cancelledQuantity = request.Miktar >= orderedQuantity ? orderedQuantity : request.Miktar;
            // Reached only when the stored Miktar is zero or negative.
            if (cancelledQuantity <= 0m)
            {
                await transaction.RollbackAsync(cancellationToken);
                return BadRequest("Iptal edilecek miktar bulunamadi.");
            }

            var remainingQuantity = orderedQuantity - cancelledQuantity;
            var now = DateTime.Now;

            // Inserts a closure row with Miktar 0 on first cancel. When the insert hits an
            // existing unique key, it adds to the running Iptal_Miktar and Iptal_Tutar totals, and
            // the reason and cancel timestamp are overwritten with this call's values.
            await using
                (var closureCmd = new MySqlCommand(
                    @"INSERT INTO siparis_detay_kapanis (
    Siparis_UUID,
    Siparis_Detay_UUID,
    Miktar,
    Iptal_Miktar,
    Iptal_Tutar,
    Olusturma_Zamani,
    Guncelleme_Zamani,
    Iptal_Aciklama,
    Iptal_Guncelleme_Zamani)
VALUES (
    @siparisId,
    @detailId,
    0,
    @iptalMiktar,
    @iptalTutar,
    @createdAt,
    @updatedAt,
    @reason,
    @iptalUpdatedAt)
ON DUPLICATE KEY UPDATE
    Iptal_Miktar = COALESCE(Iptal_Miktar, 0) + VALUES(Iptal_Miktar),
    Iptal_Tutar = COALESCE(Iptal_Tutar, 0) + VALUES(Iptal_Tutar),
    Iptal_Aciklama = VALUES(Iptal_Aciklama),
    Iptal_Guncelleme_Zamani = VALUES(Iptal_Guncelleme_Zamani);",
                    conn, transaction))
            {
                closureCmd.Parameters.AddWithValue("@siparisId", parentId);
                closureCmd.Parameters.AddWithValue("@detailId", detailId);
                closureCmd.Parameters.AddWithValue("@iptalMiktar", cancelledQuantity);
                // The cancelled amount is quantity times unit price, unrounded and independent of
                // the stored Tutar. For example, 2 × 15.50 gives 31.00.
                closureCmd.Parameters.AddWithValue("@iptalTutar", cancelledQuantity * unitPrice);
                closureCmd.Parameters.AddWithValue("@createdAt", now);
                closureCmd.Parameters.AddWithValue("@updatedAt", now);
                closureCmd.Parameters.AddWithValue("@reason", reason);
                closureCmd.Parameters.AddWithValue("@iptalUpdatedAt", now);
                await closureCmd.ExecuteNonQueryAsync(cancellationToken);
            }

            // Leftovers up to 0.0001 count as zero. For example, ordered 1.00005 with 1 cancelled
            // deletes the line.
            if (remainingQuantity <= 0.0001m)
            {
                // Option rows go first, then the detail row, matching the order used by Delete.
                await using var optsCmd = new MySqlCommand(
                    @"DELETE FROM siparis_detay_secenek WHERE Siparis_Detay_UUID = @detailId",
                    conn, transaction);
                optsCmd.Parameters.AddWithValue("@detailId", detailId);
                await optsCmd.ExecuteNonQueryAsync(cancellationToken);

                await using var deleteCmd = new MySqlCommand(
                    @"DELETE FROM siparis_detay WHERE Siparis_Detay_UUID = @detailId",
                    conn, transaction);
                deleteCmd.Parameters.AddWithValue("@detailId", detailId);
                await deleteCmd.ExecuteNonQueryAsync(cancellationToken);
                await DatabaseHelper.TombstoneOrderDetailAsync(conn, transaction, detailId, cancellationToken);
                // A null quantity releases all pending payment coverage of the deleted line.
                await RemovePendingPaymentCoverageForDetailAsync(conn, transaction, detailId, null, cancellationToken);
            }
            else
            {
                // Tutar is recomputed from the unit price and replaces any previous amount. For
                // example, 3 at 10 with 1 cancelled becomes Miktar 2 and Tutar 20.
                await using var updateCmd = new MySqlCommand(
                    @"UPDATE siparis_detay
SET Miktar = @remainingQuantity,
    Tutar = @remainingTotal
WHERE Siparis_Detay_UUID = @detailId", conn, transaction);
                updateCmd.Parameters.AddWithValue("@remainingQuantity", remainingQuantity);
                updateCmd.Parameters.AddWithValue("@remainingTotal", unitPrice * remainingQuantity);
                updateCmd.Parameters.AddWithValue("@detailId", detailId);
                await updateCmd.ExecuteNonQueryAsync(cancellationToken);
                // Only the cancelled quantity is released from pending payment links; the rest
                // stays covered.
                await RemovePendingPaymentCoverageForDetailAsync(conn, transaction, detailId, cancelledQuantity, cancellationToken);
            }

            // The sync push follows the commit, so it runs only after every change is committed.
            await transaction.CommitAsync(cancellationToken);
            _sync.TriggerPushSoon();

            // Kalan_Miktar reports the computed remainder, so a leftover within the 0.0001
            // tolerance is reported even though the row was deleted.
            return Ok(new CancelSiparisDetayResponse
            {
                Siparis_UUID = parentId ?? siparisId,
                Siparis_Detay_UUID = detailId,
                Iptal_Edilen_Miktar = cancelledQuantity,
                Kalan_Miktar = remainingQuantity > 0m ? remainingQuantity : 0m
            });
        }

        /// <summary>
        /// Releases detail quantity held by pending payments: payments with no Pavo_Satis_UUID,
        /// Fis_Yazildi 0, and not discount entries. A null cancelledQuantity removes every such
        /// link. A value consumes links in the order the query returns them until that quantity is
        /// released. Afterwards, payment headers left with no links are deleted.
        /// </summary>
        private static async Task RemovePendingPaymentCoverageForDetailAsync(
            MySqlConnection conn,
            MySqlTransaction? transaction,
            string detailId,
            decimal? cancelledQuantity,
            CancellationToken cancellationToken)
        {
            // Links are read in full before any change, because the reader must be closed before
            // further commands run on the connection.
            var paymentLinks = new List<(string PaymentId, decimal Quantity)>();
            // A payment counts as a discount, and is skipped, if Aciklama is exactly
            // '__DISCOUNT__', starts with '__DISCOUNT_PERCENT__:', trims and lowercases to
            // 'indirim', or is a 'Nakit' payment whose description ends with 'indirim'. COALESCE
            // makes a NULL test count as non-discount. No ORDER BY is given, so link order is up
            // to the server.
            await using (var coverageCmd = new MySqlCommand(
                @"SELECT sod.Siparis_Odeme_UUID, sod.Miktar
               FROM siparis_odeme_detay sod
               INNER JOIN siparis_odeme p ON p.Siparis_Odeme_UUID = sod.Siparis_Odeme_UUID
               WHERE sod.Siparis_Detay_UUID = @detailId
                 AND p.Pavo_Satis_UUID IS NULL
                 AND COALESCE(p.Fis_Yazildi, 0) = 0
                 AND COALESCE((
            p.Aciklama = '__DISCOUNT__'
            OR p.Aciklama LIKE '__DISCOUNT_PERCENT__:%'
            OR LOWER(TRIM(COALESCE(p.Aciklama, ''))) = 'indirim'
            OR (p.Odeme_Tipi = 'Nakit' AND LOWER(TRIM(COALESCE(p.Aciklama, ''))) LIKE '%indirim')
        ), 0) = 0", conn, transaction))
            {
                coverageCmd.Parameters.AddWithValue("@detailId", detailId);
                await using var reader = await coverageCmd.ExecuteReaderAsync(cancellationToken);
                while (await reader.ReadAsync(cancellationToken))
                    paymentLinks.Add((reader.GetString(0), reader.GetDecimal(1)));
            }

            // With nothing linked, the payment cleanup below is skipped entirely.
            if (paymentLinks.Count == 0)
                return;

            var affectedPaymentIds = new List<string>();
            // Tracks how much is still to release. Null means unlimited.
            var remainingCancelledQuantity = cancelledQuantity;
            foreach (var link in paymentLinks)
            {
                // Stops once the requested quantity is used up, within the 0.0001 tolerance.
                if (remainingCancelledQuantity.HasValue && remainingCancelledQuantity.Value <= 0.0001m)
                    break;

                // The payment is recorded as affected before deciding between deleting and
                // reducing its link.
                affectedPaymentIds.Add(link.PaymentId);
                // Deletes the whole link when unlimited or when the link fits in what remains. For
                // example, with 2 to release and links of 1.5 and 1, the first link is deleted
                // (0.5 left) and the second is reduced to 0.5.
                if (!remainingCancelledQuantity.HasValue || link.Quantity <= remainingCancelledQuantity.Value + 0.0001m)
                {
                    await using var deleteLink = new MySqlCommand(
                        @"DELETE FROM siparis_odeme_detay WHERE Siparis_Odeme_UUID = @pid AND Siparis_Detay_UUID = @detailId", conn, transaction);
                    deleteLink.Parameters.AddWithValue("@pid", link.PaymentId);
                    deleteLink.Parameters.AddWithValue("@detailId", detailId);
                    await deleteLink.ExecuteNonQueryAsync(cancellationToken);
                    // Subtracting from a null nullable keeps it null, so unlimited mode never
                    // stops early.
                    remainingCancelledQuantity -= link.Quantity;
                }
                else
                {
                    await using var updateLink = new MySqlCommand(
                        @"UPDATE siparis_odeme_detay SET Miktar = Miktar - @q, Guncelleme_Zamani = @now WHERE Siparis_Odeme_UUID = @pid AND Siparis_Detay_UUID = @detailId", conn, transaction);
                    // The else branch is only reached when a value is present, since a null
                    // remainder always takes the delete branch.
                    updateLink.Parameters.AddWithValue("@q", remainingCancelledQuantity!.Value);
                    updateLink.Parameters.AddWithValue("@now", DateTime.Now);
                    updateLink.Parameters.AddWithValue("@pid", link.PaymentId);
                    updateLink.Parameters.AddWithValue("@detailId", detailId);
                    await updateLink.ExecuteNonQueryAsync(cancellationToken);
                    // The partial reduction consumes everything left to release.
                    remainingCancelledQuantity = 0m;
                }
            }

            // Yalnız etkilenen ve bağlı satırı kalmayan bekleyen ödeme başlıklarını temizle;
            // yazdırılmış veya satışa dönüşmüş ödemelere dokunma.
            foreach (var paymentId in affectedPaymentIds.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                // Counts links still attached to this payment, including links for other details.
                await using var countCmd = new MySqlCommand(
                    @"SELECT COUNT(*) FROM siparis_odeme_detay WHERE Siparis_Odeme_UUID = @pid", conn, transaction);
                countCmd.Parameters.AddWithValue("@pid", paymentId);
                var left = Convert.ToInt32(await countCmd.ExecuteScalarAsync(cancellationToken));
                if (left != 0) continue;

                // The finalized checks are repeated on the header itself, so a payment that is
                // printed or already has a Pavo_Satis_UUID is not removed.
                await using var deletePayment = new MySqlCommand(
                    @"DELETE FROM siparis_odeme
                      WHERE Siparis_Odeme_UUID = @pid
                        AND COALESCE(Fis_Yazildi, 0) = 0
                        AND Pavo_Satis_UUID IS NULL", conn, transaction);
                deletePayment.Parameters.AddWithValue("@pid", paymentId);
                await deletePayment.ExecuteNonQueryAsync(cancellationToken);
            }
        }
    }
}
