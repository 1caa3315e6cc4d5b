/*
 * Writes rows received from a remote catalog into local MySQL tables. Every method runs its
 * commands on one connection and transaction supplied by the caller, so the caller decides whether
 * the whole batch commits. Each upsert method walks its rows, normalizes the UUID keys, skips rows
 * that lack a required key, turns nullable fields into stored defaults, and runs an INSERT ... ON
 * DUPLICATE KEY UPDATE stamped with importedAt. The POS and product-printer upserts then call
 * MarkRowsMissingFromSnapshotAsync, which soft-deletes local rows whose ids were not in the
 * incoming set. The permission table is emptied and rebuilt instead of merged.
 */
using MySqlConnector;
using Microsoft.Win32;
using RenmeVia.Models;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO.Ports;
using System.Management;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace RenmeVia.Services
{
    public partial class CatalogSyncService
    {
        /// <summary>
        /// Soft-deletes every row of tableName whose idColumn value is not in currentIds, by
        /// setting isDeleted = 1. Rows are kept, not removed. tableName and idColumn are placed
        /// into the SQL text directly, and only the ids are bound as parameters. The callers in
        /// this file pass fixed table and column names.
        /// </summary>
        private static async Task MarkRowsMissingFromSnapshotAsync(
            MySqlConnection connection,
            MySqlTransaction transaction,
            string tableName,
            string idColumn,
            IReadOnlyCollection<string> currentIds,
            CancellationToken cancellationToken)
        {
            // An empty set would produce "NOT IN ()", which MySQL rejects, so an empty snapshot is
            // handled apart and marks every row in the table as deleted.
            if (currentIds.Count == 0)
            {
                await using var deleteAllCommand = new MySqlCommand($"UPDATE {tableName} SET isDeleted = 1", connection, transaction);
                await deleteAllCommand.ExecuteNonQueryAsync(cancellationToken);
                return;
            }

            // Builds one numbered placeholder per id. For example, ids {a, b, c} produce
            // "@p0,@p1,@p2", with each name bound to its id. This keeps id values out of the SQL
            // text.
            var placeholders = new StringBuilder();
            // Command text is empty at first and is set only after the parameters are added,
            // because the placeholder list must be complete before the statement can be written.
            var command = new MySqlCommand(null, connection, transaction);
            try
            {
                var index = 0;
                foreach (var id in currentIds)
                {
                    if (index > 0)
                    {
                        placeholders.Append(',');
                    }

                    var paramName = $"@p{index}";
                    placeholders.Append(paramName);
                    command.Parameters.AddWithValue(paramName, id);
                    index++;
                }

                // Rows already marked deleted are set to 1 again. The row count matters only for
                // ids missing from the set.
                command.CommandText = $"UPDATE {tableName} SET isDeleted = 1 WHERE {idColumn} NOT IN ({placeholders})";
                await command.ExecuteNonQueryAsync(cancellationToken);
            }
            finally
            {
                // Disposed in finally so the command is released even when the update throws or is
                // cancelled.
                await command.DisposeAsync();
            }
        }

        /// <summary>
        /// Upserts table locations keyed by their normalized UUID. Rows whose UUID normalizes to
        /// null are skipped. A null name is stored as NULL, and the deleted flag counts only an
        /// exact 1.
        /// </summary>
        private static async Task UpsertMasaMekanlarAsync(MySqlConnection connection, MySqlTransaction transaction, IEnumerable<RemoteMasaMekan> rows, DateTime importedAt, CancellationToken cancellationToken)
        {
            foreach (var row in rows)
            {
                var id = NormalizeUuid(row.MasaMekanUuid);
                if (id == null)
                {
                    continue;
                }

                const string sql = @"INSERT INTO masa_mekan (Masa_Mekan_UUID, Masa_Mekan, atTime, isDeleted)
                  VALUES (@id, @ad, @at, @del)
                                    ON DUPLICATE KEY UPDATE Masa_Mekan_UUID = VALUES(Masa_Mekan_UUID), Masa_Mekan = VALUES(Masa_Mekan), atTime = VALUES(atTime), isDeleted = VALUES(isDeleted)";
                await using var cmd = new MySqlCommand(sql, connection, transaction);
                cmd.Parameters.AddWithValue("@id", id);
                cmd.Parameters.AddWithValue("@ad", row.MasaMekan ?? (object)DBNull.Value);
                cmd.Parameters.AddWithValue("@at", importedAt);
                cmd.Parameters.AddWithValue("@del", row.IsDeleted == 1 ? 1 : 0);
                await cmd.ExecuteNonQueryAsync(cancellationToken);
            }
        }

        /// <summary>
        /// Upserts tables. Both the table UUID and the location UUID are required, and a row
        /// missing either is skipped, so no table is stored without a location.
        /// </summary>
        private static async Task UpsertMasalarAsync(MySqlConnection connection, MySqlTransaction transaction, IEnumerable<RemoteMasa> rows, DateTime importedAt, CancellationToken cancellationToken)
        {
            foreach (var row in rows)
            {
                var masaUuid = NormalizeUuid(row.MasaUuid);
                var mekanUuid = NormalizeUuid(row.MasaMekanUuid);
                if (masaUuid == null || mekanUuid == null)
                {
                    continue;
                }

                // On update, Masa_Sira is replaced only by a positive incoming value. Incoming 0
                // keeps the stored order, and incoming 4 writes 4. Because a null order is sent as
                // 0 below, a missing order never overwrites an existing one.
                const string sql = @"INSERT INTO masa (Masa_UUID, Masa_Mekan_UUID, Masa_No, Masa_Sira, SelfQr_Menu_Siparis_Aktif, SelfQr_Garson_Cagri_Aktif, atTime, isDeleted)
                                    VALUES (@id, @mekan, @no, @sira, @siparis, @garson, @at, @del)
                                    ON DUPLICATE KEY UPDATE Masa_Mekan_UUID = VALUES(Masa_Mekan_UUID), Masa_No = VALUES(Masa_No), Masa_Sira = CASE WHEN VALUES(Masa_Sira) > 0 THEN VALUES(Masa_Sira) ELSE Masa_Sira END, SelfQr_Menu_Siparis_Aktif = VALUES(SelfQr_Menu_Siparis_Aktif), SelfQr_Garson_Cagri_Aktif = VALUES(SelfQr_Garson_Cagri_Aktif), atTime = VALUES(atTime), isDeleted = VALUES(isDeleted)";
                await using var cmd = new MySqlCommand(sql, connection, transaction);
                cmd.Parameters.AddWithValue("@id", masaUuid);
                cmd.Parameters.AddWithValue("@mekan", mekanUuid);
                cmd.Parameters.AddWithValue("@no", row.MasaNo ?? string.Empty);
                cmd.Parameters.AddWithValue("@sira", row.MasaSira ?? 0);
                // The two self-QR flags default to enabled when missing, and any nonzero value
                // counts as enabled. For example, null gives 1, 2 gives 1, and 0 gives 0.
                cmd.Parameters.AddWithValue("@siparis", (row.SelfQrMenuSiparisAktif ?? 1) != 0 ? 1 : 0);
                cmd.Parameters.AddWithValue("@garson", (row.SelfQrGarsonCagriAktif ?? 1) != 0 ? 1 : 0);
                cmd.Parameters.AddWithValue("@at", importedAt);
                cmd.Parameters.AddWithValue("@del", (row.IsDeleted ?? 0) == 1 ? 1 : 0);
                await cmd.ExecuteNonQueryAsync(cancellationToken);
            }
        }

        /// <summary>
        /// Upserts product option groups. A row needs both its own UUID and the product UUID.
        /// Missing counts and sort order become 0, and missing text becomes an empty string.
        /// </summary>
        private static async Task UpsertOptionGroupsAsync(MySqlConnection connection, MySqlTransaction transaction, IEnumerable<RemoteOptionGroup> rows, DateTime importedAt, CancellationToken cancellationToken)
        {
            foreach (var row in rows)
            {
                var id = NormalizeUuid(row.UrunSecenekGrupUuid);
                var urunUuid = NormalizeUuid(row.UrunUuid);
                if (id == null || urunUuid == null)
                {
                    continue;
                }

                const string sql = @"INSERT INTO urun_secenek_grup (Urun_Secenek_Grup_UUID, Urun_UUID, Urun_Secenek_Grup, Coklu_Secim, Min_Secim, Max_Secim, Zorunlu, Sira, atTime, isDeleted)
                  VALUES (@id, @urun, @ad, @coklu, @min, @max, @zor, @sira, @at, @del)
                  ON DUPLICATE KEY UPDATE Urun_UUID = VALUES(Urun_UUID), Urun_Secenek_Grup = VALUES(Urun_Secenek_Grup), Coklu_Secim = VALUES(Coklu_Secim), Min_Secim = VALUES(Min_Secim), Max_Secim = VALUES(Max_Secim), Zorunlu = VALUES(Zorunlu), Sira = VALUES(Sira), atTime = VALUES(atTime), isDeleted = VALUES(isDeleted)";
                await using var cmd = new MySqlCommand(sql, connection, transaction);
                cmd.Parameters.AddWithValue("@id", id);
                cmd.Parameters.AddWithValue("@urun", urunUuid);
                cmd.Parameters.AddWithValue("@ad", row.UrunSecenekGrup ?? string.Empty);
                // Here only an exact 1 counts as true, so a remote value of 2 is stored as 0. This
                // differs from the self-QR flags above, which treat any nonzero value as true.
                cmd.Parameters.AddWithValue("@coklu", (row.CokluSecim ?? 0) == 1 ? 1 : 0);
                cmd.Parameters.AddWithValue("@min", row.MinSecim ?? 0);
                cmd.Parameters.AddWithValue("@max", row.MaxSecim ?? 0);
                cmd.Parameters.AddWithValue("@zor", (row.Zorunlu ?? 0) == 1 ? 1 : 0);
                cmd.Parameters.AddWithValue("@sira", row.Sira ?? 0);
                cmd.Parameters.AddWithValue("@at", importedAt);
                cmd.Parameters.AddWithValue("@del", (row.IsDeleted ?? 0) == 1 ? 1 : 0);
                await cmd.ExecuteNonQueryAsync(cancellationToken);
            }
        }

        /// <summary>
        /// Upserts single options under a group and skips rows that lack the option UUID or the
        /// group UUID. A missing description is stored as NULL, and a missing price difference is
        /// stored as 0.
        /// </summary>
        private static async Task UpsertOptionsAsync(MySqlConnection connection, MySqlTransaction transaction, IEnumerable<RemoteOption> rows, DateTime importedAt, CancellationToken cancellationToken)
        {
            foreach (var row in rows)
            {
                var id = NormalizeUuid(row.UrunSecenekUuid);
                var grup = NormalizeUuid(row.UrunSecenekGrupUuid);
                if (id == null || grup == null)
                {
                    continue;
                }

                const string sql = @"INSERT INTO urun_secenek (Urun_Secenek_UUID, Urun_Secenek_Grup_UUID, Secenek_Adi, Aciklama, Fiyat_Farki, Varsayilan, Aktif, Sira, atTime, isDeleted)
                  VALUES (@id, @grup, @ad, @ack, @ff, @vs, @ak, @sira, @at, @del)
                  ON DUPLICATE KEY UPDATE Urun_Secenek_Grup_UUID = VALUES(Urun_Secenek_Grup_UUID), Secenek_Adi = VALUES(Secenek_Adi), Aciklama = VALUES(Aciklama), Fiyat_Farki = VALUES(Fiyat_Farki), Varsayilan = VALUES(Varsayilan), Aktif = VALUES(Aktif), Sira = VALUES(Sira), atTime = VALUES(atTime), isDeleted = VALUES(isDeleted)";
                await using var cmd = new MySqlCommand(sql, connection, transaction);
                cmd.Parameters.AddWithValue("@id", id);
                cmd.Parameters.AddWithValue("@grup", grup);
                cmd.Parameters.AddWithValue("@ad", row.SecenekAdi ?? string.Empty);
                cmd.Parameters.AddWithValue("@ack", row.Aciklama ?? (object)DBNull.Value);
                cmd.Parameters.AddWithValue("@ff", row.FiyatFarki ?? 0);
                cmd.Parameters.AddWithValue("@vs", (row.Varsayilan ?? 0) == 1 ? 1 : 0);
                // Aktif defaults to inactive when missing, because null becomes 0 and only 1
                // counts as true. The printer and POS upserts below default Aktif to active.
                cmd.Parameters.AddWithValue("@ak", (row.Aktif ?? 0) == 1 ? 1 : 0);
                cmd.Parameters.AddWithValue("@sira", row.Sira ?? 0);
                cmd.Parameters.AddWithValue("@at", importedAt);
                cmd.Parameters.AddWithValue("@del", (row.IsDeleted ?? 0) == 1 ? 1 : 0);
                await cmd.ExecuteNonQueryAsync(cancellationToken);
            }
        }

        /// <summary>
        /// Upserts printers. The incoming deleted flag is not always applied: a delete is ignored
        /// when a live local row exists, which the check below enforces. This method does not call
        /// MarkRowsMissingFromSnapshotAsync, so printers missing from the remote set keep their
        /// local state.
        /// </summary>
        private static async Task UpsertYazicilarAsync(MySqlConnection connection, MySqlTransaction transaction, IEnumerable<RemoteYazici> rows, DateTime importedAt, CancellationToken cancellationToken)
        {
            var present = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var row in rows)
            {
                var id = NormalizeUuid(row.YaziciUuid);
                if (id == null)
                {
                    continue;
                }
                present.Add(id);

                // The lookup runs only for rows marked deleted. If no local row exists, or the
                // local row is already deleted, the deleted row is still upserted.
                if ((row.IsDeleted ?? 0) == 1)
                {
                    await using var check = new MySqlCommand("SELECT isDeleted FROM yazici WHERE Yazici_UUID=@id LIMIT 1", connection, transaction);
                    check.Parameters.AddWithValue("@id", id);
                    var existing = await check.ExecuteScalarAsync(cancellationToken);
                    if (existing != null && existing != DBNull.Value && Convert.ToInt32(existing) == 0)
                    {
                        // VPS tarafindaki fiziksel yazici kaydi asla silinmez.
                        continue;
                    }
                }

                // Both values are trimmed before matching, so " windows " counts as Windows.
                var tipRaw = (row.YaziciTipi ?? string.Empty).Trim();
                var ipAdresi = (row.IpAdresi ?? string.Empty).Trim();
                var tip = string.Equals(tipRaw, "Windows", StringComparison.OrdinalIgnoreCase)
                    ? "Windows"
                    : (string.Equals(tipRaw, "COM", StringComparison.OrdinalIgnoreCase)
                        || string.Equals(tipRaw, "Serial", StringComparison.OrdinalIgnoreCase)
                        || Regex.IsMatch(ipAdresi, "^COM[0-9]+$", RegexOptions.IgnoreCase)
                        ? "COM"
                        : "IP");

                const string sql = @"INSERT INTO yazici (Yazici_UUID, Yazici_Adi, Yazici_Tipi, IP_Adresi, Baglanti_Port, Aktif, Fis_Genislik, Karakter_Satiri, Kod_Sayfasi, Yazici_Dili, atTime, isDeleted)
                  VALUES (@id, @ad, @tip, @ip, @port, @ak, @fg, @ks, @kp, @yd, @at, @del)
                  ON DUPLICATE KEY UPDATE Yazici_Adi = VALUES(Yazici_Adi), Yazici_Tipi = VALUES(Yazici_Tipi), IP_Adresi = VALUES(IP_Adresi), Baglanti_Port = VALUES(Baglanti_Port), Aktif = VALUES(Aktif), Fis_Genislik = VALUES(Fis_Genislik), Karakter_Satiri = VALUES(Karakter_Satiri), Kod_Sayfasi = VALUES(Kod_Sayfasi), Yazici_Dili = VALUES(Yazici_Dili), atTime = VALUES(atTime), isDeleted = VALUES(isDeleted)";
                await using var cmd = new MySqlCommand(sql, connection, transaction);
                cmd.Parameters.AddWithValue("@id", id);
                cmd.Parameters.AddWithValue("@ad", row.YaziciAdi ?? string.Empty);
                cmd.Parameters.AddWithValue("@tip", tip);
                // The raw address, untrimmed, is what gets stored. The trimmed copy is used only
                // to pick the type.
                cmd.Parameters.AddWithValue("@ip", row.IpAdresi ?? (object)DBNull.Value);
                cmd.Parameters.AddWithValue("@port", row.BaglantiPort ?? (object)DBNull.Value);
                cmd.Parameters.AddWithValue("@ak", (row.Aktif ?? 1) != 0 ? 1 : 0);
                // Missing layout settings get fixed defaults: 58mm paper, 48 characters per line,
                // code page string "61" and the ESC_POS language.
                cmd.Parameters.AddWithValue("@fg", row.FisGenislik ?? "58mm");
                cmd.Parameters.AddWithValue("@ks", row.KarakterSatiri ?? 48);
                cmd.Parameters.AddWithValue("@kp", row.KodSayfasi ?? "61");
                cmd.Parameters.AddWithValue("@yd", row.YaziciDili ?? "ESC_POS");
                cmd.Parameters.AddWithValue("@at", importedAt);
                cmd.Parameters.AddWithValue("@del", (row.IsDeleted ?? 0) == 1 ? 1 : 0);
                await cmd.ExecuteNonQueryAsync(cancellationToken);
            }
        }

        /// <summary>
        /// Upserts POS devices and then soft-deletes every local POS whose UUID was not among the
        /// accepted rows. A remote list with no valid UUIDs therefore marks every local POS as
        /// deleted.
        /// </summary>
        private static async Task UpsertPoslarAsync(MySqlConnection connection, MySqlTransaction transaction, IEnumerable<RemotePos> rows, DateTime importedAt, CancellationToken cancellationToken)
        {
            // Case-insensitive, so UUIDs differing only by letter case count as one device when
            // the missing ids are computed.
            var present = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var row in rows)
            {
                var id = NormalizeUuid(row.PosUuid);
                if (id == null)
                {
                    continue;
                }
                present.Add(id);

                // A blank or whitespace brand is replaced by a fixed default brand string. Any
                // other brand is stored as sent, untrimmed.
                var markaRaw = string.IsNullOrWhiteSpace(row.PosMarka) ? "Pavo" : row.PosMarka;
                // The comparison is exact and case-sensitive, so only "80mm" is kept. "80MM",
                // null, or any other value is stored as "58mm".
                var fisGenislik = row.FisGenislik == "80mm" ? "80mm" : "58mm";

                const string sql = @"INSERT INTO pos (Pos_UUID, Gorunen_Adi, Makine_No, Pos_Marka, Entegrasyon_Modu, Pos_IP, Baglanti_Port, Logical_Yazici_No, Cihaz_Seri_No, Lisans_Referansi, Aciklama, Aktif, Eslesme_Zamani, PavoSequence, FisGenislik, atTime, isDeleted)
                                    VALUES (@id, @ga, @mn, @mk, @em, @ip, @port, @ly, @seri, @lisans, @ack, @ak, @ez, @ps, @fg, @at, @del)
                                                                        ON DUPLICATE KEY UPDATE Gorunen_Adi = VALUES(Gorunen_Adi), Makine_No = VALUES(Makine_No), Pos_Marka = VALUES(Pos_Marka), Entegrasyon_Modu = VALUES(Entegrasyon_Modu), Pos_IP = VALUES(Pos_IP), Baglanti_Port = VALUES(Baglanti_Port), Logical_Yazici_No = VALUES(Logical_Yazici_No), Cihaz_Seri_No = VALUES(Cihaz_Seri_No), Lisans_Referansi = VALUES(Lisans_Referansi), Aciklama = VALUES(Aciklama), Aktif = VALUES(Aktif), Eslesme_Zamani = VALUES(Eslesme_Zamani), PavoSequence = CASE WHEN PavoSequence IS NULL OR PavoSequence < VALUES(PavoSequence) THEN VALUES(PavoSequence) ELSE PavoSequence END, FisGenislik = VALUES(FisGenislik), atTime = VALUES(atTime), isDeleted = VALUES(isDeleted)";
                await using var cmd = new MySqlCommand(sql, connection, transaction);
                cmd.Parameters.AddWithValue("@id", id);
                cmd.Parameters.AddWithValue("@ga", row.GorunenAdi ?? string.Empty);
                cmd.Parameters.AddWithValue("@mn", row.MakineNo ?? string.Empty);
                cmd.Parameters.AddWithValue("@mk", markaRaw);
                cmd.Parameters.AddWithValue("@em", row.EntegrasyonModu ?? (object)DBNull.Value);
                cmd.Parameters.AddWithValue("@ip", row.PosIp ?? string.Empty);
                cmd.Parameters.AddWithValue("@port", row.BaglantiPort ?? (object)DBNull.Value);
                cmd.Parameters.AddWithValue("@ly", row.LogicalYaziciNo ?? (object)DBNull.Value);
                cmd.Parameters.AddWithValue("@seri", row.CihazSeriNo ?? (object)DBNull.Value);
                cmd.Parameters.AddWithValue("@lisans", row.LisansReferansi ?? (object)DBNull.Value);
                cmd.Parameters.AddWithValue("@ack", row.Aciklama ?? (object)DBNull.Value);
                cmd.Parameters.AddWithValue("@ak", (row.Aktif ?? 1) != 0 ? 1 : 0);
                // The pairing time has three outcomes. Blank text is stored as NULL. Text that
                // parses with the invariant culture is stored as local time. Text that does not
                // parse is stored as the current local time, not as NULL.
                cmd.Parameters.AddWithValue("@ez", string.IsNullOrWhiteSpace(row.EslesmeZamani) ? DBNull.Value : (object)(DateTime.TryParse(row.EslesmeZamani, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var ts) ? ts : DateTime.Now));
                // A missing sequence is sent as 1. Because of the forward-only rule above, this
                // can only raise a NULL or a stored 0, never lower an existing counter.
                cmd.Parameters.AddWithValue("@ps", row.PavoSequence ?? 1);
                cmd.Parameters.AddWithValue("@fg", fisGenislik);
                cmd.Parameters.AddWithValue("@at", importedAt);
                cmd.Parameters.AddWithValue("@del", (row.IsDeleted ?? 0) == 1 ? 1 : 0);
                await cmd.ExecuteNonQueryAsync(cancellationToken);
            }

            // Runs after all upserts in the same transaction. Only rows present in this batch
            // survive, and deleted-flagged rows that were sent still count as present.
            await MarkRowsMissingFromSnapshotAsync(connection, transaction, "pos", "Pos_UUID", present, cancellationToken);
        }

        /// <summary>
        /// Upserts the links that route products or categories to printers, then soft-deletes links
        /// that are absent from the batch. Each link needs its own UUID and a printer UUID. The
        /// product and category UUIDs are optional and are stored as NULL when they do not
        /// normalize.
        /// </summary>
        private static async Task UpsertUrunYazicilarAsync(MySqlConnection connection, MySqlTransaction transaction, IEnumerable<RemoteUrunYazici> rows, DateTime importedAt, CancellationToken cancellationToken)
        {
            var present = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var row in rows)
            {
                var id = NormalizeUuid(row.UrunYaziciUuid);
                var yazici = NormalizeUuid(row.YaziciUuid);
                if (id == null || yazici == null)
                {
                    continue;
                }
                present.Add(id);

                var urun = NormalizeUuid(row.UrunUuid);
                var kategori = NormalizeUuid(row.UrunKategoriUuid);
                const string sql = @"INSERT INTO urun_yazici (Urun_Yazici_UUID, Urun_UUID, Urun_Kategori_UUID, Yazici_UUID, atTime, isDeleted)
                  VALUES (@id, @urun, @kat, @yazici, @at, @del)
                  ON DUPLICATE KEY UPDATE Urun_UUID = VALUES(Urun_UUID), Urun_Kategori_UUID = VALUES(Urun_Kategori_UUID), Yazici_UUID = VALUES(Yazici_UUID), atTime = VALUES(atTime), isDeleted = VALUES(isDeleted)";
                await using var cmd = new MySqlCommand(sql, connection, transaction);
                cmd.Parameters.AddWithValue("@id", id);
                cmd.Parameters.AddWithValue("@urun", urun ?? (object)DBNull.Value);
                cmd.Parameters.AddWithValue("@kat", kategori ?? (object)DBNull.Value);
                cmd.Parameters.AddWithValue("@yazici", yazici);
                cmd.Parameters.AddWithValue("@at", importedAt);
                cmd.Parameters.AddWithValue("@del", (row.IsDeleted ?? 0) == 1 ? 1 : 0);
                await cmd.ExecuteNonQueryAsync(cancellationToken);
            }

            await MarkRowsMissingFromSnapshotAsync(connection, transaction, "urun_yazici", "Urun_Yazici_UUID", present, cancellationToken);
        }

        /// <summary>
        /// Upserts local users. Rows without a UUID, a username or a password are skipped. The role
        /// becomes "Garson" only for that exact string, and every other value, including null,
        /// becomes "Kasa". Users missing from the batch are not soft-deleted here.
        /// </summary>
        private static async Task UpsertLocalKullanicilarAsync(MySqlConnection connection, MySqlTransaction transaction, IEnumerable<RemoteLocalKullanici> rows, DateTime importedAt, CancellationToken cancellationToken)
        {
            var present = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var row in rows)
            {
                var id = NormalizeUuid(row.LocalKullaniciUuid);
                if (id == null || string.IsNullOrWhiteSpace(row.KullaniciAdi) || string.IsNullOrWhiteSpace(row.Parola))
                {
                    continue;
                }
                present.Add(id);

                var rol = row.KullaniciRol == "Garson" ? "Garson" : "Kasa";
                // The update branch leaves Parola unchanged, so the password sent is written only
                // when the user row is first inserted. Later syncs change the username, role and
                // flags but never the stored password.
                const string sql = @"INSERT INTO local_kullanici (Local_Kullanici_UUID, Kullanici_Adi, Parola, Kullanici_Rol, atTime, isDeleted)
                  VALUES (@id, @ka, @pw, @rol, @at, @del)
                  ON DUPLICATE KEY UPDATE Kullanici_Adi = VALUES(Kullanici_Adi), Kullanici_Rol = VALUES(Kullanici_Rol), atTime = VALUES(atTime), isDeleted = VALUES(isDeleted)";
                await using var cmd = new MySqlCommand(sql, connection, transaction);
                cmd.Parameters.AddWithValue("@id", id);
                cmd.Parameters.AddWithValue("@ka", row.KullaniciAdi);
                cmd.Parameters.AddWithValue("@pw", row.Parola);
                cmd.Parameters.AddWithValue("@rol", rol);
                cmd.Parameters.AddWithValue("@at", importedAt);
                cmd.Parameters.AddWithValue("@del", (row.IsDeleted ?? 0) == 1 ? 1 : 0);
                await cmd.ExecuteNonQueryAsync(cancellationToken);
            }
        }

        /// <summary>
        /// Replaces the whole permission table with the incoming rows. Because the delete runs in
        /// the caller's transaction, the emptied table and its refilled contents commit or roll
        /// back together with the rest of the sync.
        /// </summary>
        private static async Task UpsertLocalKullaniciYetkilerAsync(MySqlConnection connection, MySqlTransaction transaction, IEnumerable<RemoteLocalKullaniciYetki> rows, DateTime importedAt, CancellationToken cancellationToken)
        {
            // All rows are cleared first, so permissions that are no longer sent disappear,
            // instead of being marked deleted as in the other tables.
            await using (var deleteCommand = new MySqlCommand("DELETE FROM local_kullanici_yetki", connection, transaction))
            {
                await deleteCommand.ExecuteNonQueryAsync(cancellationToken);
            }

            foreach (var row in rows)
            {
                var id = NormalizeUuid(row.LocalKullaniciUuid);
                // The resource code is trimmed before use. A null, empty or whitespace code skips
                // the row, as does a user UUID that does not normalize.
                var kaynak = row.KaynakKodu?.Trim();
                if (id == null || string.IsNullOrWhiteSpace(kaynak))
                {
                    continue;
                }

                // The duplicate-key branch covers rows that repeat a user and resource pair within
                // the same batch. The later row's flags overwrite the earlier one.
                const string sql = @"INSERT INTO local_kullanici_yetki (Local_Kullanici_UUID, Kaynak_Kodu, Okuma, Olusturma, Guncelleme, Silme, atTime)
                      VALUES (@user, @kaynak, @okuma, @olusturma, @guncelleme, @silme, @at)
                      ON DUPLICATE KEY UPDATE Okuma = VALUES(Okuma), Olusturma = VALUES(Olusturma), Guncelleme = VALUES(Guncelleme), Silme = VALUES(Silme), atTime = VALUES(atTime)";
                try
                {
                    await using var cmd = new MySqlCommand(sql, connection, transaction);
                    cmd.Parameters.AddWithValue("@user", id);
                    cmd.Parameters.AddWithValue("@kaynak", kaynak);
                    // Each of the four permission flags is granted only for an exact 1. Null or
                    // any other value denies it.
                    cmd.Parameters.AddWithValue("@okuma", (row.Okuma ?? 0) == 1 ? 1 : 0);
                    cmd.Parameters.AddWithValue("@olusturma", (row.Olusturma ?? 0) == 1 ? 1 : 0);
                    cmd.Parameters.AddWithValue("@guncelleme", (row.Guncelleme ?? 0) == 1 ? 1 : 0);
                    cmd.Parameters.AddWithValue("@silme", (row.Silme ?? 0) == 1 ? 1 : 0);
                    // Keeps the remote timestamp when it parses and falls back to importedAt
                    // otherwise, unlike the other tables, which always stamp importedAt.
                    cmd.Parameters.AddWithValue("@at", ParseRemoteDateTime(row.AtTime) ?? importedAt);
                    await cmd.ExecuteNonQueryAsync(cancellationToken);
                }
                catch (MySqlException)
                {
                    // FK-safe: yetki kaydi kullanici once gelmediyse atlanir, tum sync transaction'i bozulmaz.
                    continue;
                }
            }
        }
    }
}
