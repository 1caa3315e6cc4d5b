/*
 * Serves HTTP create, read, update and delete for rows of the siparis_detay_secenek table, behind
 * authentication and the "kasa" permission attribute. Each action opens its own connection from
 * DatabaseHelper, runs one parameterized MySQL command, and disposes the connection when the
 * method returns. The three write actions then call the injected CatalogSyncService's
 * TriggerPushSoon. If the command throws, that call is never reached. Reads do not touch the sync
 * service.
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
    [Authorize]
    [ApiController]
    [Route("api/[controller]")]
    [RequiresPermission("kasa")]
    public class SiparisDetaySecenekController : ControllerBase
    {
        /// <summary>
        /// The sync service is the only state the controller holds; every write shares it, while
        /// connections and commands stay local to each request.
        /// </summary>
        private readonly CatalogSyncService _sync;
        public SiparisDetaySecenekController(CatalogSyncService sync) { _sync = sync; }

        [HttpGet]
        public async Task<ActionResult<List<SiparisDetaySecenek>>> GetAll()
        {
            // Reads the whole table with no filter or paging, mapping each row by column name into
            // a SiparisDetaySecenek. An empty table gives an empty list rather than an error.
            List<SiparisDetaySecenek> list = new();
            using var conn = DatabaseHelper.GetConnection();
            await conn.OpenAsync();
            using var cmd = new MySqlCommand(
                "SELECT Siparis_Detay_Secenek_UUID, Siparis_Detay_UUID, Urun_Secenek_UUID, Secenek_Adi, Fiyat_Farki FROM siparis_detay_secenek",
                conn);
            using var reader = await cmd.ExecuteReaderAsync();
            while (await reader.ReadAsync())
                list.Add(new SiparisDetaySecenek
                {
                    Siparis_Detay_Secenek_UUID = reader.GetString("Siparis_Detay_Secenek_UUID"),
                    Siparis_Detay_UUID = reader.GetString("Siparis_Detay_UUID"),
                    Urun_Secenek_UUID = reader.GetString("Urun_Secenek_UUID"),
                    Secenek_Adi = reader.GetString("Secenek_Adi"),
                    Fiyat_Farki = reader.GetDecimal("Fiyat_Farki")
                });
            return Ok(list);
        }

        [HttpPost]
        public async Task<ActionResult<SiparisDetaySecenek>> Create([FromBody] SiparisDetaySecenek item)
        {
            using var conn = DatabaseHelper.GetConnection();
            await conn.OpenAsync();
            // A missing, empty or whitespace-only id such as "  " is replaced by a freshly
            // generated GUID string. A non-blank id from the client is stored exactly as sent.
            item.Siparis_Detay_Secenek_UUID = string.IsNullOrWhiteSpace(item.Siparis_Detay_Secenek_UUID)
                ? Guid.NewGuid().ToString()
                : item.Siparis_Detay_Secenek_UUID;

            using var cmd = new MySqlCommand(
              @"INSERT INTO siparis_detay_secenek (Siparis_Detay_Secenek_UUID, Siparis_Detay_UUID, Urun_Secenek_UUID, Secenek_Adi, Fiyat_Farki) 
              VALUES (@Siparis_Detay_Secenek_UUID, @Siparis_Detay_UUID, @Urun_Secenek_UUID, @Secenek_Adi, @Fiyat_Farki)", conn);
            cmd.Parameters.AddWithValue("@Siparis_Detay_Secenek_UUID", item.Siparis_Detay_Secenek_UUID);
            cmd.Parameters.AddWithValue("@Siparis_Detay_UUID", item.Siparis_Detay_UUID);
            cmd.Parameters.AddWithValue("@Urun_Secenek_UUID", item.Urun_Secenek_UUID);
            cmd.Parameters.AddWithValue("@Secenek_Adi", item.Secenek_Adi);
            cmd.Parameters.AddWithValue("@Fiyat_Farki", item.Fiyat_Farki);
            await cmd.ExecuteNonQueryAsync();
            // Runs only after the insert returns, so the push is requested only for rows that were
            // written.
            _sync.TriggerPushSoon();
            // The returned item carries the id actually stored, including a generated one, so the
            // caller learns the new key.
            return Ok(item);
        }

        [HttpPut]
        public async Task<ActionResult> Update([FromBody] SiparisDetaySecenek item)
        {
            using var conn = DatabaseHelper.GetConnection();
            await conn.OpenAsync();
            using var cmd = new MySqlCommand(
              @"UPDATE siparis_detay_secenek SET Siparis_Detay_UUID=@Siparis_Detay_UUID, 
              Urun_Secenek_UUID=@Urun_Secenek_UUID, Secenek_Adi=@Secenek_Adi, Fiyat_Farki=@Fiyat_Farki 
              WHERE Siparis_Detay_Secenek_UUID=@Siparis_Detay_Secenek_UUID", conn);
            // The id from the body selects the row. The other four columns are all overwritten
            // with the body's values, not merged with the stored ones.
            cmd.Parameters.AddWithValue("@Siparis_Detay_Secenek_UUID", item.Siparis_Detay_Secenek_UUID);
            cmd.Parameters.AddWithValue("@Siparis_Detay_UUID", item.Siparis_Detay_UUID);
            cmd.Parameters.AddWithValue("@Urun_Secenek_UUID", item.Urun_Secenek_UUID);
            cmd.Parameters.AddWithValue("@Secenek_Adi", item.Secenek_Adi);
            cmd.Parameters.AddWithValue("@Fiyat_Farki", item.Fiyat_Farki);
            // The affected-row count is not read, so the same success message is returned whether
            // or not a row matched.
            await cmd.ExecuteNonQueryAsync();
            _sync.TriggerPushSoon();
            return Ok("Güncellendi");
        }

        [HttpDelete("{uuid}")]
        public async Task<ActionResult> Delete(string uuid)
        {
            using var conn = DatabaseHelper.GetConnection();
            await conn.OpenAsync();
            using var cmd = new MySqlCommand("DELETE FROM siparis_detay_secenek WHERE Siparis_Detay_Secenek_UUID=@Siparis_Detay_Secenek_UUID", conn);
            // The key comes from the route segment, not the body.
            cmd.Parameters.AddWithValue("@Siparis_Detay_Secenek_UUID", uuid);
            await cmd.ExecuteNonQueryAsync();
            _sync.TriggerPushSoon();
            return Ok("Silindi");
        }
    }
}
