/*
 * Copies every base table of the current schema, apart from an exclusion set, into snapshots that
 * serialize cleanly, and upserts remote order data into local tables. The upserted data covers
 * orders, order lines, line options, line closures and payments. The snapshot path reads column
 * metadata once and groups it by table. It then runs one sorted SELECT per table and turns each
 * row into plain values. The upsert methods share one pattern: normalize UUIDs, skip rows without
 * ids or filtered by tombstones, couriers or retention, then run INSERT ... ON DUPLICATE KEY
 * UPDATE inside the caller's transaction. A MySqlException on a row skips only that row, so the
 * batch goes on.
 */
using MySqlConnector;
using RenmeVia.Data;

namespace RenmeVia.Services;

public partial class CatalogSyncService
{
    /// <summary>
    /// Builds one snapshot per mirrored table in two passes on the same connection. The first pass
    /// collects column names and primary keys from INFORMATION_SCHEMA. The second pass selects
    /// every row of each table.
    /// </summary>
    private static async Task<List<object>> LoadAdditionalRawMirrorSnapshotsAsync(MySqlConnection connection, CancellationToken cancellationToken)
    {
        // The comparer is case-insensitive, so table names that differ only in case merge into one
        // definition, and the exclusion check and key lookups ignore case too.
        var definitions = new Dictionary<string, RawMirrorTableDefinition>(StringComparer.OrdinalIgnoreCase);

        await using var metadataCommand = new MySqlCommand(BuildRawMirrorMetadataQuery(), connection);
        await using var metadataReader = await metadataCommand.ExecuteReaderAsync(cancellationToken);
        while (await metadataReader.ReadAsync(cancellationToken))
        {
            var tableName = metadataReader.GetString("TABLE_NAME");
            if (RawMirrorExcludedTables.Contains(tableName))
                continue;

            // COLUMN_KEY can be NULL for non-key columns, so it is read as null rather than with
            // GetString.
            var columnName = metadataReader.GetString("COLUMN_NAME");
            var columnKey = metadataReader.IsDBNull(metadataReader.GetOrdinal("COLUMN_KEY"))
                ? null
                : metadataReader.GetString("COLUMN_KEY");

            // Metadata rows arrive ordered by table and then ORDINAL_POSITION, so each
            // definition's Columns list keeps the table's column order.
            if (!definitions.TryGetValue(tableName, out var definition))
            {
                definition = new RawMirrorTableDefinition(tableName);
                definitions[tableName] = definition;
            }

            definition.Columns.Add(columnName);
            // Only "PRI" marks a key column. In a composite key every part is added, in ordinal
            // order, which then becomes the ORDER BY order of the row select.
            if (string.Equals(columnKey, "PRI", StringComparison.OrdinalIgnoreCase))
                definition.PrimaryKeys.Add(columnName);
        }

        // The metadata reader is closed before the row selects below run on the same connection.
        await metadataReader.DisposeAsync();

        // With no tables left after exclusion, an empty list is returned and no select is run.
        if (definitions.Count == 0)
            return new List<object>();

        var snapshots = new List<object>(definitions.Count);
        // One UTC timestamp is taken before the loop, so every snapshot in a single call carries
        // the same capturedAt value.
        var capturedAt = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss");
        // Tables are visited in case-insensitive name order, so the snapshot list has a stable
        // order from one run to the next.
        foreach (var tableName in definitions.Keys.OrderBy(name => name, StringComparer.OrdinalIgnoreCase))
        {
            var definition = definitions[tableName];
            var rows = new List<Dictionary<string, object?>>();

            // Both the command and the reader are scoped to one loop pass, so each reader closes
            // before the next table's command runs on the connection.
            await using var selectCommand = new MySqlCommand(BuildRawMirrorSelectQuery(definition), connection);
            await using var reader = await selectCommand.ExecuteReaderAsync(cancellationToken);
            while (await reader.ReadAsync(cancellationToken))
                rows.Add(SerializeRawMirrorRow(reader, definition.Columns));

            // The count always equals the number of rows read in this pass, because it is taken
            // from the same list that is emitted.
            snapshots.Add(new
            {
                name = definition.TableName,
                columns = definition.Columns,
                primaryKeys = definition.PrimaryKeys,
                count = rows.Count,
                capturedAt,
                rows
            });
        }

        return snapshots;
    }

