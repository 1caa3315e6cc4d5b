/*
 * Moves chosen quantities of order lines from one open bill to the open bill of another table, and
 * deletes whole bills, each request running in one MySQL transaction. Transfer checks the source
 * order, waiter and target table, then finds or creates the target order. For each requested line
 * it either adds to a reusable target line or inserts a copied line, records the move with
 * TransferSourceCloseItemAsync, and then reduces or removes the source line. Afterwards it
 * recalculates totals and paid state, moves discount close rows, and deletes a source bill left
 * with no lines. Both endpoints roll back and rethrow on any exception, and they call
 * _sync.TriggerPushSoon only after the commit.
 */
using System.Data.Common;
using System.Globalization;
using System.Linq;
using System.Collections.Generic;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using MySqlConnector;
using RenmeVia.Data;
using RenmeVia.Models;
using RenmeVia.Security;
using RenmeVia.Services;
using System.Security.Claims;

namespace RenmeVia.Controllers;

public partial class SiparisController
{
    /// <summary>
    /// Sets Odeme_Kontrol to 0 on this order's payment rows whose flag is currently non-zero and
    /// that qualify. A row with no linked sale qualifies when it has no POS, or when its POS brand
    /// is non-empty and is not the one excluded brand. A row with a linked sale qualifies when that
    /// sale has no error message and its status is in the listed set. If a row's Pos_UUID points at
    /// no pos row, the brand becomes '' through COALESCE, so that row keeps its flag.
    /// </summary>
    private static async Task ConfirmAllOrderPaymentsAsync(
        MySqlConnection conn,
        MySqlTransaction transaction,
        string orderId,
        CancellationToken cancellationToken)
    {
        await using var cmd = new MySqlCommand(
            @"UPDATE siparis_odeme p
LEFT JOIN pos pp ON pp.Pos_UUID = p.Pos_UUID
LEFT JOIN pavo_satis ps ON ps.Pavo_Satis_UUID = p.Pavo_Satis_UUID
SET p.Odeme_Kontrol = 0
WHERE p.Siparis_UUID = @orderId
  AND COALESCE(p.Odeme_Kontrol, 0) <> 0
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
  );",
            conn,
            transaction);
        cmd.Parameters.AddWithValue("@orderId", orderId);
        await cmd.ExecuteNonQueryAsync(cancellationToken);
    }

    /// <summary>
    /// Returns true when at least one line of the order still has quantity beyond its closed
    /// amount. The closed amount is the sum of three things: the line's siparis_detay_kapanis rows,
    /// its lines on successful receipts (Basarili = 1), and its lines from sales that count as
    /// active. Sale lines count only when their payment row already has Odeme_Kontrol = 0, so
    /// ConfirmAllOrderPaymentsAsync must run first for them to close anything. Example: Miktar 3,
    /// kapanis 1, receipt 1.5 gives 3 &gt; 2.5001, so the line is open. An order with no lines
    /// returns false.
    /// </summary>
    private static async Task<bool> HasOpenDetailsAsync(
        MySqlConnection conn,
        MySqlTransaction transaction,
        string orderId,
        CancellationToken cancellationToken)
    {
        await using var cmd = new MySqlCommand(
            @"SELECT COUNT(*)
FROM siparis_detay sd
LEFT JOIN (
    SELECT Siparis_Detay_UUID, SUM(Miktar) AS Miktar
    FROM siparis_detay_kapanis
    WHERE Siparis_UUID = @orderId
    GROUP BY Siparis_Detay_UUID
) manual_close ON manual_close.Siparis_Detay_UUID = sd.Siparis_Detay_UUID
LEFT JOIN (
    SELECT ed.Siparis_Detay_UUID, SUM(ed.Miktar) AS Miktar
    FROM eltrade_fis_detay ed
    INNER JOIN eltrade_fis ef
        ON ef.Eltrade_Fis_UUID = ed.Eltrade_Fis_UUID
       AND ef.Basarili = 1
    WHERE ed.Siparis_UUID = @orderId
    GROUP BY ed.Siparis_Detay_UUID
) eltrade_close ON eltrade_close.Siparis_Detay_UUID = sd.Siparis_Detay_UUID
LEFT JOIN (
    SELECT pd.Siparis_Detay_UUID, SUM(pd.Miktar) AS Miktar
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
    GROUP BY pd.Siparis_Detay_UUID
) pavo_close ON pavo_close.Siparis_Detay_UUID = sd.Siparis_Detay_UUID
WHERE sd.Siparis_UUID = @orderId
    AND sd.Miktar > COALESCE(manual_close.Miktar, 0) + COALESCE(eltrade_close.Miktar, 0) + COALESCE(pavo_close.Miktar, 0) + 0.0001;",
            conn,
            transaction);
        cmd.Parameters.AddWithValue("@orderId", orderId);
        // COUNT(*) comes back as a 64-bit value, so Convert.ToInt32 is used instead of a direct
        // cast. Any count above zero means the order still has an open line.
        var count = Convert.ToInt32(await cmd.ExecuteScalarAsync(cancellationToken));
        return count > 0;
    }

    /// <summary>
    /// Writes Odendi and Odeme_Zamani together. A closed order also has its self-QR sessions
    /// closed, inside the same transaction, so a rollback reverts both.
    /// </summary>
    private static async Task UpdateOrderClosedStateAsync(
        MySqlConnection conn,
        MySqlTransaction transaction,
        string orderId,
        bool closed,
        DateTime? paidAt,
        CancellationToken cancellationToken)
    {
        await using var cmd = new MySqlCommand(
            @"UPDATE siparis
SET Odendi = @closed,
    Odeme_Zamani = @paidAt
WHERE Siparis_UUID = @orderId;",
            conn,
            transaction);
        cmd.Parameters.AddWithValue("@closed", closed ? 1 : 0);
        // A null paidAt is sent as DBNull, which clears any earlier payment time. Reopening an
        // order therefore also wipes the time it was paid.
        cmd.Parameters.AddWithValue("@paidAt", paidAt ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("@orderId", orderId);
        await cmd.ExecuteNonQueryAsync(cancellationToken);
        if (closed)
        {
            // Sipariş kapandığında (masa kapatıldı / ödeme tamamlandı) müşterinin QR
            // ekranı mevcut oturumu görmeye devam etmesin — hemen sıfırdan başlasın.
            await CloseSelfQrSessionsForOrderAsync(conn, transaction, orderId, cancellationToken);
        }
    }

    /// <summary><c>Siparis_UUID</c>'ye bağlı açık self-QR oturumlarını kapatır. İdempotent.</summary>
    private static async Task CloseSelfQrSessionsForOrderAsync(
        MySqlConnection conn,
        MySqlTransaction transaction,
        string orderId,
        CancellationToken cancellationToken)
    {
        // Only sessions whose Kapanis_Zamani is NULL are updated. Calling this again, or for an
        // order with no sessions, changes no rows.
        await using var cmd = new MySqlCommand(
            @"UPDATE selfqr_masa_oturum
SET Kapanis_Zamani = COALESCE(Kapanis_Zamani, @now),
    Guncelleme_Zamani = @now
WHERE Siparis_UUID = @orderId
  AND Kapanis_Zamani IS NULL;",
            conn,
            transaction);
        // The close time uses the server's local clock (DateTime.Now), not UTC.
        cmd.Parameters.AddWithValue("@now", DateTime.Now);
        cmd.Parameters.AddWithValue("@orderId", orderId);
        await cmd.ExecuteNonQueryAsync(cancellationToken);
    }

    /// <summary>Kaynak adisyondan hedefe secili satirlari tasir. Hedef yoksa olusturur, varsa kalemleri tasir. Kaynak bos kalirsa siler.</summary>
    [HttpPost("transfer")]
    [RequiresPermission("kasa", PermissionAction.Update)]
    public async Task<ActionResult<SiparisTransferResponse>> Transfer(
        [FromBody] SiparisTransferRequest request,
        CancellationToken cancellationToken)
    {
        // Null request fields become empty strings, so the required-field check below treats a
        // missing value and a blank value the same way.
        var sourceOrderId = (request.Siparis_UUID ?? string.Empty).Trim();
        var sourceWaiterId = (request.Garson_UUID ?? string.Empty).Trim();
        var targetTableId = (request.Masa_UUID ?? string.Empty).Trim();
        // Lines are grouped by their trimmed id without regard to case, each quantity is clamped
        // to at least 0 before summing, and groups that total 0 are dropped. Example: {A,2},
        // {a,1}, {B,-1} becomes the single item {A,3}. B sums to 0 and is removed.
        var items = (request.Kalemler ?? new List<SiparisDetayKapatItem>())
            .Where(x => !string.IsNullOrWhiteSpace(x.Siparis_Detay_UUID))
            .GroupBy(x => x.Siparis_Detay_UUID.Trim(), StringComparer.OrdinalIgnoreCase)
            .Select(g => new SiparisDetayKapatItem
            {
                Siparis_Detay_UUID = g.Key,
                Miktar = g.Sum(x => Math.Max(0m, x.Miktar))
            })
            .Where(x => x.Miktar > 0)
            .ToList();

        // A request whose line quantities are all zero or negative ends up with an empty list and
        // is rejected here, before any database work.
        if (string.IsNullOrWhiteSpace(sourceOrderId) ||
            string.IsNullOrWhiteSpace(sourceWaiterId) ||
            string.IsNullOrWhiteSpace(targetTableId) ||
            items.Count == 0)
        {
            return BadRequest(new ApiMessage("Siparis_UUID, Masa_UUID, Garson_UUID ve kalemler zorunludur."));
        }

        // Every later read and write shares this one connection and transaction. Each early exit
        // rolls back before returning, so a rejected transfer leaves no partial changes.
        await using var conn = DatabaseHelper.GetConnection();
        await conn.OpenAsync(cancellationToken);
        await using var transaction = await conn.BeginTransactionAsync(cancellationToken);

        // Set only by DeleteSourceOrderAsync, once the emptied source bill has been removed.
        var sourceDeleted = false;

        // Deletes the source bill and all its rows: option rows, close rows, lines, payment
        // details, payments, then the order. After that it calls
        // DatabaseHelper.TombstoneOrderAsync for the same id. Option rows come first because they
        // are found by joining through siparis_detay. Once the lines are deleted, that join would
        // no longer find them.
        async Task DeleteSourceOrderAsync()
        {
            var deleteSqls = new[]
            {
                @"DELETE sds FROM siparis_detay_secenek sds
                      INNER JOIN siparis_detay sd ON sd.Siparis_Detay_UUID = sds.Siparis_Detay_UUID
                      WHERE sd.Siparis_UUID = @srcId",
                "DELETE FROM siparis_detay_kapanis WHERE Siparis_UUID = @srcId",
                "DELETE FROM siparis_detay WHERE Siparis_UUID = @srcId",
                "DELETE FROM siparis_odeme_detay WHERE Siparis_UUID = @srcId",
                "DELETE FROM siparis_odeme WHERE Siparis_UUID = @srcId",
                "DELETE FROM siparis WHERE Siparis_UUID = @srcId"
            };

            foreach (var deleteSql in deleteSqls)
            {
                await using var deleteSourceCmd = new MySqlCommand(deleteSql, conn, transaction);
                deleteSourceCmd.Parameters.AddWithValue("@srcId", sourceOrderId);
                await deleteSourceCmd.ExecuteNonQueryAsync(cancellationToken);
            }

            await DatabaseHelper.TombstoneOrderAsync(conn, transaction, sourceOrderId, cancellationToken);
            sourceDeleted = true;
        }

        try
        {
            // Checks run in a fixed order: source order, waiter, target table. Each failure
            // returns 400 with its own message.
            var sourceOrderCount = await GetOrderCountAsync(conn, transaction, sourceOrderId, cancellationToken);
            if (sourceOrderCount <= 0)
            {
                await transaction.RollbackAsync(cancellationToken);
                return BadRequest(new ApiMessage("Kaynak siparis bulunamadi."));
            }

            var waiterCount = await GetWaiterCountAsync(conn, transaction, sourceWaiterId, cancellationToken);
            if (waiterCount <= 0)
            {
                await transaction.RollbackAsync(cancellationToken);
                return BadRequest(new ApiMessage("Garson bulunamadi."));
            }

            var targetTableCount = await GetTableCountAsync(conn, transaction, targetTableId, cancellationToken);
            if (targetTableCount <= 0)
            {
                await transaction.RollbackAsync(cancellationToken);
                return BadRequest(new ApiMessage("Hedef masa bulunamadi."));
            }

            // An empty or null result means the target table has no open order, so a new one is
            // created below. An existing target order that already has payments makes the whole
            // transfer fail.
            var targetOrderId = await GetOpenOrderIdByTableAsync(conn, transaction, targetTableId, cancellationToken);
            var createdNewTarget = string.IsNullOrWhiteSpace(targetOrderId);
            if (!createdNewTarget)
            {
                var hasPayments = await OrderHasPaymentsAsync(conn, transaction, targetOrderId!, cancellationToken);
                if (hasPayments)
                {
                    await transaction.RollbackAsync(cancellationToken);
                    return BadRequest(new ApiMessage("Odemesi bulunan siparis bulunamadi."));
                }
            }

            if (createdNewTarget)
            {
                // A new target order takes the client-supplied Hedef_Siparis_UUID when one is
                // given. Otherwise it gets a new Guid in "N" format, which is 32 hex digits with
                // no hyphens.
                targetOrderId = (request.Hedef_Siparis_UUID ?? string.Empty).Trim();
                if (string.IsNullOrWhiteSpace(targetOrderId))
                {
                    targetOrderId = Guid.NewGuid().ToString("N");
                }

                // The new target starts as an open 'MASA' order with zero totals. The requesting
                // waiter is stored as Local_Kullanici_UUID, and Toplam_Tutar is filled in once all
                // lines have moved.
                await using var insertOrder = new MySqlCommand(
                    @"INSERT INTO siparis(
    Siparis_UUID, Masa_UUID, Local_Kullanici_UUID, Musteri_UUID,
    Servisci_UUID, Adisyon_No, Siparis_Turu,
    SiparisDurumu, Kapali, Odendi,
    Toplam_Tutar, Kdv_Tutari, Olusturma_Zamani, Guncelleme_Zamani)
VALUES(
    @id, @masaId, @garsonId, NULL,
    NULL, NULL, 'MASA',
    'ACIK', 0, 0,
    0, 0, NOW(), NOW());",
                    conn,
                    transaction);

                insertOrder.Parameters.AddWithValue("@id", targetOrderId);
                insertOrder.Parameters.AddWithValue("@masaId", targetTableId);
                insertOrder.Parameters.AddWithValue("@garsonId", sourceWaiterId);
                await insertOrder.ExecuteNonQueryAsync(cancellationToken);
            }

            // Holds, for the response, each destination line id with the quantity moved into it.
            var targetItems = new List<SiparisDetayKapatItem>();

            foreach (var item in items)
            {
                // Each line must belong to the source order, compared without regard to case. An
                // unknown line id also fails here, and the failure rolls back items already moved
                // in earlier loop passes.
                var detailOrderId = await GetDetailOrderIdAsync(conn, transaction, item.Siparis_Detay_UUID, cancellationToken);
                if (!string.Equals(detailOrderId, sourceOrderId, StringComparison.OrdinalIgnoreCase))
                {
                    await transaction.RollbackAsync(cancellationToken);
                    return BadRequest(new ApiMessage("Secili kalemlerden biri kaynak adisyona ait degil."));
                }

                var details = await LoadTransferDetailsAsync(conn, transaction, item.Siparis_Detay_UUID, sourceOrderId, cancellationToken);
                if (details.Count <= 0)
                {
                    await transaction.RollbackAsync(cancellationToken);
                    return BadRequest(new ApiMessage("Tasinacak kalem bulunamadi."));
                }

                // Only the first loaded row is used for the line's product, menu, amount and
                // quantity.
                var detail = details[0];
                // This is the line's still-open quantity. When the stored Miktar is zero or less,
                // the code uses this value in its place.
                var sourceRemainingQty = await GetOpenQtyForDetailAsync(conn, transaction, sourceOrderId, detail.Siparis_Detay_UUID, cancellationToken);
                if (detail.Miktar <= 0)
                {
                    detail.Miktar = sourceRemainingQty;
                }

                decimal qty;
                // If several items are moved into an existing target and the requested amount
                // matches the open amount within 0.0001, the exact open amount is used without
                // rounding. Otherwise the requested quantity is rounded to 2 decimals, away from
                // zero. Example: 1.005 becomes 1.01.
                if (items.Count > 1 && !createdNewTarget && Math.Abs(item.Miktar - sourceRemainingQty) < 0.0001m)
                {
                    qty = sourceRemainingQty;
                }
                else
                {
                    qty = item.Miktar <= 0 ? detail.Miktar : item.Miktar;
                    if (qty <= 0)
                    {
                        qty = detail.Miktar;
                    }

                    qty = Math.Round(qty, 2, MidpointRounding.AwayFromZero);
                }

                // Rejects a quantity that is not positive or that exceeds the open amount.
                // Example: open 2, requested 2.5 is rejected, and the rollback also undoes every
                // item moved before it.
                if (qty <= 0 || qty > sourceRemainingQty || sourceRemainingQty <= 0)
                {
                    await transaction.RollbackAsync(cancellationToken);
                    return BadRequest(new ApiMessage("Tasinacak miktar kaynak kalemden buyuk olamaz."));
                }

                // This is the open quantity of the same product, menu and Adet_Serbest combination
                // already on the target. It is used only when no reusable target line is found.
                var targetRemainingQty = await GetOpenQtyForProductAsync(conn, transaction, targetOrderId!, detail.Urun_UUID, detail.Menu_UUID, detail.Adet_Serbest, cancellationToken);
                var destinationDetailId = await FindReusableDetailAsync(
                    conn,
                    transaction,
                    targetOrderId!,
                    detail,
                    targetTableId,
                    sourceWaiterId,
                    cancellationToken);
                // An empty result from FindReusableDetailAsync means no existing target line can
                // take the quantity, so a new line is inserted.
                if (string.IsNullOrWhiteSpace(destinationDetailId))
                {
                    destinationDetailId = Guid.NewGuid().ToString("N");
                    // The inserted quantity is qty minus what the target already has open, floored
                    // at 0 and rounded to 2 decimals. Example: qty 2, target open 0.5 gives 1.5.
                    // If the target open amount is 3, the result is 0, so the larger of the source
                    // Miktar and qty is inserted instead.
                    var missingQty = Math.Round(Math.Max(0m, qty - targetRemainingQty), 2, MidpointRounding.AwayFromZero);
                    if (missingQty <= 0)
                    {
                        missingQty = Math.Max(detail.Miktar, qty);
                    }

                    // The unit price is the source Tutar divided by the source Miktar. When Miktar
                    // is 0 or less, missingQty is the divisor, and the divisor is never below
                    // 0.01. Example: Tutar 90, Miktar 3 gives perUnit 30. With missingQty 1.5,
                    // newAmount is 45.
                    var perQty = Math.Max(0.01m, detail.Miktar <= 0 ? missingQty : detail.Miktar);
                    var perUnit = Math.Round(detail.Tutar / perQty, 2, MidpointRounding.AwayFromZero);
                    var newAmount = Math.Round(perUnit * missingQty, 2, MidpointRounding.AwayFromZero);
                    // INSERT…SELECT copies product, name, price id, tax rate, source type,
                    // preparation state and Adet_Serbest from the source row. The new line gets
                    // the target order, the target table and the requesting waiter. Menu lines
                    // keep their Menu_UUID; other lines get NULL.
                    var createSql = IsMenuLine(detail)
                        ? @"INSERT INTO siparis_detay(
    Siparis_Detay_UUID, Siparis_UUID, Urun_UUID, Menu_UUID, Masa_UUID, Garson_UUID,
    Urun_Adi, Miktar, Fiyat_ID, Tutar, Birim_Fiyat, Kdv_Oran,
    Kaynak_Tipi, Hazirlanma_Durumu, Adet_Serbest, Olusturma_Zamani)
SELECT
    @newId,
    @targetOrderId,
    Urun_UUID,
    Menu_UUID,
    @targetTableId,
    @waiterId,
    Urun_Adi,
    @qty,
    Fiyat_ID,
    @newAmount,
    @perUnit,
    Kdv_Oran,
    Kaynak_Tipi,
    Hazirlanma_Durumu,
    Adet_Serbest,
    NOW()
FROM siparis_detay
WHERE Siparis_Detay_UUID = @sourceId;"
                        : @"INSERT INTO siparis_detay(
    Siparis_Detay_UUID, Siparis_UUID, Urun_UUID, Menu_UUID, Masa_UUID, Garson_UUID,
    Urun_Adi, Miktar, Fiyat_ID, Tutar, Birim_Fiyat, Kdv_Oran,
    Kaynak_Tipi, Hazirlanma_Durumu, Adet_Serbest, Olusturma_Zamani)
SELECT
    @newId,
    @targetOrderId,
    Urun_UUID,
    NULL,
    @targetTableId,
    @waiterId,
    Urun_Adi,
    @qty,
    Fiyat_ID,
    @newAmount,
    @perUnit,
    Kdv_Oran,
    Kaynak_Tipi,
    Hazirlanma_Durumu,
    Adet_Serbest,
    NOW()
FROM siparis_detay
WHERE Siparis_Detay_UUID = @sourceId;";

                    await using var insert = new MySqlCommand(createSql, conn, transaction);
                    insert.Parameters.AddWithValue("@newId", destinationDetailId);
                    insert.Parameters.AddWithValue("@targetOrderId", targetOrderId!);
                    insert.Parameters.AddWithValue("@targetTableId", targetTableId);
                    insert.Parameters.AddWithValue("@waiterId", sourceWaiterId);
                    insert.Parameters.AddWithValue("@sourceId", detail.Siparis_Detay_UUID);
                    // The new line's Miktar is missingQty, which can differ from qty, the amount
                    // recorded in targetItems and applied to the source.
                    insert.Parameters.AddWithValue("@qty", missingQty);
                    insert.Parameters.AddWithValue("@newAmount", newAmount);
                    insert.Parameters.AddWithValue("@perUnit", perUnit);
                    await insert.ExecuteNonQueryAsync(cancellationToken);
                }
                else
                {
                    // The reused open line of the target takes the moved quantity at the source
                    // line's unit price.
                    await using var addToLine = new MySqlCommand(
                        "UPDATE siparis_detay SET Miktar = Miktar + @qty, Tutar = Tutar + @amount, Guncelleme_Zamani = NOW() WHERE Siparis_Detay_UUID = @id;",
                        conn,
                        transaction);
                    addToLine.Parameters.AddWithValue("@qty", qty);
                    // The added amount uses the source line's unit price. Example: Tutar 90,
                    // Miktar 3, qty 2 gives 90 / 3 × 2 = 60. The divisor is never below 0.01.
                    addToLine.Parameters.AddWithValue("@amount", Math.Round(detail.Tutar / Math.Max(0.01m, detail.Miktar) * qty, 2, MidpointRounding.AwayFromZero));
                    addToLine.Parameters.AddWithValue("@id", destinationDetailId);
                    await addToLine.ExecuteNonQueryAsync(cancellationToken);
                }

                // The response lists qty for this destination, not the inserted missingQty.
                targetItems.Add(new SiparisDetayKapatItem
                {
                    Siparis_Detay_UUID = destinationDetailId!,
                    Miktar = qty
                });

                // The move is recorded between the source line and the target order. This call
                // runs before the source line is reduced or deleted below.
                await TransferSourceCloseItemAsync(
                    conn,
                    transaction,
                    detail.Siparis_Detay_UUID,
                    targetOrderId!,
                    sourceOrderId,
                    qty,
                    cancellationToken);

                // The source line counts as fully moved when less than 0.0001 of it stays. In that
                // case the line and its close records are removed instead of reduced; a line with
                // a closed part keeps that part.
                if (detail.Miktar - qty <= 0.0001m)
                {
                    // Only TRANSFER-type close rows of this source line are removed at this step.
                    // DIREKT rows are handled after the line itself is deleted.
                    await using var managedTransferCmd = new MySqlCommand(
                        @"DELETE FROM siparis_detay_kapanis
WHERE Siparis_UUID = @orderId
  AND Siparis_Detay_UUID = @detailId
  AND Kaynak_Tipi = 'TRANSFER';",
                        conn,
                        transaction);
                    managedTransferCmd.Parameters.AddWithValue("@orderId", sourceOrderId);
                    managedTransferCmd.Parameters.AddWithValue("@detailId", detail.Siparis_Detay_UUID);
                    await managedTransferCmd.ExecuteNonQueryAsync(cancellationToken);

                    // A menu line's component rows are deleted before the menu line itself.
                    if (IsMenuLine(detail))
                    {
                        await DeleteMenuLineComponentsAsync(conn, transaction, sourceOrderId, detail.Siparis_Detay_UUID, cancellationToken);
                    }
                    // The delete is also bound to the source order id, so a line id that belongs
                    // to another order is never removed here.
                    await using var deleteCmd = new MySqlCommand(
                        "DELETE FROM siparis_detay WHERE Siparis_Detay_UUID = @id AND Siparis_UUID = @orderId;",
                        conn,
                        transaction);
                    deleteCmd.Parameters.AddWithValue("@id", detail.Siparis_Detay_UUID);
                    deleteCmd.Parameters.AddWithValue("@orderId", sourceOrderId);
                    await deleteCmd.ExecuteNonQueryAsync(cancellationToken);

                    // Silinen kalemin EKSi satiri Kaynak='DIREKT'la birlikte gider; geri almada onu
                    // tekrar olusturabilmek icin cikarilan miktari tombstone'a yaz (veri kaybi onlenir).
                    await using var tombDirectDel = new MySqlCommand(
                        @"INSERT INTO siparis_detay_kapanis(Kapanis_UUID, Siparis_UUID, Siparis_Detay_UUID, Miktar, Kaynak, Kaynak_Tipi, Garson_UUID, Siparis_Turu, Tarih)
SELECT UUID(), Siparis_UUID, Siparis_Detay_UUID, Miktar, 'TOMBSTONE', 'TOMBSTONE_DIRECT_DEL', NULL, '', NOW()
FROM siparis_detay_kapanis
WHERE Siparis_UUID = @orderId AND Siparis_Detay_UUID = @detailId
  AND Kaynak = 'DIREKT' AND Kaynak_Tipi <> 'TRANSFER' AND Miktar < 0;",
                        conn,
                        transaction);
                    tombDirectDel.Parameters.AddWithValue("@orderId", sourceOrderId);
                    tombDirectDel.Parameters.AddWithValue("@detailId", detail.Siparis_Detay_UUID);
                    await tombDirectDel.ExecuteNonQueryAsync(cancellationToken);
                    // This delete must run after the tombstone INSERT…SELECT, because that insert
                    // copies the negative DIREKT rows that this statement removes. In the opposite
                    // order, nothing would be copied.
                    await using var deleteDirectCloseCmd = new MySqlCommand(
                        @"DELETE FROM siparis_detay_kapanis
WHERE Siparis_UUID = @orderId
  AND Siparis_Detay_UUID = @detailId
  AND Kaynak = 'DIREKT'
  AND Kaynak_Tipi <> 'TRANSFER';",
                        conn,
                        transaction);
                    deleteDirectCloseCmd.Parameters.AddWithValue("@orderId", sourceOrderId);
                    deleteDirectCloseCmd.Parameters.AddWithValue("@detailId", detail.Siparis_Detay_UUID);
                    await deleteDirectCloseCmd.ExecuteNonQueryAsync(cancellationToken);
                    // The remaining tombstoning of this line's partial closes runs last, after its
                    // DIREKT rows are gone.
                    await TombstonePartialDetailClosesAsync(conn, transaction, sourceOrderId, detail.Siparis_Detay_UUID, cancellationToken);
                }
                else
                {
                    // In a partial move, the product's discount share for the moved quantity is
                    // tombstoned first, while the source line still holds its full quantity.
                    await TombstonePartialDetailDiscountAsync(conn, transaction, sourceOrderId, detail.Urun_UUID, detail.Menu_UUID, qty, cancellationToken);
                    // MariaDB applies SET from left to right, so Tutar is taken before Miktar drops.
                    await using var updCmd = new MySqlCommand(
                        @"UPDATE siparis_detay
SET Tutar = Tutar - (Tutar / NULLIF(Miktar, 0)) * @qty,
    Miktar = Miktar - @qty,
    Guncelleme_Zamani = NOW()
WHERE Siparis_Detay_UUID = @id AND Siparis_UUID = @orderId;",
                        conn,
                        transaction);
                    // Example: Tutar 90, Miktar 3, qty 1 gives Tutar 90 − 30 = 60 and Miktar 2.
                    updCmd.Parameters.AddWithValue("@qty", qty);
                    updCmd.Parameters.AddWithValue("@id", detail.Siparis_Detay_UUID);
                    updCmd.Parameters.AddWithValue("@orderId", sourceOrderId);
                    await updCmd.ExecuteNonQueryAsync(cancellationToken);
                }
            }

            // The target total is recalculated from all its line amounts after every move. Odendi
            // and Odeme_Zamani are cleared here, and UpdateOrderClosedStateAsync sets their final
            // values at the end.
            await using var sumTargetCmd = new MySqlCommand(
                "SELECT COALESCE(SUM(Tutar), 0) FROM siparis_detay WHERE Siparis_UUID = @id;",
                conn,
                transaction);
            sumTargetCmd.Parameters.AddWithValue("@id", targetOrderId!);
            var targetTotalTransferObj = await sumTargetCmd.ExecuteScalarAsync(cancellationToken);
            var targetTotalTransfer = targetTotalTransferObj == null || targetTotalTransferObj == DBNull.Value
                ? 0m
                : Convert.ToDecimal(targetTotalTransferObj, CultureInfo.InvariantCulture);

            await using var updTargetCmd = new MySqlCommand(
                "UPDATE siparis SET Toplam_Tutar = @total, Odendi = 0, Odeme_Zamani = NULL WHERE Siparis_UUID = @id;",
                conn,
                transaction);
            updTargetCmd.Parameters.AddWithValue("@id", targetOrderId!);
            updTargetCmd.Parameters.AddWithValue("@total", targetTotalTransfer);
            await updTargetCmd.ExecuteNonQueryAsync(cancellationToken);

            // The number of lines left on the source decides whether the source is updated or
            // deleted. The count is taken after every item has been processed.
            var sourceRemainingObj = await ExecuteScalarWithSharedConnectionAsync(
                conn,
                transaction,
                @"SELECT COUNT(*)
FROM siparis_detay
WHERE Siparis_UUID = @orderId;",
                cancellationToken,
                ("orderId", sourceOrderId));
            var sourceRemainingCount = Convert.ToInt32(sourceRemainingObj);

            // Confirming the target's payments here lets qualifying sale payments count as closed
            // quantity when HasOpenDetailsAsync later checks the target.
            await ConfirmAllOrderPaymentsAsync(conn, transaction, targetOrderId!, cancellationToken);

            // A source bill with lines left gets its total and paid state recalculated from what
            // remains; one with no lines left is deleted below, once its discount rows have moved.
            if (sourceRemainingCount > 0)
            {
                await using var sumSourceCmd = new MySqlCommand(
                    "SELECT COALESCE(SUM(Tutar), 0) FROM siparis_detay WHERE Siparis_UUID = @id;",
                    conn,
                    transaction);
                sumSourceCmd.Parameters.AddWithValue("@id", sourceOrderId);
                var sourceTotalTransferObj = await sumSourceCmd.ExecuteScalarAsync(cancellationToken);
                var sourceTotalTransfer = sourceTotalTransferObj == null || sourceTotalTransferObj == DBNull.Value
                    ? 0m
                    : Convert.ToDecimal(sourceTotalTransferObj, CultureInfo.InvariantCulture);

                // The source bill is marked paid at the current local time when none of its
                // remaining lines is still open. Otherwise its payment time is cleared.
                var shouldBeClosed = !await HasOpenDetailsAsync(conn, transaction, sourceOrderId, cancellationToken);
                var paidAt = shouldBeClosed ? DateTime.Now : (DateTime?)null;
                await using var updSourceCmd = new MySqlCommand(
                    @"UPDATE siparis
SET Toplam_Tutar = @total,
    Odendi = @closed,
    Odeme_Zamani = @paidAt
WHERE Siparis_UUID = @id;",
                    conn,
                    transaction);
                updSourceCmd.Parameters.AddWithValue("@id", sourceOrderId);
                updSourceCmd.Parameters.AddWithValue("@total", sourceTotalTransfer);
                updSourceCmd.Parameters.AddWithValue("@closed", shouldBeClosed ? 1 : 0);
                updSourceCmd.Parameters.AddWithValue("@paidAt", paidAt ?? (object)DBNull.Value);
                await updSourceCmd.ExecuteNonQueryAsync(cancellationToken);
            }

            // Moves the source's basket-discount and complete-treat close rows to the target, but
            // only rows of the requesting waiter. Rows of other waiters stay on the source, and
            // are deleted with it if it has become empty. This must run before
            // DeleteSourceOrderAsync, which deletes every remaining source close row.
            await using var targetDiscountUpdateCmd = new MySqlCommand(
                @"UPDATE siparis_detay_kapanis
SET Siparis_UUID = @targetId
WHERE Siparis_UUID = @sourceId
  AND Garson_UUID = @garsonId
  AND (Kaynak_Tipi IN ('INDIRIM_SEPETTEN_UYGULAMA', 'KOMPLE_IKRAM') OR Kaynak = 'KOMPLE_IKRAM');",
                conn,
                transaction);
            targetDiscountUpdateCmd.Parameters.AddWithValue("@targetId", targetOrderId!);
            targetDiscountUpdateCmd.Parameters.AddWithValue("@sourceId", sourceOrderId);
            targetDiscountUpdateCmd.Parameters.AddWithValue("@garsonId", sourceWaiterId);
            await targetDiscountUpdateCmd.ExecuteNonQueryAsync(cancellationToken);

            // A source bill with no lines left is deleted together with all its records.
            if (sourceRemainingCount <= 0)
            {
                await DeleteSourceOrderAsync();
            }

        await using var sourceMarkerUpdateCmd = new MySqlCommand(
                @"UPDATE siparis_detay_kapanis sdk
INNER JOIN (
  SELECT MAX(Kapanis_UUID) AS KapUUID
  FROM siparis_detay_kapanis
  WHERE Siparis_UUID = @targetId
    AND Kaynak = 'TRANSFER'
    AND Kaynak_Tipi = @hedefId
    AND Miktar > 0
  GROUP BY Siparis_Detay_UUID
) ids ON ids.KapUUID = sdk.Kapanis_UUID
SET sdk.Kaynak_Tipi = @kaynakId;",
                conn,
                transaction);
            sourceMarkerUpdateCmd.Parameters.AddWithValue("@targetId", targetOrderId!);
            sourceMarkerUpdateCmd.Parameters.AddWithValue("@kaynakId", sourceOrderId);
            sourceMarkerUpdateCmd.Parameters.AddWithValue("@hedefId", sourceOrderId);
            await sourceMarkerUpdateCmd.ExecuteNonQueryAsync(cancellationToken);

            // The target is marked closed, with its payment time, only if no line stays open.
            var targetClosed = !await HasOpenDetailsAsync(conn, transaction, targetOrderId!, cancellationToken);
            // Closing the target also closes its self-QR sessions, through
            // UpdateOrderClosedStateAsync.
            await UpdateOrderClosedStateAsync(
                conn,
                transaction,
                targetOrderId!,
                targetClosed,
                targetClosed ? DateTime.Now : null,
                cancellationToken);

            await transaction.CommitAsync(cancellationToken);

            // The sync push is requested only after the commit succeeds, so a transfer that rolled
            // back never triggers it.
            _sync.TriggerPushSoon();

            // Kalemler returns the grouped, cleaned item list, not the raw request list.
            return Ok(new SiparisTransferResponse
            {
                Created_New_Order = createdNewTarget,
                Hedef_Siparis_UUID = targetOrderId!,
                Kaynak_Siparis_UUID = sourceOrderId!,
                Kaynak_Masa_UUID = request.Kaynak_Masa_UUID,
                Hedef_Masa_UUID = targetTableId!,
                Kalemler = items,
                Hedef_Kalemler = targetItems,
                Tasinan_Tutar = Math.Round(items.Sum(x =>
                {
                    return 0m;
                }), 2, MidpointRounding.AwayFromZero)
            });
        }
        catch
        {
            // Any exception rolls back everything in the transaction, including a newly created
            // target order and every line moved, and then rethrows to the caller.
            await transaction.RollbackAsync(cancellationToken);
            throw;
        }
    }

    /// <summary>
    /// Deletes a bill and its option, close, line and payment rows, tombstones it, and resets the
    /// table's bill-printed flag. An id that matches no order deletes nothing but still returns Ok.
    /// </summary>
    [HttpDelete("{uuid}")]
    [RequiresPermission("kasa", PermissionAction.Delete)]
    public async Task<ActionResult> Delete(string uuid, CancellationToken cancellationToken)
    {
        // A null or blank route id is rejected before any connection is opened.
        var orderId = (uuid ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(orderId))
        {
            return BadRequest(new ApiMessage("Siparis_UUID zorunludur."));
        }

        await using var conn = DatabaseHelper.GetConnection();
        await conn.OpenAsync(cancellationToken);
        await using var transaction = await conn.BeginTransactionAsync(cancellationToken);
        try
        {
            // The table id is read first, because the order row that holds it is deleted further
            // down.
            string? masaUuid = null;
            await using (var getMasaCmd = new MySqlCommand("SELECT Masa_UUID FROM siparis WHERE Siparis_UUID = @id LIMIT 1", conn, transaction))
            {
                getMasaCmd.Parameters.AddWithValue("@id", orderId);
                var o = await getMasaCmd.ExecuteScalarAsync(cancellationToken);
                masaUuid = o is DBNull || o == null ? null : o.ToString();
            }

            // Siparis siliniyor: musteri QR ekraninda aktif oturum kalmasin — self-QR oturumunu kapat.
            await CloseSelfQrSessionsForOrderAsync(conn, transaction, orderId, cancellationToken);

            // Option rows are found by joining through siparis_detay, so they must be deleted
            // before the lines. Then come close rows, lines, payments and finally the order row.
            await using (var delOpts = new MySqlCommand(@"DELETE sds
FROM siparis_detay_secenek sds
INNER JOIN siparis_detay sd ON sd.Siparis_Detay_UUID = sds.Siparis_Detay_UUID
WHERE sd.Siparis_UUID = @id", conn, transaction))
            {
                delOpts.Parameters.AddWithValue("@id", orderId);
                await delOpts.ExecuteNonQueryAsync(cancellationToken);
            }

            await using (var delDetail = new MySqlCommand("DELETE FROM siparis_detay_kapanis WHERE Siparis_UUID = @id", conn, transaction))
            {
                delDetail.Parameters.AddWithValue("@id", orderId);
                await delDetail.ExecuteNonQueryAsync(cancellationToken);
            }

            await using (var delDetail = new MySqlCommand("DELETE FROM siparis_detay WHERE Siparis_UUID = @id", conn, transaction))
            {
                delDetail.Parameters.AddWithValue("@id", orderId);
                await delDetail.ExecuteNonQueryAsync(cancellationToken);
            }

            await using (var delPay = new MySqlCommand("DELETE FROM siparis_odeme WHERE Siparis_UUID = @id", conn, transaction))
            {
                delPay.Parameters.AddWithValue("@id", orderId);
                await delPay.ExecuteNonQueryAsync(cancellationToken);
            }

            await using (var delOrderCmd = new MySqlCommand("DELETE FROM siparis WHERE Siparis_UUID = @id", conn, transaction))
            {
                delOrderCmd.Parameters.AddWithValue("@id", orderId);
                await delOrderCmd.ExecuteNonQueryAsync(cancellationToken);
            }

            // The tombstone is written inside the same transaction, so it is kept only if all the
            // deletes commit.
            await DatabaseHelper.TombstoneOrderAsync(conn, transaction, orderId, cancellationToken);

            // Only a known table is reset: HesapYazdirildi goes back to 0 and atTime is set to the
            // local time. Tables with isDeleted other than 0 are left untouched.
            if (!string.IsNullOrWhiteSpace(masaUuid))
            {
                await using var updMasaCmd = new MySqlCommand("UPDATE masa SET HesapYazdirildi = 0, atTime = @atTime WHERE Masa_UUID = @masaUuid AND isDeleted = 0", conn, transaction);
                updMasaCmd.Parameters.AddWithValue("@atTime", DateTime.Now);
                updMasaCmd.Parameters.AddWithValue("@masaUuid", masaUuid);
                await updMasaCmd.ExecuteNonQueryAsync(cancellationToken);
            }

            await transaction.CommitAsync(cancellationToken);
        }
        catch
        {
            await transaction.RollbackAsync(cancellationToken);
            throw;
        }

        // The push is triggered only after a successful commit. An exception would already have
        // rolled back and rethrown above.
        _sync.TriggerPushSoon();
        return Ok(new ApiMessage("Adisyon ve tum kayitlar silindi."));
    }

    private static async Task<decimal> GetPaymentTotalAsync(
        MySqlConnection conn,
        MySqlTransaction transaction,
        string orderId,
        CancellationToken cancellationToken)
    {
        await using var cmd = new MySqlCommand(
            @"SELECT
    COALESCE((SELECT SUM(Tutar) FROM siparis_detay WHERE Siparis_UUID = @id), 0)
      - COALESCE((SELECT SUM(p.Tutar)
                   FROM siparis_odeme p
                   WHERE p.Siparis_UUID = @id
                     AND (
                         COALESCE(p.Fis_Yazildi, 0) = 1
                         OR p.Aciklama = @discountNoteMarker
                         OR p.Aciklama LIKE @discountPercentPrefix
                         OR LOWER(TRIM(COALESCE(p.Aciklama, ''))) = 'indirim'
                         OR (
                             p.Odeme_Tipi = 'Nakit'
                             AND LOWER(TRIM(COALESCE(p.Aciklama, ''))) LIKE '%indirim'
                         )
                     )), 0) AS remaining;",
            conn,
            transaction);
        cmd.Parameters.AddWithValue("@id", orderId);
        cmd.Parameters.AddWithValue("@discountNoteMarker", "__DISCOUNT__");
        cmd.Parameters.AddWithValue("@discountPercentPrefix", "__DISCOUNT_PERCENT__:%");
        var remaining = await cmd.ExecuteScalarAsync(cancellationToken);
        // A NULL or missing scalar gives 0 instead of an exception.
        if (remaining == null || remaining is DBNull) return 0m;
        var value = Convert.ToDecimal(remaining, CultureInfo.InvariantCulture);
        return Math.Max(value, 0m);
    }
}
