/*
 * Handles the POST endpoint that moves selected order-detail lines from one open order to another
 * table's unpaid order, creating that order when the table has none. All reads and writes share
 * one MySQL connection and transaction, so any failure rolls the whole move back. After checking
 * the source order, it reads the source total and locks the chosen detail rows. It then copies
 * each row with its options to the target and shrinks or deletes the source row. Last, it settles
 * the source order's payments and decides whether the source order is deleted, closed as paid, or
 * left open, commits, and asks `_sync` to push.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using MySqlConnector;
using RenmeVia.Data;
using RenmeVia.Models;
using RenmeVia.Security;
using System.Security.Claims;

namespace RenmeVia.Controllers;

public partial class SiparisController : ControllerBase
{
    /// <summary>
    /// Secili siparis detaylarini baska bir masanin acik siparisine tasir; hedefte acik siparis yoksa yenisini acar.
    /// </summary>
    [HttpPost("{id}/masa-degistir")]
    public async Task<ActionResult<SiparisTransferResponse>> MasaDegistir(
        string id,
        [FromBody] SiparisTransferRequest? request,
        CancellationToken cancellationToken)
    {
        // A null request or blank fields become empty strings here, so they fall through to the
        // 400 check below rather than throwing.
        var sourceOrderId = (request?.Kaynak_Siparis_UUID ?? string.Empty).Trim();
        var targetTableId = (request?.Hedef_Masa_UUID ?? string.Empty).Trim();
        // Blank entries are dropped before counting, so `["a", " ", "a"]` yields two selections of
        // "a".
        var selectedIds = (request?.Detay_UUIDler ?? [])
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Select(x => x.Trim())
            .ToList();

        // Secim sirasini koruyoruz; yinelenenleri tek seferlik yakaliyoruz.
        var selectedIdsOrdered = selectedIds.Distinct(StringComparer.OrdinalIgnoreCase).ToList();

        // Ayni detay birden fazla kez secildiyse, secilme sayisi tasinacak adet olarak kullanilir.
        var detailCounts = selectedIds
            .GroupBy(id => id, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.Count(), StringComparer.OrdinalIgnoreCase);

        // The route `id` is not part of this check; the source order comes only from the request
        // body.
        if (string.IsNullOrWhiteSpace(sourceOrderId) || string.IsNullOrWhiteSpace(targetTableId) || selectedIdsOrdered.Count == 0)
            return BadRequest(new { Message = "Kaynak siparis, hedef masa ve en az bir detay zorunludur." });

        // Every command below is passed this connection and `transaction`, so nothing becomes
        // visible to other sessions until the commit near the end.
        using var conn = DatabaseHelper.GetConnection();
        await conn.OpenAsync(cancellationToken);
        await using var transaction = await conn.BeginTransactionAsync(cancellationToken);

        try
        {
            // ── Kaynak siparis var mı? ──
            if (!await ActiveOrderExistsAsync(conn, transaction, sourceOrderId, cancellationToken))
            {
                // The early return still rolls back explicitly; the `await using` then disposes
                // the transaction.
                await transaction.RollbackAsync(cancellationToken);
                return NotFound(new { Message = "Kaynak siparis bulunamadi." });
            }

            // ── Kaynak siparisin tam toplam tutari ──
            decimal fullSourceTotal;
            // This total is taken before any row is moved, so it reflects the whole original
            // order. The cash-payment check later compares against it. An order with no details
            // sums to 0 through COALESCE.
            await using (var cmd = new MySqlCommand("SELECT COALESCE(SUM(Tutar), 0) FROM siparis_detay WHERE Siparis_UUID = @srcId", conn, transaction))
            {
                cmd.Parameters.AddWithValue("@srcId", sourceOrderId);
                var sum = await cmd.ExecuteScalarAsync(cancellationToken);
                fullSourceTotal = Convert.ToDecimal(sum);
            }

            // ── Hedef masada acik bir siparis var mı? ──
            string? targetOrderId;
            // The lookup is by table and `Odendi = 0` only, and LIMIT 1 picks one arbitrary open
            // order if several exist.
            await using (var cmd = new MySqlCommand("SELECT Siparis_UUID FROM siparis WHERE Masa_UUID = @masaId AND Odendi = 0 LIMIT 1", conn, transaction))
            {
                cmd.Parameters.AddWithValue("@masaId", targetTableId);
                var val = await cmd.ExecuteScalarAsync(cancellationToken);
                targetOrderId = val is null or DBNull ? null : val.ToString();
            }

            // ── Yoksa hedef masaya yeni siparis ac ──
            if (string.IsNullOrWhiteSpace(targetOrderId))
            {
                // Only reached when the table had no unpaid order; the new order is inserted
                // unpaid and stamped with local server time.
                targetOrderId = Guid.NewGuid().ToString(); // TEXT uuid kolonu icin
                await using var cmd = new MySqlCommand(@"INSERT INTO siparis (Siparis_UUID, Masa_UUID, Siparis_Tarih, Odendi, Local_Kullanici_UUID, Kullanici_Adi)
                      VALUES (@id, @masaId, @now, 0, @userUuid, @userName)", conn, transaction);
                cmd.Parameters.AddWithValue("@id", targetOrderId);
                cmd.Parameters.AddWithValue("@masaId", targetTableId);
                cmd.Parameters.AddWithValue("@now", DateTime.Now);
                // The user's NameIdentifier claim and name are stored when present, otherwise SQL
                // NULL.
                cmd.Parameters.AddWithValue("@userUuid", User.FindFirstValue(ClaimTypes.NameIdentifier) ?? (object)DBNull.Value);
                cmd.Parameters.AddWithValue("@userName", User.Identity?.Name ?? (object)DBNull.Value);
                await cmd.ExecuteNonQueryAsync(cancellationToken);
            }

            // ── Hedef siparisin mevcut en yuksek Sira degerini bul (yeni detaylari devamindan baslat) ──
            int nextSira;
            // With existing lines at Sira 1..4, this returns 4 and the first moved line gets 5. An
            // empty or new target returns 0, so numbering starts at 1.
            await using (var cmd = new MySqlCommand(@"SELECT COALESCE(MAX(Sira), 0) FROM siparis_detay WHERE Siparis_UUID = @targetId", conn, transaction))
            {
                cmd.Parameters.AddWithValue("@targetId", targetOrderId);
                var val = await cmd.ExecuteScalarAsync(cancellationToken);
                nextSira = val is null or DBNull ? 0 : Convert.ToInt32(val);
            }

            // ── Secili detaylari kilitleyerek oku ──
            var paramNames = selectedIdsOrdered.Select((_, i) => $"@d{i}").ToList();
            // Builds one placeholder per distinct id, for example "@d0, @d1", so ids are bound as
            // parameters and never spliced into the SQL text.
            var inClause = string.Join(", ", paramNames);
            // Holds a snapshot of each locked source row; later quantity and price math uses these
            // values, not fresh reads.
            var sourceDetails = new List<(string Id, string? UrunId, string Adi, decimal Miktar, string? Birim, decimal BirimFiyat, decimal KdvOran, bool Onaylandi, string? Aciklama, int Sira)>();
            // The `Siparis_UUID = @srcId` filter drops ids that belong to other orders without an
            // error. FOR UPDATE locks the matched rows until commit, so concurrent changes to them
            // wait.
            await using (var cmd = new MySqlCommand($@"SELECT Siparis_Detay_UUID, Urun_UUID, Urun_Adi, Miktar, Birim, Birim_Fiyat, Kdv_Oran, Onaylandi, Aciklama, Sira
                   FROM siparis_detay
                   WHERE Siparis_UUID = @srcId AND Siparis_Detay_UUID IN ({inClause})
                   FOR UPDATE", conn, transaction))
                {
                    // Parameter names and values are paired by the same index `i`, matching the
                    // placeholders built above.
                    cmd.Parameters.AddWithValue("@srcId", sourceOrderId);
                    for (int i = 0; i < selectedIdsOrdered.Count; i++)
                        cmd.Parameters.AddWithValue(paramNames[i], selectedIdsOrdered[i]);
                await using var reader = await cmd.ExecuteReaderAsync(cancellationToken);
                while (await reader.ReadAsync(cancellationToken))
                {
                    // Nullable columns are checked with IsDBNull first because GetString would
                    // throw on NULL; the other columns are read as non-null.
                    sourceDetails.Add((
                        reader.GetString("Siparis_Detay_UUID"),
                        reader.IsDBNull(reader.GetOrdinal("Urun_UUID")) ? null : reader.GetString("Urun_UUID"),
                        reader.GetString("Urun_Adi"),
                        reader.GetDecimal("Miktar"),
                        reader.IsDBNull(reader.GetOrdinal("Birim")) ? null : reader.GetString("Birim"),
                        reader.GetDecimal("Birim_Fiyat"),
                        reader.GetDecimal("Kdv_Oran"),
                        reader.GetBoolean("Onaylandi"),
                        reader.IsDBNull(reader.GetOrdinal("Aciklama")) ? null : reader.GetString("Aciklama"),
                        reader.GetInt32("Sira")));
                }
            }

            // ── Transfer: her detayin secili adedini (secenekleriyle) hedef siparise kopyala,
            //    sonra kaynakta miktari azalt veya satiri sil. ──
            var idMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Only set when a row is actually copied; it gates the cash-payment handling below.
            bool anyMoved = false;

            // Iterates rows in database order, not in selection order; missing or foreign ids
            // simply produce no row.
            foreach (var row in sourceDetails)
            {
                // Sira is advanced before the zero-quantity check, so a skipped row still uses up
                // a number.
                nextSira++;
                var newId = Guid.NewGuid().ToString(); // TEXT uuid kolonu icin
                // The selection count is capped by the row's quantity. Selecting a Miktar 3 row
                // twice copies 2 and leaves 1. Selecting a Miktar 1.5 row twice copies 1.5 and
                // leaves 0.
                var qtyToCopy = Math.Min(detailCounts.TryGetValue(row.Id, out var c) ? c : 1, row.Miktar);
                // A row whose quantity is 0 or below gives a copy quantity at or below the
                // threshold, so it is skipped with no insert and no change to the source.
                if (qtyToCopy <= 0.0001m) continue; // Defansif: 0 adet detay transfer etme — yeni satır yaratma.
                anyMoved = true;
                // The copy is a new line with a new id. It resets printing state (`Yazdirildi` 0,
                // no print time) but keeps the source row's approval flag.
                await using (var cmd = new MySqlCommand(@"INSERT INTO siparis_detay
                        (Siparis_Detay_UUID, Siparis_UUID, Urun_UUID, Urun_Adi, Miktar, Birim, Birim_Fiyat, Tutar, Kdv_Oran, Onaylandi, Yazdirildi, Yazdirma_Zamani, Aciklama, Sira)
                      VALUES
                        (@id, @sipId, @urunId, @urunAdi, @miktar, @birim, @birimFiyat, @tutar, @kdv, @onaylandi, 0, NULL, @aciklama, @sira)", conn, transaction))
                {
                    cmd.Parameters.AddWithValue("@id", newId);
                    cmd.Parameters.AddWithValue("@sipId", targetOrderId);
                    cmd.Parameters.AddWithValue("@urunId", (object?)row.UrunId ?? DBNull.Value);
                    cmd.Parameters.AddWithValue("@urunAdi", row.Adi);
                    cmd.Parameters.AddWithValue("@miktar", qtyToCopy);
                    cmd.Parameters.AddWithValue("@birim", (object?)row.Birim ?? DBNull.Value);
                    cmd.Parameters.AddWithValue("@birimFiyat", row.BirimFiyat);
                    // Tutar is unit price times copied quantity, e.g. 12.50 × 2 = 25.00; option
                    // price differences are not added into it.
                    cmd.Parameters.AddWithValue("@tutar", row.BirimFiyat * qtyToCopy);
                    cmd.Parameters.AddWithValue("@kdv", row.KdvOran);
                    cmd.Parameters.AddWithValue("@onaylandi", row.Onaylandi);
                    cmd.Parameters.AddWithValue("@aciklama", (object?)row.Aciklama ?? DBNull.Value);
                    cmd.Parameters.AddWithValue("@sira", nextSira);
                    await cmd.ExecuteNonQueryAsync(cancellationToken);
                }
                    // Detay seceneklerini kopyala
                var sourceOptions = new List<(string UrunSecenekId, string Adi, decimal Fiyat)>();
                // Options are read per source row and copied in full to the new line even on a
                // partial move; the source row keeps its own options.
                await using (var cmd = new MySqlCommand(@"SELECT Urun_Secenek_UUID, Secenek_Adi, Fiyat_Farki FROM siparis_detay_secenek WHERE Siparis_Detay_UUID = @srcDetailId", conn, transaction))
                {
                    cmd.Parameters.AddWithValue("@srcDetailId", row.Id);
                    await using var reader = await cmd.ExecuteReaderAsync(cancellationToken);
                    while (await reader.ReadAsync(cancellationToken))
                    {
                        sourceOptions.Add((reader.GetString("Urun_Secenek_UUID"), reader.GetString("Secenek_Adi"), reader.GetDecimal("Fiyat_Farki")));
                    }
                }
                foreach (var ds in sourceOptions)
                {
                    await using var cmd = new MySqlCommand(@"INSERT INTO siparis_detay_secenek (Siparis_Detay_Secenek_UUID, Siparis_Detay_UUID, Urun_Secenek_UUID, Secenek_Adi, Fiyat_Farki)
                          VALUES (@id, @detayId, @urunSecenekId, @adi, @fiyat)", conn, transaction);
                    // Each copied option gets its own new id but points at `newId`, linking it to
                    // the copied detail rather than the source detail.
                    cmd.Parameters.AddWithValue("@id", Guid.NewGuid().ToString()); // TEXT uuid kolonu icin
                    cmd.Parameters.AddWithValue("@detayId", newId);
                    cmd.Parameters.AddWithValue("@urunSecenekId", ds.UrunSecenekId);
                    cmd.Parameters.AddWithValue("@adi", ds.Adi);
                    cmd.Parameters.AddWithValue("@fiyat", ds.Fiyat);
                    await cmd.ExecuteNonQueryAsync(cancellationToken);
                }

                // ── Kaynak satirindan miktari dusur / sil ──
                var remainingQty = row.Miktar - qtyToCopy;
                // Above the threshold the source line is shrunk, and its Tutar is recomputed from
                // unit price, e.g. 12.50 × 1 = 12.50.
                if (remainingQty > 0.0001m)
                {
                    await using var cmd = new MySqlCommand("UPDATE siparis_detay SET Miktar = @qty, Tutar = @tutar WHERE Siparis_Detay_UUID = @id", conn, transaction);
                    cmd.Parameters.AddWithValue("@qty", remainingQty);
                    cmd.Parameters.AddWithValue("@tutar", row.BirimFiyat * remainingQty);
                    cmd.Parameters.AddWithValue("@id", row.Id);
                    await cmd.ExecuteNonQueryAsync(cancellationToken);
                }
                else
                {
                    // Options are removed before their detail row so no option rows are left
                    // pointing at the deleted detail id.
                    await using (var cmd = new MySqlCommand("DELETE FROM siparis_detay_secenek WHERE Siparis_Detay_UUID = @id", conn, transaction))
                    {
                        cmd.Parameters.AddWithValue("@id", row.Id);
                        await cmd.ExecuteNonQueryAsync(cancellationToken);
                    }
                    await using (var cmd = new MySqlCommand("DELETE FROM siparis_detay WHERE Siparis_Detay_UUID = @id", conn, transaction))
                    {
                        cmd.Parameters.AddWithValue("@id", row.Id);
                        await cmd.ExecuteNonQueryAsync(cancellationToken);
                    }
                    // Runs inside the same transaction right after the delete, so it is rolled
                    // back together with it on failure.
                    await DatabaseHelper.TombstoneOrderDetailAsync(conn, transaction, row.Id, cancellationToken);
                    // Only fully moved rows enter the map; partially moved rows keep their source
                    // id and are not remapped in payment details.
                    idMap[row.Id] = newId;
                }
            }

            // ── Kaynakta hala detay kaldi mi? ──
            var sourceDeleted = false;
            bool sourceEmpty;
            // Counted after all moves, so it reflects what actually remains on the source order.
            await using (var cmd = new MySqlCommand("SELECT COUNT(*) FROM siparis_detay WHERE Siparis_UUID = @srcId", conn, transaction))
            {
                cmd.Parameters.AddWithValue("@srcId", sourceOrderId);
                var val = await cmd.ExecuteScalarAsync(cancellationToken);
                sourceEmpty = Convert.ToInt32(val) == 0;
            }

            // Kaynakta kart/havale (Pavo) odeme kaydi var mi?
            bool kaynakKartHavaleVar;
            // Any payment row with a non-null `Pavo_Satis_UUID` sends control down the first
            // branch, where no payment row is changed.
            await using (var cmd = new MySqlCommand(
                "SELECT COUNT(*) FROM siparis_odeme WHERE Siparis_UUID = @srcId AND Pavo_Satis_UUID IS NOT NULL", conn, transaction))
            {
                cmd.Parameters.AddWithValue("@srcId", sourceOrderId);
                var val = await cmd.ExecuteScalarAsync(cancellationToken);
                kaynakKartHavaleVar = Convert.ToInt32(val) > 0;
            }

            // Branch order: card/transfer payments take precedence. Otherwise payments are handled
            // only if something moved. Otherwise an empty source is just deleted.
            if (kaynakKartHavaleVar)
            {
                // Kart/havale odemelerine dokunulmaz; kaynak bosaldiysa yalnizca kaldirilir.
                if (sourceEmpty)
                    sourceDeleted = await DeleteSourceOrderAsync(conn, transaction, sourceOrderId, cancellationToken);
            }
            else if (anyMoved)
            {
                // Indirim kayitlari haric, kaynaktaki nakit odemelerin toplami.
                decimal kaynakNakitToplam;
                // Sums source payments without a Pavo sale. The COALESCE(..., 0) = 0 filter leaves
                // out rows marked as discounts by `__DISCOUNT__`, `__DISCOUNT_PERCENT__:`,
                // "indirim", or a cash row whose note ends in "indirim".
                await using (var cmd = new MySqlCommand(@"SELECT COALESCE(SUM(p.Tutar), 0)
                       FROM siparis_odeme p
                       WHERE p.Siparis_UUID = @srcId
                         AND p.Pavo_Satis_UUID IS NULL
                         AND COALESCE((
                p.Aciklama = '__DISCOUNT__'
                OR p.Aciklama LIKE '__DISCOUNT_PERCENT__:%'
                OR LOWER(TRIM(COALESCE(p.Aciklama, ''))) = 'indirim'
                OR (p.Odeme_Tipi = 'Nakit' AND LOWER(TRIM(COALESCE(p.Aciklama, ''))) LIKE '%indirim')
            ), 0) = 0", conn, transaction))
                {
                    cmd.Parameters.AddWithValue("@srcId", sourceOrderId);
                    var val = await cmd.ExecuteScalarAsync(cancellationToken);
                    kaynakNakitToplam = Convert.ToDecimal(val);
                }

                // Counts as paid in cash when the cash sum is within 0.01 of the original total. A
                // total of 100 with 99.995 paid passes; a total of 0 never passes because of the
                // first condition.
                var kaynakNakitleOdendi = fullSourceTotal > 0.0001m && kaynakNakitToplam >= fullSourceTotal - 0.01m;
                // Only a fully emptied and cash-settled source has its payments carried to the
                // target; any other case goes to the else branch.
                if (sourceEmpty && kaynakNakitleOdendi)
                {
                    // Repoints payment-detail rows that referenced a fully moved line to the
                    // target order and to that line's new id.
                    foreach (var (oldDetailId, newDetailId) in idMap)
                    {
                        await using var cmd = new MySqlCommand(
                            @"UPDATE siparis_odeme_detay
                              SET Siparis_UUID = @targetId, Siparis_Detay_UUID = @newDetailId
                              WHERE Siparis_UUID = @srcId AND Siparis_Detay_UUID = @oldDetailId",
                            conn, transaction);
                        cmd.Parameters.AddWithValue("@targetId", targetOrderId);
                        cmd.Parameters.AddWithValue("@newDetailId", newDetailId);
                        cmd.Parameters.AddWithValue("@srcId", sourceOrderId);
                        cmd.Parameters.AddWithValue("@oldDetailId", oldDetailId);
                        await cmd.ExecuteNonQueryAsync(cancellationToken);
                    }

                    // Runs after the id remap, so it only moves the remaining payment-detail rows
                    // to the target order and keeps their detail ids.
                    await using (var cmd = new MySqlCommand(
                        "UPDATE siparis_odeme_detay SET Siparis_UUID = @targetId WHERE Siparis_UUID = @srcId",
                        conn, transaction))
                    {
                        cmd.Parameters.AddWithValue("@targetId", targetOrderId);
                        cmd.Parameters.AddWithValue("@srcId", sourceOrderId);
                        await cmd.ExecuteNonQueryAsync(cancellationToken);
                    }

                    // Card/transfer payments are excluded by the Pavo filter, though this branch
                    // is only reached when none exist.
                    await using (var cmd = new MySqlCommand(
                        "UPDATE siparis_odeme SET Siparis_UUID = @targetId WHERE Siparis_UUID = @srcId AND Pavo_Satis_UUID IS NULL",
                        conn, transaction))
                    {
                        cmd.Parameters.AddWithValue("@targetId", targetOrderId);
                        cmd.Parameters.AddWithValue("@srcId", sourceOrderId);
                        await cmd.ExecuteNonQueryAsync(cancellationToken);
                    }

                    // Once its payments have moved, the empty source order is removed.
                    sourceDeleted = await DeleteSourceOrderAsync(conn, transaction, sourceOrderId, cancellationToken);
                }
                else
                {
                    // Deletes payment-detail rows before their payment rows because this join
                    // needs the payment rows to find them. Only non-discount cash payments with no
                    // receipt printed (`Fis_Yazildi` 0 or NULL) are affected.
                    await using (var cmd = new MySqlCommand(
                        @"DELETE sod FROM siparis_odeme_detay sod
                           INNER JOIN siparis_odeme p ON p.Siparis_Odeme_UUID = sod.Siparis_Odeme_UUID
                           WHERE p.Siparis_UUID = @srcId
                             AND p.Pavo_Satis_UUID IS NULL
                             AND COALESCE(p.Fis_Yazildi, 0) = 0
                             AND COALESCE((
                p.Aciklama = '__DISCOUNT__'
                OR p.Aciklama LIKE '__DISCOUNT_PERCENT__:%'
                OR LOWER(TRIM(COALESCE(p.Aciklama, ''))) = 'indirim'
                OR (p.Odeme_Tipi = 'Nakit' AND LOWER(TRIM(COALESCE(p.Aciklama, ''))) LIKE '%indirim')
            ), 0) = 0",
                        conn, transaction))
                    {
                        cmd.Parameters.AddWithValue("@srcId", sourceOrderId);
                        await cmd.ExecuteNonQueryAsync(cancellationToken);
                    }

                    // Uses the same filters as the delete above, so each payment whose details
                    // were just removed is removed here as well.
                    await using (var cmd = new MySqlCommand(
                        @"DELETE p FROM siparis_odeme p
                           WHERE p.Siparis_UUID = @srcId
                             AND p.Pavo_Satis_UUID IS NULL
                             AND COALESCE(p.Fis_Yazildi, 0) = 0
                             AND COALESCE((
                p.Aciklama = '__DISCOUNT__'
                OR p.Aciklama LIKE '__DISCOUNT_PERCENT__:%'
                OR LOWER(TRIM(COALESCE(p.Aciklama, ''))) = 'indirim'
                OR (p.Odeme_Tipi = 'Nakit' AND LOWER(TRIM(COALESCE(p.Aciklama, ''))) LIKE '%indirim')
            ), 0) = 0",
                        conn, transaction))
                    {
                        cmd.Parameters.AddWithValue("@srcId", sourceOrderId);
                        await cmd.ExecuteNonQueryAsync(cancellationToken);
                    }

                    // Kaynak bosaldi: odeme kalmadiysa siparis kaldirilir, kaldiysa odendi olarak kapatilir.
                    if (sourceEmpty)
                    {
                        // Counts every payment still on the source: printed-receipt cash payments
                        // and discount rows survive the deletes above.
                        int kalanOdemeSayisi;
                        await using (var cmd = new MySqlCommand("SELECT COUNT(*) FROM siparis_odeme WHERE Siparis_UUID = @srcId", conn, transaction))
                        {
                            cmd.Parameters.AddWithValue("@srcId", sourceOrderId);
                            var val = await cmd.ExecuteScalarAsync(cancellationToken);
                            kalanOdemeSayisi = Convert.ToInt32(val);
                        }

                        // With no payments left, an emptied source order is deleted; otherwise it
                        // is kept and closed as paid.
                        if (kalanOdemeSayisi == 0)
                        {
                            sourceDeleted = await DeleteSourceOrderAsync(conn, transaction, sourceOrderId, cancellationToken);
                        }
                        else
                        {
                            // Keeps the order's remaining payments and marks it paid with the
                            // current local time, so it no longer matches the `Odendi = 0`
                            // open-order lookup.
                            await using var cmd = new MySqlCommand(
                                "UPDATE siparis SET Odendi = 1, Odeme_Zamani = @now WHERE Siparis_UUID = @srcId",
                                conn, transaction);
                            cmd.Parameters.AddWithValue("@now", DateTime.Now);
                            cmd.Parameters.AddWithValue("@srcId", sourceOrderId);
                            await cmd.ExecuteNonQueryAsync(cancellationToken);
                        }
                    }
                }
            }
            else if (sourceEmpty)
            {
                // Nothing moved and no card/transfer payments exist, but the source may already
                // have had no lines; it is then removed.
                sourceDeleted = await DeleteSourceOrderAsync(conn, transaction, sourceOrderId, cancellationToken);
            }

            // Commit happens before the sync trigger and response, so both are reached only when
            // every step above succeeded.
            await transaction.CommitAsync(cancellationToken);

            // Degisiklikleri senkronizasyona bildir.
            _sync.TriggerPushSoon();
            // Returns the target order id (existing or newly created) and whether the source order
            // was deleted.
            return Ok(new SiparisTransferResponse { Hedef_Siparis_UUID = targetOrderId, Kaynak_Siparis_Silindi = sourceDeleted });
        }
        catch (Exception ex)
        {
            // Any failure after the transaction began undoes all inserts, updates and deletes,
            // then rethrows so the exception reaches the caller.
            await transaction.RollbackAsync(cancellationToken);
            throw;
        }
    }
}
