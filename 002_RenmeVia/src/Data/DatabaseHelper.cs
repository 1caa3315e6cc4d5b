/*
 * Holds the database access and startup schema upkeep for the application's MySQL store. Configure
 * builds one static connection string from the DatabaseSettings section, and GetConnection hands
 * out new, unopened connections from it, so Configure must run before any other member. The
 * Ensure...SchemaAsync methods each open their own connection and bring one feature area up to
 * date: they create missing tables, add or retype columns through the private EnsureTableAsync,
 * EnsureColumnAsync, EnsureColumnTypeAsync and EnsureEnumColumnTypeAsync helpers, and rewrite
 * stored values into canonical forms, so they can be called on each start. The tombstone and
 * lookup methods instead run on a connection and transaction owned by the caller, and return ID
 * sets that ignore case. Inside each method the order of steps matters, because later AFTER
 * clauses, UPDATEs, foreign keys and seeds refer to columns and tables that earlier steps create.
 */
using MySqlConnector;
using RenmeVia.Services;
using System.Data;

namespace RenmeVia.Data
{
    public class DatabaseHelper
    {
        /// <summary>
        /// Holds the string built by Configure and stays empty until Configure runs, so a
        /// connection taken from GetConnection before then has no server settings. Because the
        /// field is static, every caller shares it, and a later Configure call replaces it for
        /// everyone.
        /// </summary>
        private static string _connectionString = string.Empty;
        /// <summary>
        /// The courier lookups compare this value against LOWER(TRIM(Masa_No)), and only the column
        /// side is lowered, so the value must stay lowercase with no surrounding spaces. A table
        /// numbered ' Z-Kurye ' still matches.
        /// </summary>
        public const string KuryeMasaNo = "z-kurye";

        /// <summary>
        /// Reads five keys and writes them into the connection string. The null-forgiving operators
        /// only silence compiler warnings, so a missing key is interpolated as an empty value
        /// instead of failing here.
        /// </summary>
        public static void Configure(IConfiguration configuration)
        {
            // GetSection returns an empty section, not null, when DatabaseSettings is absent, so
            // each lookup below then yields null rather than throwing.
            var dbSettings = configuration.GetSection("DatabaseSettings");

            string server = dbSettings["Server"]!;
            string port = dbSettings["Port"]!;
            string user = dbSettings["User"]!;
            string password = dbSettings["Password"]!;
            string database = dbSettings["Database"]!;

            // OldGuids=true keeps MySqlConnector from reading CHAR(36) columns as Guid values, so
            // every char(36) UUID column created in this class comes back as a string.
            _connectionString = $"Server={server};Port={port};User={user};Password={password};Database={database};SslMode=None;OldGuids=true;";

        }

        /// <summary>
        /// Returns a new, unopened connection on each call, and the caller owns it and must open
        /// and dispose it. Reuse of physical connections is left to MySqlConnector's pool, which is
        /// on by default.
        /// </summary>
        public static MySqlConnection GetConnection()
        {
            return new MySqlConnection(_connectionString);
        }

        /// <summary>
        /// Creates the two tombstone tables with CREATE TABLE IF NOT EXISTS. A table that already
        /// exists with another layout is left as it is. This must run before the tombstone writers
        /// and loaders, which fail on a missing table. Keys are VARCHAR(64) with a binary
        /// collation, so the database stores 'ABC' and 'abc' as separate keys, even though the
        /// loaders fold case.
        /// </summary>
        public static async Task EnsureOrderTombstoneSchemaAsync()
        {
            // The using block closes the connection after both statements. Neither statement runs
            // inside a transaction.
            using (var conn = GetConnection())
            {
                await conn.OpenAsync();

                var cmd = new MySqlCommand(@"CREATE TABLE IF NOT EXISTS silinen_siparis (
                Siparis_UUID VARCHAR(64) COLLATE utf8_bin NOT NULL PRIMARY KEY,
                Silinme_Tarihi DATETIME NOT NULL
              ) ENGINE=InnoDB DEFAULT CHARSET=utf8 COLLATE=utf8_bin;", conn);

                try
                {
                    await cmd.ExecuteNonQueryAsync();
                }
                finally
                {
                    if (cmd is not null)
                    {
                        await cmd.DisposeAsync();
                    }
                }

                // The first command was disposed in its finally block, so the variable now takes a
                // fresh command for the detail table.
                cmd = new MySqlCommand(@"CREATE TABLE IF NOT EXISTS silinen_siparis_detay (
                Siparis_Detay_UUID VARCHAR(64) COLLATE utf8_bin NOT NULL PRIMARY KEY,
                Silinme_Tarihi DATETIME NOT NULL
              ) ENGINE=InnoDB DEFAULT CHARSET=utf8 COLLATE=utf8_bin;", conn);

                try
                {
                    await cmd.ExecuteNonQueryAsync();
                }
                finally
                {
                    if (cmd is not null)
                    {
                        await cmd.DisposeAsync();
                    }
                }
            }
        }

