/*
 * Supplies the SQL steps that move quantities between bills, each run on the connection and
 * transaction the caller passes, so reads, row locks and writes commit or roll back together. The
 * count helpers act as existence checks, and the open-quantity helpers subtract closed quantity
 * from a line's quantity. FindReusableDetailAsync picks a target line to merge into, and
 * TransferSourceCloseItemAsync records where the moved quantity came from. The discount and close
 * helpers keep siparis_detay_kapanis in step with a line that shrinks or disappears, and
 * DeleteSourceOrderAsync empties a source bill. SharedCommand builds every command except the two
 * reader queries.
 */
using System.Globalization;
using MySqlConnector;
using RenmeVia.Data;

namespace RenmeVia.Controllers;

/// <summary>
/// Lookups and writes used by Transfer (SiparisController.TransferAndDelete.cs) and MasaDegistir
/// (SiparisController.MasaDegistir.cs).
/// </summary>
public partial class SiparisController
{
    /// <summary>Source line of a transfer, read with a row lock.</summary>
    private sealed class TransferDetailRow
    {
        public string Siparis_Detay_UUID { get; set; } = string.Empty;
        public string Urun_UUID { get; set; } = string.Empty;
        public string? Menu_UUID { get; set; }
        public bool Adet_Serbest { get; set; }
        public decimal Miktar { get; set; }
        public decimal Tutar { get; set; }
    }

    /// <summary>
    /// COUNT(*) comes back as a 64-bit integer and Convert.ToInt32 narrows it;
    /// OrderHasPaymentsAsync reads any count above 0 as true.
    /// </summary>
    private static async Task<int> CountAsync(MySqlConnection conn, MySqlTransaction transaction, string sql, string id, CancellationToken cancellationToken)
        => Convert.ToInt32(await ExecuteScalarWithSharedConnectionAsync(conn, transaction, sql, cancellationToken, ("id", id)), CultureInfo.InvariantCulture);

    /// <summary>
    /// Unlike the waiter and table checks, orders are counted without an isDeleted filter.
    /// </summary>
    private static Task<int> GetOrderCountAsync(MySqlConnection conn, MySqlTransaction transaction, string orderId, CancellationToken cancellationToken)
        => CountAsync(conn, transaction, "SELECT COUNT(*) FROM siparis WHERE Siparis_UUID = @id", orderId, cancellationToken);

    // Garsonlar yerel kullanicilardir (rol 'garson').
    private static Task<int> GetWaiterCountAsync(MySqlConnection conn, MySqlTransaction transaction, string waiterId, CancellationToken cancellationToken)
        => CountAsync(conn, transaction, "SELECT COUNT(*) FROM local_kullanici WHERE Local_Kullanici_UUID = @id AND isDeleted = 0", waiterId, cancellationToken);

    private static Task<int> GetTableCountAsync(MySqlConnection conn, MySqlTransaction transaction, string tableId, CancellationToken cancellationToken)
        => CountAsync(conn, transaction, "SELECT COUNT(*) FROM masa WHERE Masa_UUID = @id AND isDeleted = 0", tableId, cancellationToken);

    private static async Task<bool> OrderHasPaymentsAsync(MySqlConnection conn, MySqlTransaction transaction, string orderId, CancellationToken cancellationToken)
        => await CountAsync(conn, transaction, "SELECT COUNT(*) FROM siparis_odeme WHERE Siparis_UUID = @id", orderId, cancellationToken) > 0;

    /// <summary>The table's open bill, chosen as in SiparisOlustur (oldest first).</summary>
    private static async Task<string?> GetOpenOrderIdByTableAsync(MySqlConnection conn, MySqlTransaction transaction, string tableId, CancellationToken cancellationToken)
    {
        // Only unpaid bills (Odendi = 0) qualify; the UUID tie-break keeps the choice stable when
        // two bills share a Siparis_Tarih.
        var value = await ExecuteScalarWithSharedConnectionAsync(
            conn,
            transaction,
            @"SELECT Siparis_UUID FROM siparis
WHERE Masa_UUID = @tableId AND Odendi = 0
ORDER BY Siparis_Tarih ASC, Siparis_UUID ASC
LIMIT 1;",
            cancellationToken,
            ("tableId", tableId));
        // No row and a NULL column both map to null.
        return value is null or DBNull ? null : value.ToString();
    }

