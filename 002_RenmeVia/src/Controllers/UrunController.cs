/*
 * Provides authenticated CRUD endpoints for the `urun` product table over MySQL, using soft
 * deletes. Each action opens its own connection from DatabaseHelper and runs parameterized SQL.
 * Each successful write then calls CatalogSyncService.TriggerPushNow. Create and Update follow the
 * same path: they validate the body, build a normalized Urun copy and reject a product code that
 * another live row already uses. They then bind every column through BindProductParameters. Delete
 * flags the product and its option groups and options as deleted and removes its printer links.
 * Read and uniqueness queries only consider rows with isDeleted = 0.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using MySqlConnector;
using RenmeVia.Data;
using RenmeVia.Models;
using RenmeVia.Security;
using RenmeVia.Services;

namespace RenmeVia.Controllers
{
    /// <summary>
    /// Every action requires an authenticated caller and must pass the "products" permission
    /// attribute; the route resolves to api/Urun.
    /// </summary>
    [Authorize]
    [ApiController]
    [Route("api/[controller]")]
    [RequiresPermission("products")]
    public class UrunController : ControllerBase
    {
        /// <summary>
        /// After every successful insert, update, delete or flag change, this service is told to
        /// push the catalog immediately; failed or rejected requests never trigger it.
        /// </summary>
        private readonly CatalogSyncService _sync;

        public UrunController(CatalogSyncService sync) => _sync = sync;

        [HttpGet]
        public async Task<ActionResult<List<Urun>>> GetAll()
        {
            // Soft-deleted rows are excluded, but inactive products (Aktif = false) are still
            // returned, so filtering by Aktif is left to the client.
            var list = new List<Urun>();

            using var conn = DatabaseHelper.GetConnection();
            await conn.OpenAsync();

            const string sql = @"SELECT Urun_UUID, Urun_Kodu, Urun_Adi, Urun_Kategori_UUID, Birim_Fiyati, Kdv_Oran, Aciklama, Aktif, Sira, Yazdirilmasin, Alis_Fiyati, Satis_Birimi, atTime FROM urun where isDeleted=0";
            using var cmd = new MySqlCommand(sql, conn);
            using var reader = await cmd.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                list.Add(new Urun
                {
                    Urun_UUID = reader.GetString("Urun_UUID"),
                    Urun_Kodu = reader.GetString("Urun_Kodu"),
                    Urun_Adi = reader.GetString("Urun_Adi"),
                    Urun_Kategori_UUID = reader.GetString("Urun_Kategori_UUID"),
                    Birim_Fiyati = reader.GetDecimal("Birim_Fiyati"),
                    Kdv_Oran = reader.GetDecimal("Kdv_Oran"),
                    Aciklama = reader.IsDBNull(reader.GetOrdinal("Aciklama")) ? null : reader.GetString("Aciklama"),
                    Aktif = reader.GetBoolean("Aktif"),
                    Sira = reader.GetInt32("Sira"),
                    Yazdirilmasin = reader.GetBoolean("Yazdirilmasin"),
                    Alis_Fiyati = reader.GetDecimal("Alis_Fiyati"),
                    Satis_Birimi = SatisBirimi.Normalize(
                        reader.IsDBNull(reader.GetOrdinal("Satis_Birimi"))
                            ? null
                            : reader.GetString("Satis_Birimi")),
                    atTime = reader.GetDateTime("atTime"),
                });
            }

            return Ok(list);
        }

        [HttpPost]
        public async Task<ActionResult<Urun>> Create([FromBody] Urun item)
        {
            // A null body and a missing name both produce the same 400 message, because the null
            // check short-circuits before Urun_Adi is touched.
            if (item == null || string.IsNullOrWhiteSpace(item.Urun_Adi))
                return BadRequest("Urun_Adi zorunludur.");

            if (string.IsNullOrWhiteSpace(item.Urun_Kategori_UUID))
                return BadRequest("Urun_Kategori_UUID zorunludur.");

            // A caller-supplied id is kept after trimming, so clients can choose the key;
            // otherwise a new GUID string is generated. The code is derived from this final id.
            var productId = string.IsNullOrWhiteSpace(item.Urun_UUID)
                ? Guid.NewGuid().ToString()
                : item.Urun_UUID.Trim();
            var productCode = NormalizeProductCode(item.Urun_Kodu, productId);

            // A fresh object is built instead of saving the request body, so trimming,
            // null-for-blank text and the server-side timestamp are always applied.
            var created = new Urun
            {
                Urun_UUID = productId,
                Urun_Kodu = productCode,
                Urun_Adi = item.Urun_Adi.Trim(),
                Urun_Kategori_UUID = item.Urun_Kategori_UUID.Trim(),
                Birim_Fiyati = item.Birim_Fiyati,
                Kdv_Oran = item.Kdv_Oran,
                Aciklama = NormalizeOptionalText(item.Aciklama),
                Aktif = item.Aktif,
                Sira = item.Sira,
                Yazdirilmasin = item.Yazdirilmasin,
                Alis_Fiyati = item.Alis_Fiyati,
                Satis_Birimi = SatisBirimi.Normalize(item.Satis_Birimi),
                atTime = DateTime.Now,
            };

            using var conn = DatabaseHelper.GetConnection();
            await conn.OpenAsync();

            // The duplicate check runs on the same open connection before the insert; without
            // excludeUuid, any live product with the same trimmed code causes a 409.
            var codeExists = await ProductCodeExistsAsync(conn, created.Urun_Kodu);
            if (codeExists)
                return Conflict("Bu urun kodu zaten kullanimda.");

            // isDeleted is hard-coded to 0, so every new row is immediately visible to GetAll and
            // to the code uniqueness check.
            const string sql = @"INSERT INTO urun (
                    Urun_UUID,
                    Urun_Kodu,
                    Urun_Adi,
                    Urun_Kategori_UUID,
                    Birim_Fiyati,
                    Kdv_Oran,
                    Aciklama,
                    Aktif,
                    Sira,
                    Yazdirilmasin,
                    Alis_Fiyati,
                    Satis_Birimi,
                    atTime,
                    isDeleted)
                  VALUES (
                    @Urun_UUID,
                    @Urun_Kodu,
                    @Urun_Adi,
                    @Urun_Kategori_UUID,
                    @Birim_Fiyati,
                    @Kdv_Oran,
                    @Aciklama,
                    @Aktif,
                    @Sira,
                    @Yazdirilmasin,
                    @Alis_Fiyati,
                    @Satis_Birimi,
                    @atTime,
                    0)";

            try
            {
                using var cmd = new MySqlCommand(sql, conn);
                BindProductParameters(cmd, created);

                await cmd.ExecuteNonQueryAsync();
                _sync.TriggerPushNow();
                return Ok(created);
            }
            catch (MySqlException ex)
            {
                // Only MySqlException is turned into a 500 problem response carrying the driver
                // message; other exceptions propagate unchanged.
                return Problem(detail: ex.Message, title: "Urun kaydedilemedi", statusCode: 500);
            }
        }

        [HttpPut]
        public async Task<ActionResult<Urun>> Update([FromBody] Urun item)
        {
            if (item == null || string.IsNullOrWhiteSpace(item.Urun_UUID))
                return BadRequest("Urun_UUID zorunludur.");

            if (string.IsNullOrWhiteSpace(item.Urun_Adi))
                return BadRequest("Urun_Adi zorunludur.");

            if (string.IsNullOrWhiteSpace(item.Urun_Kategori_UUID))
                return BadRequest("Urun_Kategori_UUID zorunludur.");

            // An omitted code is rebuilt from the id, so for the same id it comes out as the value
            // Create would have generated.
            var updated = new Urun
            {
                Urun_UUID = item.Urun_UUID.Trim(),
                Urun_Kodu = NormalizeProductCode(item.Urun_Kodu, item.Urun_UUID),
                Urun_Adi = item.Urun_Adi.Trim(),
                Urun_Kategori_UUID = item.Urun_Kategori_UUID.Trim(),
                Birim_Fiyati = item.Birim_Fiyati,
                Kdv_Oran = item.Kdv_Oran,
                Aciklama = NormalizeOptionalText(item.Aciklama),
                Aktif = item.Aktif,
                Sira = item.Sira,
                Yazdirilmasin = item.Yazdirilmasin,
                Alis_Fiyati = item.Alis_Fiyati,
                Satis_Birimi = SatisBirimi.Normalize(item.Satis_Birimi),
                atTime = DateTime.Now,
            };

            using var conn = DatabaseHelper.GetConnection();
            await conn.OpenAsync();

            // The product's own id is passed as the exclusion, so saving a product with its
            // unchanged code does not conflict with itself.
            var codeExists = await ProductCodeExistsAsync(
                conn,
                updated.Urun_Kodu,
                updated.Urun_UUID);
            if (codeExists)
                return Conflict("Bu urun kodu zaten kullanimda.");

            // Setting isDeleted = 0 means updating a soft-deleted product's id restores it; the
            // WHERE clause does not filter on isDeleted.
            const string sql = @"UPDATE urun
                  SET Urun_Kodu = @Urun_Kodu,
                      Urun_Adi = @Urun_Adi,
                      Urun_Kategori_UUID = @Urun_Kategori_UUID,
                      Birim_Fiyati = @Birim_Fiyati,
                      Kdv_Oran = @Kdv_Oran,
                      Aciklama = @Aciklama,
                      Aktif = @Aktif,
                      Sira = @Sira,
                      Yazdirilmasin = @Yazdirilmasin,
                      Alis_Fiyati = @Alis_Fiyati,
                      Satis_Birimi = @Satis_Birimi,
                      atTime = @atTime,
                      isDeleted = 0
                  WHERE Urun_UUID = @Urun_UUID";

            try
            {
                using var cmd = new MySqlCommand(sql, conn);
                BindProductParameters(cmd, updated);

                var affected = await cmd.ExecuteNonQueryAsync();
                // Zero affected rows means no row has this id, deleted or not, and the request
                // returns 404 without triggering a sync.
                if (affected == 0)
                    return NotFound("Urun bulunamadi.");

                _sync.TriggerPushNow();
                return Ok(updated);
            }
            catch (MySqlException ex)
            {
                return Problem(detail: ex.Message, title: "Urun guncellenemedi", statusCode: 500);
            }
        }

        [HttpDelete("{uuid}")]
        public async Task<IActionResult> Delete(string uuid)
        {
            if (string.IsNullOrWhiteSpace(uuid))
                return BadRequest("Urun_UUID zorunludur.");

            using var conn = DatabaseHelper.GetConnection();
            await conn.OpenAsync();

            // One timestamp is captured so the product, its groups and its options all get the
            // same atTime.
            var now = DateTime.Now;

            const string updateProductSql = @"UPDATE urun
              SET isDeleted = 1, atTime = @atTime
              WHERE Urun_UUID = @id AND isDeleted = 0";
            using (var updateProduct = new MySqlCommand(updateProductSql, conn))
            {
                updateProduct.Parameters.AddWithValue("@id", uuid.Trim());
                updateProduct.Parameters.AddWithValue("@atTime", now);
                var affected = await updateProduct.ExecuteNonQueryAsync();
                if (affected == 0)
                    return NotFound();
            }

            // Option groups owned by the product are soft-deleted with the same timestamp.
            const string updateGroupsSql = @"UPDATE urun_secenek_grup
              SET isDeleted = 1, atTime = @atTime
              WHERE Urun_UUID = @id AND isDeleted = 0";
            using (var updateGroups = new MySqlCommand(updateGroupsSql, conn))
            {
                updateGroups.Parameters.AddWithValue("@id", uuid.Trim());
                updateGroups.Parameters.AddWithValue("@atTime", now);
                await updateGroups.ExecuteNonQueryAsync();
            }

            // The join does not filter on the group's isDeleted, so it still finds the groups that
            // were just flagged in the previous step.
            const string updateOptionsSql = @"UPDATE urun_secenek us
              INNER JOIN urun_secenek_grup ug ON ug.Urun_Secenek_Grup_UUID = us.Urun_Secenek_Grup_UUID
              SET us.isDeleted = 1,
                  us.atTime = @atTime
              WHERE ug.Urun_UUID = @id AND us.isDeleted = 0";
            using (var updateOptions = new MySqlCommand(updateOptionsSql, conn))
            {
                updateOptions.Parameters.AddWithValue("@id", uuid.Trim());
                updateOptions.Parameters.AddWithValue("@atTime", now);
                await updateOptions.ExecuteNonQueryAsync();
            }

            // Printer assignments are removed physically rather than flagged, so restoring the
            // product through Update does not bring them back.
            const string deleteProductPrintersSql = @"DELETE FROM urun_yazici WHERE Urun_UUID = @id";
            using (var deleteProductPrinters = new MySqlCommand(deleteProductPrintersSql, conn))
            {
                deleteProductPrinters.Parameters.AddWithValue("@id", uuid.Trim());
                await deleteProductPrinters.ExecuteNonQueryAsync();
            }

            _sync.TriggerPushNow();
            return NoContent();
        }

        [HttpPatch("{uuid}/yazdirilmasin")]
        public async Task<IActionResult> SetYazdirilmasin(string uuid, [FromBody] bool yazdirilmasin)
        {
            if (string.IsNullOrWhiteSpace(uuid))
                return BadRequest();

            using var conn = DatabaseHelper.GetConnection();
            await conn.OpenAsync();

            // Only the flag changes; atTime is left as it was. Deleted products are not matched
            // and produce 404.
            const string sql = @"UPDATE urun SET Yazdirilmasin = @v WHERE Urun_UUID = @id AND isDeleted = 0";
            using var cmd = new MySqlCommand(sql, conn);
            cmd.Parameters.AddWithValue("@v", yazdirilmasin ? 1 : 0);
            cmd.Parameters.AddWithValue("@id", uuid);
            var affected = await cmd.ExecuteNonQueryAsync();
            if (affected == 0)
                return NotFound();

            _sync.TriggerPushNow();
            return NoContent();
        }

        private static void BindProductParameters(MySqlCommand cmd, Urun product)
        {
            cmd.Parameters.AddWithValue("@Urun_UUID", product.Urun_UUID);
            cmd.Parameters.AddWithValue("@Urun_Kodu", product.Urun_Kodu);
            cmd.Parameters.AddWithValue("@Urun_Adi", product.Urun_Adi);
            cmd.Parameters.AddWithValue("@Urun_Kategori_UUID", product.Urun_Kategori_UUID);
            cmd.Parameters.AddWithValue("@Birim_Fiyati", product.Birim_Fiyati);
            cmd.Parameters.AddWithValue("@Kdv_Oran", product.Kdv_Oran);
            // A null description is sent as DBNull so the column stores SQL NULL.
            cmd.Parameters.AddWithValue("@Aciklama", (object?)product.Aciklama ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@Aktif", product.Aktif);
            cmd.Parameters.AddWithValue("@Sira", product.Sira);
            cmd.Parameters.AddWithValue("@Yazdirilmasin", product.Yazdirilmasin);
            cmd.Parameters.AddWithValue("@Alis_Fiyati", product.Alis_Fiyati);
            cmd.Parameters.AddWithValue("@Satis_Birimi", SatisBirimi.Normalize(product.Satis_Birimi));
            cmd.Parameters.AddWithValue("@atTime", product.atTime);
        }

        /// <summary>
        /// Returns the trimmed code if one was given; otherwise it builds "URUN-" plus the first 12
        /// id characters after removing hyphens, uppercased.
        /// </summary>
        private static string NormalizeProductCode(string? value, string productId)
        {
            var code = value?.Trim();
            if (!string.IsNullOrWhiteSpace(code))
                return code;

            // Kod verilmemisse urun kimliginden deterministik bir kod turetiyoruz.
            var compact = productId.Replace("-", string.Empty, StringComparison.OrdinalIgnoreCase);
            // Example: id "3f2a9c1e-7b4d-4e8a-..." compacts to "3f2a9c1e7b4d4e8a...", is cut to
            // "3f2a9c1e7b4d" and becomes "URUN-3F2A9C1E7B4D". Ids of 12 characters or fewer are
            // kept whole.
            if (compact.Length > 12)
                compact = compact[..12];
            return $"URUN-{compact.ToUpperInvariant()}";
        }

        /// <summary>
        /// Blank or whitespace-only text becomes null, so the database never stores an empty
        /// description.
        /// </summary>
        private static string? NormalizeOptionalText(string? value)
        {
            var normalized = value?.Trim();
            return string.IsNullOrWhiteSpace(normalized) ? null : normalized;
        }

        /// <summary>
        /// Counts live products whose stored code, trimmed on the database side, equals the given
        /// code; excludeUuid leaves one product out so an update can keep its own code.
        /// </summary>
        private static async Task<bool> ProductCodeExistsAsync(MySqlConnection conn, string code, string? excludeUuid = null)
        {
            const string sql = @"SELECT COUNT(*)
              FROM urun
              WHERE isDeleted = 0
                AND TRIM(Urun_Kodu) = @code
                AND (@excludeUuid IS NULL OR Urun_UUID <> @excludeUuid)";

            await using var cmd = new MySqlCommand(sql, conn);
            cmd.Parameters.AddWithValue("@code", code);
            // A blank exclusion becomes NULL, which makes the "@excludeUuid IS NULL" branch true
            // and checks every live row.
            cmd.Parameters.AddWithValue("@excludeUuid",
                string.IsNullOrWhiteSpace(excludeUuid) ? DBNull.Value : excludeUuid.Trim());

            var count = await cmd.ExecuteScalarAsync();
            // COUNT(*) comes back as a boxed integer, so Convert.ToInt32 is used and any count
            // above zero means the code is taken.
            return Convert.ToInt32(count) > 0;
        }
    }
}