        /// <summary>
        /// Records an order ID as deleted inside the caller's transaction, so the tombstone commits
        /// or rolls back together with the work it belongs to. Null, empty or whitespace IDs return
        /// at once without a database call.
        /// </summary>
        public static async Task TombstoneOrderAsync(
            MySqlConnection conn,
            MySqlTransaction transaction,
            string orderUuid,
            CancellationToken cancellationToken = default)
        {
            if (string.IsNullOrWhiteSpace(orderUuid))
            {
                return;
            }

            // The upsert makes repeat calls harmless. The first call for an ID inserts the row,
            // and any later call only moves Silinme_Tarihi to the newer time.
            var cmd = new MySqlCommand(@"INSERT INTO silinen_siparis (Siparis_UUID, Silinme_Tarihi)
              VALUES (@id, @now)
              ON DUPLICATE KEY UPDATE Silinme_Tarihi = VALUES(Silinme_Tarihi)", conn, transaction);

            try
            {
                // Trimming makes '  abc ' and 'abc' land on the same key. Under the binary
                // collation, case differences still produce separate rows.
                cmd.Parameters.AddWithValue("@id", orderUuid.Trim());
                // DateTime.Now is the local clock of the machine running this code, not the
                // database server's clock.
                cmd.Parameters.AddWithValue("@now", DateTime.Now);
                await cmd.ExecuteNonQueryAsync(cancellationToken);
            }
            finally
            {
                if (cmd is not null)
                {
                    await cmd.DisposeAsync();
                }
            }
        }

        /// <summary>
        /// Follows the same contract as TombstoneOrderAsync for order-detail IDs: blank IDs are
        /// skipped, the ID is trimmed, and an existing row only gets its time refreshed.
        /// </summary>
        public static async Task TombstoneOrderDetailAsync(
            MySqlConnection conn,
            MySqlTransaction transaction,
            string detailUuid,
            CancellationToken cancellationToken = default)
        {
            if (string.IsNullOrWhiteSpace(detailUuid))
            {
                return;
            }

            var cmd = new MySqlCommand(@"INSERT INTO silinen_siparis_detay (Siparis_Detay_UUID, Silinme_Tarihi)
              VALUES (@id, @now)
              ON DUPLICATE KEY UPDATE Silinme_Tarihi = VALUES(Silinme_Tarihi)", conn, transaction);

            try
            {
                cmd.Parameters.AddWithValue("@id", detailUuid.Trim());
                cmd.Parameters.AddWithValue("@now", DateTime.Now);
                await cmd.ExecuteNonQueryAsync(cancellationToken);
            }
            finally
            {
                if (cmd is not null)
                {
                    await cmd.DisposeAsync();
                }
            }
        }

        /// <summary>
        /// Returns every tombstoned order ID, read inside the caller's transaction so the set
        /// includes tombstones that transaction has written but not yet committed. The set ignores
        /// case, so 'ABC' and 'abc' both find a stored 'abc'. An empty table gives an empty set.
        /// </summary>
        public static async Task<HashSet<string>> LoadTombstonedOrderIdsAsync(
            MySqlConnection conn,
            MySqlTransaction transaction,
            CancellationToken cancellationToken = default)
        {
            var result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var cmd = new MySqlCommand("SELECT Siparis_UUID FROM silinen_siparis", conn, transaction);
            try
            {
                // The await using is scoped to the try block, so the reader closes at the end of
                // that block, before the finally disposes the command.
                await using var reader = await cmd.ExecuteReaderAsync(cancellationToken);
                while (await reader.ReadAsync(cancellationToken))
                {
                    result.Add(reader.GetString(0));
                }
                return result;
            }
            finally
            {
                if (cmd is not null)
                {
                    await cmd.DisposeAsync();
                }
            }
        }

        /// <summary>
        /// Collects the UUIDs of tables whose trimmed, lowercased number equals KuryeMasaNo.
        /// Several tables can match, which is why a set is returned. The transaction is optional,
        /// so the method also works on a plain open connection.
        /// </summary>
        public static async Task<HashSet<string>> LoadKuryeMasaUuidsAsync(
            MySqlConnection conn,
            MySqlTransaction? transaction = null,
            CancellationToken cancellationToken = default)
        {
            var result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var cmd = new MySqlCommand(
                "SELECT Masa_UUID FROM masa WHERE LOWER(TRIM(Masa_No)) = @kurye",
                conn,
                transaction);
            try
            {
                cmd.Parameters.AddWithValue("@kurye", KuryeMasaNo);
                await using var reader = await cmd.ExecuteReaderAsync(cancellationToken);
                while (await reader.ReadAsync(cancellationToken))
                {
                    result.Add(reader.GetString(0));
                }
                return result;
            }
            finally
            {
                if (cmd is not null)
                {
                    await cmd.DisposeAsync();
                }
            }
        }

        /// <summary>
        /// Returns the IDs of orders placed on any courier table, found by joining orders to tables
        /// on Masa_UUID. An order whose Masa_UUID matches no masa row drops out of the inner join
        /// and is not returned.
        /// </summary>
        public static async Task<HashSet<string>> LoadKuryeOrderIdsAsync(
            MySqlConnection conn,
            MySqlTransaction? transaction = null,
            CancellationToken cancellationToken = default)
        {
            var result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var cmd = new MySqlCommand(
                @"SELECT s.Siparis_UUID FROM siparis s
              INNER JOIN masa m ON m.Masa_UUID = s.Masa_UUID
              WHERE LOWER(TRIM(m.Masa_No)) = @kurye",
                conn,
                transaction);
            try
            {
                cmd.Parameters.AddWithValue("@kurye", KuryeMasaNo);
                await using var reader = await cmd.ExecuteReaderAsync(cancellationToken);
                while (await reader.ReadAsync(cancellationToken))
                {
                    result.Add(reader.GetString(0));
                }
                return result;
            }
            finally
            {
                if (cmd is not null)
                {
                    await cmd.DisposeAsync();
                }
            }
        }

        /// <summary>
        /// Detail counterpart of LoadTombstonedOrderIdsAsync, with the same case folding and the
        /// same view of the caller's uncommitted writes.
        /// </summary>
        public static async Task<HashSet<string>> LoadTombstonedOrderDetailIdsAsync(
            MySqlConnection conn,
            MySqlTransaction transaction,
            CancellationToken cancellationToken = default)
        {
            var result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var cmd = new MySqlCommand("SELECT Siparis_Detay_UUID FROM silinen_siparis_detay", conn, transaction);
            try
            {
                await using var reader = await cmd.ExecuteReaderAsync(cancellationToken);
                while (await reader.ReadAsync(cancellationToken))
                {
                    result.Add(reader.GetString(0));
                }
                return result;
            }
            finally
            {
                if (cmd is not null)
                {
                    await cmd.DisposeAsync();
                }
            }
        }



        /// <summary>
        /// Brings the printer, payment-terminal, program-setting, category, order and receipt
        /// structures up to date on one connection, then normalizes their stored values. The
        /// statements run one by one without a transaction. A failure midway keeps the earlier
        /// changes, and on the next run those steps find their work present and skip it.
        /// </summary>
        public static async Task EnsurePrintSchemaAsync()
        {
            using (var conn = GetConnection())
            {
                await conn.OpenAsync();

                // Widens Pos_Marka to VARCHAR(50) only if it is not already a VARCHAR of at least
                // 50 characters. It must run before the terminal normalization below, which writes
                // brand names into this column.
                await EnsureColumnTypeAsync(conn, "pos", "Pos_Marka", "VARCHAR(50) COLLATE utf8_bin NOT NULL DEFAULT 'Pavo'");
                // Each AFTER clause names a column that must exist when its ALTER runs.
                // Baglanti_Port depends on Pos_IP already being present, and each later pos column
                // is placed after the one added just before it, so reordering these calls can make
                // an ALTER fail.
                await EnsureColumnAsync(conn, "pos", "Entegrasyon_Modu", "VARCHAR(32) COLLATE utf8_bin NULL AFTER Pos_Marka");
                await EnsureColumnAsync(conn, "pos", "Baglanti_Port", "INT NULL AFTER Pos_IP");
                await EnsureColumnAsync(conn, "pos", "Logical_Yazici_No", "VARCHAR(50) COLLATE utf8_bin NULL AFTER Baglanti_Port");
                await EnsureColumnAsync(conn, "pos", "Cihaz_Seri_No", "VARCHAR(100) COLLATE utf8_bin NULL AFTER Logical_Yazici_No");
                await EnsureColumnAsync(conn, "pos", "Lisans_Referansi", "VARCHAR(255) COLLATE utf8_bin NULL AFTER Cihaz_Seri_No");
                await EnsureColumnAsync(conn, "pos", "PavoFingerprint", "VARCHAR(64) COLLATE utf8_bin NULL AFTER Lisans_Referansi");

                await EnsureColumnAsync(conn, "siparis_odeme", "Fis_Yazildi", "TINYINT(1) NOT NULL DEFAULT 0");
                await EnsureColumnAsync(conn, "siparis_odeme", "Fis_Yazan_Kullanici", "VARCHAR(100) COLLATE utf8_bin NULL DEFAULT NULL");
                // The program columns form a chain of AFTER references that starts at Doviz.
                // Sanal_Masa_Son_Temizleme_Tarihi further down refers to Musteri_Butonu_Goster, so
                // it can only run after this chain has added that column.
                await EnsureColumnAsync(conn, "program", "Offline_Odeme_Yanitinda_Oto_Kapat", "TINYINT(1) NOT NULL DEFAULT 1 AFTER Doviz");
                await EnsureColumnAsync(conn, "program", "Masa_Cift_Tiklama_Eylemi", "VARCHAR(32) COLLATE utf8_bin NOT NULL DEFAULT 'urun_ekleme' AFTER Offline_Odeme_Yanitinda_Oto_Kapat");
                await EnsureColumnAsync(conn, "program", "Sanal_Masa_Temizleme_Saati", "TIME NOT NULL DEFAULT '04:00:00' AFTER Masa_Cift_Tiklama_Eylemi");
                await EnsureColumnAsync(conn, "program", "SelfQr_Siparis_Dogrudan_Yazdir", "TINYINT(1) NOT NULL DEFAULT 0 AFTER Sanal_Masa_Temizleme_Saati");
                await EnsureColumnAsync(conn, "program", "Musteri_Butonu_Goster", "TINYINT(1) NOT NULL DEFAULT 1 AFTER SelfQr_Siparis_Dogrudan_Yazdir");
                await EnsureColumnAsync(conn, "program", "Masa_Tutar_Goster", "TINYINT(1) NOT NULL DEFAULT 1 AFTER Musteri_Butonu_Goster");
                await EnsureColumnAsync(conn, "program", "Masa_Bekleme_Uyari_Dakika", "INT NOT NULL DEFAULT 60 AFTER Masa_Tutar_Goster");
                await EnsureColumnAsync(conn, "program", "Masa_Bekleme_Uyari_Renk", "VARCHAR(9) NOT NULL DEFAULT '#FFB74D' AFTER Masa_Bekleme_Uyari_Dakika");
                await EnsureColumnAsync(conn, "siparis_detay", "Eklenme_Zamani", "DATETIME NULL DEFAULT CURRENT_TIMESTAMP");
                // Placed after Musteri_Butonu_Goster, which the chain above has already added, so
                // this line must stay below that call.
                await EnsureColumnAsync(conn, "program", "Sanal_Masa_Son_Temizleme_Tarihi", "DATE NULL DEFAULT NULL AFTER Musteri_Butonu_Goster");
                // Local_Sira is added with DEFAULT 0, which marks every existing category as
                // unnumbered. The renumbering block below finds categories by that zero.
                await EnsureColumnAsync(conn, "urun_kategori", "Local_Sira", "INT NOT NULL DEFAULT 0 AFTER Urun_Kategori");
                await EnsureColumnAsync(conn, "urun_kategori", "ZeminRengi", "varchar(7) NULL DEFAULT NULL AFTER isDeleted");
                await EnsureColumnAsync(conn, "urun_kategori", "FontRengi", "varchar(7) NULL DEFAULT NULL AFTER ZeminRengi");

                // Category IDs are buffered into a list first because a connection can hold only
                // one open reader, and the updates below run on the same connection.
                var legacyCategoryRows = new List<string>();
                // Only live categories still at 0 are picked, ordered by name. Once they are
                // numbered, a second run finds none of them and issues no updates.
                var legacyCategoryCmd = new MySqlCommand(@"SELECT Urun_Kategori_UUID
                           FROM urun_kategori
                           WHERE Local_Sira = 0 AND isDeleted = 0
                           ORDER BY Urun_Kategori", conn);
                try
                {
                    await using var reader = await legacyCategoryCmd.ExecuteReaderAsync();
                    while (await reader.ReadAsync())
                    {
                        legacyCategoryRows.Add(reader.GetString("Urun_Kategori_UUID"));
                    }
                }
                finally
                {
                    if (legacyCategoryCmd is not null)
                    {
                        await legacyCategoryCmd.DisposeAsync();
                    }
                }

                for (var i = 0; i < legacyCategoryRows.Count; i++)
                {
                    var updateCmd = new MySqlCommand(@"UPDATE urun_kategori
                  SET Local_Sira = @Local_Sira
                  WHERE Urun_Kategori_UUID = @Urun_Kategori_UUID", conn);
                    try
                    {
                        // The value is (i + 1) * 10, so categories named 'Drinks', 'Mains' and
                        // 'Soups' get 10, 20 and 30. No renumbered row goes back to 0, so none is
                        // picked up again on the next run.
                        updateCmd.Parameters.AddWithValue("@Local_Sira", (i + 1) * 10);
                        updateCmd.Parameters.AddWithValue("@Urun_Kategori_UUID", legacyCategoryRows[i]);
                        await updateCmd.ExecuteNonQueryAsync();
                    }
                    finally
                    {
                        if (updateCmd is not null)
                        {
                            await updateCmd.DisposeAsync();
                        }
                    }
                }

                // The printer columns, including this port after IP_Adresi, must all exist before
                // the normalization UPDATE below, which reads and writes each of them.
                await EnsureColumnAsync(conn, "yazici", "Baglanti_Port", "INT NULL AFTER IP_Adresi");
                // Converts Yazici_Tipi to the three-value ENUM when its DATA_TYPE or its full
                // COLUMN_TYPE text differs from the expected one. This runs before the value
                // normalization, which then writes only 'IP', 'Windows' or 'COM'.
                await EnsureEnumColumnTypeAsync(conn, "yazici", "Yazici_Tipi", "ENUM('IP','Windows','COM') COLLATE utf8_bin NOT NULL", "enum('IP','Windows','COM')");
                // These defaults match the fallbacks in the normalization UPDATE below: '58mm',
                // 48, 61, 'ESC_POS' and 'normal'.
                await EnsureColumnAsync(conn, "yazici", "Fis_Genislik", "VARCHAR(10) NOT NULL DEFAULT '58mm' AFTER Aktif");
                await EnsureColumnAsync(conn, "yazici", "Karakter_Satiri", "INT NOT NULL DEFAULT 48 AFTER Fis_Genislik");
                await EnsureColumnAsync(conn, "yazici", "Kod_Sayfasi", "INT NOT NULL DEFAULT 61 AFTER Karakter_Satiri");
                await EnsureColumnAsync(conn, "yazici", "Yazici_Dili", "VARCHAR(20) NOT NULL DEFAULT 'ESC_POS' AFTER Kod_Sayfasi");
                await EnsureColumnAsync(conn, "yazici", "Font_Boyutu", "VARCHAR(20) NOT NULL DEFAULT 'normal' AFTER Yazici_Dili");
                // print_settings holds nullable references to one printer per receipt role and to
                // a default terminal. The foreign keys cascade ID changes from yazici and pos.
                // Because they have no ON DELETE clause, deleting a printer or terminal that a row
                // still references is refused.
                await EnsureTableAsync(conn, "print_settings", @"CREATE TABLE `print_settings` (
  `Print_Settings_UUID` char(36) COLLATE utf8_bin NOT NULL,
  `Hesap_Yazici_UUID` char(36) COLLATE utf8_bin DEFAULT NULL,
  `Adisyon_Yazici_UUID` char(36) COLLATE utf8_bin DEFAULT NULL,
  `Tahsilat_Yazici_UUID` char(36) COLLATE utf8_bin DEFAULT NULL,
                `Tasima_Yazici_UUID` char(36) COLLATE utf8_bin DEFAULT NULL,
                `Iptal_Yazici_UUID` char(36) COLLATE utf8_bin DEFAULT NULL,
                `Varsayilan_Pos_UUID` char(36) COLLATE utf8_bin DEFAULT NULL,
  `atTime` datetime NOT NULL,
  PRIMARY KEY (`Print_Settings_UUID`),
  KEY `FK_print_settings_hesap` (`Hesap_Yazici_UUID`),
  KEY `FK_print_settings_adisyon` (`Adisyon_Yazici_UUID`),
  KEY `FK_print_settings_tahsilat` (`Tahsilat_Yazici_UUID`),
                KEY `FK_print_settings_tasima` (`Tasima_Yazici_UUID`),
                KEY `FK_print_settings_iptal` (`Iptal_Yazici_UUID`),
                KEY `FK_print_settings_varsayilan_pos` (`Varsayilan_Pos_UUID`),
  CONSTRAINT `FK_print_settings_hesap` FOREIGN KEY (`Hesap_Yazici_UUID`) REFERENCES `yazici` (`Yazici_UUID`) ON UPDATE CASCADE,
  CONSTRAINT `FK_print_settings_adisyon` FOREIGN KEY (`Adisyon_Yazici_UUID`) REFERENCES `yazici` (`Yazici_UUID`) ON UPDATE CASCADE,
                CONSTRAINT `FK_print_settings_tahsilat` FOREIGN KEY (`Tahsilat_Yazici_UUID`) REFERENCES `yazici` (`Yazici_UUID`) ON UPDATE CASCADE,
                CONSTRAINT `FK_print_settings_tasima` FOREIGN KEY (`Tasima_Yazici_UUID`) REFERENCES `yazici` (`Yazici_UUID`) ON UPDATE CASCADE,
                CONSTRAINT `FK_print_settings_iptal` FOREIGN KEY (`Iptal_Yazici_UUID`) REFERENCES `yazici` (`Yazici_UUID`) ON UPDATE CASCADE,
                CONSTRAINT `FK_print_settings_varsayilan_pos` FOREIGN KEY (`Varsayilan_Pos_UUID`) REFERENCES `pos` (`Pos_UUID`) ON UPDATE CASCADE
) ENGINE=InnoDB DEFAULT CHARSET=utf8 COLLATE=utf8_bin;");
                // EnsureTableAsync never alters an existing table, so these three columns are
                // added here when an existing print_settings lacks them. When the CREATE above has
                // just run, the columns are already there and these calls do nothing.
                await EnsureColumnAsync(conn, "print_settings", "Tasima_Yazici_UUID", "CHAR(36) COLLATE utf8_bin NULL AFTER Tahsilat_Yazici_UUID");
                await EnsureColumnAsync(conn, "print_settings", "Iptal_Yazici_UUID", "CHAR(36) COLLATE utf8_bin NULL AFTER Tasima_Yazici_UUID");
                await EnsureColumnAsync(conn, "print_settings", "Varsayilan_Pos_UUID", "CHAR(36) COLLATE utf8_bin NULL AFTER Iptal_Yazici_UUID");

                var normalizeCmd = new MySqlCommand(@"UPDATE yazici
SET Yazici_Tipi = CASE
        WHEN UPPER(TRIM(COALESCE(Yazici_Tipi, ''))) = 'WINDOWS' THEN 'Windows'
        WHEN UPPER(TRIM(COALESCE(Yazici_Tipi, ''))) IN ('COM', 'SERIAL') THEN 'COM'
        WHEN UPPER(TRIM(COALESCE(IP_Adresi, ''))) REGEXP '^COM[0-9]+$' THEN 'COM'
        ELSE 'IP'
    END,
    Baglanti_Port = CASE
        WHEN (UPPER(TRIM(COALESCE(Yazici_Tipi, ''))) IN ('COM', 'SERIAL')
              OR UPPER(TRIM(COALESCE(IP_Adresi, ''))) REGEXP '^COM[0-9]+$')
             AND (Baglanti_Port IS NULL OR Baglanti_Port <= 0) THEN 9600
        WHEN UPPER(TRIM(COALESCE(Yazici_Tipi, ''))) NOT IN ('WINDOWS', 'COM', 'SERIAL')
             AND NOT (UPPER(TRIM(COALESCE(IP_Adresi, ''))) REGEXP '^COM[0-9]+$')
             AND (Baglanti_Port IS NULL OR Baglanti_Port <= 0) THEN
            CASE
                WHEN IP_Adresi IS NOT NULL AND IP_Adresi LIKE '%:%'
                    THEN CAST(SUBSTRING_INDEX(IP_Adresi, ':', -1) AS UNSIGNED)
                ELSE 9100
            END
        ELSE Baglanti_Port
    END,
    IP_Adresi = CASE
        WHEN UPPER(TRIM(COALESCE(Yazici_Tipi, ''))) NOT IN ('WINDOWS', 'COM', 'SERIAL')
             AND NOT (UPPER(TRIM(COALESCE(IP_Adresi, ''))) REGEXP '^COM[0-9]+$')
             AND IP_Adresi IS NOT NULL AND IP_Adresi LIKE '%:%'
            THEN SUBSTRING_INDEX(IP_Adresi, ':', 1)
        ELSE IP_Adresi
    END,
    Fis_Genislik = CASE WHEN Fis_Genislik IS NULL OR TRIM(Fis_Genislik) = '' THEN '58mm' ELSE Fis_Genislik END,
    Karakter_Satiri = CASE WHEN Karakter_Satiri IS NULL OR Karakter_Satiri <= 0 THEN 48 ELSE Karakter_Satiri END,
    Kod_Sayfasi = CASE WHEN Kod_Sayfasi IS NULL OR Kod_Sayfasi < 0 THEN 61 ELSE Kod_Sayfasi END,
    Yazici_Dili = CASE WHEN Yazici_Dili IS NULL OR TRIM(Yazici_Dili) = '' THEN 'ESC_POS' ELSE Yazici_Dili END,
    Font_Boyutu = CASE
        WHEN LOWER(TRIM(COALESCE(Font_Boyutu, ''))) IN ('kucuk', 'small') THEN 'small'
        WHEN LOWER(TRIM(COALESCE(Font_Boyutu, ''))) IN ('buyuk', 'large') THEN 'large'
        ELSE 'normal'
    END
WHERE isDeleted = 0;", conn);
                try
                {
                    await normalizeCmd.ExecuteNonQueryAsync();
                }
                finally
                {
                    await normalizeCmd.DisposeAsync();
                }

                // Applies to every program row, since there is no WHERE clause. Any double-click
                // action other than 'tahsilat', after trimming and lowercasing, becomes
                // 'urun_ekleme', and that includes NULL and empty values; ' Tahsilat' becomes
                // 'tahsilat'. The other columns only have NULLs replaced with the defaults their
                // column definitions declare.
                var normalizeModeCmd = new MySqlCommand(@"UPDATE program
SET Masa_Cift_Tiklama_Eylemi = CASE
        WHEN LOWER(TRIM(COALESCE(Masa_Cift_Tiklama_Eylemi, ''))) = 'tahsilat' THEN 'tahsilat'
        ELSE 'urun_ekleme'
    END,
    Sanal_Masa_Temizleme_Saati = CASE
        WHEN Sanal_Masa_Temizleme_Saati IS NULL THEN '04:00:00'
        ELSE Sanal_Masa_Temizleme_Saati
    END,
    SelfQr_Siparis_Dogrudan_Yazdir = CASE
        WHEN SelfQr_Siparis_Dogrudan_Yazdir IS NULL THEN 0
        ELSE SelfQr_Siparis_Dogrudan_Yazdir
    END,
    Musteri_Butonu_Goster = CASE
        WHEN Musteri_Butonu_Goster IS NULL THEN 1
        ELSE Musteri_Butonu_Goster
    END,
    Masa_Tutar_Goster = CASE
        WHEN Masa_Tutar_Goster IS NULL THEN 1
        ELSE Masa_Tutar_Goster
    END;", conn);
                try
                {
                    await normalizeModeCmd.ExecuteNonQueryAsync();
                }
                finally
                {
                    await normalizeModeCmd.DisposeAsync();
                }

                // Maps each terminal's brand spelling, ignoring case and surrounding spaces, to
                // one canonical value. An unknown, empty or NULL brand falls to the ELSE value.
                // Because MySQL assigns left to right, the Entegrasyon_Modu CASE reads the brand
                // already rewritten, and every canonical spelling, upper-cased, is still listed in
                // its own branch, so the mapping holds. Most branches force a fixed mode. One
                // keeps a non-blank existing mode and otherwise uses a default, and ELSE keeps the
                // trimmed mode or NULL. Ports of zero or below become NULL, and blank text fields
                // become NULL.
                var normalizePosCmd = new MySqlCommand(@"UPDATE pos
SET Pos_Marka = CASE
        WHEN UPPER(TRIM(COALESCE(Pos_Marka, ''))) = 'ELTRADEA3' THEN 'EltradeA3'
        WHEN UPPER(TRIM(COALESCE(Pos_Marka, ''))) = 'PAYGO' THEN 'PayGo'
        WHEN UPPER(TRIM(COALESCE(Pos_Marka, ''))) = 'INGENICO' THEN 'Ingenico'
        WHEN UPPER(TRIM(COALESCE(Pos_Marka, ''))) IN ('BEKOTOKEN', 'ARÇELIKTOKEN', 'ARCELIKTOKEN', 'ARÇELIK', 'ARCELIK', 'BEKO') THEN 'BekoToken'
        WHEN UPPER(TRIM(COALESCE(Pos_Marka, ''))) = 'SENTOS' THEN 'Sentos'
        WHEN UPPER(TRIM(COALESCE(Pos_Marka, ''))) IN ('ODEAL', 'ÖDEAL') THEN 'Odeal'
        WHEN UPPER(TRIM(COALESCE(Pos_Marka, ''))) = 'INPOS' THEN 'Inpos'
        WHEN UPPER(TRIM(COALESCE(Pos_Marka, ''))) IN ('HUGINS1', 'HUGIN', 'HUGIN S1') THEN 'HuginS1'
        WHEN UPPER(TRIM(COALESCE(Pos_Marka, ''))) IN ('FISYAZICI', 'FİŞYAZICI', 'FISYAZICISI') THEN 'FisYazici'
        ELSE 'Pavo'
    END,
    Entegrasyon_Modu = CASE
        WHEN UPPER(TRIM(COALESCE(Pos_Marka, ''))) = 'ELTRADEA3'
            THEN 'DirectFiscalProtocol'
        WHEN UPPER(TRIM(COALESCE(Pos_Marka, ''))) = 'PAYGO'
            THEN COALESCE(NULLIF(TRIM(COALESCE(Entegrasyon_Modu, '')), ''), 'AndroidUri')
        WHEN UPPER(TRIM(COALESCE(Pos_Marka, ''))) IN ('BEKOTOKEN', 'ARÇELIKTOKEN', 'ARCELIKTOKEN', 'ARÇELIK', 'ARCELIK', 'BEKO')
            THEN 'TokenXCloud'
        WHEN UPPER(TRIM(COALESCE(Pos_Marka, ''))) = 'SENTOS'
            THEN 'SentosApi'
        WHEN UPPER(TRIM(COALESCE(Pos_Marka, ''))) IN ('ODEAL', 'ÖDEAL')
            THEN 'Device2Device'
        WHEN UPPER(TRIM(COALESCE(Pos_Marka, ''))) = 'INPOS'
            THEN 'Gmp3'
        WHEN UPPER(TRIM(COALESCE(Pos_Marka, ''))) IN ('HUGINS1', 'HUGIN', 'HUGIN S1')
            THEN 'PcLink'
        ELSE NULLIF(TRIM(COALESCE(Entegrasyon_Modu, '')), '')
    END,
    Baglanti_Port = CASE WHEN Baglanti_Port IS NOT NULL AND Baglanti_Port <= 0 THEN NULL ELSE Baglanti_Port END,
    Logical_Yazici_No = NULLIF(TRIM(COALESCE(Logical_Yazici_No, '')), ''),
    Cihaz_Seri_No = NULLIF(TRIM(COALESCE(Cihaz_Seri_No, '')), ''),
    Lisans_Referansi = NULLIF(TRIM(COALESCE(Lisans_Referansi, '')), '');", conn);
                try
                {
                    await normalizePosCmd.ExecuteNonQueryAsync();
                }
                finally
                {
                    await normalizePosCmd.DisposeAsync();
                }

                // Inserts one print_settings row, with a server-generated UUID and time, only when
                // the table is empty, so repeated runs never add a second row. Every printer and
                // terminal reference in that row starts as NULL.
                await using var seedCmd = new MySqlCommand(@"INSERT INTO print_settings (Print_Settings_UUID, atTime)
SELECT UUID(), NOW()
WHERE NOT EXISTS (SELECT 1 FROM print_settings LIMIT 1);", conn);
                await seedCmd.ExecuteNonQueryAsync();

                // Kullanici_Adi is placed after Aciklama and Local_Kullanici_UUID after it. These
                // two calls must keep this order and run before the backfill below, which reads
                // both columns.
                await EnsureColumnAsync(conn, "siparis", "Kullanici_Adi",
                    "VARCHAR(100) COLLATE utf8_bin NULL DEFAULT NULL AFTER Aciklama");

                await EnsureColumnAsync(conn, "siparis", "Local_Kullanici_UUID",
                    "CHAR(36) COLLATE utf8_bin NULL DEFAULT NULL AFTER Kullanici_Adi");

                // Fills Local_Kullanici_UUID on orders that have a non-blank user name but no UUID
                // yet, by matching the name against live users. Orders whose name matches no live
                // user stay empty, and orders that already have a UUID are not touched.
                var backfillCmd = new MySqlCommand(@"UPDATE siparis s
INNER JOIN local_kullanici u ON u.Kullanici_Adi = s.Kullanici_Adi AND u.isDeleted = 0
SET s.Local_Kullanici_UUID = u.Local_Kullanici_UUID
WHERE (s.Local_Kullanici_UUID IS NULL OR s.Local_Kullanici_UUID = '')
  AND s.Kullanici_Adi IS NOT NULL
  AND TRIM(s.Kullanici_Adi) <> '';", conn);
                try
                {
                    await backfillCmd.ExecuteNonQueryAsync();
                }
                finally
                {
                    await backfillCmd.DisposeAsync();
                }

                // The first column is placed after Pos_UUID, which must already exist in
                // siparis_odeme, and Odeme_Kontrol is placed after it, so these two calls keep
                // this order.
                await EnsureColumnAsync(conn, "siparis_odeme", "Pavo_Satis_UUID",
                    "CHAR(36) COLLATE utf8_bin NULL AFTER Pos_UUID");

                await EnsureColumnAsync(conn, "siparis_odeme", "Odeme_Kontrol",
                    "TINYINT(1) NOT NULL DEFAULT 0 AFTER Pavo_Satis_UUID");

                await EnsureColumnAsync(conn, "siparis_odeme", "Ikram_Aciklama",
                    "VARCHAR(500) COLLATE utf8_bin NULL DEFAULT NULL AFTER Aciklama");

                // Each row links a local order to an external sale. The unique key on the
                // order-number column allows only one row per external order number. The sale
                // number and sale UID are indexed but may repeat.
                await EnsureTableAsync(conn, "pavo_satis", @"CREATE TABLE `pavo_satis` (
  `Pavo_Satis_UUID` char(36) COLLATE utf8_bin NOT NULL,
  `Siparis_UUID` char(36) COLLATE utf8_bin NOT NULL,
  `Pos_UUID` char(36) COLLATE utf8_bin DEFAULT NULL,
  `Pavo_OrderNo` varchar(50) COLLATE utf8_bin NOT NULL,
  `Pavo_ID` int(11) DEFAULT NULL,
  `Pavo_TypeId` int(11) DEFAULT NULL,
  `Pavo_StatusId` int(11) DEFAULT NULL,
  `Pavo_IsOffline` tinyint(1) DEFAULT NULL,
  `Pavo_SaleNumber` varchar(50) COLLATE utf8_bin DEFAULT NULL,
  `Pavo_SaleUid` varchar(36) COLLATE utf8_bin DEFAULT NULL,
  `Pavo_IsInFlightSale` tinyint(1) DEFAULT NULL,
  `Pavo_CancelRequested` tinyint(1) DEFAULT NULL,
  `Pavo_IsSuspendedSale` tinyint(1) DEFAULT NULL,
  `Toplam_Tutar` decimal(20,6) NOT NULL DEFAULT '0.000000',
  `Odeme_Bilgileri_Json` longtext COLLATE utf8_bin DEFAULT NULL,
  `Son_Hata_Kodu` int(11) DEFAULT NULL,
  `Son_Hata_Mesaji` varchar(1000) COLLATE utf8_bin DEFAULT NULL,
  `Olusturma_Zamani` datetime NOT NULL,
  `Guncelleme_Zamani` datetime NOT NULL,
  `Iptal_Istek_Zamani` datetime DEFAULT NULL,
  `Iptal_Tamamlanma_Zamani` datetime DEFAULT NULL,
  PRIMARY KEY (`Pavo_Satis_UUID`),
  UNIQUE KEY `UX_pavo_satis_order_no` (`Pavo_OrderNo`),
  KEY `IX_pavo_satis_siparis` (`Siparis_UUID`),
  KEY `IX_pavo_satis_pos` (`Pos_UUID`),
  KEY `IX_pavo_satis_sale_number` (`Pavo_SaleNumber`),
  KEY `IX_pavo_satis_sale_uid` (`Pavo_SaleUid`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8 COLLATE=utf8_bin;");

                // Rows are keyed by sale plus order detail. One order detail can appear under
                // several sales, but only once per sale, with its own Miktar.
                await EnsureTableAsync(conn, "pavo_satis_detay", @"CREATE TABLE `pavo_satis_detay` (
  `Pavo_Satis_UUID` char(36) COLLATE utf8_bin NOT NULL,
  `Siparis_UUID` char(36) COLLATE utf8_bin NOT NULL,
  `Siparis_Detay_UUID` char(36) COLLATE utf8_bin NOT NULL,
  `Miktar` decimal(20,6) NOT NULL DEFAULT '0.000000',
  `Olusturma_Zamani` datetime NOT NULL,
  `Guncelleme_Zamani` datetime NOT NULL,
  PRIMARY KEY (`Pavo_Satis_UUID`,`Siparis_Detay_UUID`),
  KEY `IX_pavo_satis_detay_siparis` (`Siparis_UUID`),
  KEY `IX_pavo_satis_detay_detay` (`Siparis_Detay_UUID`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8 COLLATE=utf8_bin;");

                // Holds one row per order detail within an order, through the composite key.
                // Miktar and Iptal_Miktar are separate DECIMAL(20,6) quantities that both default
                // to zero.
                await EnsureTableAsync(conn, "siparis_detay_kapanis", @"CREATE TABLE `siparis_detay_kapanis` (
  `Siparis_UUID` char(36) COLLATE utf8_bin NOT NULL,
  `Siparis_Detay_UUID` char(36) COLLATE utf8_bin NOT NULL,
  `Miktar` decimal(20,6) NOT NULL DEFAULT '0.000000',
  `Iptal_Miktar` decimal(20,6) NOT NULL DEFAULT '0.000000',
  `Olusturma_Zamani` datetime NOT NULL,
  `Guncelleme_Zamani` datetime NOT NULL,
  `Iptal_Aciklama` varchar(500) COLLATE utf8_bin DEFAULT NULL,
  `Iptal_Guncelleme_Zamani` datetime DEFAULT NULL,
  PRIMARY KEY (`Siparis_UUID`,`Siparis_Detay_UUID`),
  KEY `IX_siparis_detay_kapanis_detay` (`Siparis_Detay_UUID`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8 COLLATE=utf8_bin;");

                // Eski kurulumlar icin Iptal_Miktar kolonu yoksa eklenir
                await EnsureColumnAsync(conn, "siparis_detay_kapanis", "Iptal_Miktar",
                    "DECIMAL(20,6) NOT NULL DEFAULT 0.000000 AFTER Miktar");

                // Iptal satırına not eklenmesi icin alanlar
                await EnsureColumnAsync(conn, "siparis_detay_kapanis", "Iptal_Aciklama",
                    "VARCHAR(500) COLLATE utf8_bin NULL DEFAULT NULL AFTER Guncelleme_Zamani");
                // Placed after Iptal_Aciklama, which the call just above adds when it is missing,
                // so the two calls must keep this order.
                await EnsureColumnAsync(conn, "siparis_detay_kapanis", "Iptal_Guncelleme_Zamani",
                    "DATETIME NULL DEFAULT NULL AFTER Iptal_Aciklama");

                // Each cancellation record stores its line count, total quantity and lines as
                // JSON. Siparis_UUID may be NULL. Yazdirildi becomes 1 when an insert leaves it
                // out.
                await EnsureTableAsync(conn, "iptal_fis", @"CREATE TABLE `iptal_fis` (
  `Iptal_Fis_UUID` char(36) COLLATE utf8_bin NOT NULL,
  `Siparis_UUID` char(36) COLLATE utf8_bin DEFAULT NULL,
  `Masa_No` varchar(50) COLLATE utf8_bin NOT NULL,
  `Iptal_Tarihi` datetime NOT NULL,
  `Kalem_Sayisi` int(11) NOT NULL DEFAULT 0,
  `Toplam_Miktar` decimal(20,6) NOT NULL DEFAULT '0.000000',
  `Satirlar_Json` longtext COLLATE utf8_bin DEFAULT NULL,
  `Olusturan_Kullanici` varchar(100) COLLATE utf8_bin DEFAULT NULL,
  `Yazdirildi` tinyint(1) NOT NULL DEFAULT 1,
  `Olusturma_Zamani` datetime NOT NULL,
  PRIMARY KEY (`Iptal_Fis_UUID`),
  KEY `IX_iptal_fis_tarih` (`Iptal_Tarihi`),
  KEY `IX_iptal_fis_siparis` (`Siparis_UUID`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8 COLLATE=utf8_bin;");

                // Stores each receipt request and response for an order together with the HTTP
                // status and a success flag. Basarili has its own index.
                await EnsureTableAsync(conn, "eltrade_fis", @"CREATE TABLE `eltrade_fis` (
    `Eltrade_Fis_UUID` char(36) COLLATE utf8_bin NOT NULL,
    `Siparis_UUID` char(36) COLLATE utf8_bin NOT NULL,
    `Pos_UUID` char(36) COLLATE utf8_bin DEFAULT NULL,
    `Istek_Adi` varchar(120) COLLATE utf8_bin NOT NULL,
    `Fis_Tipi` varchar(32) COLLATE utf8_bin NOT NULL DEFAULT 'PaymentReceipt',
    `Toplam_Tutar` decimal(20,6) NOT NULL DEFAULT '0.000000',
    `Odeme_Bilgileri_Json` longtext COLLATE utf8_bin DEFAULT NULL,
    `Kalem_Bilgileri_Json` longtext COLLATE utf8_bin DEFAULT NULL,
    `Istek_Icerigi` longtext COLLATE utf8_bin DEFAULT NULL,
    `Yanit_Icerigi` longtext COLLATE utf8_bin DEFAULT NULL,
    `Http_Durum_Kodu` int(11) DEFAULT NULL,
    `Basarili` tinyint(1) NOT NULL DEFAULT '0',
    `Hata_Mesaji` varchar(1000) COLLATE utf8_bin DEFAULT NULL,
    `Olusturma_Zamani` datetime NOT NULL,
    `Guncelleme_Zamani` datetime NOT NULL,
    PRIMARY KEY (`Eltrade_Fis_UUID`),
    KEY `IX_eltrade_fis_siparis` (`Siparis_UUID`),
    KEY `IX_eltrade_fis_pos` (`Pos_UUID`),
    KEY `IX_eltrade_fis_basarili` (`Basarili`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8 COLLATE=utf8_bin;");

                // Uses the same composite-key layout as the sale-detail table above: one row per
                // receipt and order detail, indexed separately by order, by detail and by receipt.
                await EnsureTableAsync(conn, "eltrade_fis_detay", @"CREATE TABLE `eltrade_fis_detay` (
    `Eltrade_Fis_UUID` char(36) COLLATE utf8_bin NOT NULL,
    `Siparis_UUID` char(36) COLLATE utf8_bin NOT NULL,
    `Siparis_Detay_UUID` char(36) COLLATE utf8_bin NOT NULL,
    `Miktar` decimal(20,6) NOT NULL DEFAULT '0.000000',
    `Olusturma_Zamani` datetime NOT NULL,
    `Guncelleme_Zamani` datetime NOT NULL,
    PRIMARY KEY (`Eltrade_Fis_UUID`,`Siparis_Detay_UUID`),
    KEY `IX_eltrade_fis_detay_siparis` (`Siparis_UUID`),
    KEY `IX_eltrade_fis_detay_detay` (`Siparis_Detay_UUID`),
    KEY `IX_eltrade_fis_detay_fis` (`Eltrade_Fis_UUID`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8 COLLATE=utf8_bin;");

                // Hesap fisinde kullanilan Fatura/Adisyon Musteri tablolari
                await EnsureTableAsync(conn, "adisyon_fatura_musteri", @"CREATE TABLE `adisyon_fatura_musteri` (
    `Adisyon_Fatura_Musteri_ID` int(11) NOT NULL AUTO_INCREMENT,
    `Fatura_Musteri_UUID` char(36) COLLATE utf8_bin NOT NULL,
    `Musteri_Tipi` varchar(20) COLLATE utf8_bin NOT NULL DEFAULT 'legal',
    `Unvan` varchar(250) COLLATE utf8_bin NOT NULL,
    `Vergi_Dairesi` varchar(120) COLLATE utf8_bin NOT NULL,
    `Vergi_No` varchar(20) COLLATE utf8_bin NOT NULL,
    `Telefon` varchar(30) COLLATE utf8_bin DEFAULT NULL,
    `Eposta` varchar(250) COLLATE utf8_bin DEFAULT NULL,
    `Adres` varchar(500) COLLATE utf8_bin DEFAULT NULL,
    `Ilce` varchar(100) COLLATE utf8_bin DEFAULT NULL,
    `Il` varchar(100) COLLATE utf8_bin DEFAULT NULL,
    `Ulke` varchar(100) COLLATE utf8_bin NOT NULL DEFAULT 'Turkiye',
    `Olusturma_Zamani` datetime NOT NULL,
    `Guncelleme_Zamani` datetime NOT NULL,
    PRIMARY KEY (`Adisyon_Fatura_Musteri_ID`),
    UNIQUE KEY `UX_adisyon_fatura_musteri_uuid` (`Fatura_Musteri_UUID`),
    KEY `IX_adisyon_fatura_musteri_unvan` (`Unvan`),
    KEY `IX_adisyon_fatura_musteri_vergi_no` (`Vergi_No`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8 COLLATE=utf8_bin;");

                // Mevcut kurulumlarda Musteri_Tipi kolonu yoksa ekle
                await EnsureColumnAsync(conn, "adisyon_fatura_musteri", "Musteri_Tipi",
                    "VARCHAR(20) COLLATE utf8_bin NOT NULL DEFAULT 'legal' AFTER Fatura_Musteri_UUID");

                // Eski kayitlarda Musteri_Tipi belirsizse Vergi_No'ya gore turet
                var backfillMusteriTipiCmd = new MySqlCommand(@"UPDATE adisyon_fatura_musteri
SET Musteri_Tipi = CASE
        WHEN Vergi_No REGEXP '^[0-9]{11}$' THEN 'individual'
        ELSE 'legal'
    END
WHERE Musteri_Tipi IS NULL
   OR TRIM(Musteri_Tipi) = ''
   OR (Musteri_Tipi = 'legal' AND Vergi_No REGEXP '^[0-9]{11}$');", conn);
                // The backfill above sets 'individual' for a Vergi_No of exactly eleven digits and
                // 'legal' otherwise. It also switches 'legal' rows that hold eleven digits, so
                // '12345678901' becomes 'individual' while '1234567890' stays 'legal'. Rows
                // already set to 'individual' are never switched back.
                try
                {
                    await backfillMusteriTipiCmd.ExecuteNonQueryAsync();
                }
                finally
                {
                    await backfillMusteriTipiCmd.DisposeAsync();
                }

                // Unlike the other tables here, adisyon_odeme uses utf8_general_ci, so text
                // comparisons on it, including Masa_No and Odeme_UUID, ignore case. Odeme_UUID is
                // unique but nullable, and MySQL allows many rows with NULL in it.
                await EnsureTableAsync(conn, "adisyon_odeme", @"CREATE TABLE `adisyon_odeme` (
  `Adisyon_Odeme_ID` int(11) NOT NULL AUTO_INCREMENT,
  `Masa_No` varchar(20) COLLATE utf8_general_ci NOT NULL,
  `Odeme_Zamani` datetime NOT NULL,
  `Adisyon_Tutari` decimal(10,2) DEFAULT NULL,
  `Odeme_Tutari` decimal(10,2) DEFAULT NULL,
  `Indirim_Tutari` decimal(10,2) DEFAULT NULL,
  `Adisyon_Gun_Sonu_ID` int(11) DEFAULT NULL,
  `Odeme_UUID` varchar(36) COLLATE utf8_general_ci DEFAULT NULL,
  `Pavo_ID` int(11) DEFAULT NULL,
  `Pavo_TypeId` int(11) DEFAULT NULL,
  `Pavo_StatusId` int(11) DEFAULT NULL,
  `Pavo_IsOffline` tinyint(1) DEFAULT NULL,
  `Pavo_OrderNo` varchar(50) COLLATE utf8_general_ci DEFAULT NULL,
  `Pavo_SaleNumber` varchar(20) COLLATE utf8_general_ci DEFAULT NULL,
  `Pavo_SaleUid` varchar(36) COLLATE utf8_general_ci DEFAULT NULL,
  `Pavo_IsInFlightSale` tinyint(4) DEFAULT NULL,
  `Pavo_CancelRequested` tinyint(4) DEFAULT NULL,
  `Pavo_IsSuspendedSale` tinyint(4) DEFAULT NULL,
  `Pos_Adisyon_Siparis_IDs` text COLLATE utf8_general_ci DEFAULT NULL,
  `Pos_ID` int(11) DEFAULT NULL,
  `Adiyon_Fatura_Musteri_ID` int(11) DEFAULT NULL,
  PRIMARY KEY (`Adisyon_Odeme_ID`) USING BTREE,
  UNIQUE KEY `Odeme_UUID` (`Odeme_UUID`) USING BTREE,
  KEY `FK_adisyon_odeme_masa` (`Masa_No`) USING BTREE,
  KEY `FK_adisyon_odeme_adisyon_gun_sonu` (`Adisyon_Gun_Sonu_ID`) USING BTREE,
  KEY `FK_adisyon_odeme_pos` (`Pos_ID`) USING BTREE,
  KEY `FK_adisyon_odeme_adisyon_fatura_musteri` (`Adiyon_Fatura_Musteri_ID`) USING BTREE
) ENGINE=InnoDB DEFAULT CHARSET=utf8 COLLATE=utf8_general_ci;");
            }
        }

        /// <summary>
        /// Prepares user roles, the root account and per-resource permission rows. The order
        /// matters: IsRoot must exist before it is set, and the permission table must exist before
        /// the seeding loop reads users and writes grants.
        /// </summary>
        public static async Task EnsureAuthorizationSchemaAsync()
        {
            using (var conn = GetConnection())
            {
                await conn.OpenAsync();

                // Retypes Kullanici_Rol to VARCHAR(50) unless it is already a VARCHAR of at least
                // 50 characters. An ENUM role column therefore becomes free text, while longer
                // VARCHARs keep their width.
                await EnsureColumnTypeAsync(conn, "local_kullanici", "Kullanici_Rol",
                    "VARCHAR(50) COLLATE utf8_bin NOT NULL");
                await EnsureColumnAsync(conn, "local_kullanici", "IsRoot",
                    "TINYINT(1) NOT NULL DEFAULT 0 AFTER Kullanici_Rol");

                // Marks any user named 'root', ignoring case and surrounding spaces, as root.
                // Every other row keeps its flag, with NULL turned into 0.
                var userCommand = new MySqlCommand(@"UPDATE local_kullanici
SET IsRoot = CASE
    WHEN LOWER(TRIM(Kullanici_Adi)) = 'root' THEN 1
    ELSE COALESCE(IsRoot, 0)
END;", conn);
                try
                {
                    await userCommand.ExecuteNonQueryAsync();
                }
                finally
                {
                    await userCommand.DisposeAsync();
                }

                // Runs two statements in one command. The upsert creates the root row under a
                // fixed UUID, or on a key clash resets its password, root flag and deletion flag.
                // The UPDATE then applies the same reset to every row whose trimmed, lowercased
                // name is 'root', which also covers a root row stored under another UUID. Both run
                // on every start, so a root password changed elsewhere is set back here.
                userCommand = new MySqlCommand(@"INSERT INTO local_kullanici
  (Local_Kullanici_UUID, Kullanici_Adi, Parola, Kullanici_Rol, IsRoot, atTime, isDeleted)
VALUES
  ('7c8c9df7-6e3a-4cb3-a7b3-0c4a75b4e9f1', 'root', '<root-password>', 'Kasa', 1, NOW(), 0)
ON DUPLICATE KEY UPDATE
  Parola    = '<root-password>',
  IsRoot    = 1,
  isDeleted = 0;

UPDATE local_kullanici
SET Parola = '<root-password>', IsRoot = 1, isDeleted = 0
WHERE LOWER(TRIM(Kullanici_Adi)) = 'root';", conn);
                try
                {
                    await userCommand.ExecuteNonQueryAsync();
                }
                finally
                {
                    await userCommand.DisposeAsync();
                }

                // Permission rows are keyed by user and resource code. The cascading foreign key
                // deletes them together with their user.
                await EnsureTableAsync(conn, "local_kullanici_yetki", @"CREATE TABLE `local_kullanici_yetki` (
  `Local_Kullanici_UUID` char(36) COLLATE utf8_bin NOT NULL,
  `Kaynak_Kodu` varchar(100) COLLATE utf8_bin NOT NULL,
  `Okuma` tinyint(1) NOT NULL DEFAULT '0',
  `Olusturma` tinyint(1) NOT NULL DEFAULT '0',
  `Guncelleme` tinyint(1) NOT NULL DEFAULT '0',
  `Silme` tinyint(1) NOT NULL DEFAULT '0',
  `atTime` datetime NOT NULL,
  PRIMARY KEY (`Local_Kullanici_UUID`, `Kaynak_Kodu`),
  CONSTRAINT `FK_local_kullanici_yetki_user` FOREIGN KEY (`Local_Kullanici_UUID`) REFERENCES `local_kullanici` (`Local_Kullanici_UUID`) ON DELETE CASCADE ON UPDATE CASCADE
) ENGINE=InnoDB DEFAULT CHARSET=utf8 COLLATE=utf8_bin;");

                // Users are read into memory before seeding because the inserts below need the
                // connection, and only one reader can be open on it.
                var users = new List<(string UserId, string Username, string Role)>();
                userCommand = new MySqlCommand(@"SELECT Local_Kullanici_UUID, Kullanici_Adi, Kullanici_Rol
FROM local_kullanici
WHERE isDeleted = 0;", conn);
                try
                {
                    await using (var reader = await userCommand.ExecuteReaderAsync())
                    {
                        while (await reader.ReadAsync())
                        {
                            users.Add((
                                reader.GetString("Local_Kullanici_UUID"),
                                reader.GetString("Kullanici_Adi"),
                                reader.GetString("Kullanici_Rol")));
                        }
                    }
                }
                finally
                {
                    await userCommand.DisposeAsync();
                }

                // Runs one INSERT per live user and catalog entry, so 4 users and 25 entries make
                // 100 round trips on every start.
                foreach (var user in users)
                {
                    foreach (var definition in PermissionCatalog.All)
                    {
                        // A grant is computed for every pair, but it only takes effect when that
                        // pair has no row yet, as the upsert below shows.
                        var grant = PermissionCatalog.BuildDefaultGrant(user.Username, user.Role, definition.ResourceKey);
                        // ON DUPLICATE KEY UPDATE assigns each flag to itself, so an existing row
                        // for a user and resource keeps its stored permissions. Only pairs with no
                        // row yet, such as a new entry in PermissionCatalog.All, receive the
                        // default grant.
                        userCommand = new MySqlCommand(@"INSERT INTO local_kullanici_yetki (
    Local_Kullanici_UUID,
    Kaynak_Kodu,
    Okuma,
    Olusturma,
    Guncelleme,
    Silme,
    atTime)
VALUES (@userId, @resourceKey, @read, @create, @update, @delete, NOW())
ON DUPLICATE KEY UPDATE
    Okuma = Okuma,
    Olusturma = Olusturma,
    Guncelleme = Guncelleme,
    Silme = Silme;", conn);
                        try
                        {
                            userCommand.Parameters.AddWithValue("@userId", user.UserId);
                            userCommand.Parameters.AddWithValue("@resourceKey", definition.ResourceKey);
                            userCommand.Parameters.AddWithValue("@read", grant.CanRead);
                            userCommand.Parameters.AddWithValue("@create", grant.CanCreate);
                            userCommand.Parameters.AddWithValue("@update", grant.CanUpdate);
                            userCommand.Parameters.AddWithValue("@delete", grant.CanDelete);
                            await userCommand.ExecuteNonQueryAsync();
                        }
                        finally
                        {
                            await userCommand.DisposeAsync();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Prepares table ordering, per-table self-order flags, and the session, waiter-call and
        /// cloud-event tables. Masa_Sira must exist before NormalizeMasaSortOrderAsync reads it.
        /// masa and siparis must exist before the tables whose foreign keys point at them are
        /// created.
        /// </summary>
        public static async Task EnsureSelfQrSessionSchemaAsync()
        {
            using (var conn = GetConnection())
            {
                await conn.OpenAsync();

                await EnsureColumnAsync(conn, "masa", "Masa_Sira",
                    "INT(11) NOT NULL DEFAULT 0 AFTER Masa_No");

                // This flag and Masa_Sira both name Masa_No in their AFTER clause, so on a fresh
                // add this flag lands directly after Masa_No, ahead of Masa_Sira. Only the column
                // position is affected.
                await EnsureColumnAsync(conn, "masa", "SelfQr_Menu_Siparis_Aktif",
                    "TINYINT(1) NOT NULL DEFAULT 1 AFTER Masa_No");

                await EnsureColumnAsync(conn, "masa", "SelfQr_Garson_Cagri_Aktif",
                    "TINYINT(1) NOT NULL DEFAULT 1 AFTER SelfQr_Menu_Siparis_Aktif");

                // Replaces NULL flags with 1 on every masa row, matching the column defaults, so
                // both self-order features read as enabled unless a row holds 0.
                var normalizeMasaFlagsCommand = new MySqlCommand(@"UPDATE masa
SET SelfQr_Menu_Siparis_Aktif = COALESCE(SelfQr_Menu_Siparis_Aktif, 1),
    SelfQr_Garson_Cagri_Aktif = COALESCE(SelfQr_Garson_Cagri_Aktif, 1);", conn);
                try
                {
                    await normalizeMasaFlagsCommand.ExecuteNonQueryAsync();
                }
                finally
                {
                    await normalizeMasaFlagsCommand.DisposeAsync();
                }

                // Runs only after Masa_Sira is known to exist, because the helper selects and
                // rewrites that column for every live table.
                await NormalizeMasaSortOrderAsync(conn);

                // The unique key on Siparis_UUID allows one session per order. Deleting the order
                // removes its session through the cascade. Deleting a masa that a session
                // references is refused, because that foreign key has only ON UPDATE CASCADE.
                await EnsureTableAsync(conn, "selfqr_masa_oturum", @"CREATE TABLE `selfqr_masa_oturum` (
  `SelfQr_Masa_Oturum_UUID` char(36) COLLATE utf8_bin NOT NULL,
  `Alan_Adi` varchar(120) COLLATE utf8_bin DEFAULT NULL,
  `Basket_ID` varchar(50) COLLATE utf8_bin DEFAULT NULL,
  `Masa_UUID` char(36) COLLATE utf8_bin NOT NULL,
  `Masa_No` varchar(50) COLLATE utf8_bin NOT NULL,
  `Siparis_UUID` char(36) COLLATE utf8_bin NOT NULL,
  `Son_Aktarim_Zamani` datetime NOT NULL,
  `Olusturma_Zamani` datetime NOT NULL,
  `Guncelleme_Zamani` datetime NOT NULL,
  `Kapanis_Zamani` datetime DEFAULT NULL,
  PRIMARY KEY (`SelfQr_Masa_Oturum_UUID`),
  UNIQUE KEY `UX_selfqr_masa_oturum_siparis` (`Siparis_UUID`),
  KEY `IX_selfqr_masa_oturum_alan_adi` (`Alan_Adi`),
  KEY `IX_selfqr_masa_oturum_masa` (`Masa_UUID`),
  KEY `IX_selfqr_masa_oturum_kapanis` (`Kapanis_Zamani`),
  CONSTRAINT `FK_selfqr_masa_oturum_masa` FOREIGN KEY (`Masa_UUID`) REFERENCES `masa` (`Masa_UUID`) ON UPDATE CASCADE,
  CONSTRAINT `FK_selfqr_masa_oturum_siparis` FOREIGN KEY (`Siparis_UUID`) REFERENCES `siparis` (`Siparis_UUID`) ON DELETE CASCADE ON UPDATE CASCADE
) ENGINE=InnoDB DEFAULT CHARSET=utf8 COLLATE=utf8_bin;");

                // The unique key on SelfQr_Masa_Oturum_UUID allows at most one call row per
                // session. Deleting the session, the table or the order removes the call through
                // the cascades.
                await EnsureTableAsync(conn, "selfqr_garson_cagri", @"CREATE TABLE `selfqr_garson_cagri` (
  `SelfQr_Garson_Cagri_UUID` char(36) COLLATE utf8_bin NOT NULL,
  `SelfQr_Masa_Oturum_UUID` char(36) COLLATE utf8_bin NOT NULL,
  `Alan_Adi` varchar(120) COLLATE utf8_bin DEFAULT NULL,
  `Masa_UUID` char(36) COLLATE utf8_bin NOT NULL,
  `Masa_No` varchar(50) COLLATE utf8_bin NOT NULL,
  `Siparis_UUID` char(36) COLLATE utf8_bin NOT NULL,
    `Cagri_Nedeni` varchar(32) COLLATE utf8_bin DEFAULT NULL,
  `Cagri_Zamani` datetime NOT NULL,
  `Guncelleme_Zamani` datetime NOT NULL,
  `Goruldu_Zamani` datetime DEFAULT NULL,
  `Kapanis_Zamani` datetime DEFAULT NULL,
  PRIMARY KEY (`SelfQr_Garson_Cagri_UUID`),
  UNIQUE KEY `UX_selfqr_garson_cagri_session` (`SelfQr_Masa_Oturum_UUID`),
  KEY `IX_selfqr_garson_cagri_masa` (`Masa_UUID`),
  KEY `IX_selfqr_garson_cagri_kapanis` (`Kapanis_Zamani`),
  KEY `IX_selfqr_garson_cagri_cagri` (`Cagri_Zamani`),
  CONSTRAINT `FK_selfqr_garson_cagri_oturum` FOREIGN KEY (`SelfQr_Masa_Oturum_UUID`) REFERENCES `selfqr_masa_oturum` (`SelfQr_Masa_Oturum_UUID`) ON DELETE CASCADE ON UPDATE CASCADE,
  CONSTRAINT `FK_selfqr_garson_cagri_masa` FOREIGN KEY (`Masa_UUID`) REFERENCES `masa` (`Masa_UUID`) ON DELETE CASCADE ON UPDATE CASCADE,
  CONSTRAINT `FK_selfqr_garson_cagri_siparis` FOREIGN KEY (`Siparis_UUID`) REFERENCES `siparis` (`Siparis_UUID`) ON DELETE CASCADE ON UPDATE CASCADE
) ENGINE=InnoDB DEFAULT CHARSET=utf8 COLLATE=utf8_bin;");

                // Adds Cagri_Nedeni when an existing call table lacks it. When the CREATE above
                // has just run, the column is already present and this does nothing.
                await EnsureColumnAsync(conn, "selfqr_garson_cagri", "Cagri_Nedeni",
                    "VARCHAR(32) COLLATE utf8_bin DEFAULT NULL AFTER Siparis_UUID");

                // Durum defaults to 'processing'. The index on Durum and Olusturma_Zamani serves
                // lookups by status in creation order.
                await EnsureTableAsync(conn, "selfqr_cloud_event", @"CREATE TABLE `selfqr_cloud_event` (
    `SelfQr_Cloud_Event_UUID` char(36) COLLATE utf8_bin NOT NULL,
    `Event_Type` varchar(30) COLLATE utf8_bin NOT NULL,
    `Durum` varchar(20) COLLATE utf8_bin NOT NULL DEFAULT 'processing',
    `Local_Result_Json` longtext COLLATE utf8_bin DEFAULT NULL,
    `Last_Error` varchar(500) COLLATE utf8_bin DEFAULT NULL,
    `Olusturma_Zamani` datetime NOT NULL,
    `Guncelleme_Zamani` datetime NOT NULL,
    `Uygulama_Zamani` datetime DEFAULT NULL,
    PRIMARY KEY (`SelfQr_Cloud_Event_UUID`),
    KEY `IX_selfqr_cloud_event_durum` (`Durum`, `Olusturma_Zamani`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8 COLLATE=utf8_bin;");
            }
        }

        /// <summary>
        /// Gives every live table a gapless Masa_Sira of 1..n while keeping the order already set.
        /// Positive values come first, in ascending order. Tables at 0 or below follow: purely
        /// numeric numbers first by numeric value, then the others by text, with Masa_UUID breaking
        /// ties. Example: B=2 and A=5, plus unnumbered tables '10', '3' and 'Bar', become B=1, A=2,
        /// '3'=3, '10'=4 and 'Bar'=5. The cast places '3' before '10', which plain text order would
        /// reverse.
        /// </summary>
        private static async Task NormalizeMasaSortOrderAsync(MySqlConnection conn)
        {
            var rows = new List<(string MasaUuid, int MasaSira)>();
            var selectCommand = new MySqlCommand(@"SELECT Masa_UUID, Masa_Sira
FROM masa
WHERE isDeleted = 0
ORDER BY CASE WHEN Masa_Sira > 0 THEN 0 ELSE 1 END,
         CASE WHEN Masa_Sira > 0 THEN Masa_Sira ELSE 2147483647 END,
         CASE WHEN Masa_No REGEXP '^[0-9]+$' THEN 0 ELSE 1 END,
         CAST(Masa_No AS UNSIGNED),
         Masa_No,
         Masa_UUID;", conn);

            try
            {
                await using (var reader = await selectCommand.ExecuteReaderAsync())
                {
                    while (await reader.ReadAsync())
                    {
                        // A NULL Masa_Sira is read as 0. The SQL sort has already put such rows in
                        // the second group, because NULL > 0 is not true.
                        rows.Add((reader.GetString("Masa_UUID"), reader.IsDBNull(reader.GetOrdinal("Masa_Sira")) ? 0 : reader.GetInt32("Masa_Sira")));
                    }
                }
            }
            finally
            {
                await selectCommand.DisposeAsync();
            }

            // Records whether any position differs. If the rows are already numbered 1..n in this
            // order, nothing is written.
            var changed = false;
            for (var i = 0; i < rows.Count; i++)
            {
                var sortOrder = i + 1;
                if (rows[i].MasaSira == sortOrder)
                {
                    continue;
                }

                changed = true;
                rows[i] = (rows[i].MasaUuid, sortOrder);
            }

            if (!changed)
            {
                return;
            }

            // Once any position differs, every live row is rewritten, including rows whose value
            // already matched, one statement each and without a transaction. Deleted tables keep
            // whatever Masa_Sira they had.
            foreach (var row in rows)
            {
                var updateCommand = new MySqlCommand(@"UPDATE masa
SET Masa_Sira = @sortOrder
WHERE Masa_UUID = @id;", conn);
                try
                {
                    updateCommand.Parameters.AddWithValue("@sortOrder", row.MasaSira);
                    updateCommand.Parameters.AddWithValue("@id", row.MasaUuid);
                    await updateCommand.ExecuteNonQueryAsync();
                }
                finally
                {
                    await updateCommand.DisposeAsync();
                }
            }
        }

        /// <summary>
        /// Applies column fixes, a one-time price migration and the language and label tables, then
        /// rebuilds the language view. The first three ALTERs and the migration block swallow their
        /// errors, so those steps never stop startup. The statements after the label tables are not
        /// wrapped, so their failures propagate to the caller.
        /// </summary>
        public static async Task EnsureLocalizationSchemaAsync()
        {
            using (var conn = GetConnection())
            {
                await conn.OpenAsync();

                // Renames the accented description column. On a fresh database ui_label does not
                // exist yet, so this ALTER fails silently and EnsureTableAsync further down
                // creates the table with Aciklama already in it. After the rename, later runs also
                // fail here silently.
                var migrationCmd = new MySqlCommand(@"ALTER TABLE `ui_label` CHANGE `Açıklama` `Aciklama` VARCHAR(500) COLLATE utf8_bin NOT NULL DEFAULT ''", conn);
                try { await migrationCmd.ExecuteNonQueryAsync(); } catch { } finally { await migrationCmd.DisposeAsync(); }

                // ADD COLUMN IF NOT EXISTS makes a repeated run a no-op. The empty catch also lets
                // startup continue if the statement fails for any other reason.
                migrationCmd = new MySqlCommand("ALTER TABLE `urun` ADD COLUMN IF NOT EXISTS `Alerjen_Mi` tinyint(1) NOT NULL DEFAULT 0", conn);
                try { await migrationCmd.ExecuteNonQueryAsync(); } catch { } finally { await migrationCmd.DisposeAsync(); }

                // Adds both masa columns in one ALTER, each guarded by IF NOT EXISTS, so a
                // database that already has one of them still gets the other.
                migrationCmd = new MySqlCommand(@"ALTER TABLE `masa`
                  ADD COLUMN IF NOT EXISTS `HesapYazdirildi` tinyint(1) NOT NULL DEFAULT 0,
                  ADD COLUMN IF NOT EXISTS `Rezerve` tinyint(1) NOT NULL DEFAULT 0", conn);
                try { await migrationCmd.ExecuteNonQueryAsync(); } catch { } finally { await migrationCmd.DisposeAsync(); }

                try
                {
                    // app_migration records named one-time data migrations by Ad. A row being
                    // present means that migration has been applied.
                    migrationCmd = new MySqlCommand(@"CREATE TABLE IF NOT EXISTS `app_migration` (
                    `Ad` varchar(190) NOT NULL,
                    `Uygulanma_Zamani` datetime NOT NULL DEFAULT CURRENT_TIMESTAMP,
                    PRIMARY KEY (`Ad`)
                  ) ENGINE=InnoDB DEFAULT CHARSET=utf8 COLLATE=utf8_bin", conn);
                    try
                    {
                        await migrationCmd.ExecuteNonQueryAsync();
                    }
                    finally
                    {
                        await migrationCmd.DisposeAsync();
                    }

                    migrationCmd = new MySqlCommand("SELECT COUNT(*) FROM `app_migration` WHERE `Ad` = 'urun_fiyat_brut_v1'", conn);
                    bool alreadyApplied;
                    try
                    {
                        // COUNT(*) always returns one row, and Ad is the primary key, so the
                        // result is 0 or 1.
                        object? applied = await migrationCmd.ExecuteScalarAsync();
                        alreadyApplied = Convert.ToInt64(applied) > 0;
                    }
                    finally
                    {
                        await migrationCmd.DisposeAsync();
                    }

                    // The price update and its ledger row share one transaction, so both are
                    // committed or neither is.
                    if (!alreadyApplied)
                    {
                        // BeginTransactionAsync makes tx the connection's active transaction.
                        // MySqlConnector requires each command on such a connection to name it, so
                        // both commands below pass tx.
                        await using var tx = await conn.BeginTransactionAsync();
                        try
                        {
                            // Converts stored net prices to gross by the VAT rate, rounded to two
                            // places. 100.00 at Kdv_Oran 20 becomes 120.00, 9.99 at 8 becomes
                            // 10.79, and a NULL rate leaves the price unchanged. A second run
                            // would add VAT again, so the ledger check above guards it.
                            migrationCmd = new MySqlCommand(@"UPDATE `urun`
                          SET `Birim_Fiyati` = ROUND(`Birim_Fiyati` * (1 + COALESCE(`Kdv_Oran`, 0) / 100), 2)", conn, tx);
                            try
                            {
                                await migrationCmd.ExecuteNonQueryAsync();
                            }
                            finally
                            {
                                await migrationCmd.DisposeAsync();
                            }

                            migrationCmd = new MySqlCommand("INSERT INTO `app_migration` (`Ad`) VALUES ('urun_fiyat_brut_v1')", conn, tx);
                            try
                            {
                                await migrationCmd.ExecuteNonQueryAsync();
                            }
                            finally
                            {
                                await migrationCmd.DisposeAsync();
                            }

                            await tx.CommitAsync();
                        }
                        catch
                        {
                            // Rolls back and rethrows, but the surrounding catch swallows the
                            // exception. Startup continues with prices unconverted, and the next
                            // run tries again because no ledger row was written.
                            await tx.RollbackAsync();
                            throw;
                        }
                    }
                }
                catch { }

                // app_language and ui_label must both exist before ui_label_translation is
                // created, because its two foreign keys reference them.
                await EnsureTableAsync(conn, "app_language", @"CREATE TABLE `app_language` (
  `Dil_Kodu` varchar(10) COLLATE utf8_bin NOT NULL,
  `Dil_Ad` varchar(100) COLLATE utf8_bin NOT NULL,
  `Dil_En` varchar(100) COLLATE utf8_bin NOT NULL,
  `Bayrak_Kodu` varchar(10) COLLATE utf8_bin DEFAULT NULL,
  `Sagdan_Sola` tinyint(1) NOT NULL DEFAULT '0',
  `Sira` int(11) NOT NULL DEFAULT '0',
  `Aktif` tinyint(1) NOT NULL DEFAULT '1',
  `atTime` datetime NOT NULL,
  PRIMARY KEY (`Dil_Kodu`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8 COLLATE=utf8_bin;");

                await EnsureTableAsync(conn, "ui_label", @"CREATE TABLE `ui_label` (
  `Label_Key` varchar(150) COLLATE utf8_bin NOT NULL,
  `Alan` varchar(50) COLLATE utf8_bin NOT NULL DEFAULT 'client',
  `Grup` varchar(50) COLLATE utf8_bin NOT NULL DEFAULT '',
  `Bilesen` varchar(100) COLLATE utf8_bin NOT NULL DEFAULT '',
  `Aciklama` varchar(500) COLLATE utf8_bin NOT NULL DEFAULT '',
  `Varsayilan_Dil_Kodu` varchar(10) COLLATE utf8_bin NOT NULL DEFAULT 'TR',
  `Varsayilan_Metin` text COLLATE utf8_bin NOT NULL,
  `Guncelleme_Zamani` datetime NOT NULL,
  PRIMARY KEY (`Label_Key`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8 COLLATE=utf8_bin;");

                await EnsureTableAsync(conn, "ui_label_translation", @"CREATE TABLE `ui_label_translation` (
  `Label_Key` varchar(150) COLLATE utf8_bin NOT NULL,
  `Dil_Kodu` varchar(10) COLLATE utf8_bin NOT NULL,
  `Metin` text COLLATE utf8_bin NOT NULL,
  `Ai_Uretim` tinyint(1) NOT NULL DEFAULT '0',
  `Guncelleme_Zamani` datetime NOT NULL,
  PRIMARY KEY (`Label_Key`,`Dil_Kodu`),
  KEY `IX_ui_label_translation_dil` (`Dil_Kodu`),
  CONSTRAINT `FK_ui_label_translation_label` FOREIGN KEY (`Label_Key`) REFERENCES `ui_label` (`Label_Key`) ON DELETE CASCADE ON UPDATE CASCADE,
  CONSTRAINT `FK_ui_label_translation_language` FOREIGN KEY (`Dil_Kodu`) REFERENCES `app_language` (`Dil_Kodu`) ON DELETE CASCADE ON UPDATE CASCADE
) ENGINE=InnoDB DEFAULT CHARSET=utf8 COLLATE=utf8_bin;");

                // Retypes Dil_Kodu to VARCHAR(10) with default 'TR' on every run. The UPDATE below
                // then folds stored codes into the supported set.
                migrationCmd = new MySqlCommand(@"ALTER TABLE program
MODIFY COLUMN Dil_Kodu VARCHAR(10) COLLATE utf8_bin NOT NULL DEFAULT 'TR';", conn);
                try { await migrationCmd.ExecuteNonQueryAsync(); } finally { await migrationCmd.DisposeAsync(); }

                // Trims and upper-cases each code and keeps it only if it is one of the sixteen
                // listed; anything else becomes 'TR'. Examples: ' en' becomes 'EN', 'xx' becomes
                // 'TR', and NULL becomes 'TR' through the COALESCE.
                migrationCmd = new MySqlCommand(@"UPDATE program
SET Dil_Kodu = CASE
        WHEN UPPER(TRIM(COALESCE(Dil_Kodu, 'TR'))) IN ('TR','EN','DE','RU','EL','ES','IT','FR','BG','AR','PT','RO','SK','ID','MS','TH')
            THEN UPPER(TRIM(COALESCE(Dil_Kodu, 'TR')))
        ELSE 'TR'
    END;", conn);
                try { await migrationCmd.ExecuteNonQueryAsync(); } finally { await migrationCmd.DisposeAsync(); }

                // Removes w_dil whether it exists as a view or as a table, before the view is
                // recreated below.
                migrationCmd = new MySqlCommand(@"DROP VIEW IF EXISTS `w_dil`;", conn);
                try { await migrationCmd.ExecuteNonQueryAsync(); } finally { await migrationCmd.DisposeAsync(); }
                migrationCmd = new MySqlCommand(@"DROP TABLE IF EXISTS `w_dil`;", conn);
                try { await migrationCmd.ExecuteNonQueryAsync(); } finally { await migrationCmd.DisposeAsync(); }
                // Exposes active languages with Dil_Kodu renamed to Dil_Kod, ordered by Sira and
                // then code, for readers that query w_dil and its Dil_Kod column.
                var createViewCommand = new MySqlCommand(@"CREATE OR REPLACE ALGORITHM=UNDEFINED SQL SECURITY DEFINER VIEW `w_dil` AS
SELECT Dil_Kodu AS Dil_Kod,
       Dil_Ad,
       Dil_En
FROM app_language
WHERE Aktif = 1
ORDER BY Sira, Dil_Kodu;", conn);
                try { await createViewCommand.ExecuteNonQueryAsync(); } finally { await createViewCommand.DisposeAsync(); }
            }
        }

        /// <summary>
        /// Creates the tables for one delivery platform's webhook events, orders, order items and
        /// product mappings. Each table is created only if absent, so edits to these CREATE texts
        /// do not reach databases that already have the table.
        /// </summary>
        public static async Task EnsureYemeksepetiSchemaAsync()
        {
            using (var conn = GetConnection())
            {
                await conn.OpenAsync();

                // The unique key on Payload_Hash lets a payload be stored only once, so inserting
                // a repeated webhook body fails on that key. Durum starts as 'Queued'.
                await EnsureTableAsync(conn, "yemeksepeti_webhook_event", @"CREATE TABLE `yemeksepeti_webhook_event` (
  `Yemeksepeti_Webhook_Event_UUID` char(36) COLLATE utf8_bin NOT NULL,
  `Order_Id` varchar(64) COLLATE utf8_bin NOT NULL,
  `Order_Code` varchar(64) COLLATE utf8_bin DEFAULT NULL,
  `External_Order_Id` varchar(128) COLLATE utf8_bin DEFAULT NULL,
  `Status` varchar(40) COLLATE utf8_bin NOT NULL,
  `Webhook_Status` varchar(40) COLLATE utf8_bin DEFAULT NULL,
  `Sys_Updated_At` datetime DEFAULT NULL,
  `Payload_Hash` char(64) COLLATE utf8_bin NOT NULL,
  `Raw_Payload` longtext COLLATE utf8_bin NOT NULL,
  `Durum` varchar(20) COLLATE utf8_bin NOT NULL DEFAULT 'Queued',
  `Hata_Mesaji` varchar(1000) COLLATE utf8_bin DEFAULT NULL,
  `Ilk_Alinma_Zamani` datetime NOT NULL,
  `Guncelleme_Zamani` datetime NOT NULL,
  `Tamamlanma_Zamani` datetime DEFAULT NULL,
  PRIMARY KEY (`Yemeksepeti_Webhook_Event_UUID`),
  UNIQUE KEY `UX_yemeksepeti_webhook_payload_hash` (`Payload_Hash`),
  KEY `IX_yemeksepeti_webhook_order` (`Order_Id`,`Sys_Updated_At`),
  KEY `IX_yemeksepeti_webhook_durum` (`Durum`,`Ilk_Alinma_Zamani`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8 COLLATE=utf8_bin;");

                // An external order is unique per Chain_Id, Vendor_Id and Order_Id. The first two
                // default to '' rather than NULL, and because MySQL unique keys do not compare
                // rows containing NULL, this keeps the key enforced when they are unknown.
                await EnsureTableAsync(conn, "yemeksepeti_siparis", @"CREATE TABLE `yemeksepeti_siparis` (
  `Yemeksepeti_Siparis_UUID` char(36) COLLATE utf8_bin NOT NULL,
  `Chain_Id` varchar(64) COLLATE utf8_bin NOT NULL DEFAULT '',
  `Vendor_Id` varchar(64) COLLATE utf8_bin NOT NULL DEFAULT '',
  `Store_Id` varchar(64) COLLATE utf8_bin DEFAULT NULL,
  `External_Partner_Config_Id` varchar(64) COLLATE utf8_bin DEFAULT NULL,
  `Order_Id` varchar(64) COLLATE utf8_bin NOT NULL,
  `External_Order_Id` varchar(128) COLLATE utf8_bin DEFAULT NULL,
  `Order_Code` varchar(64) COLLATE utf8_bin DEFAULT NULL,
  `Local_Siparis_UUID` char(36) COLLATE utf8_bin DEFAULT NULL,
  `Local_Masa_UUID` char(36) COLLATE utf8_bin DEFAULT NULL,
  `Import_Durumu` varchar(20) COLLATE utf8_bin NOT NULL DEFAULT 'NotImported',
  `Imported_At` datetime DEFAULT NULL,
  `Last_Import_Error` varchar(1000) COLLATE utf8_bin DEFAULT NULL,
  `Order_Type` varchar(20) COLLATE utf8_bin NOT NULL DEFAULT '',
  `Transport_Type` varchar(30) COLLATE utf8_bin DEFAULT NULL,
  `Status` varchar(40) COLLATE utf8_bin NOT NULL DEFAULT '',
  `Webhook_Status` varchar(40) COLLATE utf8_bin DEFAULT NULL,
  `Is_Preorder` tinyint(1) NOT NULL DEFAULT '0',
  `Promised_For` datetime DEFAULT NULL,
  `Accepted_For` datetime DEFAULT NULL,
  `Comment_Text` text COLLATE utf8_bin DEFAULT NULL,
  `Payment_Type` varchar(30) COLLATE utf8_bin DEFAULT NULL,
  `Order_Total` decimal(18,2) NOT NULL DEFAULT '0.00',
  `Sub_Total` decimal(18,2) DEFAULT NULL,
  `Total_Taxes` decimal(18,2) DEFAULT NULL,
  `Discount_Total` decimal(18,2) DEFAULT NULL,
  `Customer_Json` longtext COLLATE utf8_bin DEFAULT NULL,
  `Client_Json` longtext COLLATE utf8_bin DEFAULT NULL,
  `Cancellation_Json` longtext COLLATE utf8_bin DEFAULT NULL,
  `Last_Payload_Json` longtext COLLATE utf8_bin NOT NULL,
  `Last_Webhook_At` datetime NOT NULL,
  `Olusturma_Zamani` datetime NOT NULL,
  `Guncelleme_Zamani` datetime NOT NULL,
  PRIMARY KEY (`Yemeksepeti_Siparis_UUID`),
  UNIQUE KEY `UX_yemeksepeti_siparis_order` (`Chain_Id`,`Vendor_Id`,`Order_Id`),
  KEY `IX_yemeksepeti_siparis_status` (`Status`,`Last_Webhook_At`),
  KEY `IX_yemeksepeti_siparis_order_code` (`Order_Code`),
  KEY `IX_yemeksepeti_siparis_local_siparis` (`Local_Siparis_UUID`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8 COLLATE=utf8_bin;");

                // Items are unique per stored order and Item_Id, and are deleted with their order
                // through the cascading foreign key.
                await EnsureTableAsync(conn, "yemeksepeti_siparis_kalem", @"CREATE TABLE `yemeksepeti_siparis_kalem` (
  `Yemeksepeti_Siparis_Kalem_UUID` char(36) COLLATE utf8_bin NOT NULL,
  `Yemeksepeti_Siparis_UUID` char(36) COLLATE utf8_bin NOT NULL,
  `Order_Id` varchar(64) COLLATE utf8_bin NOT NULL,
  `Item_Id` varchar(64) COLLATE utf8_bin NOT NULL,
  `Replaced_Item_Id` varchar(64) COLLATE utf8_bin DEFAULT NULL,
  `Sku` varchar(64) COLLATE utf8_bin DEFAULT NULL,
  `Urun_UUID` char(36) COLLATE utf8_bin DEFAULT NULL,
  `Local_Siparis_Detay_UUID` char(36) COLLATE utf8_bin DEFAULT NULL,
  `Urun_Adi` varchar(255) COLLATE utf8_bin NOT NULL,
  `Durum` varchar(30) COLLATE utf8_bin NOT NULL DEFAULT '',
  `Instructions` text COLLATE utf8_bin DEFAULT NULL,
  `Miktar` decimal(10,3) NOT NULL DEFAULT '0.000',
  `Birim_Fiyat` decimal(18,2) NOT NULL DEFAULT '0.00',
  `Tutar` decimal(18,2) NOT NULL DEFAULT '0.00',
  `Pricing_Json` longtext COLLATE utf8_bin NOT NULL,
  `Original_Pricing_Json` longtext COLLATE utf8_bin DEFAULT NULL,
  `Promotion_Json` longtext COLLATE utf8_bin DEFAULT NULL,
  `Barcode_Json` longtext COLLATE utf8_bin DEFAULT NULL,
  `Olusturma_Zamani` datetime NOT NULL,
  `Guncelleme_Zamani` datetime NOT NULL,
  PRIMARY KEY (`Yemeksepeti_Siparis_Kalem_UUID`),
  UNIQUE KEY `UX_yemeksepeti_siparis_kalem_item` (`Yemeksepeti_Siparis_UUID`,`Item_Id`),
  KEY `IX_yemeksepeti_siparis_kalem_local_detay` (`Local_Siparis_Detay_UUID`),
  KEY `IX_yemeksepeti_siparis_kalem_sku` (`Sku`),
  KEY `IX_yemeksepeti_siparis_kalem_durum` (`Durum`,`Guncelleme_Zamani`),
  CONSTRAINT `FK_yemeksepeti_siparis_kalem_siparis` FOREIGN KEY (`Yemeksepeti_Siparis_UUID`) REFERENCES `yemeksepeti_siparis` (`Yemeksepeti_Siparis_UUID`) ON DELETE CASCADE ON UPDATE CASCADE
) ENGINE=InnoDB DEFAULT CHARSET=utf8 COLLATE=utf8_bin;");

                // Maps an external SKU to a local product, unique per Chain_Id, Vendor_Id and Sku.
                // The foreign key to urun refuses deletion of a mapped product and cascades
                // changes to its UUID.
                await EnsureTableAsync(conn, "yemeksepeti_urun_esleme", @"CREATE TABLE `yemeksepeti_urun_esleme` (
  `Yemeksepeti_Urun_Esleme_UUID` char(36) COLLATE utf8_bin NOT NULL,
  `Chain_Id` varchar(64) COLLATE utf8_bin NOT NULL DEFAULT '',
  `Vendor_Id` varchar(64) COLLATE utf8_bin NOT NULL DEFAULT '',
  `Store_Id` varchar(64) COLLATE utf8_bin DEFAULT NULL,
  `Sku` varchar(64) COLLATE utf8_bin NOT NULL,
  `Barcode` varchar(64) COLLATE utf8_bin DEFAULT NULL,
  `Yemeksepeti_Urun_Adi` varchar(255) COLLATE utf8_bin DEFAULT NULL,
  `Urun_UUID` char(36) COLLATE utf8_bin NOT NULL,
  `Esleme_Tipi` varchar(20) COLLATE utf8_bin NOT NULL DEFAULT 'Manual',
  `Aktif` tinyint(1) NOT NULL DEFAULT '1',
  `Son_Dogrulama_Zamani` datetime DEFAULT NULL,
  `Notlar` text COLLATE utf8_bin DEFAULT NULL,
  `Olusturma_Zamani` datetime NOT NULL,
  `Guncelleme_Zamani` datetime NOT NULL,
  PRIMARY KEY (`Yemeksepeti_Urun_Esleme_UUID`),
  UNIQUE KEY `UX_yemeksepeti_urun_esleme_sku` (`Chain_Id`,`Vendor_Id`,`Sku`),
  KEY `IX_yemeksepeti_urun_esleme_urun` (`Urun_UUID`),
  KEY `IX_yemeksepeti_urun_esleme_barcode` (`Barcode`),
  CONSTRAINT `FK_yemeksepeti_urun_esleme_urun` FOREIGN KEY (`Urun_UUID`) REFERENCES `urun` (`Urun_UUID`) ON UPDATE CASCADE
) ENGINE=InnoDB DEFAULT CHARSET=utf8 COLLATE=utf8_bin;");
            }
        }

        /// <summary>
        /// Creates the sync-state, order and order-item tables for a second delivery platform. Each
        /// table is created only when absent.
        /// </summary>
        public static async Task EnsureTrendyolGoSchemaAsync()
        {
            using (var conn = GetConnection())
            {
                await conn.OpenAsync();

                // Holds one row per Service_Key. The cursor is a nullable bigint, so an absent
                // cursor is stored as NULL rather than 0.
                await EnsureTableAsync(conn, "trendyolgo_sync_state", @"CREATE TABLE `trendyolgo_sync_state` (
  `Service_Key` varchar(32) COLLATE utf8_bin NOT NULL,
  `Cursor_Package_Modification_Ms` bigint DEFAULT NULL,
  `Last_Attempt_At` datetime DEFAULT NULL,
  `Last_Success_At` datetime DEFAULT NULL,
  `Last_Error` varchar(1000) COLLATE utf8_bin DEFAULT NULL,
  `Last_Package_Summary_Count` int NOT NULL DEFAULT '0',
  `Last_Package_Detail_Count` int NOT NULL DEFAULT '0',
  `Updated_At` datetime NOT NULL,
  PRIMARY KEY (`Service_Key`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8 COLLATE=utf8_bin;");

                // A package is unique per Supplier_Id and Package_Id. Supplier_Id defaults to ''
                // rather than NULL, so the unique key still applies. Epoch-millisecond times are
                // stored as bigint.
                await EnsureTableAsync(conn, "trendyolgo_yemek_siparis", @"CREATE TABLE `trendyolgo_yemek_siparis` (
  `TrendyolGo_Yemek_Siparis_UUID` char(36) COLLATE utf8_bin NOT NULL,
  `Supplier_Id` varchar(64) COLLATE utf8_bin NOT NULL DEFAULT '',
  `Store_Id` varchar(64) COLLATE utf8_bin DEFAULT NULL,
  `Package_Id` varchar(64) COLLATE utf8_bin NOT NULL,
  `Order_Id` varchar(64) COLLATE utf8_bin DEFAULT NULL,
  `Order_Number` varchar(64) COLLATE utf8_bin DEFAULT NULL,
  `Order_Code` varchar(64) COLLATE utf8_bin DEFAULT NULL,
  `Local_Siparis_UUID` char(36) COLLATE utf8_bin DEFAULT NULL,
  `Local_Masa_UUID` char(36) COLLATE utf8_bin DEFAULT NULL,
  `Import_Durumu` varchar(20) COLLATE utf8_bin NOT NULL DEFAULT 'NotImported',
  `Imported_At` datetime DEFAULT NULL,
  `Last_Import_Error` varchar(1000) COLLATE utf8_bin DEFAULT NULL,
  `Package_Status` varchar(40) COLLATE utf8_bin NOT NULL DEFAULT '',
  `Delivery_Type` varchar(20) COLLATE utf8_bin DEFAULT NULL,
  `Store_Pickup_Selected` tinyint(1) NOT NULL DEFAULT '0',
  `Preparation_Time` int DEFAULT NULL,
  `Total_Price` decimal(18,2) NOT NULL DEFAULT '0.00',
  `Call_Center_Phone` varchar(50) COLLATE utf8_bin DEFAULT NULL,
  `Customer_Note` text COLLATE utf8_bin DEFAULT NULL,
  `Payment_Type` varchar(30) COLLATE utf8_bin DEFAULT NULL,
  `Customer_Json` longtext COLLATE utf8_bin DEFAULT NULL,
  `Address_Json` longtext COLLATE utf8_bin DEFAULT NULL,
  `Payment_Json` longtext COLLATE utf8_bin DEFAULT NULL,
  `Cancel_Json` longtext COLLATE utf8_bin DEFAULT NULL,
  `Last_Payload_Json` longtext COLLATE utf8_bin NOT NULL,
  `Eta_Text` varchar(64) COLLATE utf8_bin DEFAULT NULL,
  `Is_Courier_Nearby` tinyint(1) NOT NULL DEFAULT '0',
  `Pickup_Eta_State` varchar(20) COLLATE utf8_bin DEFAULT NULL,
  `Estimated_Pickup_Time_Min` bigint DEFAULT NULL,
  `Estimated_Pickup_Time_Max` bigint DEFAULT NULL,
  `Package_Creation_Epoch_Ms` bigint DEFAULT NULL,
  `Package_Modification_Epoch_Ms` bigint DEFAULT NULL,
  `Last_Modified_Epoch_Ms` bigint DEFAULT NULL,
  `Last_Pull_At` datetime NOT NULL,
  `Olusturma_Zamani` datetime NOT NULL,
  `Guncelleme_Zamani` datetime NOT NULL,
  PRIMARY KEY (`TrendyolGo_Yemek_Siparis_UUID`),
  UNIQUE KEY `UX_trendyolgo_yemek_siparis_package` (`Supplier_Id`,`Package_Id`),
  KEY `IX_trendyolgo_yemek_siparis_status` (`Package_Status`,`Package_Modification_Epoch_Ms`),
  KEY `IX_trendyolgo_yemek_siparis_order_number` (`Order_Number`),
  KEY `IX_trendyolgo_yemek_siparis_local_siparis` (`Local_Siparis_UUID`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8 COLLATE=utf8_bin;");

                // Items are unique per stored order by Kalem_Anahtar, and are deleted with their
                // order through the cascading foreign key.
                await EnsureTableAsync(conn, "trendyolgo_yemek_siparis_kalem", @"CREATE TABLE `trendyolgo_yemek_siparis_kalem` (
  `TrendyolGo_Yemek_Siparis_Kalem_UUID` char(36) COLLATE utf8_bin NOT NULL,
  `TrendyolGo_Yemek_Siparis_UUID` char(36) COLLATE utf8_bin NOT NULL,
  `Package_Id` varchar(64) COLLATE utf8_bin NOT NULL,
  `Kalem_Anahtar` varchar(128) COLLATE utf8_bin NOT NULL,
  `Package_Item_Id` varchar(64) COLLATE utf8_bin DEFAULT NULL,
  `Line_Item_Id` varchar(64) COLLATE utf8_bin DEFAULT NULL,
  `Product_Id` varchar(64) COLLATE utf8_bin DEFAULT NULL,
  `Urun_UUID` char(36) COLLATE utf8_bin DEFAULT NULL,
  `Local_Siparis_Detay_UUID` char(36) COLLATE utf8_bin DEFAULT NULL,
  `Urun_Adi` varchar(255) COLLATE utf8_bin NOT NULL,
  `Aciklama` text COLLATE utf8_bin DEFAULT NULL,
  `Durum` varchar(30) COLLATE utf8_bin NOT NULL DEFAULT 'Active',
  `Miktar` decimal(10,3) NOT NULL DEFAULT '1.000',
  `Birim_Fiyat` decimal(18,2) NOT NULL DEFAULT '0.00',
  `Tutar` decimal(18,2) NOT NULL DEFAULT '0.00',
  `Promotion_Json` longtext COLLATE utf8_bin DEFAULT NULL,
  `Coupon_Json` longtext COLLATE utf8_bin DEFAULT NULL,
  `Modifier_Json` longtext COLLATE utf8_bin DEFAULT NULL,
  `Extra_Ingredients_Json` longtext COLLATE utf8_bin DEFAULT NULL,
  `Removed_Ingredients_Json` longtext COLLATE utf8_bin DEFAULT NULL,
  `Raw_Item_Json` longtext COLLATE utf8_bin NOT NULL,
  `Olusturma_Zamani` datetime NOT NULL,
  `Guncelleme_Zamani` datetime NOT NULL,
  PRIMARY KEY (`TrendyolGo_Yemek_Siparis_Kalem_UUID`),
  UNIQUE KEY `UX_trendyolgo_yemek_siparis_kalem_key` (`TrendyolGo_Yemek_Siparis_UUID`,`Kalem_Anahtar`),
  KEY `IX_trendyolgo_yemek_siparis_kalem_local_detay` (`Local_Siparis_Detay_UUID`),
  KEY `IX_trendyolgo_yemek_siparis_kalem_product` (`Product_Id`),
  KEY `IX_trendyolgo_yemek_siparis_kalem_durum` (`Durum`,`Guncelleme_Zamani`),
  CONSTRAINT `FK_trendyolgo_yemek_siparis_kalem_siparis` FOREIGN KEY (`TrendyolGo_Yemek_Siparis_UUID`) REFERENCES `trendyolgo_yemek_siparis` (`TrendyolGo_Yemek_Siparis_UUID`) ON DELETE CASCADE ON UPDATE CASCADE
) ENGINE=InnoDB DEFAULT CHARSET=utf8 COLLATE=utf8_bin;");
            }
        }

        /// <summary>
        /// Creates the sync-state, order and item tables for a third delivery platform. Each table
        /// is created only when absent.
        /// </summary>
        public static async Task EnsureGetirSchemaAsync()
        {
            using (var conn = GetConnection())
            {
                await conn.OpenAsync();

                await EnsureTableAsync(conn, "getir_sync_state", @"CREATE TABLE `getir_sync_state` (
  `Service_Key` varchar(32) COLLATE utf8_bin NOT NULL,
  `Last_Attempt_At` datetime DEFAULT NULL,
  `Last_Success_At` datetime DEFAULT NULL,
  `Last_Error` varchar(1000) COLLATE utf8_bin DEFAULT NULL,
  `Last_Order_Count` int NOT NULL DEFAULT '0',
  `Updated_At` datetime NOT NULL,
  PRIMARY KEY (`Service_Key`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8 COLLATE=utf8_bin;");

                // Orders are unique by Order_Id alone. Order_Status, Payment_Method and
                // Delivery_Type are stored as integers, and Checkout_Date is stored as text.
                await EnsureTableAsync(conn, "getir_yemek_siparis", @"CREATE TABLE `getir_yemek_siparis` (
  `Getir_Yemek_Siparis_UUID` char(36) COLLATE utf8_bin NOT NULL,
  `Order_Id` varchar(64) COLLATE utf8_bin NOT NULL,
  `Confirmation_Id` varchar(64) COLLATE utf8_bin DEFAULT NULL,
  `Order_Status` int DEFAULT NULL,
  `Is_Scheduled` tinyint(1) NOT NULL DEFAULT '0',
  `Client_Name` varchar(255) COLLATE utf8_bin DEFAULT NULL,
  `Client_Phone` varchar(50) COLLATE utf8_bin DEFAULT NULL,
  `Client_Note` text COLLATE utf8_bin DEFAULT NULL,
  `Total_Price` decimal(18,2) NOT NULL DEFAULT '0.00',
  `Total_Discounted_Price` decimal(18,2) NOT NULL DEFAULT '0.00',
  `Payment_Method` int DEFAULT NULL,
  `Delivery_Type` int DEFAULT NULL,
  `Checkout_Date` varchar(40) COLLATE utf8_bin DEFAULT NULL,
  `Client_Json` longtext COLLATE utf8_bin DEFAULT NULL,
  `Address_Json` longtext COLLATE utf8_bin DEFAULT NULL,
  `Courier_Json` longtext COLLATE utf8_bin DEFAULT NULL,
  `Last_Payload_Json` longtext COLLATE utf8_bin NOT NULL,
  `Local_Siparis_UUID` char(36) COLLATE utf8_bin DEFAULT NULL,
  `Import_Durumu` varchar(20) COLLATE utf8_bin NOT NULL DEFAULT 'NotImported',
  `Imported_At` datetime DEFAULT NULL,
  `Last_Import_Error` varchar(1000) COLLATE utf8_bin DEFAULT NULL,
  `Last_Pull_At` datetime NOT NULL,
  `Olusturma_Zamani` datetime NOT NULL,
  `Guncelleme_Zamani` datetime NOT NULL,
  PRIMARY KEY (`Getir_Yemek_Siparis_UUID`),
  UNIQUE KEY `UX_getir_yemek_siparis_order` (`Order_Id`),
  KEY `IX_getir_yemek_siparis_status` (`Order_Status`,`Guncelleme_Zamani`),
  KEY `IX_getir_yemek_siparis_local_siparis` (`Local_Siparis_UUID`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8 COLLATE=utf8_bin;");

                // Uses the same per-order Kalem_Anahtar uniqueness and cascading delete as the
                // item table of the previous platform.
                await EnsureTableAsync(conn, "getir_yemek_siparis_kalem", @"CREATE TABLE `getir_yemek_siparis_kalem` (
  `Getir_Yemek_Siparis_Kalem_UUID` char(36) COLLATE utf8_bin NOT NULL,
  `Getir_Yemek_Siparis_UUID` char(36) COLLATE utf8_bin NOT NULL,
  `Order_Id` varchar(64) COLLATE utf8_bin NOT NULL,
  `Kalem_Anahtar` varchar(128) COLLATE utf8_bin NOT NULL,
  `Line_Item_Id` varchar(64) COLLATE utf8_bin DEFAULT NULL,
  `Product_Id` varchar(64) COLLATE utf8_bin DEFAULT NULL,
  `Chain_Product_Id` varchar(64) COLLATE utf8_bin DEFAULT NULL,
  `Urun_UUID` char(36) COLLATE utf8_bin DEFAULT NULL,
  `Local_Siparis_Detay_UUID` char(36) COLLATE utf8_bin DEFAULT NULL,
  `Urun_Adi` varchar(255) COLLATE utf8_bin NOT NULL,
  `Aciklama` text COLLATE utf8_bin DEFAULT NULL,
  `Miktar` decimal(10,3) NOT NULL DEFAULT '1.000',
  `Birim_Fiyat` decimal(18,2) NOT NULL DEFAULT '0.00',
  `Tutar` decimal(18,2) NOT NULL DEFAULT '0.00',
  `Option_Categories_Json` longtext COLLATE utf8_bin DEFAULT NULL,
  `Raw_Item_Json` longtext COLLATE utf8_bin NOT NULL,
  `Olusturma_Zamani` datetime NOT NULL,
  `Guncelleme_Zamani` datetime NOT NULL,
  PRIMARY KEY (`Getir_Yemek_Siparis_Kalem_UUID`),
  UNIQUE KEY `UX_getir_yemek_siparis_kalem_key` (`Getir_Yemek_Siparis_UUID`,`Kalem_Anahtar`),
  KEY `IX_getir_yemek_siparis_kalem_product` (`Product_Id`),
  CONSTRAINT `FK_getir_yemek_siparis_kalem_siparis` FOREIGN KEY (`Getir_Yemek_Siparis_UUID`) REFERENCES `getir_yemek_siparis` (`Getir_Yemek_Siparis_UUID`) ON DELETE CASCADE ON UPDATE CASCADE
) ENGINE=InnoDB DEFAULT CHARSET=utf8 COLLATE=utf8_bin;");
            }
        }

        /// <summary>
        /// The using declaration disposes the connection when the method returns. The single
        /// summary table is keyed by Summary_Key.
        /// </summary>
        public static async Task EnsureLicenseRuntimeSchemaAsync()
        {
            using var conn = GetConnection();
            await conn.OpenAsync();

            await EnsureTableAsync(conn, "license_runtime_info", @"CREATE TABLE `license_runtime_info` (
  `Summary_Key` varchar(32) COLLATE utf8_bin NOT NULL,
  `Install_Mode` varchar(32) COLLATE utf8_bin NOT NULL DEFAULT 'full',
  `License_Scope` varchar(16) COLLATE utf8_bin NOT NULL DEFAULT 'main',
  `Main_License_ID` int(11) DEFAULT NULL,
  `Main_License_Expires_At` date DEFAULT NULL,
  `License_Expires_At` date DEFAULT NULL,
  `Plan_Kodu` varchar(50) COLLATE utf8_bin DEFAULT NULL,
  `Client_License_ID` int(11) DEFAULT NULL,
  `Client_License_Key` varchar(64) COLLATE utf8_bin DEFAULT NULL,
  `Client_License_Active` tinyint(1) NOT NULL DEFAULT '0',
  `Updated_At` datetime NOT NULL DEFAULT current_timestamp(),
  PRIMARY KEY (`Summary_Key`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8 COLLATE=utf8_bin;");
        }


        /// <summary>
        /// Creates the kiosk settings, daily queue-number and product-image tables, adds two order
        /// columns, and seeds the settings row. The seed must come last because it needs kiosk_ayar
        /// to exist.
        /// </summary>
        public static async Task EnsureKioskSchemaAsync()
        {
            using var conn = GetConnection();
            await conn.OpenAsync();

            await EnsureTableAsync(conn, "kiosk_ayar", @"CREATE TABLE `kiosk_ayar` (
  `Ayar_Key` varchar(32) COLLATE utf8_bin NOT NULL DEFAULT 'default',
  `Aktif` tinyint(1) NOT NULL DEFAULT '0',
  `Pos_UUID` varchar(64) COLLATE utf8_bin DEFAULT NULL,
  `Masa_Mekan_UUID` varchar(64) COLLATE utf8_bin DEFAULT NULL,
  `Cikis_Pin` varchar(16) COLLATE utf8_bin NOT NULL DEFAULT '1234',
  `Bosta_Kalma_Saniye` int(11) NOT NULL DEFAULT '90',
  `Odeme_Bekleme_Saniye` int(11) NOT NULL DEFAULT '120',
  `Dil_Secimi_Goster` tinyint(1) NOT NULL DEFAULT '1',
  `Diller` text COLLATE utf8_bin DEFAULT NULL,
  `Hazir_Notlar` text COLLATE utf8_bin DEFAULT NULL,
  `Sira_Fisi_Yazici_UUID` varchar(64) COLLATE utf8_bin DEFAULT NULL,
  `Kiosk_Kullanici_Adi` varchar(64) COLLATE utf8_bin NOT NULL DEFAULT 'KIOSK',
  `Updated_At` datetime NOT NULL DEFAULT current_timestamp(),
  PRIMARY KEY (`Ayar_Key`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8 COLLATE=utf8_bin;");

            // Holds one row per calendar date with the last number issued that day, so the numbers
            // are counted separately for each date.
            await EnsureTableAsync(conn, "kiosk_sira_no", @"CREATE TABLE `kiosk_sira_no` (
  `Tarih` date NOT NULL,
  `Son_No` int(11) NOT NULL DEFAULT '0',
  PRIMARY KEY (`Tarih`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8 COLLATE=utf8_bin;");

            await EnsureTableAsync(conn, "kiosk_urun_gorsel", @"CREATE TABLE `kiosk_urun_gorsel` (
  `Urun_UUID` varchar(64) COLLATE utf8_bin NOT NULL,
  `Kaynak_Url` varchar(512) COLLATE utf8_bin DEFAULT NULL,
  `Dosya_Adi` varchar(255) COLLATE utf8_bin DEFAULT NULL,
  `Indirildi_At` datetime DEFAULT NULL,
  PRIMARY KEY (`Urun_UUID`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8 COLLATE=utf8_bin;");

            // Without an AFTER clause, Kanal and Kiosk_Sira_No are appended at the end of siparis.
            // Both columns are nullable.
            await EnsureColumnAsync(conn, "siparis", "Kanal", "varchar(16) DEFAULT NULL");
            await EnsureColumnAsync(conn, "siparis", "Kiosk_Sira_No", "int(11) DEFAULT NULL");

            // INSERT IGNORE adds the 'default' settings row, filled with column defaults, only
            // when it is missing. An existing row keeps the values it holds.
            await using var seed = new MySqlCommand("INSERT IGNORE INTO `kiosk_ayar` (`Ayar_Key`) VALUES ('default');", conn);
            await seed.ExecuteNonQueryAsync();
        }

        /// <summary>
        /// Runs createSql only when information_schema lists no table or view of that name in the
        /// current database. An existing table is never compared with createSql or altered to match
        /// it, so column changes for installed databases also need EnsureColumnAsync or
        /// EnsureColumnTypeAsync.
        /// </summary>
        private static async Task EnsureTableAsync(MySqlConnection conn, string tableName, string createSql)
        {
            await using var existsCommand = new MySqlCommand(@"SELECT COUNT(*)
FROM information_schema.TABLES
WHERE TABLE_SCHEMA = DATABASE()
  AND TABLE_NAME = @tableName;", conn);
            existsCommand.Parameters.AddWithValue("@tableName", tableName);

            var exists = Convert.ToInt32(await existsCommand.ExecuteScalarAsync()) > 0;
            if (!exists)
            {
                await using var createCommand = new MySqlCommand(createSql, conn);
                await createCommand.ExecuteNonQueryAsync();
            }
        }

        /// <summary>
        /// Retypes a column to columnDefinition when it is not a VARCHAR or is shorter than 50
        /// characters. An ENUM or a VARCHAR(30) is altered; a VARCHAR(100) is left alone. A missing
        /// column yields no row and nothing happens, so this never creates a column. The
        /// 50-character threshold is fixed here, whatever columnDefinition says.
        /// </summary>
        private static async Task EnsureColumnTypeAsync(MySqlConnection conn, string tableName, string columnName, string columnDefinition)
        {
            // IFNULL maps a NULL CHARACTER_MAXIMUM_LENGTH, as numeric types have, to 0. GetInt64
            // therefore never reads NULL, and such columns count as too short.
            await using var columnTypeCommand = new MySqlCommand(@"SELECT DATA_TYPE, IFNULL(CHARACTER_MAXIMUM_LENGTH, 0)
FROM information_schema.COLUMNS
WHERE TABLE_SCHEMA = DATABASE()
  AND TABLE_NAME = @tableName
  AND COLUMN_NAME = @columnName
LIMIT 1;", conn);

            columnTypeCommand.Parameters.AddWithValue("@tableName", tableName);
            columnTypeCommand.Parameters.AddWithValue("@columnName", columnName);

            await using (var reader = await columnTypeCommand.ExecuteReaderAsync())
            {
                if (await reader.ReadAsync())
                {
                    var dataType = reader.GetString(0);
                    var length = reader.GetInt64(1);

                    // Role artik serbest metin; enum tabanli veri buyukse kolonu yumusat
                    if (!string.Equals(dataType, "varchar", StringComparison.OrdinalIgnoreCase) || length < 50)
                    {
                        // The reader is closed before the ALTER because the connection cannot run
                        // another command while a reader is open on it.
                        await reader.DisposeAsync();

                        await using var alterCommand = new MySqlCommand(
                            $"ALTER TABLE `{tableName}` MODIFY COLUMN `{columnName}` {columnDefinition};", conn);
                        await alterCommand.ExecuteNonQueryAsync();
                    }
                }
            }
        }

        /// <summary>
        /// Retypes a column to columnDefinition unless its DATA_TYPE is enum and its full
        /// COLUMN_TYPE equals expectedColumnType, ignoring case. The whole text is compared, so a
        /// different member order such as enum('COM','IP','Windows'), or an extra member, causes
        /// the ALTER. A missing column yields no row and stays absent.
        /// </summary>
        private static async Task EnsureEnumColumnTypeAsync(
            MySqlConnection conn,
            string tableName,
            string columnName,
            string columnDefinition,
            string expectedColumnType)
        {
            await using var columnTypeCommand = new MySqlCommand(@"SELECT DATA_TYPE, COLUMN_TYPE
FROM information_schema.COLUMNS
WHERE TABLE_SCHEMA = DATABASE()
  AND TABLE_NAME = @tableName
  AND COLUMN_NAME = @columnName
LIMIT 1;", conn);

            columnTypeCommand.Parameters.AddWithValue("@tableName", tableName);
            columnTypeCommand.Parameters.AddWithValue("@columnName", columnName);

            await using (var reader = await columnTypeCommand.ExecuteReaderAsync())
            {
                if (await reader.ReadAsync())
                {
                    var dataType = reader.GetString(0);
                    // A NULL COLUMN_TYPE becomes an empty string, which never equals the expected
                    // type, so that case also leads to the ALTER.
                    var columnType = reader.IsDBNull(1) ? string.Empty : reader.GetString(1);

                    if (!string.Equals(dataType, "enum", StringComparison.OrdinalIgnoreCase)
                        || !string.Equals(columnType, expectedColumnType, StringComparison.OrdinalIgnoreCase))
                    {
                        // Closed before the ALTER because only one reader can be open on the
                        // connection, as in EnsureColumnTypeAsync.
                        await reader.DisposeAsync();

                        await using var alterCommand = new MySqlCommand(
                            $"ALTER TABLE `{tableName}` MODIFY COLUMN `{columnName}` {columnDefinition};", conn);
                        await alterCommand.ExecuteNonQueryAsync();
                    }
                }
            }
        }

        /// <summary>
        /// Adds the column only when information_schema shows it missing. An existing column keeps
        /// its current definition even if columnDefinition now differs, so editing a definition
        /// string has no effect on databases that already have the column. An AFTER clause inside
        /// columnDefinition makes the ALTER fail if the column it names does not exist yet.
        /// </summary>
        private static async Task EnsureColumnAsync(MySqlConnection conn, string tableName, string columnName, string columnDefinition)
        {
            await using var existsCommand = new MySqlCommand(@"SELECT COUNT(*)
FROM information_schema.COLUMNS
WHERE TABLE_SCHEMA = DATABASE()
  AND TABLE_NAME = @tableName
  AND COLUMN_NAME = @columnName;", conn);
            existsCommand.Parameters.AddWithValue("@tableName", tableName);
            existsCommand.Parameters.AddWithValue("@columnName", columnName);

            var exists = Convert.ToInt32(await existsCommand.ExecuteScalarAsync()) > 0;
            if (!exists)
            {
                // DDL cannot take table or column names as parameters, so they are placed in the
                // text inside backticks. Every call in this class passes fixed literals.
                var alterSql = $"ALTER TABLE `{tableName}` ADD COLUMN `{columnName}` {columnDefinition};";
                await using var alterCommand = new MySqlCommand(alterSql, conn);
                await alterCommand.ExecuteNonQueryAsync();
            }
        }
    }
}