    private static async Task<string?> GetDetailOrderIdAsync(MySqlConnection conn, MySqlTransaction transaction, string detailId, CancellationToken cancellationToken)
    {
        var value = await ExecuteScalarWithSharedConnectionAsync(
            conn,
            transaction,
            "SELECT Siparis_UUID FROM siparis_detay WHERE Siparis_Detay_UUID = @detailId LIMIT 1;",
            cancellationToken,
            ("detailId", detailId));
        return value is null or DBNull ? null : value.ToString();
    }

    private static async Task<List<TransferDetailRow>> LoadTransferDetailsAsync(
        MySqlConnection conn,
        MySqlTransaction transaction,
        string detailId,
        string orderId,
        CancellationToken cancellationToken)
    {
        var rows = new List<TransferDetailRow>();
        // FOR UPDATE locks the matched row until the caller's transaction ends, so a concurrent
        // move of the same line waits. The order condition leaves the list empty when the line
        // belongs to another bill.
        await using var cmd = new MySqlCommand(
            @"SELECT Siparis_Detay_UUID, Urun_UUID, Menu_UUID, Adet_Serbest, Miktar, Tutar
FROM siparis_detay
WHERE Siparis_Detay_UUID = @detailId AND Siparis_UUID = @orderId
FOR UPDATE;",
            conn,
            transaction);
        cmd.Parameters.AddWithValue("@detailId", detailId);
        cmd.Parameters.AddWithValue("@orderId", orderId);
        await using var reader = await cmd.ExecuteReaderAsync(cancellationToken);
        while (await reader.ReadAsync(cancellationToken))
        {
            // A NULL Urun_UUID becomes an empty string and a NULL Adet_Serbest becomes false,
            // matching the COALESCE comparisons of the same-product queries.
            rows.Add(new TransferDetailRow
            {
                Siparis_Detay_UUID = reader.GetString("Siparis_Detay_UUID"),
                Urun_UUID = reader.IsDBNull(reader.GetOrdinal("Urun_UUID")) ? string.Empty : reader.GetString("Urun_UUID"),
                Menu_UUID = reader.IsDBNull(reader.GetOrdinal("Menu_UUID")) ? null : reader.GetString("Menu_UUID"),
                Adet_Serbest = !reader.IsDBNull(reader.GetOrdinal("Adet_Serbest")) && reader.GetBoolean("Adet_Serbest"),
                Miktar = reader.GetDecimal("Miktar"),
                Tutar = reader.GetDecimal("Tutar")
            });
        }

        return rows;
    }

    /// <summary>Quantity of one line not yet closed (manual, Eltrade or Pavo closes), never below 0.</summary>
    private static async Task<decimal> GetOpenQtyForDetailAsync(
        MySqlConnection conn,
        MySqlTransaction transaction,
        string orderId,
        string detailId,
        CancellationToken cancellationToken)
    {
        var quantity = await LoadOrderDetailQuantityAsync(conn, transaction, orderId, detailId, cancellationToken);
        // When no line quantity is found, the method returns 0 without reading any closes.
        if (quantity is null)
        {
            return 0m;
        }

        var closed = await LoadClosedDetailQuantityAsync(conn, transaction, orderId, detailId, cancellationToken);
        // The result is clamped at zero: quantity 5 with 2 closed gives 3, and with 6 closed gives
        // 0 rather than -1.
        return Math.Max(0m, quantity.Value - closed);
    }

    /// <summary>Open quantity of every line of the order for the same product, menu and Adet_Serbest.</summary>
    private static async Task<decimal> GetOpenQtyForProductAsync(
        MySqlConnection conn,
        MySqlTransaction transaction,
        string orderId,
        string urunUuid,
        string? menuUuid,
        bool adetSerbest,
        CancellationToken cancellationToken)
    {
        var total = 0m;
        // A null preference lists every matching line of the bill in Sira order, with none
        // excluded.
        foreach (var detailId in await LoadSameProductDetailIdsAsync(conn, transaction, orderId, urunUuid, menuUuid, adetSerbest, null, cancellationToken))
        {
            // Each line is clamped before summing, so an over-closed line cannot cancel another
            // line's open quantity: lines with 3 open and 1 over-closed add up to 3, not 2.
            total += await GetOpenQtyForDetailAsync(conn, transaction, orderId, detailId, cancellationToken);
        }

        return total;
    }

