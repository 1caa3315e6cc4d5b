/*
 * Reads and replaces rows of urun_yazici, each linking a Yazici_UUID to either an Urun_UUID or an
 * Urun_Kategori_UUID, with the other key stored as NULL by the set endpoints. The endpoints come
 * in parallel by-urun and by-kategori groups. GET returns the newest live row for a key, PUT
 * hard-deletes every row for that key and inserts at most one new row, and DELETE removes those
 * rows without inserting. A blank assignment in PUT therefore acts like DELETE, but it answers 200
 * with a null payload. Each action opens its own connection, and a write that completes calls
 * _sync.TriggerPushSoon.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using MySqlConnector;
using RenmeVia.Data;
using RenmeVia.Models;
using RenmeVia.Security;
using RenmeVia.Services;

namespace RenmeVia.Controllers;

[Authorize]
[ApiController]
[Route("api/[controller]")]
[RequiresPermission("categories")]
public class UrunYaziciController : ControllerBase
{
    private readonly CatalogSyncService _sync;
    public UrunYaziciController(CatalogSyncService sync) { _sync = sync; }

    [HttpGet]
    public async Task<ActionResult<List<UrunYazici>>> GetAll()
    {
        var list = new List<UrunYazici>();
        using var conn = DatabaseHelper.GetConnection();
        await conn.OpenAsync();
        // Either key column may be NULL in stored rows, so both are read through IsDBNull checks,
        // while Urun_Yazici_UUID and Yazici_UUID are read as required strings.
        using var cmd = new MySqlCommand("SELECT Urun_Yazici_UUID, Urun_UUID, Urun_Kategori_UUID, Yazici_UUID,atTime FROM urun_yazici where isDeleted=0", conn);
        using var reader = await cmd.ExecuteReaderAsync();
        while (await reader.ReadAsync())
            list.Add(new UrunYazici
            {
                Urun_Yazici_UUID = reader.GetString("Urun_Yazici_UUID"),
                Urun_UUID = reader.IsDBNull(reader.GetOrdinal("Urun_UUID")) ? null : reader.GetString("Urun_UUID"),
                Urun_Kategori_UUID = reader.IsDBNull(reader.GetOrdinal("Urun_Kategori_UUID")) ? null : reader.GetString("Urun_Kategori_UUID"),
                Yazici_UUID = reader.GetString("Yazici_UUID"),
                atTime = reader.GetDateTime("atTime")
            });
        return Ok(list);
    }

    [HttpGet("by-urun/{urunUuid}")]
    public async Task<ActionResult<UrunYazici>> GetByUrun(string urunUuid)
    {
        if (string.IsNullOrWhiteSpace(urunUuid)) return BadRequest("Urun_UUID zorunludur.");
        using var conn = DatabaseHelper.GetConnection();
        await conn.OpenAsync();
        // SetByUrun leaves at most one row per Urun_UUID, but the query still orders by atTime
        // descending and takes one row, so the newest wins if several live rows exist.
        using var cmd = new MySqlCommand(
            @"SELECT Urun_Yazici_UUID, Urun_UUID, Urun_Kategori_UUID, Yazici_UUID, atTime
              FROM urun_yazici
              WHERE isDeleted = 0 AND Urun_UUID = @urun
              ORDER BY atTime DESC
              LIMIT 1",
            conn);
        cmd.Parameters.AddWithValue("@urun", urunUuid);
        using var reader = await cmd.ExecuteReaderAsync();
        // When no row matches, the result is Ok with a null value rather than NotFound;
        // GetByKategori and the clearing path of both PUTs follow the same convention.
        if (!await reader.ReadAsync()) return Ok((UrunYazici?)null);
        return Ok(new UrunYazici
        {
            Urun_Yazici_UUID = reader.GetString("Urun_Yazici_UUID"),
            Urun_UUID = reader.IsDBNull(reader.GetOrdinal("Urun_UUID")) ? null : reader.GetString("Urun_UUID"),
            Urun_Kategori_UUID = reader.IsDBNull(reader.GetOrdinal("Urun_Kategori_UUID")) ? null : reader.GetString("Urun_Kategori_UUID"),
            Yazici_UUID = reader.GetString("Yazici_UUID"),
            atTime = reader.GetDateTime("atTime")
        });
    }

    [HttpPut("by-urun/{urunUuid}")]
    public async Task<ActionResult<UrunYazici>> SetByUrun(
        string urunUuid,
        [FromBody] UrunYaziciAssignment? body)
    {
        if (string.IsNullOrWhiteSpace(urunUuid)) return BadRequest("Urun_UUID zorunludur.");
        // A missing body and a missing or whitespace Yazici_UUID both end up null or empty here;
        // for example {"Yazici_UUID":"  "} trims to "" and takes the clear-only path below.
        var yaziciId = body?.Yazici_UUID?.Trim();
        try
        {
            using var conn = DatabaseHelper.GetConnection();
            await conn.OpenAsync();
            // Every row for the key is physically deleted, soft-deleted ones included, before any
            // insert, so at most one assignment per Urun_UUID remains afterwards.
            using (var del = new MySqlCommand("DELETE FROM urun_yazici WHERE Urun_UUID = @urun", conn))
            {
                del.Parameters.AddWithValue("@urun", urunUuid);
                await del.ExecuteNonQueryAsync();
            }
            // With nothing to assign, the delete alone stands, the sync is still triggered, and
            // the client gets Ok with a null value.
            if (string.IsNullOrWhiteSpace(yaziciId)) { _sync.TriggerPushSoon(); return Ok((UrunYazici?)null); }
            // The new row always gets a fresh GUID and leaves Urun_Kategori_UUID NULL. yaziciId is
            // non-blank here because the blank case returned above.
            var record = new UrunYazici
            {
                Urun_Yazici_UUID = Guid.NewGuid().ToString(),
                Urun_UUID = urunUuid,
                Urun_Kategori_UUID = null,
                Yazici_UUID = yaziciId!,
                atTime = DateTime.Now
            };
            using (var ins = new MySqlCommand(
                @"INSERT INTO urun_yazici (Urun_Yazici_UUID, Urun_UUID, Urun_Kategori_UUID, Yazici_UUID, atTime, isDeleted)
                  VALUES (@id, @urun, NULL, @yazici, @at, 0)", conn))
            {
                ins.Parameters.AddWithValue("@id", record.Urun_Yazici_UUID);
                ins.Parameters.AddWithValue("@urun", record.Urun_UUID);
                ins.Parameters.AddWithValue("@yazici", record.Yazici_UUID);
                ins.Parameters.AddWithValue("@at", record.atTime);
                await ins.ExecuteNonQueryAsync();
            }
            _sync.TriggerPushSoon();
            return Ok(record);
        }
        catch (MySqlException ex)
        {
            // Only MySqlException is converted, and its message becomes the detail of a 500
            // problem response; if the insert is what failed, the delete has already taken effect.
            return Problem(ex.Message, statusCode: 500, title: "Urun yazici atamasi kaydedilemedi");
        }
    }

    /// <summary>Urun yazici atamasini sil (temizle).</summary>
    [HttpDelete("by-urun/{urunUuid}")]
    public async Task<IActionResult> DeleteByUrun(string urunUuid)
    {
        // Same hard delete as the first step of SetByUrun. It answers 204 whether or not any row
        // matched and, unlike the PUT, does not catch MySqlException.
        if (string.IsNullOrWhiteSpace(urunUuid)) return BadRequest("Urun_UUID zorunludur.");
        using var conn = DatabaseHelper.GetConnection();
        await conn.OpenAsync();
        using var cmd = new MySqlCommand("DELETE FROM urun_yazici WHERE Urun_UUID = @urun", conn);
        cmd.Parameters.AddWithValue("@urun", urunUuid);
        await cmd.ExecuteNonQueryAsync();
        _sync.TriggerPushSoon();
        return NoContent();
    }

    [HttpGet("by-kategori/{kategoriUuid}")]
    public async Task<ActionResult<UrunYazici>> GetByKategori(string kategoriUuid)
    {
        if (string.IsNullOrWhiteSpace(kategoriUuid)) return BadRequest("Urun_Kategori_UUID zorunludur.");
        using var conn = DatabaseHelper.GetConnection();
        await conn.OpenAsync();
        // Mirrors GetByUrun keyed on Urun_Kategori_UUID; the newest live row wins when several
        // exist.
        using var cmd = new MySqlCommand(
            @"SELECT Urun_Yazici_UUID, Urun_UUID, Urun_Kategori_UUID, Yazici_UUID, atTime
              FROM urun_yazici
              WHERE isDeleted = 0 AND Urun_Kategori_UUID = @kat
              ORDER BY atTime DESC
              LIMIT 1",
            conn);
        cmd.Parameters.AddWithValue("@kat", kategoriUuid);
        using var reader = await cmd.ExecuteReaderAsync();
        if (!await reader.ReadAsync()) return Ok((UrunYazici?)null);
        return Ok(new UrunYazici
        {
            Urun_Yazici_UUID = reader.GetString("Urun_Yazici_UUID"),
            Urun_UUID = reader.IsDBNull(reader.GetOrdinal("Urun_UUID")) ? null : reader.GetString("Urun_UUID"),
            Urun_Kategori_UUID = reader.IsDBNull(reader.GetOrdinal("Urun_Kategori_UUID")) ? null : reader.GetString("Urun_Kategori_UUID"),
            Yazici_UUID = reader.GetString("Yazici_UUID"),
            atTime = reader.GetDateTime("atTime")
        });
    }

    [HttpPut("by-kategori/{kategoriUuid}")]
    public async Task<ActionResult<UrunYazici>> SetByKategori(
        string kategoriUuid,
        [FromBody] UrunYaziciAssignment? body)
    {
        if (string.IsNullOrWhiteSpace(kategoriUuid)) return BadRequest("Urun_Kategori_UUID zorunludur.");
        var yaziciId = body?.Yazici_UUID?.Trim();
        try
        {
            using var conn = DatabaseHelper.GetConnection();
            await conn.OpenAsync();
            // Mirrors SetByUrun: every row for the category is hard-deleted, then at most one row
            // is inserted with Urun_UUID NULL and Urun_Kategori_UUID set.
            using (var del = new MySqlCommand("DELETE FROM urun_yazici WHERE Urun_Kategori_UUID = @kat", conn))
            {
                del.Parameters.AddWithValue("@kat", kategoriUuid);
                await del.ExecuteNonQueryAsync();
            }
            if (string.IsNullOrWhiteSpace(yaziciId)) { _sync.TriggerPushSoon(); return Ok((UrunYazici?)null); }
            var record = new UrunYazici
            {
                Urun_Yazici_UUID = Guid.NewGuid().ToString(),
                Urun_UUID = null,
                Urun_Kategori_UUID = kategoriUuid,
                Yazici_UUID = yaziciId!,
                atTime = DateTime.Now
            };
            using (var ins = new MySqlCommand(
                @"INSERT INTO urun_yazici (Urun_Yazici_UUID, Urun_UUID, Urun_Kategori_UUID, Yazici_UUID, atTime, isDeleted)
                  VALUES (@id, NULL, @kat, @yazici, @at, 0)", conn))
            {
                ins.Parameters.AddWithValue("@id", record.Urun_Yazici_UUID);
                ins.Parameters.AddWithValue("@kat", record.Urun_Kategori_UUID);
                ins.Parameters.AddWithValue("@yazici", record.Yazici_UUID);
                ins.Parameters.AddWithValue("@at", record.atTime);
                await ins.ExecuteNonQueryAsync();
            }
            _sync.TriggerPushSoon();
            return Ok(record);
        }
        catch (MySqlException ex)
        {
            return Problem(ex.Message, statusCode: 500, title: "Kategori yazici atamasi kaydedilemedi");
        }
    }

    /// <summary>Kategori yazici atamasini sil.</summary>
    [HttpDelete("by-kategori/{kategoriUuid}")]
    public async Task<IActionResult> DeleteByKategori(string kategoriUuid)
    {
        // Clears only category-keyed rows, leaving rows keyed by Urun_UUID in place, and answers
        // 204 even when nothing was removed.
        if (string.IsNullOrWhiteSpace(kategoriUuid)) return BadRequest("Urun_Kategori_UUID zorunludur.");
        using var conn = DatabaseHelper.GetConnection();
        await conn.OpenAsync();
        using var cmd = new MySqlCommand("DELETE FROM urun_yazici WHERE Urun_Kategori_UUID = @kat", conn);
        cmd.Parameters.AddWithValue("@kat", kategoriUuid);
        await cmd.ExecuteNonQueryAsync();
        _sync.TriggerPushSoon();
        return NoContent();
    }

    /// <summary>
    /// Request body for both PUT endpoints. Its only member is Yazici_UUID, and a null body, a null
    /// value or a whitespace value all clear the assignment.
    /// </summary>
    public sealed class UrunYaziciAssignment
    {
        public string? Yazici_UUID { get; set; }
    }
}
