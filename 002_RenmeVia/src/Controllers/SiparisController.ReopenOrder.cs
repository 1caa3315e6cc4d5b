/*
 * Reopens an order and assigns it to a chosen table through a POST whose route carries the order
 * id and whose body names the table. After both ids are trimmed and checked, it opens a MySQL
 * connection and takes a named lock built from the table id, so requests asking for the same lock
 * wait on each other. It then confirms the order exists and refuses if the table holds another
 * unpaid order. One UPDATE clears the payment fields and sets the table, and `_sync` is asked to
 * push the change.
 */
using System.Globalization;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using MySqlConnector;
using RenmeVia.Data;
using RenmeVia.Models;
using RenmeVia.Security;

namespace RenmeVia.Controllers;

public partial class SiparisController : ControllerBase
{
    [HttpPost("{orderId}/reopen")]
    public async Task<ActionResult> ReopenOrder(
        string orderId,
        [FromBody] ReopenOrderRequest? body)
    {
        // A null route value becomes empty, so blank ids get a 400 before any database work.
        orderId = (orderId ?? string.Empty).Trim();
        var to = (body?.Masa_UUID ?? string.Empty).Trim();
        if (orderId.Length == 0 || to.Length == 0)
            return BadRequest(new { message = "Adisyon ve masa secilmelidir." });

        using var conn = DatabaseHelper.GetConnection();
        await conn.OpenAsync();
        // The name depends only on the target table, so table "A1" gives "siparis_masa_A1"; MySQL
        // named locks belong to the connection that took them.
        var lockName = $"siparis_masa_{to}";
        var lockAcquired = false;
        try
        {
            await using (var lockCommand = new MySqlCommand("SELECT GET_LOCK(@n, 10)", conn))
            {
                lockCommand.Parameters.AddWithValue("@n", lockName);
                // GET_LOCK returns 1 when the lock is taken and 0 when the 10-second wait runs
                // out.
                var lockResult = await lockCommand.ExecuteScalarAsync();
                // NULL donerse kilit alinmamis sayilir.
                lockAcquired = lockResult is not null and not DBNull &&
                    Convert.ToInt64(lockResult, CultureInfo.InvariantCulture) == 1;
            }

            await using (var sourceCheckCommand = new MySqlCommand(
                "SELECT COUNT(*) FROM siparis WHERE Siparis_UUID=@id", conn))
            {
                sourceCheckCommand.Parameters.AddWithValue("@id", orderId);
                var existingSource = Convert.ToInt32(
                    await sourceCheckCommand.ExecuteScalarAsync(),
                    CultureInfo.InvariantCulture);
                if (existingSource == 0)
                    return NotFound(new { message = "Adisyon bulunamadi." });
            }

            // Leaving out the order itself lets it reopen on the table it already points to.
            await using (var targetCheckCommand = new MySqlCommand(
                "SELECT COUNT(*) FROM siparis WHERE Masa_UUID=@m AND Odendi=0 AND Siparis_UUID<>@id", conn))
            {
                targetCheckCommand.Parameters.AddWithValue("@m", to);
                targetCheckCommand.Parameters.AddWithValue("@id", orderId);
                var targetBusy = Convert.ToInt32(
                    await targetCheckCommand.ExecuteScalarAsync(),
                    CultureInfo.InvariantCulture);
                if (targetBusy > 0)
                    return BadRequest(new { message = "Secilen masada zaten acik bir adisyon var." });
            }

            // Odendi=0 with a NULL Odeme_Zamani marks the order as unpaid again.
            await using (var command = new MySqlCommand(
                "UPDATE siparis SET Odendi=0, Odeme_Zamani=NULL, Masa_UUID=@m WHERE Siparis_UUID=@id", conn))
            {
                command.Parameters.AddWithValue("@m", to);
                command.Parameters.AddWithValue("@id", orderId);
                await command.ExecuteNonQueryAsync();
            }

            _sync.TriggerPushSoon();
            return Ok(new { message = "Adisyon tekrar acildi." });
        }
        finally
        {
            // The finally block also runs on the NotFound and BadRequest early returns.
            if (lockAcquired)
            {
                try
                {
                    await using var unlockCommand = new MySqlCommand("SELECT RELEASE_LOCK(@n)", conn);
                    unlockCommand.Parameters.AddWithValue("@n", lockName);
                    await unlockCommand.ExecuteScalarAsync();
                }
                catch (MySqlException)
                {
                    // Baglanti kapaninca MySQL kilidi zaten birakir.
                }
            }
        }
    }
}