    /// <summary>
    /// An open line of the target for the same product, menu and Adet_Serbest, which takes the moved
    /// quantity instead of a new line. Lines that this table and waiter received come first.
    /// </summary>
    private static async Task<string?> FindReusableDetailAsync(
        MySqlConnection conn,
        MySqlTransaction transaction,
        string targetOrderId,
        TransferDetailRow detail,
        string targetTableId,
        string waiterId,
        CancellationToken cancellationToken)
    {
        // The moved line's own id is excluded, so it is never chosen as its own target.
        var candidates = await LoadSameProductDetailIdsAsync(
            conn,
            transaction,
            targetOrderId,
            detail.Urun_UUID,
            detail.Menu_UUID,
            detail.Adet_Serbest,
            (targetTableId, waiterId, detail.Siparis_Detay_UUID),
            cancellationToken);
        foreach (var detailId in candidates)
        {
            // The 0.0001 threshold skips lines that are fully closed or hold only a decimal
            // remainder; the first line above it in preference order wins, and null is returned
            // when none qualifies.
            if (await GetOpenQtyForDetailAsync(conn, transaction, targetOrderId, detailId, cancellationToken) > 0.0001m)
            {
                return detailId;
            }
        }

        return null;
    }

    private static async Task<List<string>> LoadSameProductDetailIdsAsync(
        MySqlConnection conn,
        MySqlTransaction transaction,
        string orderId,
        string urunUuid,
        string? menuUuid,
        bool adetSerbest,
        (string TableId, string WaiterId, string ExcludeDetailId)? preference,
        CancellationToken cancellationToken)
    {
        // COALESCE makes NULL and empty product or menu ids equal, matching the empty strings
        // bound below for a null argument.
        var sql = @"SELECT Siparis_Detay_UUID
FROM siparis_detay
WHERE Siparis_UUID = @orderId
  AND COALESCE(Urun_UUID, '') = @urunId
  AND COALESCE(Menu_UUID, '') = @menuId
  AND COALESCE(Adet_Serbest, 0) = @adetSerbest"
            + (preference is null
                ? " ORDER BY Sira, Siparis_Detay_UUID;"
                : @"
  AND Siparis_Detay_UUID <> @excludeId
ORDER BY (COALESCE(Masa_UUID, '') = @tableId AND COALESCE(Garson_UUID, '') = @waiterId) DESC, Sira, Siparis_Detay_UUID;");
        await using var cmd = new MySqlCommand(sql, conn, transaction);
        cmd.Parameters.AddWithValue("@orderId", orderId);
        cmd.Parameters.AddWithValue("@urunId", urunUuid ?? string.Empty);
        cmd.Parameters.AddWithValue("@menuId", menuUuid ?? string.Empty);
        cmd.Parameters.AddWithValue("@adetSerbest", adetSerbest ? 1 : 0);
        // With a preference, matching lines sort first: the boolean expression is 1 when both
        // table and waiter equal the given ones, DESC puts 1 before 0, and Sira then orders each
        // group.
        if (preference is { } p)
        {
            cmd.Parameters.AddWithValue("@excludeId", p.ExcludeDetailId);
            cmd.Parameters.AddWithValue("@tableId", p.TableId);
            cmd.Parameters.AddWithValue("@waiterId", p.WaiterId);
        }

        var ids = new List<string>();
        await using var reader = await cmd.ExecuteReaderAsync(cancellationToken);
        while (await reader.ReadAsync(cancellationToken))
        {
            ids.Add(reader.GetString(0));
        }

        return ids;
    }

    /// <summary>
    /// A null, empty or whitespace Menu_UUID marks an ordinary product line.
    /// </summary>
    private static bool IsMenuLine(TransferDetailRow detail) => !string.IsNullOrWhiteSpace(detail.Menu_UUID);

    /// <summary>
    /// Records on the target bill which source line the quantity came from (Kaynak 'TRANSFER',
    /// Kaynak_Tipi = source bill). The row is keyed by the source line id, which is no line of the
    /// target, so it closes nothing there; a second move of the same line adds to it.
    /// </summary>
    private static Task TransferSourceCloseItemAsync(
        MySqlConnection conn,
        MySqlTransaction transaction,
        string sourceDetailId,
        string targetOrderId,
        string sourceOrderId,
        decimal qty,
        CancellationToken cancellationToken)
        => ExecuteWithSharedConnectionAsync(
            conn,
            transaction,
            @"INSERT INTO siparis_detay_kapanis (
    Kapanis_UUID, Siparis_UUID, Siparis_Detay_UUID, Miktar, Kaynak, Kaynak_Tipi, Tarih, Olusturma_Zamani, Guncelleme_Zamani)
VALUES (
    @kapanisId, @targetOrderId, @sourceDetailId, @qty, 'TRANSFER', @sourceOrderId, @now, @now, @now)
ON DUPLICATE KEY UPDATE
    Miktar = Miktar + VALUES(Miktar),
    Tarih = VALUES(Tarih),
    Guncelleme_Zamani = VALUES(Guncelleme_Zamani);",
            cancellationToken,
            ("kapanisId", Guid.NewGuid().ToString()),
            ("targetOrderId", targetOrderId),
            ("sourceDetailId", sourceDetailId),
            ("qty", qty),
            ("sourceOrderId", sourceOrderId),
            ("now", DateTime.Now));