    /// <summary>
    /// Restricts the query to the connection's current database and to BASE TABLE, so views are
    /// never mirrored. The ordering is what lets the loop above build column lists in order.
    /// </summary>
    private static string BuildRawMirrorMetadataQuery() => """
SELECT c.TABLE_NAME, c.COLUMN_NAME, c.COLUMN_KEY
FROM INFORMATION_SCHEMA.COLUMNS c
INNER JOIN INFORMATION_SCHEMA.TABLES t
    ON t.TABLE_SCHEMA = c.TABLE_SCHEMA AND t.TABLE_NAME = c.TABLE_NAME
WHERE c.TABLE_SCHEMA = DATABASE()
  AND t.TABLE_TYPE = 'BASE TABLE'
ORDER BY c.TABLE_NAME, c.ORDINAL_POSITION
"""
;

    /// <summary>
    /// Quotes the identifier by doubling any backtick inside it. A table named a`b becomes `a``b`.
    /// </summary>
    private static string BuildRawMirrorSelectQuery(RawMirrorTableDefinition definition)
    {
        var builder = new System.Text.StringBuilder();
        builder.Append("SELECT * FROM `");
        builder.Append(definition.TableName.Replace("`", "``", StringComparison.Ordinal));
        builder.Append('`');

        // Tables with a primary key are ordered by it, so row order repeats between runs. Tables
        // without one get no ORDER BY, and the server picks the order.
        if (definition.PrimaryKeys.Count > 0)
        {
            builder.Append(" ORDER BY ");
            builder.Append(string.Join(", ", definition.PrimaryKeys.Select(column => "`" + column.Replace("`", "``", StringComparison.Ordinal) + "`")));
        }

        return builder.ToString();
    }

    /// <summary>
    /// Looks up each column's ordinal by name, so the row dictionary holds exactly the definition's
    /// columns, keyed by the metadata names.
    /// </summary>
    private static Dictionary<string, object?> SerializeRawMirrorRow(System.Data.Common.DbDataReader reader, IReadOnlyList<string> columns)
    {
        var row = new Dictionary<string, object?>(columns.Count, StringComparer.OrdinalIgnoreCase);
        foreach (var column in columns)
        {
            var ordinal = reader.GetOrdinal(column);
            row[column] = ConvertRawMirrorValue(reader.GetValue(ordinal));
        }

        return row;
    }

    /// <summary>
    /// Turns provider values into JSON-friendly primitives. DBNull becomes null, and dates become
    /// "yyyy-MM-dd HH:mm:ss" with no zone. Binary data becomes Base64, bool becomes 1 or 0, and
    /// float and double become decimal. Integer types pass through unchanged, and any other type
    /// falls back to ToString.
    /// </summary>
    private static object? ConvertRawMirrorValue(object? value)
    {
        return value switch
        {
            DBNull => null,
            DateTime dateTime => dateTime.ToString("yyyy-MM-dd HH:mm:ss"),
            DateTimeOffset dateTimeOffset => dateTimeOffset.ToString("yyyy-MM-dd HH:mm:ss"),
            TimeSpan time => time.ToString(@"hh\:mm\:ss", System.Globalization.CultureInfo.InvariantCulture),
            byte[] bytes => Convert.ToBase64String(bytes),
            bool boolean => boolean ? 1 : 0,
            sbyte or byte or short or ushort or int or uint or long or ulong => value,
            decimal decimalValue => decimalValue,
            float floatValue => Convert.ToDecimal(floatValue, System.Globalization.CultureInfo.InvariantCulture),
            double doubleValue => Convert.ToDecimal(doubleValue, System.Globalization.CultureInfo.InvariantCulture),
            Guid guid => guid.ToString(),
            _ => value?.ToString()
        };
    }

