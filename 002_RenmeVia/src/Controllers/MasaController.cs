/*
 * Serves HTTP endpoints that list, create, update, flag and soft-delete rows of the MySQL masa
 * table. Each action opens its own connection from DatabaseHelper and runs parameterized
 * MySqlCommand statements. After every successful write it calls
 * CatalogSyncService.TriggerPushSoon. Create and Update share private helpers: one picks or
 * creates a default masa_mekan row, one computes the next Masa_Sira, and one looks up Masa_No
 * clashes. Create revives a soft-deleted row with the same Masa_No instead of inserting a new one.
 * Deletion only sets isDeleted, so every read and write filters on that flag.
 */
using MySqlConnector;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Authorization;
using RenmeVia.Data;
using RenmeVia.Models;
using RenmeVia.Services;
using RenmeVia.Security;

namespace RenmeVia.Controllers
{
    /// <summary>
    /// Every action needs an authenticated user with the "kasa" permission; DeleteViaPost also
    /// requires the Delete action on it.
    /// </summary>
    [Authorize]
    [ApiController]
    [Route("api/[controller]")]
    [RequiresPermission("kasa")]
    public class MasaController : ControllerBase
    {
        /// <summary>
        /// Result of a Masa_No lookup: the matching row's UUID and whether it is soft-deleted,
        /// which lets Create choose between conflict and revival.
        /// </summary>
        private sealed record ExistingMasaRow(string MasaUuid, bool IsDeleted);

        /// <summary>
        /// Injected service; each successful write ends with TriggerPushSoon on it.
        /// </summary>
        private readonly CatalogSyncService _sync;
        public MasaController(CatalogSyncService sync) { _sync = sync; }

        [HttpGet]
        public async Task<ActionResult<List<Masa>>> GetAll()
        {
            List<Masa> list = new();

            using var conn = DatabaseHelper.GetConnection();
            await conn.OpenAsync();

            // Only live rows are returned. Ties on Masa_Sira are broken by putting purely numeric
            // Masa_No values first, in numeric order, then the rest, ordered by their cast value
            // and then as text. Example with equal Masa_Sira and numbers "10", "2", "A1": the
            // result is "2", "10", "A1" rather than the plain text order "10", "2", "A1".
            using var cmd = new MySqlCommand("SELECT Masa_UUID, Masa_Mekan_UUID, Masa_No, Masa_Sira, SelfQr_Menu_Siparis_Aktif, SelfQr_Garson_Cagri_Aktif, Masa_Kapasite, HesapYazdirildi, Rezerve, atTime FROM masa where isDeleted=0 ORDER BY Masa_Sira, CASE WHEN Masa_No REGEXP '^[0-9]+$' THEN 0 ELSE 1 END, CAST(Masa_No AS UNSIGNED), Masa_No", conn);

            using var reader = await cmd.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                // Masa_Kapasite is nullable, so a DB NULL becomes a null capacity instead of
                // making GetInt32 throw.
                int kapasiteOrdinal = reader.GetOrdinal("Masa_Kapasite");
                // A NULL in HesapYazdirildi or Rezerve is read as false rather than failing the
                // read.
                list.Add(new Masa
                {
                    Masa_UUID = reader.GetString("Masa_UUID"),
                    Masa_Mekan_UUID = reader.GetString("Masa_Mekan_UUID"),
                    Masa_No = reader.GetString("Masa_No"),
                    Masa_Sira = reader.GetInt32("Masa_Sira"),
                    SelfQr_Menu_Siparis_Aktif = reader.GetBoolean("SelfQr_Menu_Siparis_Aktif"),
                    SelfQr_Garson_Cagri_Aktif = reader.GetBoolean("SelfQr_Garson_Cagri_Aktif"),
                    Masa_Kapasite = reader.IsDBNull(kapasiteOrdinal) ? null : reader.GetInt32(kapasiteOrdinal),
                    HesapYazdirildi = !reader.IsDBNull(reader.GetOrdinal("HesapYazdirildi")) && reader.GetBoolean("HesapYazdirildi"),
                    Rezerve = !reader.IsDBNull(reader.GetOrdinal("Rezerve")) && reader.GetBoolean("Rezerve"),
                    atTime = reader.GetDateTime("atTime")
                });
            }