    /// <summary>A menu line's components are its chosen options; they go with the line.</summary>
    private static Task DeleteMenuLineComponentsAsync(
        MySqlConnection conn,
        MySqlTransaction transaction,
        string orderId,
        string detailId,
        CancellationToken cancellationToken)
        => ExecuteWithSharedConnectionAsync(
            conn,
            transaction,
            @"DELETE sds FROM siparis_detay_secenek sds
INNER JOIN siparis_detay sd ON sd.Siparis_Detay_UUID = sds.Siparis_Detay_UUID
WHERE sd.Siparis_UUID = @orderId AND sd.Siparis_Detay_UUID = @detailId;",
            cancellationToken,
            ("orderId", orderId),
            ("detailId", detailId));

    /// <summary>
    /// After a fully moved line is deleted: its remaining close rows with a quantity are removed
    /// (cancel-only rows stay for the reports) and the line is tombstoned for sync.
    /// </summary>
    private static async Task TombstonePartialDetailClosesAsync(
        MySqlConnection conn,
        MySqlTransaction transaction,
        string orderId,
        string detailId,
        CancellationToken cancellationToken)
    {
        // Rows with Miktar 0 are kept, and only rows of this bill and line are removed. The
        // tombstone follows in the same transaction, so both commit or roll back together with the
        // deletion of the line.
        await ExecuteWithSharedConnectionAsync(
            conn,
            transaction,
            "DELETE FROM siparis_detay_kapanis WHERE Siparis_UUID = @orderId AND Siparis_Detay_UUID = @detailId AND Miktar <> 0;",
            cancellationToken,
            ("orderId", orderId),
            ("detailId", detailId));
        await DatabaseHelper.TombstoneOrderDetailAsync(conn, transaction, detailId, cancellationToken);
    }

    /// <summary>
    /// Before a line of the product loses @qty, the line discount rows (Kaynak 'DIREKT', negative
    /// Miktar) of that product shrink by the moved share, so the discount stays with what remains.
    /// Example: discount -3 on a line of 3, moving 1 leaves -2.
    /// </summary>
    private static Task TombstonePartialDetailDiscountAsync(
        MySqlConnection conn,
        MySqlTransaction transaction,
        string orderId,
        string urunUuid,
        string? menuUuid,
        decimal qty,
        CancellationToken cancellationToken)
        => ExecuteWithSharedConnectionAsync(
            conn,
            transaction,
            @"UPDATE siparis_detay_kapanis k
INNER JOIN siparis_detay sd
    ON sd.Siparis_UUID = k.Siparis_UUID
   AND sd.Siparis_Detay_UUID = k.Siparis_Detay_UUID
SET k.Miktar = k.Miktar * GREATEST(sd.Miktar - @qty, 0) / sd.Miktar,
    k.Guncelleme_Zamani = @now
WHERE k.Siparis_UUID = @orderId
  AND COALESCE(sd.Urun_UUID, '') = @urunId
  AND COALESCE(sd.Menu_UUID, '') = @menuId
  AND k.Kaynak = 'DIREKT'
  AND k.Miktar < 0
  AND sd.Miktar > 0;",
            cancellationToken,
            ("qty", qty),
            ("now", DateTime.Now),
            ("orderId", orderId),
            ("urunId", urunUuid ?? string.Empty),
            ("menuId", menuUuid ?? string.Empty));