    /// <summary>
    /// Upserts remote orders into siparis. A paid flag that is already set locally is kept when the
    /// remote row reports the order unpaid but the local totals still show it as settled.
    /// </summary>
    private static async Task UpsertSiparislerAsync(
        MySqlConnection connection,
        MySqlTransaction transaction,
        List<RemoteSiparis> rows,
        DateTime importedAt,
        DateTime retentionBoundary,
        HashSet<string> kuryeMasaIds,
        CancellationToken cancellationToken)
    {
        // A null or empty batch returns before the tombstone set is loaded.
        if (rows == null || rows.Count == 0)
            return;

        // The tombstone set is loaded once per call within the transaction, then checked for each
        // row.
        var tombstonedOrders = await DatabaseHelper.LoadTombstonedOrderIdsAsync(
            connection,
            transaction,
            cancellationToken);

        foreach (var r in rows)
        {
            var siparisUuid = NormalizeUuid(r.SiparisUuid);
            var masaUuid = NormalizeUuid(r.MasaUuid);
            var localUserId = NormalizeUuid(r.LocalKullaniciUuid);
            // Rows without an order or table id are skipped, and so are orders deleted locally
            // (tombstoned).
            if (siparisUuid == null || masaUuid == null || tombstonedOrders.Contains(siparisUuid))
                continue;
            // Orders that belong to a table in kuryeMasaIds are never written by this method.
            if (kuryeMasaIds.Contains(masaUuid))
                continue;
            // The retention policy decides from the open time, the paid flag and the boundary. A
            // null parsed date is passed through to the policy as it is.
            var orderOpenedAt = ParseRemoteDateTime(r.SiparisTarih);
            if (!HistoricalDataRetentionPolicy.ShouldKeepClosedOrderLocally(
                    orderOpenedAt,
                    r.Odendi != 0,
                    retentionBoundary))
                continue;

            try
            {
                // This condition is true when the order's local line total is positive and is
                // covered by payments. The covering amount is the greater of the qualifying
                // payments and the manual closed amount, plus a 0.01 tolerance. Qualifying
                // payments are unchecked or receipt-printed ones, plus discount entries. Example:
                // lines of 100.00 and qualifying payments of 99.995 give 99.995 + 0.01 = 100.005
                // >= 100, so the condition is true.
                var paidOrderSql =
                    "(" +
                    "(SELECT COALESCE(SUM(sd.Tutar), 0) FROM siparis_detay sd WHERE sd.Siparis_UUID = @id) > 0" +
                    " AND GREATEST(" +
                    "        (SELECT COALESCE(SUM(so.Tutar), 0) FROM siparis_odeme so" +
                    "            WHERE so.Siparis_UUID = @id" +
                    "              AND (" +
                    "                  COALESCE(so.Odeme_Kontrol, 0) = 0" +
                    "                  OR COALESCE(so.Fis_Yazildi, 0) = 1" +
                    "                  OR so.Aciklama = '__DISCOUNT__'" +
                    "                  OR so.Aciklama LIKE '__DISCOUNT_PERCENT__:%'" +
                    "                  OR LOWER(TRIM(COALESCE(so.Aciklama, ''))) = 'indirim'" +
                    "                  OR (so.Odeme_Tipi = 'Nakit' AND LOWER(TRIM(COALESCE(so.Aciklama, ''))) LIKE '%indirim')" +
                    "              ))," +
                    OrderPaymentState.ManualClosedAmountSql("@id") +
                    "    ) + 0.01" +
                    "    >= (SELECT COALESCE(SUM(sd.Tutar), 0) FROM siparis_detay sd WHERE sd.Siparis_UUID = @id)" +
                    ")";

                // On a key collision, Odendi goes from 1 to 0 only when the local totals no longer
                // cover the order. When the 1 is kept, the local Odeme_Zamani is kept with it. A
                // null incoming local user id keeps the stored one. The subqueries read the local
                // lines and payments as they stand when this statement runs in the transaction.
                await using var cmd = new MySqlCommand(
                    $@"INSERT INTO siparis (Siparis_UUID, Masa_UUID, Siparis_Tarih, Aciklama, Local_Kullanici_UUID, Kullanici_Adi, Odendi, Odeme_Zamani)
                                            VALUES (@id, @masa, @tarih, @aciklama, @localUserId, @kullanici, @odendi, @ozaman)
                                            ON DUPLICATE KEY UPDATE Masa_UUID = VALUES(Masa_UUID), Siparis_Tarih = VALUES(Siparis_Tarih), Aciklama = VALUES(Aciklama), Local_Kullanici_UUID = COALESCE(VALUES(Local_Kullanici_UUID), Local_Kullanici_UUID), Kullanici_Adi = VALUES(Kullanici_Adi),
                                            Odendi = CASE WHEN VALUES(Odendi) = 0 AND Odendi = 1 AND {paidOrderSql} THEN 1 ELSE VALUES(Odendi) END,
                                            Odeme_Zamani = CASE WHEN VALUES(Odendi) = 0 AND Odendi = 1 AND {paidOrderSql} THEN Odeme_Zamani ELSE VALUES(Odeme_Zamani) END",
                    connection,
                    transaction);
                cmd.Parameters.AddWithValue("@id", siparisUuid);
                cmd.Parameters.AddWithValue("@masa", masaUuid);
                // A missing or unparseable open date is stored as the import time, so the column
                // is never null.
                cmd.Parameters.AddWithValue("@tarih", orderOpenedAt ?? importedAt);
                cmd.Parameters.AddWithValue("@aciklama", r.Aciklama ?? (object)DBNull.Value);
                cmd.Parameters.AddWithValue("@localUserId", localUserId ?? (object)DBNull.Value);
                cmd.Parameters.AddWithValue("@kullanici", r.KullaniciAdi ?? (object)DBNull.Value);
                // Any nonzero remote value is stored as 1, so the CASE above only ever compares 0
                // and 1.
                cmd.Parameters.AddWithValue("@odendi", r.Odendi != 0 ? 1 : 0);
                cmd.Parameters.AddWithValue("@ozaman", (object?)ParseRemoteDateTime(r.OdemeZamani) ?? DBNull.Value);
                await cmd.ExecuteNonQueryAsync(cancellationToken);
            }
            catch (MySqlException) { }
        }
    }

