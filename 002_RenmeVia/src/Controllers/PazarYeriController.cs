/*
 * Exposes two authorized REST controllers over the MySQL tables urun_kategori and urun_secenek,
 * both gated by the "categories" permission. Each action opens its own connection from
 * DatabaseHelper and runs parameterized SQL. Rows are never physically removed: reads filter on
 * isDeleted = 0, and deletion sets that flag. After a write that changes catalog data, each
 * controller calls the injected CatalogSyncService.TriggerPushSoon, using the row's atTime as the
 * change stamp. Category updates skip both the stamp and the push when nothing visible changed.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using MySqlConnector;
using RenmeVia.Data;
using RenmeVia.Models;
using RenmeVia.Services;

namespace RenmeVia.Controllers
{
    /// <summary>
    /// Handles category list, create and update under api/UrunKategori; no delete action is defined
    /// here.
    /// </summary>
    [Authorize]
    [ApiController]
    [Route("api/[controller]")]
    [RenmeVia.Security.RequiresPermission("categories")]
    public class UrunKategoriController : ControllerBase
    {
        /// <summary>
        /// Injected sync service, shared by every action that writes; it is called only after the
        /// SQL write has finished.
        /// </summary>
        private readonly CatalogSyncService _sync;

        public UrunKategoriController(CatalogSyncService sync)
        {
            _sync = sync;
        }

        /// <summary>
        /// Positive Local_Sira values come first in ascending order, then zero or negative ones,
        /// and the category name breaks ties. For example, orders 20, 0, 10 and -5 are returned as
        /// 10, 20, -5, 0.
        /// </summary>
        [HttpGet]
        public async Task<ActionResult<List<UrunKategori>>> GetAll()
        {
            var list = new List<UrunKategori>();
            using var conn = DatabaseHelper.GetConnection();
            await conn.OpenAsync();
            using var cmd = new MySqlCommand(
              @"SELECT Urun_Kategori_UUID, Urun_Kategori, Local_Sira, atTime, ZeminRengi, FontRengi
              FROM urun_kategori
              WHERE isDeleted = 0
              ORDER BY CASE WHEN Local_Sira > 0 THEN 0 ELSE 1 END, Local_Sira, Urun_Kategori", conn);
            using var reader = await cmd.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                // Only the two color columns are null-checked, so the other columns are expected
                // to hold values for every non-deleted row.
                list.Add(new UrunKategori
                {
                    Urun_Kategori_UUID = reader.GetString("Urun_Kategori_UUID"),
                    Urun_Kategori = reader.GetString("Urun_Kategori"),
                    Local_Sira = reader.GetInt32("Local_Sira"),
                    atTime = reader.GetDateTime("atTime"),
                    ZeminRengi = reader.IsDBNull(reader.GetOrdinal("ZeminRengi")) ? null : reader.GetString("ZeminRengi"),
                    FontRengi = reader.IsDBNull(reader.GetOrdinal("FontRengi")) ? null : reader.GetString("FontRengi")
                });
            }
            return Ok(list);
        }

        [HttpPost]
        public async Task<ActionResult<UrunKategori>> Create([FromBody] UrunKategori item)
        {
            // The name is the only required field; a blank UUID is filled in below.
            if (item == null || string.IsNullOrWhiteSpace(item.Urun_Kategori))
                return BadRequest("Urun_Kategori zorunludur.");

            // Copies the request into a new object rather than storing it directly: text is
            // trimmed, atTime gets the server clock, a missing UUID gets a new GUID, and any color
            // that fails normalization becomes null.
            var category = new UrunKategori
            {
                Urun_Kategori_UUID = string.IsNullOrWhiteSpace(item.Urun_Kategori_UUID)
                    ? Guid.NewGuid().ToString()
                    : item.Urun_Kategori_UUID.Trim(),
                Urun_Kategori = item.Urun_Kategori.Trim(),
                Local_Sira = item.Local_Sira,
                atTime = DateTime.Now,
                ZeminRengi = NormalizeHexColor(item.ZeminRengi),
                FontRengi = NormalizeHexColor(item.FontRengi)
            };

            using var conn = DatabaseHelper.GetConnection();
            await conn.OpenAsync();

            // A Local_Sira of 0 or less is replaced with the highest positive order plus 10. For
            // example, existing orders 10, 20 and 30 give 40; with no positive orders, COALESCE
            // yields 0 and the new value is 10.
            if (category.Local_Sira <= 0)
            {
                await using var nextOrderCommand = new MySqlCommand(
                    "SELECT COALESCE(MAX(Local_Sira), 0) + 10 FROM urun_kategori WHERE isDeleted = 0 AND Local_Sira > 0", conn);
                category.Local_Sira = Convert.ToInt32(await nextOrderCommand.ExecuteScalarAsync());
            }

            // Rejects a Local_Sira already held by another non-deleted category. Excluding the
            // same UUID lets a client-supplied UUID pass its own row.
            await using (var checkCommand = new MySqlCommand(
                @"SELECT COUNT(*) FROM urun_kategori WHERE Local_Sira = @Local_Sira AND isDeleted = 0 AND Urun_Kategori_UUID != @Urun_Kategori_UUID", conn))
            {
                checkCommand.Parameters.AddWithValue("@Local_Sira", category.Local_Sira);
                checkCommand.Parameters.AddWithValue("@Urun_Kategori_UUID", category.Urun_Kategori_UUID);
                var exists = Convert.ToInt32(await checkCommand.ExecuteScalarAsync()) > 0;
                if (exists)
                    return Conflict($"Bu sira numarasi zaten baska bir kategoride kullaniliyor: {category.Local_Sira}");
            }

            // Inserted rows always start with isDeleted = 0. The response returns the normalized
            // object, including any generated UUID and order.
            using var cmd = new MySqlCommand(
              @"INSERT INTO urun_kategori (Urun_Kategori_UUID, Urun_Kategori, Local_Sira, atTime, isDeleted, ZeminRengi, FontRengi)
              VALUES (@Urun_Kategori_UUID, @Urun_Kategori, @Local_Sira, @atTime, 0, @ZeminRengi, @FontRengi)", conn);
            BindCategoryParameters(cmd, category);
            await cmd.ExecuteNonQueryAsync();
            // Runs after ExecuteNonQueryAsync returns, so the sync is only scheduled once the row
            // has been written.
            _sync.TriggerPushSoon();
            return Ok(category);
        }

        [HttpPut]
        public async Task<ActionResult<UrunKategori>> Update([FromBody] UrunKategori item)
        {
            // The UUID is required because it is the only key the UPDATE matches on.
            if (item == null || string.IsNullOrWhiteSpace(item.Urun_Kategori_UUID))
                return BadRequest("Urun_Kategori_UUID zorunludur.");
            if (string.IsNullOrWhiteSpace(item.Urun_Kategori))
                return BadRequest("Urun_Kategori zorunludur.");

            // Unlike Create, a Local_Sira of 0 or less is kept as sent. It is therefore checked
            // for clashes and stored as is.
            var category = new UrunKategori
            {
                Urun_Kategori_UUID = item.Urun_Kategori_UUID.Trim(),
                Urun_Kategori = item.Urun_Kategori.Trim(),
                Local_Sira = item.Local_Sira,
                atTime = DateTime.Now,
                ZeminRengi = NormalizeHexColor(item.ZeminRengi),
                FontRengi = NormalizeHexColor(item.FontRengi)
            };

            using var conn = DatabaseHelper.GetConnection();
            await conn.OpenAsync();

            // These stay null when no row has the UUID, so the comparison below then counts as a
            // change.
            string? existingName = null;
            string? existingZemin = null;
            string? existingFont = null;
            int? existingLocalSira = null;

            // Reads the stored row without filtering on isDeleted. This lets a soft-deleted
            // category be compared and then revived by the UPDATE.
            await using (var readCommand = new MySqlCommand(
                @"SELECT Urun_Kategori, ZeminRengi, FontRengi, Local_Sira FROM urun_kategori WHERE Urun_Kategori_UUID = @Urun_Kategori_UUID LIMIT 1", conn))
            {
                readCommand.Parameters.AddWithValue("@Urun_Kategori_UUID", category.Urun_Kategori_UUID);
                using (var existingReader = await readCommand.ExecuteReaderAsync())
                {
                    if (await existingReader.ReadAsync())
                    {
                        existingName = existingReader.GetString(0);
                        existingZemin = existingReader.IsDBNull(1) ? null : existingReader.GetString(1);
                        existingFont = existingReader.IsDBNull(2) ? null : existingReader.GetString(2);
                        existingLocalSira = existingReader.IsDBNull(3) ? null : existingReader.GetInt32(3);
                    }
                }
            }

            // Same uniqueness rule as Create, applied to the order value as sent.
            await using (var checkCmd = new MySqlCommand(
                @"SELECT COUNT(*) FROM urun_kategori WHERE Local_Sira = @Local_Sira AND isDeleted = 0 AND Urun_Kategori_UUID != @Urun_Kategori_UUID", conn))
            {
                checkCmd.Parameters.AddWithValue("@Local_Sira", category.Local_Sira);
                checkCmd.Parameters.AddWithValue("@Urun_Kategori_UUID", category.Urun_Kategori_UUID);
                var exists = Convert.ToInt32(await checkCmd.ExecuteScalarAsync()) > 0;
                if (exists)
                    return Conflict($"Bu sira numarasi zaten baska bir kategoride kullaniliyor: {category.Local_Sira}");
            }

            // Decides whether anything visible changed. The stored name is trimmed and compared
            // exactly. The colors are compared ignoring case, so a stored "#ff0000" equals the
            // normalized "#FF0000". The order is compared as nullable ints. Any difference sets
            // the flag.
            var shouldSync =
                !string.Equals(existingName?.Trim(), category.Urun_Kategori, StringComparison.Ordinal) ||
                !string.Equals(existingZemin, category.ZeminRengi, StringComparison.OrdinalIgnoreCase) ||
                !string.Equals(existingFont, category.FontRengi, StringComparison.OrdinalIgnoreCase) ||
                existingLocalSira != category.Local_Sira;

            // Every field is always written and isDeleted is reset to 0, but atTime only advances
            // when @ShouldSync is 1. An unchanged save therefore keeps its old timestamp.
            using var cmd = new MySqlCommand(
              @"UPDATE urun_kategori
              SET Urun_Kategori = @Urun_Kategori,
                  Local_Sira = @Local_Sira,
                  ZeminRengi = @ZeminRengi,
                  FontRengi = @FontRengi,
                  atTime = CASE WHEN @ShouldSync = 1 THEN @atTime ELSE atTime END,
                  isDeleted = 0
              WHERE Urun_Kategori_UUID = @Urun_Kategori_UUID", conn);
            // The shared binder supplies @atTime even when the CASE ignores it, so the extra
            // @ShouldSync parameter is added afterwards.
            BindCategoryParameters(cmd, category);
            cmd.Parameters.AddWithValue("@ShouldSync", shouldSync ? 1 : 0);
            var c = await cmd.ExecuteNonQueryAsync();
            // A zero row count ends with NotFound before any sync is triggered.
            if (c == 0) return NotFound("Kategori bulunamadi.");
            if (shouldSync)
            {
                _sync.TriggerPushSoon();
            }
            return Ok(category);
        }

        /// <summary>
        /// Shared by the INSERT and the UPDATE so both bind identical parameter names. Null colors
        /// are sent as DBNull.Value so the columns are stored as SQL NULL.
        /// </summary>
        private static void BindCategoryParameters(MySqlCommand cmd, UrunKategori item)
        {
            cmd.Parameters.AddWithValue("@Urun_Kategori_UUID", item.Urun_Kategori_UUID);
            cmd.Parameters.AddWithValue("@Urun_Kategori", item.Urun_Kategori);
            cmd.Parameters.AddWithValue("@Local_Sira", item.Local_Sira);
            cmd.Parameters.AddWithValue("@atTime", item.atTime);
            cmd.Parameters.AddWithValue("@ZeminRengi", item.ZeminRengi ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("@FontRengi", item.FontRengi ?? (object)DBNull.Value);
        }

        /// <summary>
        /// Trims the value, adds a leading '#' if it is missing, requires exactly 7 characters and
        /// uppercases the result; only the length is checked. For example, "ff8800" becomes
        /// "#FF8800", while "#abc" (4 characters) and blank input both yield null.
        /// </summary>
        private static string? NormalizeHexColor(string? value)
        {
            if (string.IsNullOrWhiteSpace(value)) return null;

            var normalized = value.Trim();
            if (!normalized.StartsWith('#')) normalized = "#" + normalized;
            if (normalized.Length != 7) return null;

            return normalized.ToUpperInvariant();
        }
    }

    /// <summary>
    /// Handles option list, create, update and soft delete under api/UrunSecenek, using the same
    /// "categories" permission as the category controller.
    /// </summary>
    [Authorize]
    [ApiController]
    [Route("api/[controller]")]
    [RenmeVia.Security.RequiresPermission("categories")]
    public class UrunSecenekController : ControllerBase
    {
        private readonly CatalogSyncService _sync;

        public UrunSecenekController(CatalogSyncService sync)
        {
            _sync = sync;
        }

        /// <summary>
        /// Lists only non-deleted options; the query has no ORDER BY, so rows come back in whatever
        /// order the database returns them.
        /// </summary>
        [HttpGet]
        public async Task<ActionResult<List<UrunSecenek>>> GetAll()
        {
            var list = new List<UrunSecenek>();
            using var conn = DatabaseHelper.GetConnection();
            await conn.OpenAsync();
            using var cmd = new MySqlCommand("SELECT Urun_Secenek_UUID, Urun_Secenek_Grup_UUID, Secenek_Adi, Aciklama, Fiyat_Farki, Varsayilan, Aktif, Sira,atTime FROM urun_secenek where  isDeleted=0", conn);
            using var reader = await cmd.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                list.Add(new UrunSecenek
                {
                    Urun_Secenek_UUID = reader.GetString("Urun_Secenek_UUID"),
                    Urun_Secenek_Grup_UUID = reader.GetString("Urun_Secenek_Grup_UUID"),
                    Secenek_Adi = reader.GetString("Secenek_Adi"),
                    Aciklama = reader.IsDBNull(reader.GetOrdinal("Aciklama")) ? null : reader.GetString("Aciklama"),
                    Fiyat_Farki = reader.GetDecimal("Fiyat_Farki"),
                    Varsayilan = reader.GetBoolean("Varsayilan"),
                    Aktif = reader.GetBoolean("Aktif"),
                    Sira = reader.GetInt32("Sira"),
                    atTime = reader.GetDateTime("atTime")
                });
            }
            return Ok(list);
        }

        /// <summary>
        /// Builds the stored object from the request. A missing UUID gets a new GUID, the name is
        /// trimmed, a blank description becomes null, and atTime is stamped with the server clock.
        /// Every successful insert triggers a push.
        /// </summary>
        [HttpPost]
        public async Task<ActionResult<UrunSecenek>> Create([FromBody] UrunSecenek item)
        {
            using var conn = DatabaseHelper.GetConnection();
            await conn.OpenAsync();
            var created = new UrunSecenek
            {
                Urun_Secenek_UUID = string.IsNullOrWhiteSpace(item.Urun_Secenek_UUID) ? Guid.NewGuid().ToString() : item.Urun_Secenek_UUID,
                Urun_Secenek_Grup_UUID = item.Urun_Secenek_Grup_UUID,
                Secenek_Adi = item.Secenek_Adi.Trim(),
                Aciklama = string.IsNullOrWhiteSpace(item.Aciklama) ? null : item.Aciklama.Trim(),
                Fiyat_Farki = item.Fiyat_Farki,
                Varsayilan = item.Varsayilan,
                Aktif = item.Aktif,
                Sira = item.Sira,
                atTime = DateTime.Now
            };
            // New options always start with isDeleted = 0.
            using var cmd = new MySqlCommand(@"INSERT INTO urun_secenek (
                Urun_Secenek_UUID,
                Urun_Secenek_Grup_UUID,
                Secenek_Adi,
                Aciklama,
                Fiyat_Farki,
                Varsayilan,
                Aktif,
                Sira,
                atTime,
                isDeleted)
              VALUES (
                @Urun_Secenek_UUID,
                @Urun_Secenek_Grup_UUID,
                @Secenek_Adi,
                @Aciklama,
                @Fiyat_Farki,
                @Varsayilan,
                @Aktif,
                @Sira,
                @atTime,
                0)", conn);
            cmd.Parameters.AddWithValue("@Urun_Secenek_UUID", created.Urun_Secenek_UUID);
            cmd.Parameters.AddWithValue("@Urun_Secenek_Grup_UUID", created.Urun_Secenek_Grup_UUID);
            cmd.Parameters.AddWithValue("@Secenek_Adi", created.Secenek_Adi);
            // A null description is bound as DBNull.Value so the column is stored as SQL NULL.
            cmd.Parameters.AddWithValue("@Aciklama", created.Aciklama ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("@Fiyat_Farki", created.Fiyat_Farki);
            cmd.Parameters.AddWithValue("@Varsayilan", created.Varsayilan);
            cmd.Parameters.AddWithValue("@Aktif", created.Aktif);
            cmd.Parameters.AddWithValue("@Sira", created.Sira);
            cmd.Parameters.AddWithValue("@atTime", created.atTime);
            await cmd.ExecuteNonQueryAsync();
            _sync.TriggerPushSoon();
            return Ok(created);
        }

        /// <summary>
        /// Overwrites every editable column and always advances atTime, with no change detection.
        /// Unlike the category update, it leaves isDeleted untouched, so a deleted option stays
        /// hidden.
        /// </summary>
        [HttpPut]
        public async Task<ActionResult<UrunSecenek>> Update([FromBody] UrunSecenek item)
        {
            using var conn = DatabaseHelper.GetConnection();
            await conn.OpenAsync();
            // The stamp is written onto the incoming object, so the response carries the same
            // atTime that was stored.
            item.atTime = DateTime.Now;
            using var cmd = new MySqlCommand(@"UPDATE urun_secenek
              SET Urun_Secenek_Grup_UUID = @Urun_Secenek_Grup_UUID,
                  Secenek_Adi = @Secenek_Adi,
                  Aciklama = @Aciklama,
                  Fiyat_Farki = @Fiyat_Farki,
                  Varsayilan = @Varsayilan,
                  Aktif = @Aktif,
                  Sira = @Sira,
                  atTime = @atTime
              WHERE Urun_Secenek_UUID = @Urun_Secenek_UUID", conn);
            cmd.Parameters.AddWithValue("@Urun_Secenek_UUID", item.Urun_Secenek_UUID);
            cmd.Parameters.AddWithValue("@Urun_Secenek_Grup_UUID", item.Urun_Secenek_Grup_UUID);
            // Trimming happens only in the bound parameters, so the returned object keeps the name
            // and description exactly as sent.
            cmd.Parameters.AddWithValue("@Secenek_Adi", item.Secenek_Adi.Trim());
            cmd.Parameters.AddWithValue("@Aciklama", string.IsNullOrWhiteSpace(item.Aciklama) ? (object)DBNull.Value : item.Aciklama.Trim());
            cmd.Parameters.AddWithValue("@Fiyat_Farki", item.Fiyat_Farki);
            cmd.Parameters.AddWithValue("@Varsayilan", item.Varsayilan);
            cmd.Parameters.AddWithValue("@Aktif", item.Aktif);
            cmd.Parameters.AddWithValue("@Sira", item.Sira);
            cmd.Parameters.AddWithValue("@atTime", item.atTime);
            // The affected-row count is not read, so an unknown UUID still returns Ok and still
            // triggers a push.
            await cmd.ExecuteNonQueryAsync();
            _sync.TriggerPushSoon();
            return Ok(item);
        }

        /// <summary>
        /// Soft delete: the row stays in the table with isDeleted = 1, and GetAll stops returning
        /// it.
        /// </summary>
        [HttpDelete("{id}")]
        public async Task<ActionResult> Delete(string id)
        {
            if (string.IsNullOrWhiteSpace(id))
                return BadRequest();

            using var conn = DatabaseHelper.GetConnection();
            await conn.OpenAsync();
            // atTime is refreshed together with the flag so the deletion carries a new change
            // stamp for the sync.
            using var cmd = new MySqlCommand("UPDATE urun_secenek SET isDeleted = 1, atTime = @atTime WHERE Urun_Secenek_UUID = @id", conn);
            cmd.Parameters.AddWithValue("@id", id);
            cmd.Parameters.AddWithValue("@atTime", DateTime.Now);
            var rows = await cmd.ExecuteNonQueryAsync();
            // NotFound is returned only when no row has this UUID, and in that case no sync is
            // triggered.
            if (rows == 0) return NotFound();
            _sync.TriggerPushSoon();
            return NoContent();
        }
    }
}