    /// <summary>
    /// The command is disposed once the scalar is read; no row gives null and a NULL value gives
    /// DBNull, which is why the callers test both.
    /// </summary>
    private static async Task<object?> ExecuteScalarWithSharedConnectionAsync(
        MySqlConnection conn,
        MySqlTransaction transaction,
        string sql,
        CancellationToken cancellationToken,
        params (string Name, object? Value)[] parameters)
    {
        await using var cmd = SharedCommand(conn, transaction, sql, parameters);
        return await cmd.ExecuteScalarAsync(cancellationToken);
    }

    /// <summary>
    /// The result is the affected row count reported by the server.
    /// </summary>
    private static async Task<int> ExecuteWithSharedConnectionAsync(
        MySqlConnection conn,
        MySqlTransaction transaction,
        string sql,
        CancellationToken cancellationToken,
        params (string Name, object? Value)[] parameters)
    {
        await using var cmd = SharedCommand(conn, transaction, sql, parameters);
        return await cmd.ExecuteNonQueryAsync(cancellationToken);
    }

    /// <summary>
    /// Each name gets the @ prefix and a null value is bound as DBNull, so callers pass plain names
    /// and C# nulls. A name bound once, such as now in the close insert, serves every place it
    /// appears in the SQL.
    /// </summary>
    private static MySqlCommand SharedCommand(MySqlConnection conn, MySqlTransaction transaction, string sql, (string Name, object? Value)[] parameters)
    {
        var cmd = new MySqlCommand(sql, conn, transaction);
        foreach (var (name, value) in parameters)
        {
            cmd.Parameters.AddWithValue("@" + name, value ?? DBNull.Value);
        }

        return cmd;
    }

    /// <summary>
    /// Deletes a bill with its options, closes, lines, payment items and payments, and tombstones it.
    /// True when the siparis row was removed.
    /// </summary>
    private static async Task<bool> DeleteSourceOrderAsync(
        MySqlConnection conn,
        MySqlTransaction transaction,
        string orderId,
        CancellationToken cancellationToken)
    {
        // The rows that belong to the bill go first, and the siparis row itself is deleted last.
        var deleteSqls = new[]
        {
            @"DELETE sds FROM siparis_detay_secenek sds
INNER JOIN siparis_detay sd ON sd.Siparis_Detay_UUID = sds.Siparis_Detay_UUID
WHERE sd.Siparis_UUID = @id",
            "DELETE FROM siparis_detay_kapanis WHERE Siparis_UUID = @id",
            "DELETE FROM siparis_detay WHERE Siparis_UUID = @id",
            "DELETE FROM siparis_odeme_detay WHERE Siparis_UUID = @id",
            "DELETE FROM siparis_odeme WHERE Siparis_UUID = @id",
            "DELETE FROM siparis WHERE Siparis_UUID = @id"
        };
        var deleted = 0;
        foreach (var sql in deleteSqls)
        {
            // Each pass overwrites deleted, so after the loop it holds the count of the final
            // statement, the siparis delete: 1 when the bill existed, 0 otherwise.
            deleted = await ExecuteWithSharedConnectionAsync(conn, transaction, sql, cancellationToken, ("id", orderId));
        }

        // The tombstone is written whether or not a row was deleted.
        await DatabaseHelper.TombstoneOrderAsync(conn, transaction, orderId, cancellationToken);
        return deleted > 0;
    }
}