    /// <summary>
    /// Upserts order lines by their UUID. A line is skipped when it or its parent order is
    /// tombstoned, or when the parent is a courier order listed in kuryeOrderIds.
    /// </summary>
    private static async Task UpsertSiparisDetaylarAsync(
        MySqlConnection connection,
        MySqlTransaction transaction,
        List<RemoteSiparisDetay> rows,
        DateTime importedAt,
        HashSet<string> kuryeOrderIds,
        CancellationToken cancellationToken)
    {
        if (rows == null || rows.Count == 0) return;

        // Both tombstone sets are loaded once before the loop and checked for each row.
        var tombstonedDetails = await DatabaseHelper.LoadTombstonedOrderDetailIdsAsync(
            connection,
            transaction,
            cancellationToken);
        var tombstonedOrders = await DatabaseHelper.LoadTombstonedOrderIdsAsync(
            connection,
            transaction,
            cancellationToken);

        foreach (var d in rows)
        {
            var detailUuid = NormalizeUuid(d.SiparisDetayUuid);
            var orderUuid = NormalizeUuid(d.SiparisUuid);
            if (detailUuid == null
                || orderUuid == null
                || tombstonedDetails.Contains(detailUuid)
                || tombstonedOrders.Contains(orderUuid)
                || kuryeOrderIds.Contains(orderUuid))
            {
                continue;
            }
            try
            {
                await using var cmd = new MySqlCommand(
                    "INSERT INTO siparis_detay (Siparis_Detay_UUID, Siparis_UUID, Urun_UUID, Urun_Adi, Miktar, Birim_Fiyat, Tutar, Kdv_Oran, Onaylandi, Yazdirildi, Yazdirma_Zamani, Aciklama, Sira) " +
                    "VALUES (@id, @sid, @urun, @uadi, @miktar, @bfiyat, @tutar, @kdv, @onay, @yaz, @yzaman, @aciklama, @sira) " +
                    "ON DUPLICATE KEY UPDATE Siparis_UUID = VALUES(Siparis_UUID), Urun_UUID = VALUES(Urun_UUID), Urun_Adi = VALUES(Urun_Adi), Miktar = VALUES(Miktar), Birim_Fiyat = VALUES(Birim_Fiyat), Tutar = VALUES(Tutar), Kdv_Oran = VALUES(Kdv_Oran), Onaylandi = VALUES(Onaylandi), Yazdirildi = VALUES(Yazdirildi), Yazdirma_Zamani = VALUES(Yazdirma_Zamani), Aciklama = VALUES(Aciklama), Sira = VALUES(Sira)",
                    connection,
                    transaction);
                cmd.Parameters.AddWithValue("@id", detailUuid);
                cmd.Parameters.AddWithValue("@sid", orderUuid);
                // A product id that fails to normalize is stored as NULL, whereas a missing
                // product name becomes an empty string.
                cmd.Parameters.AddWithValue("@urun", (object?)NormalizeUuid(d.UrunUuid) ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@uadi", d.UrunAdi ?? "");
                cmd.Parameters.AddWithValue("@miktar", d.Miktar);
                cmd.Parameters.AddWithValue("@bfiyat", d.BirimFiyat);
                cmd.Parameters.AddWithValue("@tutar", d.Tutar);
                cmd.Parameters.AddWithValue("@kdv", d.KdvOran);
                // Both flags are reduced to 0 or 1, whatever nonzero value the remote side sends.
                cmd.Parameters.AddWithValue("@onay", d.Onaylandi != 0 ? 1 : 0);
                cmd.Parameters.AddWithValue("@yaz", d.Yazdirildi != 0 ? 1 : 0);
                cmd.Parameters.AddWithValue("@yzaman", (object?)ParseRemoteDateTime(d.YazdirmaZamani) ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@aciklama", d.Aciklama ?? (object)DBNull.Value);
                cmd.Parameters.AddWithValue("@sira", d.Sira);
                await cmd.ExecuteNonQueryAsync(cancellationToken);
            }
            catch (MySqlException) { }
        }
    }

    /// <summary>
    /// Upserts line option selections. Unlike the other upserts it checks no tombstones or
    /// retention, and it needs only its three ids to be present.
    /// </summary>
    private static async Task UpsertSiparisDetaySeceneklerAsync(MySqlConnection connection, MySqlTransaction transaction, List<RemoteSiparisDetaySecenek> rows, DateTime importedAt, CancellationToken cancellationToken)
    {
        if (rows == null || rows.Count == 0) return;
        foreach (var c in rows)
        {
            var secenekUuid = NormalizeUuid(c.SiparisDetaySecenekUuid);
            var detayUuid = NormalizeUuid(c.SiparisDetayUuid);
            var selectedOptionUuid = NormalizeUuid(c.UrunSecenekUuid);

            if (secenekUuid == null || detayUuid == null || selectedOptionUuid == null)
            {
                continue;
            }

            try
            {
                await using var cmd = new MySqlCommand(
                    "INSERT INTO siparis_detay_secenek (Siparis_Detay_Secenek_UUID, Siparis_Detay_UUID, Urun_Secenek_UUID, Secenek_Adi, Fiyat_Farki)\n" +
                      "VALUES (@id, @det, @sec, @adi, @fiyat)\n" +
                      "ON DUPLICATE KEY UPDATE Siparis_Detay_UUID = VALUES(Siparis_Detay_UUID), Urun_Secenek_UUID = VALUES(Urun_Secenek_UUID), Secenek_Adi = VALUES(Secenek_Adi), Fiyat_Farki = VALUES(Fiyat_Farki)",
                    connection,
                    transaction);
                cmd.Parameters.AddWithValue("@id", secenekUuid);
                cmd.Parameters.AddWithValue("@det", detayUuid);
                cmd.Parameters.AddWithValue("@sec", selectedOptionUuid);
                cmd.Parameters.AddWithValue("@adi", c.SecenekAdi ?? "");
                cmd.Parameters.AddWithValue("@fiyat", c.FiyatFarki);
                await cmd.ExecuteNonQueryAsync(cancellationToken);
            }
            catch (MySqlException) { }
        }
    }

    /// <summary>
    /// Replaces the local closure table with this batch rather than merging into it.
    /// </summary>
    private static async Task UpsertSiparisDetayKapanislarAsync(
        MySqlConnection connection,
        MySqlTransaction transaction,
        List<RemoteSiparisDetayKapanis> rows,
        DateTime importedAt,
        DateTime retentionBoundary,
        CancellationToken cancellationToken)
    {
        // The delete runs before the empty check, so a null or empty batch leaves
        // siparis_detay_kapanis empty within the transaction.
        await using (var clearCmd = new MySqlCommand("DELETE FROM siparis_detay_kapanis", connection, transaction))
            await clearCmd.ExecuteNonQueryAsync(cancellationToken);

        if (rows == null || rows.Count == 0) return;

        foreach (var closure in rows)
        {
            var orderUuid = NormalizeUuid(closure.SiparisUuid);
            var detailUuid = NormalizeUuid(closure.SiparisDetayUuid);
            if (orderUuid == null || detailUuid == null)
            {
                continue;
            }

            // Retention is judged on the update time, or on the creation time when there is no
            // update time.
            var createdAt = ParseRemoteDateTime(closure.OlusturmaZamani);
            var updatedAt = ParseRemoteDateTime(closure.GuncellemeZamani);
            if (!HistoricalDataRetentionPolicy.ShouldKeepTimestampLocally(
                    updatedAt ?? createdAt,
                    retentionBoundary))
                continue;

            // A row whose insert throws is dropped. Because the table was already cleared, that
            // closure is absent afterwards.
            try
            {
                await using var cmd = new MySqlCommand(
                    "INSERT INTO siparis_detay_kapanis (Siparis_UUID, Siparis_Detay_UUID, Miktar, Iptal_Miktar, Olusturma_Zamani, Guncelleme_Zamani, Iptal_Aciklama, Iptal_Guncelleme_Zamani) " +
                    "VALUES (@siparis, @detay, @miktar, @iptalMiktar, @olusturma, @guncelleme, @iptalAciklama, @iptalGuncelleme) " +
                    "ON DUPLICATE KEY UPDATE Miktar = VALUES(Miktar), Iptal_Miktar = VALUES(Iptal_Miktar), Olusturma_Zamani = VALUES(Olusturma_Zamani), Guncelleme_Zamani = VALUES(Guncelleme_Zamani), Iptal_Aciklama = VALUES(Iptal_Aciklama), Iptal_Guncelleme_Zamani = VALUES(Iptal_Guncelleme_Zamani)",
                    connection,
                    transaction);
                cmd.Parameters.AddWithValue("@siparis", orderUuid);
                cmd.Parameters.AddWithValue("@detay", detailUuid);
                cmd.Parameters.AddWithValue("@miktar", closure.Miktar);
                cmd.Parameters.AddWithValue("@iptalMiktar", closure.IptalMiktar);
                // Missing creation or update times are stored as the import time.
                cmd.Parameters.AddWithValue("@olusturma", createdAt ?? importedAt);
                cmd.Parameters.AddWithValue("@guncelleme", updatedAt ?? importedAt);
                cmd.Parameters.AddWithValue("@iptalAciklama", closure.IptalAciklama ?? (object)DBNull.Value);
                cmd.Parameters.AddWithValue("@iptalGuncelleme", (object?)ParseRemoteDateTime(closure.IptalGuncellemeZamani) ?? DBNull.Value);
                await cmd.ExecuteNonQueryAsync(cancellationToken);
            }
            catch (MySqlException) { }
        }
    }

    /// <summary>
    /// Upserts payments by their UUID, keeping only those whose payment date passes the retention
    /// policy.
    /// </summary>
    private static async Task UpsertSiparisOdemelerAsync(MySqlConnection connection, MySqlTransaction transaction, List<RemoteSiparisOdeme> rows, DateTime importedAt, DateTime retentionBoundary, CancellationToken cancellationToken)
    {
        if (rows == null || rows.Count == 0) return;
        foreach (var o in rows)
        {
            var paymentUuid = NormalizeUuid(o.SiparisOdemeUuid);
            var orderUuid = NormalizeUuid(o.SiparisUuid);
            if (paymentUuid == null || orderUuid == null)
            {
                continue;
            }

            var paymentDate = ParseRemoteDateTime(o.OdemeTarih);
            // A null payment date is handed to the policy unchanged. If the row is kept, it is
            // stored with the import time instead.
            if (!HistoricalDataRetentionPolicy.ShouldKeepTimestampLocally(paymentDate, retentionBoundary))
                continue;

            try
            {
                await using var cmd = new MySqlCommand(
                    @"INSERT INTO siparis_odeme (Siparis_Odeme_UUID, Siparis_UUID, Odeme_Tarih, Odeme_Tipi, Tutar, Pos_UUID, Pavo_Satis_UUID, Odeme_Kontrol, Aciklama, Ikram_Aciklama)
                                            VALUES (@id, @sid, @tarih, @tipi, @tutar, @pos, @pavo, @kontrol, @aciklama, @ikramAciklama)
                                            ON DUPLICATE KEY UPDATE Siparis_UUID = VALUES(Siparis_UUID), Odeme_Tarih = VALUES(Odeme_Tarih), Odeme_Tipi = VALUES(Odeme_Tipi), Tutar = VALUES(Tutar), Pos_UUID = VALUES(Pos_UUID), Pavo_Satis_UUID = VALUES(Pavo_Satis_UUID), Odeme_Kontrol = VALUES(Odeme_Kontrol), Aciklama = VALUES(Aciklama), Ikram_Aciklama = VALUES(Ikram_Aciklama)",
                    connection,
                    transaction);
                cmd.Parameters.AddWithValue("@id", paymentUuid);
                cmd.Parameters.AddWithValue("@sid", orderUuid);
                cmd.Parameters.AddWithValue("@tarih", paymentDate ?? importedAt);
                // Only four payment types are stored as given. Any other value, or null, is stored
                // as "Nakit". For example, "Havale" is saved as "Nakit".
                var paymentType = o.OdemeTipi is "Nakit" or "Kart" or "Online" or "YemekKarti"
                    ? o.OdemeTipi!
                    : "Nakit";
                cmd.Parameters.AddWithValue("@tipi", paymentType);
                cmd.Parameters.AddWithValue("@tutar", o.Tutar);
                cmd.Parameters.AddWithValue("@pos", (object?)NormalizeUuid(o.PosUuid) ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@pavo", (object?)NormalizeUuid(o.PavoSatisUuid) ?? DBNull.Value);
                // The check flag is reduced to 0 or 1. The order paid check above counts a payment
                // only when this flag is 0, or when it is a receipt or discount entry.
                cmd.Parameters.AddWithValue("@kontrol", o.OdemeKontrol != 0 ? 1 : 0);
                cmd.Parameters.AddWithValue("@aciklama", o.Aciklama ?? (object)DBNull.Value);
                cmd.Parameters.AddWithValue("@ikramAciklama", o.IkramAciklama ?? (object)DBNull.Value);
                await cmd.ExecuteNonQueryAsync(cancellationToken);
            }
            catch (MySqlException) { }
        }
    }
}
