/*
 * Serves an HTTP API over MySQL order rows (siparis): it lists and inserts orders, updates an
 * order, and closes selected order lines by quantity. Update and CloseDetails each open one
 * connection and one transaction, then pass both to the private static helpers, so every read, row
 * lock and write commits or rolls back as a unit. CloseDetails runs a fixed sequence. It checks
 * that the order is open, confirms the payments named in the request, rejects unfinished Pavo
 * sales, caps each requested line quantity by what is still open, and closes the whole order once
 * no line stays open and the balance is covered. After a successful commit, both Update and
 * CloseDetails call the sync service so the change is pushed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using MySqlConnector;
using RenmeVia.Data;
using RenmeVia.Models;
using RenmeVia.Security;
using RenmeVia.Services;

namespace RenmeVia.Controllers
{
    [Authorize]
    [ApiController]
    [Route("api/[controller]")]
    [RequiresPermission("kasa")]
    public partial class SiparisController : ControllerBase
    {
        /// <summary>
        /// Sync service from dependency injection; its TriggerPushSoon is called only after Update
        /// or CloseDetails has committed.
        /// </summary>
        private readonly CatalogSyncService _sync;

        public SiparisController(CatalogSyncService sync)
        {
            _sync = sync;
        }

        // GET api/siparis
        [HttpGet]
        public async Task<ActionResult<List<Siparis>>> GetAll()
        {
            // Reads every siparis row with no filter or paging, in whatever order the database
            // returns them.
            var list = new List<Siparis>();
            using var conn = DatabaseHelper.GetConnection();
            await conn.OpenAsync();
            using var cmd = new MySqlCommand(
                "SELECT Siparis_UUID, Masa_UUID, Siparis_Tarih, Aciklama, Local_Kullanici_UUID, Kullanici_Adi, Odendi, Odeme_Zamani FROM siparis", conn);
            using var reader = await cmd.ExecuteReaderAsync();
            // Aciklama, Local_Kullanici_UUID, Kullanici_Adi and Odeme_Zamani are checked with
            // IsDBNull and become null; the other columns are read directly, so a NULL in one of
            // them throws here.
            while (await reader.ReadAsync())
                list.Add(new Siparis
                {
                    Siparis_UUID        = reader.GetString("Siparis_UUID"),
                    Masa_UUID           = reader.GetString("Masa_UUID"),
                    Siparis_Tarih       = reader.GetDateTime("Siparis_Tarih"),
                    Aciklama            = reader.IsDBNull(reader.GetOrdinal("Aciklama"))             ? null : reader.GetString("Aciklama"),
                    Local_Kullanici_UUID = reader.IsDBNull(reader.GetOrdinal("Local_Kullanici_UUID")) ? null : reader.GetString("Local_Kullanici_UUID"),
                    Kullanici_Adi       = reader.IsDBNull(reader.GetOrdinal("Kullanici_Adi"))       ? null : reader.GetString("Kullanici_Adi"),
                    Odendi              = reader.GetBoolean("Odendi"),
                    Odeme_Zamani        = reader.IsDBNull(reader.GetOrdinal("Odeme_Zamani")) ? null : reader.GetDateTime("Odeme_Zamani")
                });
            return Ok(list);
        }

        // POST api/siparis
        [HttpPost]
        public async Task<ActionResult<Siparis>> Create([FromBody] Siparis item)
        {
            // A client-supplied id is kept as is; only a null or empty id is replaced, and the
            // returned item carries the generated id back to the caller.
            if (string.IsNullOrEmpty(item.Siparis_UUID))
                item.Siparis_UUID = Guid.NewGuid().ToString("D"); // küçük harf

            // A single INSERT with no transaction: a duplicate Siparis_UUID or a missing required
            // column surfaces as an exception from ExecuteNonQueryAsync.
            using var conn = DatabaseHelper.GetConnection();
            await conn.OpenAsync();
            var sql = @"INSERT INTO siparis
                            (Siparis_UUID, Masa_UUID, Siparis_Tarih, Aciklama,
                             Local_Kullanici_UUID, Kullanici_Adi, Odendi, Odeme_Zamani)
                        VALUES
                            (@Siparis_UUID, @Masa_UUID, @Siparis_Tarih, @Aciklama,
                             @Local_Kullanici_UUID, @Kullanici_Adi, @Odendi, @Odeme_Zamani)";
            using var cmd = new MySqlCommand(sql, conn);
            cmd.Parameters.AddWithValue("@Siparis_UUID",        item.Siparis_UUID);
            cmd.Parameters.AddWithValue("@Masa_UUID",           item.Masa_UUID);
            cmd.Parameters.AddWithValue("@Siparis_Tarih",       item.Siparis_Tarih);
            // Null optional values must be sent as DBNull.Value so the column is stored as SQL
            // NULL.
            cmd.Parameters.AddWithValue("@Aciklama",            (object?)item.Aciklama            ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@Local_Kullanici_UUID",(object?)item.Local_Kullanici_UUID ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@Kullanici_Adi",       (object?)item.Kullanici_Adi       ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@Odendi",              item.Odendi);
            cmd.Parameters.AddWithValue("@Odeme_Zamani",        item.Odeme_Zamani ?? (object)DBNull.Value);
            await cmd.ExecuteNonQueryAsync();
            return Ok(item);
        }

        // PUT api/siparis
        [HttpPut]
        public async Task<ActionResult> Update([FromBody] Siparis item)
        {
            using var conn = DatabaseHelper.GetConnection();
            await conn.OpenAsync();
            using var transaction = await conn.BeginTransactionAsync();
            try
            {
                // Payment checks run only when the request marks the order as paid; an update with
                // Odendi false writes the row without looking at payments.
                if (item.Odendi)
                {
                    // The remaining amount is computed inside the same transaction, before
                    // ConfirmAllOrderPaymentsAsync runs, so it counts only payments whose
                    // Odeme_Kontrol is already 0 or null.
                    decimal remainingAmount = await ComputeCloseableRemainingAmountAsync(
                        conn,
                        transaction,
                        item.Siparis_UUID,
                        CancellationToken.None);

                    // A remainder no larger than OrderPaymentState.BalanceTolerance counts as
                    // fully paid; anything above it rolls back and returns the outstanding amount
                    // as kalan_tutar.
                    if (remainingAmount > OrderPaymentState.BalanceTolerance)
                    {
                        await transaction.RollbackAsync();
                        return BadRequest(new
                        {
                            error = "Adisyon ancak tam tutar tahsil edildikten sonra kapatilabilir.",
                            kalan_tutar = remainingAmount
                        });
                    }

                    await ConfirmAllOrderPaymentsAsync(conn, transaction, item.Siparis_UUID, CancellationToken.None);
                }

                // Local_Kullanici_UUID and Kullanici_Adi are not in the SET list, so an update
                // keeps their stored values; a Siparis_UUID that matches no row updates nothing
                // and still commits.
                var sql = @"UPDATE siparis SET Masa_UUID=@Masa_UUID, Siparis_Tarih=@Siparis_Tarih,
              Aciklama=@Aciklama, Odendi=@Odendi, Odeme_Zamani=@Odeme_Zamani
              WHERE Siparis_UUID=@Siparis_UUID";
                using var cmd = new MySqlCommand(sql, conn, transaction);
                cmd.Parameters.AddWithValue("@Siparis_UUID", item.Siparis_UUID);
                cmd.Parameters.AddWithValue("@Masa_UUID", item.Masa_UUID);
                cmd.Parameters.AddWithValue("@Siparis_Tarih", item.Siparis_Tarih);
                cmd.Parameters.AddWithValue("@Aciklama", (object?)item.Aciklama ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@Odendi", item.Odendi);
                cmd.Parameters.AddWithValue("@Odeme_Zamani", (object?)item.Odeme_Zamani ?? DBNull.Value);
                await cmd.ExecuteNonQueryAsync();

                // When a paid order names a table, that table's HesapYazdirildi flag is reset and
                // atTime is stamped, in the same transaction. The Masa_UUID is trimmed first, and
                // rows with isDeleted set are left alone.
                if (item.Odendi && !string.IsNullOrWhiteSpace(item.Masa_UUID))
                {
                    using var clearBillCmd = new MySqlCommand(
                        "UPDATE masa SET HesapYazdirildi = 0, atTime = @atTime WHERE Masa_UUID = @masaUuid AND isDeleted = 0",
                        conn,
                        transaction);
                    clearBillCmd.Parameters.AddWithValue("@atTime", DateTime.Now);
                    clearBillCmd.Parameters.AddWithValue("@masaUuid", item.Masa_UUID.Trim());
                    await clearBillCmd.ExecuteNonQueryAsync();
                }

                await transaction.CommitAsync();
            }
            catch
            {
                // Rolls back and rethrows, so the caller receives the original exception.
                await transaction.RollbackAsync();
                throw;
            }
            // Reached only after CommitAsync succeeded; the early BadRequest return and the
            // rethrow both leave before this point.
            _sync.TriggerPushSoon();
            return Ok("Güncellendi");
        }

        /// <summary>
        /// Returns the order total minus the payments whose Odeme_Kontrol is 0 or null, so payments
        /// with any other Odeme_Kontrol value do not reduce it. The total is the sum of the lines'
        /// Tutar, and the outer COALESCE turns an order with no payments into a zero sum. Example:
        /// lines of 100, payments of 60 (Odeme_Kontrol 0) and 40 (Odeme_Kontrol 1) give 40. An
        /// orderId with no siparis row returns 0.
        /// </summary>
        private static async Task<decimal> ComputeCloseableRemainingAmountAsync(
            MySqlConnection conn,
            MySqlTransaction transaction,
            string orderId,
            CancellationToken cancellationToken = default)
        {
            // The line total sits in a scalar subquery, so the LEFT JOIN to payments cannot repeat
            // it once per payment row; only the payment sum is aggregated over the join.
            const string sql = """
SELECT
    COALESCE((SELECT SUM(sd.Tutar) FROM siparis_detay sd WHERE sd.Siparis_UUID = @orderId), 0)
    - COALESCE(SUM(CASE
        WHEN COALESCE(o.Odeme_Kontrol, 0) = 0 THEN COALESCE(o.Tutar, 0)
        ELSE 0
    END), 0) AS KalanTutar
FROM siparis s
LEFT JOIN siparis_odeme o ON o.Siparis_UUID = s.Siparis_UUID
WHERE s.Siparis_UUID = @orderId;
""";
            using var cmd = new MySqlCommand(sql, conn, transaction);
            cmd.Parameters.AddWithValue("@orderId", orderId);
            var result = await cmd.ExecuteScalarAsync(cancellationToken);
            return result is null or DBNull ? 0m : Convert.ToDecimal(result);
        }

        /// <summary>
        /// Beyond the class-level "kasa" permission, this action also requires the Update action on
        /// it.
        /// </summary>
        [HttpPost("{uuid}/detay-kapat")]
        [RequiresPermission("kasa", PermissionAction.Update)]
        public async Task<ActionResult<SiparisDetayKapatResponse>> CloseDetails(
            string uuid,
            [FromBody] SiparisDetayKapatRequest request,
            CancellationToken cancellationToken)
        {
            // A null route value becomes an empty string, so it takes the same 400 path as a blank
            // id.
            var orderId = (uuid ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(orderId))
            {
                return BadRequest(new { error = "Siparis_UUID zorunludur." });
            }

            // A missing body is treated as an empty request, which then fails the no-selection
            // check below.
            request ??= new SiparisDetayKapatRequest();
            // Blank ids and non-positive quantities are dropped, and repeats of the same trimmed
            // id are grouped case-insensitively and summed. Example: A×1, " a "×2 and B×0 give one
            // entry A→3, keyed by the first spelling seen.
            var requestedQuantities = (request.Detaylar ?? new List<SiparisDetayKapatItem>())
                .Where(item => !string.IsNullOrWhiteSpace(item.Siparis_Detay_UUID)
                    && item.Miktar > 0)
                .GroupBy(item => item.Siparis_Detay_UUID.Trim(), StringComparer.OrdinalIgnoreCase)
                .ToDictionary(
                    group => group.Key,
                    group => group.Sum(item => item.Miktar),
                    StringComparer.OrdinalIgnoreCase);

            if (requestedQuantities.Count == 0)
            {
                return BadRequest(new { error = "Kapatilacak secili urun bulunamadi." });
            }

            using var conn = DatabaseHelper.GetConnection();
            await conn.OpenAsync(cancellationToken);
            // Everything from the existence check to the closed-state update shares this
            // transaction, so an early return or exception leaves no partial closures.
            using var transaction = await conn.BeginTransactionAsync();

            try
            {
                // An order with Odendi already set counts as not found, so a paid order cannot
                // have lines closed.
                var orderExists = await ActiveOrderExistsAsync(
                    conn,
                    transaction,
                    orderId,
                    cancellationToken);
                if (!orderExists)
                {
                    await transaction.RollbackAsync(cancellationToken);
                    return NotFound(new { error = "Aktif siparis bulunamadi." });
                }

                // Confirmation must come before the Pavo check: that check then reports only the
                // named Pavo payments that confirmation could not accept.
                await ConfirmSessionPaymentsAsync(
                    conn,
                    transaction,
                    orderId,
                    request.Siparis_Odeme_UUIDleri,
                    cancellationToken);

                var hasUnconfirmedPavo = await HasUnconfirmedPavoPaymentsAsync(
                    conn,
                    transaction,
                    orderId,
                    request.Siparis_Odeme_UUIDleri,
                    cancellationToken);
                if (hasUnconfirmedPavo)
                {
                    await transaction.RollbackAsync(cancellationToken);
                    return BadRequest(new
                    {
                        error = "Pavo odemesi tamamlanmadan secili urun/adisyon kapatilamaz."
                    });
                }

                // Keys are the request's ids; values are the quantity actually closed, which can
                // be less than requested.
                var appliedQuantities = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);
                foreach (var entry in requestedQuantities)
                {
                    // Reading the line's Miktar takes a row lock, so two requests closing the same
                    // line run one after the other instead of both seeing the same open quantity.
                    var detailQuantity = await LoadOrderDetailQuantityAsync(
                        conn,
                        transaction,
                        orderId,
                        entry.Key,
                        cancellationToken);
                    // Ids that are not lines of this order are skipped silently; they only lead to
                    // an error if nothing at all gets applied.
                    if (detailQuantity is null)
                    {
                        continue;
                    }

                    var closedQuantity = await LoadClosedDetailQuantityAsync(
                        conn,
                        transaction,
                        orderId,
                        entry.Key,
                        cancellationToken);
                    // The open quantity is the line's Miktar minus everything already closed
                    // through manual closures, successful eltrade receipts and active Pavo sales;
                    // 0.0001 absorbs decimal rounding.
                    var remainingQuantity = detailQuantity.Value - closedQuantity;
                    if (remainingQuantity <= 0.0001m)
                    {
                        continue;
                    }

                    // The request is capped at what is still open. Example: Miktar 5 with 3
                    // already closed leaves 2, so a request for 4 closes 2 and the response
                    // reports 2.
                    var closeQuantity = entry.Value < remainingQuantity
                        ? entry.Value
                        : remainingQuantity;
                    if (closeQuantity <= 0.0001m)
                    {
                        continue;
                    }

                    await UpsertManualClosedDetailAsync(
                        conn,
                        transaction,
                        orderId,
                        entry.Key,
                        closeQuantity,
                        cancellationToken);
                    appliedQuantities[entry.Key] = closeQuantity;
                }

                // Rolls back when every requested line was missing or already fully closed, even
                // though the payment confirmations above would otherwise have been kept.
                if (appliedQuantities.Count == 0)
                {
                    await transaction.RollbackAsync(cancellationToken);
                    return BadRequest(new
                    {
                        error = "Secili urunler zaten kapali veya sipariste bulunamadi."
                    });
                }

                var hasOpenDetails = await HasOpenDetailsAsync(
                    conn,
                    transaction,
                    orderId,
                    cancellationToken);

                // The order is closed only when no line stays open. The remaining amount is
                // computed after ConfirmAllOrderPaymentsAsync, so it sees whatever that call wrote
                // in this transaction.
                if (!hasOpenDetails)
                {
                    await ConfirmAllOrderPaymentsAsync(conn, transaction, orderId, cancellationToken);
                    var remainingAmount = await ComputeCloseableRemainingAmountAsync(
                        conn,
                        transaction,
                        orderId,
                        cancellationToken);
                    if (remainingAmount > OrderPaymentState.BalanceTolerance)
                    {
                        await transaction.RollbackAsync(cancellationToken);
                        return BadRequest(new
                        {
                            error = "Adisyon ancak tam tutar tahsil edildikten sonra kapatilabilir.",
                            kalan_tutar = remainingAmount
                        });
                    }
                    // Passes true and the current local time, so the order's closed state and time
                    // are recorded in the same transaction as the line closures.
                    await UpdateOrderClosedStateAsync(
                        conn,
                        transaction,
                        orderId,
                        true,
                        DateTime.Now,
                        cancellationToken);
                }

                await transaction.CommitAsync(cancellationToken);
                _sync.TriggerPushSoon();

                // Siparis_Kapandi reflects whether the whole order was closed in this call, not
                // only the selected lines.
                return Ok(new SiparisDetayKapatResponse
                {
                    Siparis_Kapandi = !hasOpenDetails,
                    Kapanan_Detay_Miktarlari = appliedQuantities
                });
            }
            catch
            {
                // Any failure, including cancellation, undoes all confirmations and closures
                // before the exception propagates.
                await transaction.RollbackAsync(cancellationToken);
                throw;
            }
        }

        private static async Task<bool> ActiveOrderExistsAsync(
            MySqlConnection conn,
            MySqlTransaction transaction,
            string orderId,
            CancellationToken cancellationToken)
        {
            // Counting instead of fetching a row turns "no such order" and "already paid" into the
            // same false result.
            const string sql = "SELECT COUNT(*) FROM siparis WHERE Siparis_UUID=@id AND Odendi=0";
            using var cmd = new MySqlCommand(sql, conn, transaction);
            cmd.Parameters.AddWithValue("@id", orderId);
            var count = Convert.ToInt32(await cmd.ExecuteScalarAsync(cancellationToken));
            return count > 0;
        }

        private static async Task<decimal?> LoadOrderDetailQuantityAsync(
            MySqlConnection conn,
            MySqlTransaction transaction,
            string orderId,
            string detailId,
            CancellationToken cancellationToken)
        {
            // FOR UPDATE holds the line's row lock until the transaction ends. Null comes back
            // both for an unknown line and for a NULL Miktar.
            const string sql = """
SELECT Miktar
FROM siparis_detay
WHERE Siparis_UUID = @orderId
  AND Siparis_Detay_UUID = @detailId
FOR UPDATE;
""";
            using var cmd = new MySqlCommand(sql, conn, transaction);
            cmd.Parameters.AddWithValue("@orderId", orderId);
            cmd.Parameters.AddWithValue("@detailId", detailId);
            var result = await cmd.ExecuteScalarAsync(cancellationToken);
            return result is null or DBNull ? null : Convert.ToDecimal(result);
        }

        private static async Task<decimal> LoadClosedDetailQuantityAsync(
            MySqlConnection conn,
            MySqlTransaction transaction,
            string orderId,
            string detailId,
            CancellationToken cancellationToken)
        {
            // Sums three independent sources, each wrapped in COALESCE so an empty source adds 0.
            // Example: 1 manually closed, 2 on successful eltrade receipts and no Pavo lines give
            // 3. Eltrade lines count only when their receipt has Basarili = 1. Pavo lines count
            // only for sales reached through an unconfirmed-free payment (Odeme_Kontrol 0 or null)
            // with no error message and a status in the listed set. DISTINCT keeps a sale linked
            // to several payments from being counted more than once.
            const string sql = """
SELECT
    COALESCE((
        SELECT SUM(k.Miktar)
        FROM siparis_detay_kapanis k
        WHERE k.Siparis_UUID = @orderId
          AND k.Siparis_Detay_UUID = @detailId
    ), 0) + COALESCE((
                SELECT SUM(ed.Miktar)
                FROM eltrade_fis_detay ed
                INNER JOIN eltrade_fis ef
                        ON ef.Eltrade_Fis_UUID = ed.Eltrade_Fis_UUID
                     AND ef.Basarili = 1
                WHERE ed.Siparis_UUID = @orderId
                    AND ed.Siparis_Detay_UUID = @detailId
        ), 0) + COALESCE((
        SELECT SUM(pd.Miktar)
        FROM pavo_satis_detay pd
        INNER JOIN (
        SELECT DISTINCT o.Pavo_Satis_UUID
            FROM siparis_odeme o
            INNER JOIN pavo_satis ps ON ps.Pavo_Satis_UUID = o.Pavo_Satis_UUID
            WHERE o.Siparis_UUID = @orderId
              AND o.Pavo_Satis_UUID IS NOT NULL
              AND COALESCE(o.Odeme_Kontrol, 0) = 0
              AND ps.Son_Hata_Mesaji IS NULL
              AND ps.Pavo_StatusId IN (3, 4, 5, 6, 9, 18, 19, 20, 22)
        ) active_pavo ON active_pavo.Pavo_Satis_UUID = pd.Pavo_Satis_UUID
        WHERE pd.Siparis_UUID = @orderId
          AND pd.Siparis_Detay_UUID = @detailId
    ), 0) AS ClosedQuantity;
""";
            using var cmd = new MySqlCommand(sql, conn, transaction);
            cmd.Parameters.AddWithValue("@orderId", orderId);
            cmd.Parameters.AddWithValue("@detailId", detailId);
            var result = await cmd.ExecuteScalarAsync(cancellationToken);
            return result is null or DBNull ? 0m : Convert.ToDecimal(result);
        }

        private static async Task UpsertManualClosedDetailAsync(
            MySqlConnection conn,
            MySqlTransaction transaction,
            string orderId,
            string detailId,
            decimal quantity,
            CancellationToken cancellationToken)
        {
            var now = DateTime.Now;
            // When the insert hits an existing key, the new quantity is added to the stored Miktar
            // and only Guncelleme_Zamani is refreshed, so Olusturma_Zamani keeps its first value.
            // Example: stored 2 plus 1 gives 3.
            const string sql = """
INSERT INTO siparis_detay_kapanis (
    Siparis_UUID,
    Siparis_Detay_UUID,
    Miktar,
    Olusturma_Zamani,
    Guncelleme_Zamani)
VALUES (
    @orderId,
    @detailId,
    @quantity,
    @createdAt,
    @updatedAt)
ON DUPLICATE KEY UPDATE
    Miktar = Miktar + VALUES(Miktar),
    Guncelleme_Zamani = VALUES(Guncelleme_Zamani);
""";
            using var cmd = new MySqlCommand(sql, conn, transaction);
            cmd.Parameters.AddWithValue("@orderId", orderId);
            cmd.Parameters.AddWithValue("@detailId", detailId);
            cmd.Parameters.AddWithValue("@quantity", quantity);
            cmd.Parameters.AddWithValue("@createdAt", now);
            cmd.Parameters.AddWithValue("@updatedAt", now);
            await cmd.ExecuteNonQueryAsync(cancellationToken);
        }

        private static async Task ConfirmSessionPaymentsAsync(
            MySqlConnection conn,
            MySqlTransaction transaction,
            string orderId,
            IEnumerable<string>? paymentIds,
            CancellationToken cancellationToken)
        {
            // Ids are trimmed, blanks dropped and duplicates removed case-insensitively; with
            // nothing left the method returns without touching the database.
            var ids = (paymentIds ?? Array.Empty<string>())
                .Where(id => !string.IsNullOrWhiteSpace(id))
                .Select(id => id.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            if (ids.Count == 0)
            {
                return;
            }

            // One placeholder per id keeps every id a bound parameter inside IN. Example: three
            // ids give "@payment0, @payment1, @payment2", filled by the loop below.
            var paymentIdParameters = string.Join(", ", ids.Select((_, index) => $"@payment{index}"));
            // Sets Odeme_Kontrol to 0 only for the named payments of this order that qualify. A
            // payment without a Pavo sale qualifies if it has no POS, or if its POS brand is
            // non-empty and not 'Pavo'. A payment with a Pavo sale qualifies if that sale has no
            // error message and a listed status. Other named payments keep their value.
            var sql = $"""
UPDATE siparis_odeme p
LEFT JOIN pos pp ON pp.Pos_UUID = p.Pos_UUID
LEFT JOIN pavo_satis ps ON ps.Pavo_Satis_UUID = p.Pavo_Satis_UUID
SET p.Odeme_Kontrol = 0
WHERE p.Siparis_UUID = @orderId
  AND p.Siparis_Odeme_UUID IN ({paymentIdParameters})
  AND (
      (
          p.Pavo_Satis_UUID IS NULL
          AND (
              p.Pos_UUID IS NULL
              OR COALESCE(pp.Pos_Marka, '') NOT IN ('', 'Pavo')
          )
      )
      OR (
          p.Pavo_Satis_UUID IS NOT NULL
          AND ps.Son_Hata_Mesaji IS NULL
          AND ps.Pavo_StatusId IN (3, 4, 5, 6, 9, 18, 19, 20, 22)
      )
  );
""";

            using var cmd = new MySqlCommand(sql, conn, transaction);
            cmd.Parameters.AddWithValue("@orderId", orderId);
            for (var index = 0; index < ids.Count; index++)
            {
                cmd.Parameters.AddWithValue($"@payment{index}", ids[index]);
            }

            await cmd.ExecuteNonQueryAsync(cancellationToken);
        }

        private static async Task<bool> HasUnconfirmedPavoPaymentsAsync(
            MySqlConnection conn,
            MySqlTransaction transaction,
            string orderId,
            IEnumerable<string>? paymentIds,
            CancellationToken cancellationToken)
        {
            // Uses the same normalization as ConfirmSessionPaymentsAsync, so both methods see the
            // same id set; an empty set means there is nothing to block.
            var ids = (paymentIds ?? Array.Empty<string>())
                .Where(id => !string.IsNullOrWhiteSpace(id))
                .Select(id => id.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            if (ids.Count == 0)
            {
                return false;
            }

            var paymentIdParameters = string.Join(", ", ids.Select((_, index) => $"@payment{index}"));
            // Only payments with a Pavo sale id are counted. One counts if it is still
            // unconfirmed, its sale row is missing (the LEFT JOIN yields NULL), its sale has an
            // error message, or its status is outside the listed set, where a NULL status is
            // treated as 0.
            var sql = $"""
SELECT COUNT(*)
FROM siparis_odeme p
LEFT JOIN pavo_satis ps ON ps.Pavo_Satis_UUID = p.Pavo_Satis_UUID
WHERE p.Siparis_UUID = @orderId
  AND p.Siparis_Odeme_UUID IN ({paymentIdParameters})
  AND p.Pavo_Satis_UUID IS NOT NULL
  AND (
      COALESCE(p.Odeme_Kontrol, 0) <> 0
      OR ps.Pavo_Satis_UUID IS NULL
      OR ps.Son_Hata_Mesaji IS NOT NULL
      OR COALESCE(ps.Pavo_StatusId, 0) NOT IN (3, 4, 5, 6, 9, 18, 19, 20, 22)
  );
""";

            using var cmd = new MySqlCommand(sql, conn, transaction);
            cmd.Parameters.AddWithValue("@orderId", orderId);
            for (var index = 0; index < ids.Count; index++)
            {
                cmd.Parameters.AddWithValue($"@payment{index}", ids[index]);
            }

            // Any matching payment, even one, blocks the closure in CloseDetails.
            var count = Convert.ToInt32(await cmd.ExecuteScalarAsync(cancellationToken), CultureInfo.InvariantCulture);
            return count > 0;
        }
    }
}
