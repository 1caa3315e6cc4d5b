using System.Data;
using System.Security.Claims;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using MySqlConnector;
using RenmeVia.Data;
using RenmeVia.Models;
using RenmeVia.Security;

namespace RenmeVia.Controllers;

[ApiController]
[Route("api/[controller]")]
[Authorize]
// POS-09: bu controller'a kasiyer rolü erişebilir (sadece 'kasa' izni).
[RequiresPermission("kasa")]
public partial class SiparisController : ControllerBase
{
    /// <summary>
    ///     Sipariş oluştur.
    ///     siparis_uuid verilmemişse masanın açık siparişi döner; yoksa yeni guid üretip INSERT.
    /// </summary>
    // POST api/siparis/siparisolustur
    [HttpPost("siparisolustur")]
    public async Task<ActionResult<Siparis>> SiparisOlustur([FromBody] Siparis item)
    {
        using var conn = DatabaseHelper.GetConnection();
        await conn.OpenAsync();

        bool isExplicitRequest = !string.IsNullOrWhiteSpace(item.Siparis_UUID);
        string trimmedMasaUuid = (item.Masa_UUID ?? string.Empty).Trim();
        string? lockName = trimmedMasaUuid.Length > 0 ? $"siparis_masa_{trimmedMasaUuid}" : null;
        bool lockAcquired = false;

        try
        {
            if (lockName != null)
            {
                await using var lockCmd = new MySqlCommand("SELECT GET_LOCK(@n, 10)", conn);
                lockCmd.Parameters.AddWithValue("@n", lockName);
                var result = await lockCmd.ExecuteScalarAsync();
                lockAcquired = result != null && result != DBNull.Value && Convert.ToInt64(result, System.Globalization.CultureInfo.InvariantCulture) == 1;
            }

            if (!isExplicitRequest && trimmedMasaUuid.Length > 0)
            {
                await using var checkCmd = new MySqlCommand("""
                    SELECT Siparis_UUID, Masa_UUID, Siparis_Tarih, Aciklama, Local_Kullanici_UUID, Kullanici_Adi, Odendi, Odeme_Zamani
                                          FROM siparis
                                          WHERE Masa_UUID = @Masa_UUID AND Odendi = 0
                                          ORDER BY Siparis_Tarih ASC, Siparis_UUID ASC
                                          LIMIT 1
                    """, conn);
                checkCmd.Parameters.AddWithValue("@Masa_UUID", trimmedMasaUuid);
                await using var rdr = await checkCmd.ExecuteReaderAsync();
                if (await rdr.ReadAsync())
                {
                    var existingOrder = new Siparis
                    {
                        Siparis_UUID = rdr.GetString("Siparis_UUID"),
                        Masa_UUID = rdr.GetString("Masa_UUID"),
                        Siparis_Tarih = rdr.GetDateTime("Siparis_Tarih"),
                        Aciklama = rdr.IsDBNull(rdr.GetOrdinal("Aciklama")) ? null : rdr.GetString("Aciklama"),
                        Local_Kullanici_UUID = rdr.IsDBNull(rdr.GetOrdinal("Local_Kullanici_UUID")) ? null : rdr.GetString("Local_Kullanici_UUID"),
                        Kullanici_Adi = rdr.IsDBNull(rdr.GetOrdinal("Kullanici_Adi")) ? null : rdr.GetString("Kullanici_Adi"),
                        Odendi = rdr.GetBoolean("Odendi"),
                        Odeme_Zamani = rdr.IsDBNull(rdr.GetOrdinal("Odeme_Zamani")) ? null : rdr.GetDateTime("Odeme_Zamani")
                    };
                    return Ok(existingOrder);
                }
            }

            item.Siparis_UUID = isExplicitRequest ? item.Siparis_UUID : Guid.NewGuid().ToString();
            item.Masa_UUID = trimmedMasaUuid;

            if (string.IsNullOrWhiteSpace(item.Local_Kullanici_UUID))
                item.Local_Kullanici_UUID = User.FindFirstValue(System.Security.Claims.ClaimTypes.NameIdentifier);

            if (string.IsNullOrWhiteSpace(item.Kullanici_Adi))
                item.Kullanici_Adi = User.Identity?.Name;

            const string insertSql = """
                         INSERT INTO siparis (Siparis_UUID, Masa_UUID, Siparis_Tarih, Aciklama, Local_Kullanici_UUID, Kullanici_Adi, Odendi, Odeme_Zamani)
                                           VALUES (@Siparis_UUID, @Masa_UUID, @Siparis_Tarih, @Aciklama, @Local_Kullanici_UUID, @Kullanici_Adi, @Odendi, @Odeme_Zamani)
                         """;

            await using var cmd = new MySqlCommand(insertSql, conn);
            cmd.Parameters.AddWithValue("@Siparis_UUID", item.Siparis_UUID);
            cmd.Parameters.AddWithValue("@Masa_UUID", item.Masa_UUID);
            cmd.Parameters.AddWithValue("@Siparis_Tarih", item.Siparis_Tarih);
            cmd.Parameters.AddWithValue("@Aciklama", (object?)item.Aciklama ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@Local_Kullanici_UUID", (object?)item.Local_Kullanici_UUID ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@Kullanici_Adi", (object?)item.Kullanici_Adi ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@Odendi", item.Odendi);
            cmd.Parameters.AddWithValue("@Odeme_Zamani", (object?)item.Odeme_Zamani ?? DBNull.Value);

            await cmd.ExecuteNonQueryAsync();
            _sync.TriggerPushSoon();

            return Ok(item);
        }
        finally
        {
            if (lockAcquired && lockName != null)
            {
                try
                {
                    await using var releaseCmd = new MySqlCommand("SELECT RELEASE_LOCK(@n)", conn);
                    releaseCmd.Parameters.AddWithValue("@n", lockName);
                    await releaseCmd.ExecuteScalarAsync();
                }
                catch (MySqlException) { }
            }
        }
    }

    /// <summary>
    ///     POS-03: Kapatılmış bir siparişi yeniden açar (audit: kim/ne zaman).
    ///     Sadece `Odendi=1` durumundaki siparişlerde izin verilir.
    /// </summary>
    // POST api/siparis/{orderId}/reopen
    [HttpPost("{orderId}/reopen")]
    public async Task<ActionResult> ReopenOrder(string orderId, [FromBody] ReopenOrderRequest? body)
    {
        if (string.IsNullOrWhiteSpace(orderId)) return BadRequest();

        await using var conn = DatabaseHelper.GetConnection();
        await conn.OpenAsync();

        // 1) Sipariş mevcut mu + ödendi mi kontrol et
        const string checkSql = """
                         SELECT Odendi, Masa_UUID
                         FROM siparis
                         WHERE Siparis_UUID = @Siparis_UUID
                         LIMIT 1;
                         """;

        bool currentlyOdendi;
        string masaUuid;
        {
            await using var checkCmd = new MySqlCommand(checkSql, conn);
            checkCmd.Parameters.AddWithValue("@Siparis_UUID", orderId);
            await using var r = await checkCmd.ExecuteReaderAsync();
            if (!await r.ReadAsync()) return NotFound();
            currentlyOdendi = r.GetBoolean(0);
            masaUuid = r.IsDBNull(1) ? "" : r.GetString(1);
        }

        if (!currentlyOdendi)
            return BadRequest(new { error = "Sipariş zaten açık, reopen gerekli değil." });

        // 2) Reopen: Odendi=0, Odeme_Zamani=NULL, ReopenedAt + ReopenedBy güncelle
        const string updSql = """
                        UPDATE siparis
                        SET Odendi = 0,
                            Odeme_Zamani = NULL,
                            ReopenedAt = CURRENT_TIMESTAMP,
                            ReopenedBy = @ReopenedBy
                        WHERE Siparis_UUID = @Siparis_UUID AND Odendi = 1;
                        """;

        var reopenedBy = body?.User ?? User.Identity?.Name ?? "unknown";
        {
            await using var updCmd = new MySqlCommand(updSql, conn);
            updCmd.Parameters.AddWithValue("@ReopenedBy", reopenedBy);
            updCmd.Parameters.AddWithValue("@Siparis_UUID", orderId);
            var rowsAffected = await updCmd.ExecuteNonQueryAsync();
            if (rowsAffected == 0) return Conflict(new { error = "Reopen race: başka biri önce reopen yaptı." });
        }

        // Enqueue to the oplog so other devices pull the reopen on the next sync.
        // Read back the reopen timestamp from the orders row.
        DateTime? reopenTsLocal = null;
        {
            const string tsSql = "SELECT ReopenedAt FROM siparis WHERE Siparis_UUID=@id";
            await using var tc = new MySqlCommand(tsSql, conn);
            tc.Parameters.AddWithValue("@id", orderId);
            var v = await tc.ExecuteScalarAsync();
            if (v != null && v != DBNull.Value)
            {
                reopenTsLocal = v is DateTime dt ? dt : ((DateTimeOffset)v).ToLocalTime().DateTime;
            }
        }
        _sync.Enqueue("siparis", orderId, "update", await _sync.BuildOrderPayloadJsonAsync(orderId, reopenTsLocal));

        return Ok(new
        {
            siparisUUID = orderId,
            masaUUID = masaUuid,
            odendi = false,
            reopenedBy = reopenedBy,
            message = "Sipariş yeniden açıldı, push edilecek."
        });
    }
}