            return Ok(list);
        }

        [HttpPost]
        public async Task<ActionResult<Masa>> Create([FromBody] Masa item)
        {
            using var conn = DatabaseHelper.GetConnection();
            await conn.OpenAsync();

            // Masa_No is trimmed before validation, lookup and storage, so " 5 " is stored as "5"
            // and clashes with an existing "5".
            var masaNo = (item.Masa_No ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(masaNo))
            {
                return BadRequest("Masa numarasi gerekli.");
            }

            // A client-supplied UUID is kept; otherwise a new GUID is created. The revive path
            // below ignores this value and keeps the old row's UUID.
            var masaUuid = string.IsNullOrWhiteSpace(item.Masa_UUID)
                ? Guid.NewGuid().ToString()
                : item.Masa_UUID;

            // With no masa_mekan given, the first live masa_mekan row by name is used, or a
            // "Salon" row is inserted if none exists.
            var masaMekanUuid = string.IsNullOrWhiteSpace(item.Masa_Mekan_UUID)
                ? await GetOrCreateDefaultMasaMekanAsync(conn)
                : item.Masa_Mekan_UUID;

            var customerOrderingEnabled = item.SelfQr_Menu_Siparis_Aktif;
            var waiterCallEnabled = item.SelfQr_Garson_Cagri_Aktif;
            // A Masa_Sira of zero or less puts the row last: if the highest live Masa_Sira is 7,
            // the new row gets 8.
            var masaSira = item.Masa_Sira > 0
                ? item.Masa_Sira
                : await GetNextMasaSortOrderAsync(conn);

            // One timestamp serves both the stored atTime and the response.
            var now = DateTime.Now;

            // The lookup also matches soft-deleted rows, which decides between rejecting and
            // reviving.
            var existing = await FindByMasaNoAsync(conn, masaNo);
            if (existing != null)
            {
                // A live row with this Masa_No already exists, so the request gets a 409.
                if (!existing.IsDeleted)
                {
                    return Conflict($"{masaNo} numarali masa zaten mevcut.");
                }

                // Revival keeps the old row's Masa_UUID and Masa_No and overwrites the other
                // editable fields. HesapYazdirildi and Rezerve are not set here, so they keep the
                // values the row had before deletion.
                using var reviveCommand = new MySqlCommand(@"UPDATE masa
                  SET Masa_Mekan_UUID = @Masa_Mekan_UUID,
                                            Masa_Sira = @Masa_Sira,
                                            SelfQr_Menu_Siparis_Aktif = @SelfQr_Menu_Siparis_Aktif,
                                            SelfQr_Garson_Cagri_Aktif = @SelfQr_Garson_Cagri_Aktif,
                                            Masa_Kapasite = @Masa_Kapasite,
                      isDeleted = 0,
                      atTime = @atTime
                  WHERE Masa_UUID = @Masa_UUID", conn);

                reviveCommand.Parameters.AddWithValue("@Masa_UUID", existing.MasaUuid);
                reviveCommand.Parameters.AddWithValue("@Masa_Mekan_UUID", masaMekanUuid);
                reviveCommand.Parameters.AddWithValue("@Masa_Sira", masaSira);
                reviveCommand.Parameters.AddWithValue("@SelfQr_Menu_Siparis_Aktif", customerOrderingEnabled);
                reviveCommand.Parameters.AddWithValue("@SelfQr_Garson_Cagri_Aktif", waiterCallEnabled);
                reviveCommand.Parameters.AddWithValue("@Masa_Kapasite", item.Masa_Kapasite.HasValue ? item.Masa_Kapasite.Value : DBNull.Value);
                reviveCommand.Parameters.AddWithValue("@atTime", now);

                await reviveCommand.ExecuteNonQueryAsync();
                _sync.TriggerPushSoon();

                // The response carries the revived row's UUID, not the one in the request.
                return Ok(new Masa
                {
                    Masa_UUID = existing.MasaUuid,
                    Masa_Mekan_UUID = masaMekanUuid,
                    Masa_No = masaNo,
                    Masa_Sira = masaSira,
                    SelfQr_Menu_Siparis_Aktif = customerOrderingEnabled,
                    SelfQr_Garson_Cagri_Aktif = waiterCallEnabled,
                    Masa_Kapasite = item.Masa_Kapasite,
                    atTime = now
                });
            }

            using var cmd = new MySqlCommand(@"INSERT INTO masa (
                    Masa_UUID,
                    Masa_Mekan_UUID,
                    Masa_No,
                    Masa_Sira,
                    SelfQr_Menu_Siparis_Aktif,
                    SelfQr_Garson_Cagri_Aktif,
                    Masa_Kapasite,
                    atTime,
                    isDeleted)
              VALUES (
                    @Masa_UUID,
                    @Masa_Mekan_UUID,
                    @Masa_No,
                    @Masa_Sira,
                    @SelfQr_Menu_Siparis_Aktif,
                    @SelfQr_Garson_Cagri_Aktif,
                    @Masa_Kapasite,
                    @atTime,
                    0)", conn);

            cmd.Parameters.AddWithValue("@Masa_UUID", masaUuid);
            cmd.Parameters.AddWithValue("@Masa_Mekan_UUID", masaMekanUuid);
            cmd.Parameters.AddWithValue("@Masa_No", masaNo);
            cmd.Parameters.AddWithValue("@Masa_Sira", masaSira);
            cmd.Parameters.AddWithValue("@SelfQr_Menu_Siparis_Aktif", customerOrderingEnabled);
            cmd.Parameters.AddWithValue("@SelfQr_Garson_Cagri_Aktif", waiterCallEnabled);
            cmd.Parameters.AddWithValue("@Masa_Kapasite", item.Masa_Kapasite.HasValue ? item.Masa_Kapasite.Value : DBNull.Value);
            cmd.Parameters.AddWithValue("@atTime", now);
            // If the database rejects the insert with a duplicate-key error, for example when
            // another request added the same row after the lookup above, the caller gets the same
            // 409 as the explicit check.
            try
            {
                await cmd.ExecuteNonQueryAsync();
            }
            catch (MySqlException ex) when (ex.ErrorCode == MySqlErrorCode.DuplicateKeyEntry)
            {
                return Conflict($"{masaNo} numarali masa zaten mevcut.");
            }
            _sync.TriggerPushSoon();

            // HesapYazdirildi and Rezerve are not set in the response, so they keep their model
            // defaults.
            return Ok(new Masa
            {
                Masa_UUID = masaUuid,
                Masa_Mekan_UUID = masaMekanUuid,
                Masa_No = masaNo,
                Masa_Sira = masaSira,
                SelfQr_Menu_Siparis_Aktif = customerOrderingEnabled,
                SelfQr_Garson_Cagri_Aktif = waiterCallEnabled,
                Masa_Kapasite = item.Masa_Kapasite,
                atTime = now
            });
        }

        /// <summary>
        /// Same logic as the POST delete route. This route only needs the controller-level
        /// permission.
        /// </summary>
        [HttpDelete("{uuid}")]
        public async Task<ActionResult> Delete(string uuid)
        {
            return await DeleteInternalAsync(uuid);
        }

        [HttpPut]
        public async Task<ActionResult<Masa>> Update([FromBody] Masa item)
        {
            // The UUID selects the row to change, so it is checked before any database work.
            if (string.IsNullOrWhiteSpace(item.Masa_UUID))
            {
                return BadRequest("Masa_UUID gerekli.");
            }

            using var conn = DatabaseHelper.GetConnection();
            await conn.OpenAsync();

            var masaMekanUuid = string.IsNullOrWhiteSpace(item.Masa_Mekan_UUID)
                ? await GetOrCreateDefaultMasaMekanAsync(conn)
                : item.Masa_Mekan_UUID;

            var customerOrderingEnabled = item.SelfQr_Menu_Siparis_Aktif;
            var waiterCallEnabled = item.SelfQr_Garson_Cagri_Aktif;
            var masaNo = (item.Masa_No ?? string.Empty).Trim();
            // This row is left out of the maximum, so its own old Masa_Sira does not count. If
            // this row holds 9 and the others peak at 5, it gets 6.
            var masaSira = item.Masa_Sira > 0
                ? item.Masa_Sira
                : await GetNextMasaSortOrderAsync(conn, item.Masa_UUID);

            if (string.IsNullOrWhiteSpace(masaNo))
            {
                return BadRequest("Masa numarasi gerekli.");
            }

            // Other rows with this Masa_No block the rename, soft-deleted ones included, since the
            // lookup does not filter on isDeleted.
            var existing = await FindByMasaNoAsync(conn, masaNo, item.Masa_UUID);
            if (existing != null)
            {
                return Conflict($"{masaNo} numarali masa zaten mevcut.");
            }

            // The isDeleted = 0 condition means a soft-deleted or unknown UUID updates nothing and
            // falls through to the 404 below.
            using var cmd = new MySqlCommand(@"UPDATE masa
              SET Masa_Mekan_UUID = @Masa_Mekan_UUID,
                  Masa_No = @Masa_No,
                  Masa_Sira = @Masa_Sira,
                  SelfQr_Menu_Siparis_Aktif = @SelfQr_Menu_Siparis_Aktif,
                  SelfQr_Garson_Cagri_Aktif = @SelfQr_Garson_Cagri_Aktif,
                  Masa_Kapasite = @Masa_Kapasite,
                  atTime = @atTime
              WHERE Masa_UUID = @Masa_UUID AND isDeleted = 0", conn);
            cmd.Parameters.AddWithValue("@Masa_UUID", item.Masa_UUID);
            cmd.Parameters.AddWithValue("@Masa_Mekan_UUID", masaMekanUuid);
            cmd.Parameters.AddWithValue("@Masa_No", masaNo);
            cmd.Parameters.AddWithValue("@Masa_Sira", masaSira);
            cmd.Parameters.AddWithValue("@SelfQr_Menu_Siparis_Aktif", customerOrderingEnabled);
            cmd.Parameters.AddWithValue("@SelfQr_Garson_Cagri_Aktif", waiterCallEnabled);
            cmd.Parameters.AddWithValue("@Masa_Kapasite", item.Masa_Kapasite.HasValue ? item.Masa_Kapasite.Value : DBNull.Value);
            cmd.Parameters.AddWithValue("@atTime", DateTime.Now);
            int rows;
            // A duplicate-key error from the database is turned into the same 409 as the lookup
            // above.
            try
            {
                rows = await cmd.ExecuteNonQueryAsync();
            }
            catch (MySqlException ex) when (ex.ErrorCode == MySqlErrorCode.DuplicateKeyEntry)
            {
                return Conflict($"{masaNo} numarali masa zaten mevcut.");
            }
            // Zero affected rows means no live row has this UUID.
            if (rows == 0)
            {
                return NotFound("Masa bulunamadi.");
            }

            _sync.TriggerPushSoon();
            return Ok(new Masa
            {
                Masa_UUID = item.Masa_UUID,
                Masa_Mekan_UUID = masaMekanUuid,
                Masa_No = masaNo,
                Masa_Sira = masaSira,
                SelfQr_Menu_Siparis_Aktif = customerOrderingEnabled,
                SelfQr_Garson_Cagri_Aktif = waiterCallEnabled,
                Masa_Kapasite = item.Masa_Kapasite,
                atTime = DateTime.Now
            });
        }

        /// <summary>Hesap yazdirildi flag'ini isaretler.</summary>
        [HttpPost("{uuid}/bill-printed")]
        public async Task<ActionResult> SetBillPrinted(string uuid)
        {
            // This and the three endpoints below differ only in the column name and value passed
            // to the shared helper.
            return await SetMasaFlagAsync(uuid, "HesapYazdirildi", true, _sync);
        }

        /// <summary>HesapYazdirildi flag'ini temizler.</summary>
        [HttpDelete("{uuid}/bill-printed")]
        public async Task<ActionResult> ClearBillPrinted(string uuid)
        {
            return await SetMasaFlagAsync(uuid, "HesapYazdirildi", false, _sync);
        }

        /// <summary>Rezerve flag'ini isaretler.</summary>
        [HttpPost("{uuid}/rezerve")]
        public async Task<ActionResult> SetRezervasi(string uuid)
        {
            return await SetMasaFlagAsync(uuid, "Rezerve", true, _sync);
        }

        /// <summary>Rezerve flag'ini temizler.</summary>
        [HttpDelete("{uuid}/rezerve")]
        public async Task<ActionResult> ClearRezervasi(string uuid)
        {
            return await SetMasaFlagAsync(uuid, "Rezerve", false, _sync);
        }

        /// <summary>
        /// Sets one flag column to 1 or 0 and refreshes atTime on a live row, returning 404 when no
        /// live row matches. The column name is spliced into the SQL text, so it comes only from
        /// the fixed names in the four callers. The method is static, so the sync service is passed
        /// in.
        /// </summary>
        private static async Task<ActionResult> SetMasaFlagAsync(string uuid, string column, bool value, CatalogSyncService sync)
        {
            using var conn = DatabaseHelper.GetConnection();
            await conn.OpenAsync();
            using var cmd = new MySqlCommand(
                $"UPDATE masa SET `{column}` = @val, atTime = @atTime WHERE Masa_UUID = @uuid AND isDeleted = 0", conn);
            cmd.Parameters.AddWithValue("@val", value ? 1 : 0);
            cmd.Parameters.AddWithValue("@atTime", DateTime.Now);
            cmd.Parameters.AddWithValue("@uuid", uuid);
            var rows = await cmd.ExecuteNonQueryAsync();
            if (rows == 0) return new NotFoundResult();
            sync.TriggerPushSoon();
            return new OkResult();
        }

        /// <summary>
        /// POST alternative to the DELETE route, requiring the Delete action on "kasa" in addition
        /// to the class-level check.
        /// </summary>
        [HttpPost("delete/{uuid}")]
        [RequiresPermission("kasa", PermissionAction.Delete)]
        public async Task<ActionResult> DeleteViaPost(string uuid)
        {
            return await DeleteInternalAsync(uuid);
        }

        /// <summary>
        /// Refuses to delete while any siparis row for this masa has Odendi = 0; otherwise it
        /// soft-deletes the row.
        /// </summary>
        private async Task<ActionResult> DeleteInternalAsync(string uuid)
        {
            using var conn = DatabaseHelper.GetConnection();
            await conn.OpenAsync();

            // Acik adisyonu olan masa silinemez
            using (var siparisCmd = new MySqlCommand(
                "SELECT COUNT(*) FROM siparis WHERE Masa_UUID=@Masa_UUID AND Odendi=0", conn))
            {
                siparisCmd.Parameters.AddWithValue("@Masa_UUID", uuid);
                // COUNT(*) always returns one value, which is converted to int; any value above
                // zero blocks the delete with a 409.
                var acikSiparis = Convert.ToInt32(await siparisCmd.ExecuteScalarAsync());
                if (acikSiparis > 0)
                    return Conflict("Acik adisyonu olan masa silinemez.");
            }

            // Only a live row is marked deleted, so deleting twice, or deleting an unknown UUID,
            // returns 404.
            using var cmd = new MySqlCommand(@"UPDATE masa
              SET isDeleted = 1,
                  atTime = @atTime
              WHERE Masa_UUID = @Masa_UUID AND isDeleted = 0", conn);
            cmd.Parameters.AddWithValue("@Masa_UUID", uuid);
            cmd.Parameters.AddWithValue("@atTime", DateTime.Now);

            var rows = await cmd.ExecuteNonQueryAsync();
            if (rows == 0)
            {
                return NotFound("Masa bulunamadi.");
            }

            _sync.TriggerPushSoon();

            return Ok("Silindi");
        }

        /// <summary>
        /// Returns the UUID of the alphabetically first live masa_mekan row. If there is none, it
        /// inserts a new row named "Salon" and returns that row's fresh GUID, so callers always get
        /// a UUID.
        /// </summary>
        private static async Task<string> GetOrCreateDefaultMasaMekanAsync(MySqlConnection conn)
        {
            using var getCommand = new MySqlCommand(
                "SELECT Masa_Mekan_UUID FROM masa_mekan WHERE isDeleted = 0 ORDER BY Masa_Mekan LIMIT 1",
                conn);

            var existing = await getCommand.ExecuteScalarAsync();
            // A missing result or a blank string counts as no row and leads to the insert.
            if (existing is string existingUuid && !string.IsNullOrWhiteSpace(existingUuid))
            {
                return existingUuid;
            }

            var newUuid = Guid.NewGuid().ToString();
            using var insertCommand = new MySqlCommand(
                @"INSERT INTO masa_mekan (Masa_Mekan_UUID, Masa_Mekan, atTime, isDeleted)
              VALUES (@Masa_Mekan_UUID, @Masa_Mekan, @atTime, 0)",
                conn);
            insertCommand.Parameters.AddWithValue("@Masa_Mekan_UUID", newUuid);
            insertCommand.Parameters.AddWithValue("@Masa_Mekan", "Salon");
            insertCommand.Parameters.AddWithValue("@atTime", DateTime.Now);
            await insertCommand.ExecuteNonQueryAsync();
            return newUuid;
        }

        /// <summary>
        /// Finds a row with exactly this Masa_No, whether or not it is deleted, optionally skipping
        /// one UUID so an update does not clash with itself. With several matches, LIMIT 1 returns
        /// just one of them, and the order is not fixed.
        /// </summary>
        private static async Task<ExistingMasaRow?> FindByMasaNoAsync(MySqlConnection conn, string masaNo, string? excludeUuid = null)
        {
            var sql = @"SELECT Masa_UUID, isDeleted
FROM masa
WHERE Masa_No = @Masa_No";
            // The exclusion clause and its parameter are added under the same condition, so the
            // SQL and the parameters stay in step.
            if (!string.IsNullOrWhiteSpace(excludeUuid))
            {
                sql += " AND Masa_UUID <> @Masa_UUID";
            }
            sql += " LIMIT 1";

            using var command = new MySqlCommand(sql, conn);
            command.Parameters.AddWithValue("@Masa_No", masaNo);
            if (!string.IsNullOrWhiteSpace(excludeUuid))
            {
                command.Parameters.AddWithValue("@Masa_UUID", excludeUuid);
            }

            using var reader = await command.ExecuteReaderAsync();
            if (!await reader.ReadAsync())
            {
                return null;
            }

            return new ExistingMasaRow(
                reader.GetString("Masa_UUID"),
                reader.GetBoolean("isDeleted"));
        }

        /// <summary>
        /// Returns one more than the highest Masa_Sira among live rows, optionally skipping one
        /// UUID. COALESCE turns an empty result into 0, so the first row gets 1.
        /// </summary>
        private static async Task<int> GetNextMasaSortOrderAsync(MySqlConnection conn, string? excludeUuid = null)
        {
            var sql = @"SELECT COALESCE(MAX(Masa_Sira), 0)
FROM masa
WHERE isDeleted = 0";
            if (!string.IsNullOrWhiteSpace(excludeUuid))
            {
                sql += " AND Masa_UUID <> @Masa_UUID";
            }

            await using var command = new MySqlCommand(sql, conn);
            if (!string.IsNullOrWhiteSpace(excludeUuid))
            {
                command.Parameters.AddWithValue("@Masa_UUID", excludeUuid);
            }

            var current = await command.ExecuteScalarAsync();
            // Guards against a null or DBNull result before conversion, although COALESCE already
            // makes the query return 0 for an empty set.
            var max = current == null || current is DBNull ? 0 : Convert.ToInt32(current);
            return max + 1;
        }
    }
}
