/*
 * Creates or reuses an order for a table as part of the order controller. When the client sends no
 * order UUID, the oldest unpaid order for the table is returned if one exists; otherwise a new row
 * is inserted with a generated GUID and user fields filled from the caller's claims. A MySQL named
 * lock per table is taken before the lookup and the insert, and it is released in the finally
 * block on the same connection. Only a successful insert asks the sync service to push soon.
 */
using System.Data;
using System.Security.Claims;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using MySqlConnector;
using RenmeVia.Data;
using RenmeVia.Models;
using RenmeVia.Security;

namespace RenmeVia.Controllers;

// Bu controller'a kasiyer rolü erişebilir (sadece 'kasa' izni).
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
        // The lock, the lookup, the insert and the release all run on this one connection, because
        // MySQL holds GET_LOCK locks per session.
        using var conn = DatabaseHelper.GetConnection();
        await conn.OpenAsync();

        bool isExplicitRequest = !string.IsNullOrWhiteSpace(item.Siparis_UUID);
        string trimmedMasaUuid = (item.Masa_UUID ?? string.Empty).Trim();
        // The lock name is built from the trimmed table UUID, so " m1 " gives "siparis_masa_m1".
        // An empty table UUID takes no lock.
        string? lockName = trimmedMasaUuid.Length > 0 ? $"siparis_masa_{trimmedMasaUuid}" : null;
        bool lockAcquired = false;

        try
        {
            if (lockName != null)
            {
                await using var lockCmd = new MySqlCommand("SELECT GET_LOCK(@n, 10)", conn);
                lockCmd.Parameters.AddWithValue("@n", lockName);
                var result = await lockCmd.ExecuteScalarAsync();
                // GET_LOCK waits up to 10 seconds and returns 1 on success, 0 on timeout, or NULL
                // on error. Only 1 sets lockAcquired, which later decides whether a release is
                // sent.
                lockAcquired = result != null && result != DBNull.Value && Convert.ToInt64(result, System.Globalization.CultureInfo.InvariantCulture) == 1;
            }

            // An open order is reused only when the client gave no order UUID and a table UUID is
            // present.
            if (!isExplicitRequest && trimmedMasaUuid.Length > 0)
            {
                // Odendi = 0 limits the query to unpaid orders. Ordering by date and then UUID
                // picks the oldest one in a fixed way when dates tie.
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
                    // This early return inserts nothing and skips the sync trigger, but the
                    // finally block still releases the lock.
                    return Ok(existingOrder);
                }
            }

            // An explicit order UUID is kept as sent, without trimming.
            item.Siparis_UUID = isExplicitRequest ? item.Siparis_UUID : Guid.NewGuid().ToString();
            item.Masa_UUID = trimmedMasaUuid;

            // Missing user fields fall back to the authenticated caller's NameIdentifier claim and
            // identity name.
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
            // The order date is stored as the client sent it.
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
            // The release is sent only for a lock this call actually acquired.
            if (lockAcquired && lockName != null)
            {
                // A failed release is ignored, so it cannot replace the response or an exception
                // thrown in the try block.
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
}
