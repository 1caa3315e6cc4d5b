/*
 * Serves list, create, update and soft-delete endpoints over the urun_secenek_grup table, behind
 * [Authorize] and a RequiresPermission attribute keyed "categories". Each action gets its own
 * connection from DatabaseHelper, opens it, runs parameterized SQL and disposes everything through
 * using declarations, so requests share no state beyond the injected CatalogSyncService. A write
 * that completes calls _sync.TriggerPushSoon, but reads never do. Deletion is logical: rows get
 * isDeleted = 1 and a fresh atTime, and the read query hides them.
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
public class UrunSecenekGrupController : ControllerBase
{
    /// <summary>
    /// Injected sync service; each write calls TriggerPushSoon on it only after its SQL has run
    /// without throwing, and Delete skips the call when no group row matched.
    /// </summary>
    private readonly CatalogSyncService _sync;
    public UrunSecenekGrupController(CatalogSyncService sync) { _sync = sync; }

    [HttpGet]
    public async Task<ActionResult<List<UrunSecenekGrup>>> GetAll()
    {
        var list = new List<UrunSecenekGrup>();
        using var conn = DatabaseHelper.GetConnection();
        await conn.OpenAsync();
        // Only rows with isDeleted = 0 are returned, and there is no ORDER BY, so row order is
        // whatever MySQL yields; Sira is passed through unchanged.
        using var cmd = new MySqlCommand("SELECT Urun_Secenek_Grup_UUID, Urun_UUID, Urun_Secenek_Grup, Coklu_Secim, Min_Secim, Max_Secim, Zorunlu, Sira,atTime FROM urun_secenek_grup where isDeleted=0", conn);
        using var reader = await cmd.ExecuteReaderAsync();
        while (await reader.ReadAsync())
            list.Add(new UrunSecenekGrup {
                Urun_Secenek_Grup_UUID = reader.GetString("Urun_Secenek_Grup_UUID"),
                Urun_UUID = reader.GetString("Urun_UUID"),
                Urun_Secenek_Grup = reader.GetString("Urun_Secenek_Grup"),
                Coklu_Secim = reader.GetBoolean("Coklu_Secim"),
                Min_Secim = reader.GetInt32("Min_Secim"),
                Max_Secim = reader.GetInt32("Max_Secim"),
                Zorunlu = reader.GetBoolean("Zorunlu"),
                Sira = reader.GetInt32("Sira"),
                atTime = reader.GetDateTime("atTime")
            });
        return Ok(list);
    }

    [HttpPost]
    public async Task<ActionResult<UrunSecenekGrup>> Create([FromBody] UrunSecenekGrup item)
    {
        using var conn = DatabaseHelper.GetConnection();
        await conn.OpenAsync();
        // Builds a separate object instead of inserting the request body. A blank or whitespace
        // UUID, for example "" or "  ", is replaced with a new GUID string, while a non-blank
        // client value is kept as the key. The name is trimmed, and atTime is always set to server
        // local time, ignoring any value the client sent.
        var created = new UrunSecenekGrup
        {
            Urun_Secenek_Grup_UUID = string.IsNullOrWhiteSpace(item.Urun_Secenek_Grup_UUID) ? Guid.NewGuid().ToString() : item.Urun_Secenek_Grup_UUID,
            Urun_UUID = item.Urun_UUID,
            Urun_Secenek_Grup = item.Urun_Secenek_Grup.Trim(),
            Coklu_Secim = item.Coklu_Secim,
            Min_Secim = item.Min_Secim,
            Max_Secim = item.Max_Secim,
            Zorunlu = item.Zorunlu,
            Sira = item.Sira,
            atTime = DateTime.Now
        };
        // isDeleted is written as the literal 0, so the new row is immediately visible to GetAll.
        using var cmd = new MySqlCommand(@"INSERT INTO urun_secenek_grup (
                Urun_Secenek_Grup_UUID,
                Urun_UUID,
                Urun_Secenek_Grup,
                Coklu_Secim,
                Min_Secim,
                Max_Secim,
                Zorunlu,
                Sira,
                atTime,
                isDeleted)
              VALUES (
                @Urun_Secenek_Grup_UUID,
                @Urun_UUID,
                @Urun_Secenek_Grup,
                @Coklu_Secim,
                @Min_Secim,
                @Max_Secim,
                @Zorunlu,
                @Sira,
                @atTime,
                0)", conn);
        cmd.Parameters.AddWithValue("@Urun_Secenek_Grup_UUID", created.Urun_Secenek_Grup_UUID);
        cmd.Parameters.AddWithValue("@Urun_UUID", created.Urun_UUID);
        cmd.Parameters.AddWithValue("@Urun_Secenek_Grup", created.Urun_Secenek_Grup);
        cmd.Parameters.AddWithValue("@Coklu_Secim", created.Coklu_Secim);
        cmd.Parameters.AddWithValue("@Min_Secim", created.Min_Secim);
        cmd.Parameters.AddWithValue("@Max_Secim", created.Max_Secim);
        cmd.Parameters.AddWithValue("@Zorunlu", created.Zorunlu);
        cmd.Parameters.AddWithValue("@Sira", created.Sira);
        cmd.Parameters.AddWithValue("@atTime", created.atTime);
        await cmd.ExecuteNonQueryAsync();
        _sync.TriggerPushSoon();
        // The response is the server-built object, so the caller receives the generated UUID and
        // timestamp without a second read.
        return Ok(created);
    }

    [HttpPut]
    public async Task<ActionResult<UrunSecenekGrup>> Update([FromBody] UrunSecenekGrup item)
    {
        using var conn = DatabaseHelper.GetConnection();
        await conn.OpenAsync();
        // atTime is overwritten on the incoming object, so the stored row and the echoed response
        // carry the same server time.
        item.atTime = DateTime.Now;
        // Rows are matched by UUID alone, with no isDeleted filter, and every column except the
        // key and isDeleted is overwritten.
        using var cmd = new MySqlCommand(@"UPDATE urun_secenek_grup
              SET Urun_UUID = @Urun_UUID,
                  Urun_Secenek_Grup = @Urun_Secenek_Grup,
                  Coklu_Secim = @Coklu_Secim,
                  Min_Secim = @Min_Secim,
                  Max_Secim = @Max_Secim,
                  Zorunlu = @Zorunlu,
                  Sira = @Sira,
                  atTime = @atTime
              WHERE Urun_Secenek_Grup_UUID = @Urun_Secenek_Grup_UUID", conn);
        cmd.Parameters.AddWithValue("@Urun_Secenek_Grup_UUID", item.Urun_Secenek_Grup_UUID);
        cmd.Parameters.AddWithValue("@Urun_UUID", item.Urun_UUID);
        // Only the parameter is trimmed, and item.Urun_Secenek_Grup itself stays as sent, so the
        // returned body can show surrounding spaces that the stored row lacks.
        cmd.Parameters.AddWithValue("@Urun_Secenek_Grup", item.Urun_Secenek_Grup.Trim());
        cmd.Parameters.AddWithValue("@Coklu_Secim", item.Coklu_Secim);
        cmd.Parameters.AddWithValue("@Min_Secim", item.Min_Secim);
        cmd.Parameters.AddWithValue("@Max_Secim", item.Max_Secim);
        cmd.Parameters.AddWithValue("@Zorunlu", item.Zorunlu);
        cmd.Parameters.AddWithValue("@Sira", item.Sira);
        cmd.Parameters.AddWithValue("@atTime", item.atTime);
        await cmd.ExecuteNonQueryAsync();
        _sync.TriggerPushSoon();
        return Ok(item);
    }

    [HttpDelete("{id}")]
    public async Task<ActionResult> Delete(string id)
    {
        if (string.IsNullOrWhiteSpace(id)) return BadRequest();
        using var conn = DatabaseHelper.GetConnection();
        await conn.OpenAsync();
        // Options in urun_secenek that belong to the group are soft-deleted first, with their own
        // DateTime.Now timestamp, so they are retired together with the group.
        using (var childCmd = new MySqlCommand("UPDATE urun_secenek SET isDeleted = 1, atTime = @atTime WHERE Urun_Secenek_Grup_UUID = @id", conn))
        {
            childCmd.Parameters.AddWithValue("@id", id);
            childCmd.Parameters.AddWithValue("@atTime", DateTime.Now);
            await childCmd.ExecuteNonQueryAsync();
        }
        using var cmd = new MySqlCommand("UPDATE urun_secenek_grup SET isDeleted = 1, atTime = @atTime WHERE Urun_Secenek_Grup_UUID = @id", conn);
        cmd.Parameters.AddWithValue("@id", id);
        cmd.Parameters.AddWithValue("@atTime", DateTime.Now);
        // affected is the row count the server reports for the group update. Zero returns 404 and
        // skips the sync trigger, although the child update above has already run.
        var affected = await cmd.ExecuteNonQueryAsync();
        if (affected == 0) return NotFound();
        _sync.TriggerPushSoon();
        return NoContent();
    }
}
