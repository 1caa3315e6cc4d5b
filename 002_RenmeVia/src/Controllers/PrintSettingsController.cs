/*
 * Serves one print-settings record over HTTP, stored in the MySQL print_settings table. GET reads
 * the newest row; if the table is empty, it inserts a new row with a fresh id and the current
 * time, so a record is always returned. PUT reads the same newest row and takes the printer and
 * POS ids from the request body. It trims those ids and turns blank ones into null, then inserts a
 * row or updates the existing one by its id. Each action opens its own connection and shares the
 * read and insert helpers, which both expect an already opened connection.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using MySqlConnector;
using RenmeVia.Data;
using RenmeVia.Models;
using RenmeVia.Security;

namespace RenmeVia.Controllers;

/// <summary>
/// Every action needs an authenticated user, plus whatever RequiresPermission enforces for
/// "connection".
/// </summary>
[Authorize]
[RequiresPermission("connection")]
[ApiController]
[Route("api/[controller]")]
public class PrintSettingsController : ControllerBase
{
    [HttpGet]
    public async Task<ActionResult<PrintSettings>> Get()
    {
        using var conn = DatabaseHelper.GetConnection();
        await conn.OpenAsync();

        var existing = await ReadSettingsAsync(conn);
        if (existing is not null)
        {
            return Ok(existing);
        }

        // A record created here carries only an id and a timestamp, so every printer and POS id is
        // stored as NULL.
        var created = new PrintSettings
        {
            Print_Settings_UUID = Guid.NewGuid().ToString(),
            atTime = DateTime.Now
        };

        await InsertSettingsAsync(conn, created);
        return Ok(created);
    }

    [HttpPut]
    public async Task<ActionResult<PrintSettings>> Update([FromBody] PrintSettings body)
    {
        using var conn = DatabaseHelper.GetConnection();
        await conn.OpenAsync();

        var existing = await ReadSettingsAsync(conn);
        // A null body still goes ahead, as empty settings, which clears all ids.
        var settings = body ?? new PrintSettings();
        // An existing row's id wins over any id the client sends, so a PUT cannot re-key the row.
        // The client's id is used only when the table is empty: a body id "abc" with no rows
        // inserts a row keyed "abc".
        settings.Print_Settings_UUID = existing?.Print_Settings_UUID ?? settings.Print_Settings_UUID ?? Guid.NewGuid().ToString();
        settings.atTime = DateTime.Now;

        // Normalizing before the insert/update branch makes both paths store the same values: "
        // p1 " becomes "p1" and "   " becomes NULL.
        settings.Hesap_Yazici_UUID = NormalizeId(settings.Hesap_Yazici_UUID);
        settings.Adisyon_Yazici_UUID = NormalizeId(settings.Adisyon_Yazici_UUID);
        settings.Tahsilat_Yazici_UUID = NormalizeId(settings.Tahsilat_Yazici_UUID);
        settings.Tasima_Yazici_UUID = NormalizeId(settings.Tasima_Yazici_UUID);
        settings.Iptal_Yazici_UUID = NormalizeId(settings.Iptal_Yazici_UUID);
        settings.Varsayilan_Pos_UUID = NormalizeId(settings.Varsayilan_Pos_UUID);

        if (existing is null)
        {
            await InsertSettingsAsync(conn, settings);
            return Ok(settings);
        }

        const string updateSql = @"UPDATE print_settings
SET Hesap_Yazici_UUID = @hesap,
    Adisyon_Yazici_UUID = @adisyon,
    Tahsilat_Yazici_UUID = @tahsilat,
    Tasima_Yazici_UUID = @tasima,
    Iptal_Yazici_UUID = @iptal,
    Varsayilan_Pos_UUID = @varsayilanPos,
    atTime = @atTime
WHERE Print_Settings_UUID = @uuid;";

        // Every column is overwritten, so a field left out of the body becomes NULL rather than
        // keeping its old value.
        await using var updateCommand = new MySqlCommand(updateSql, conn);
        updateCommand.Parameters.AddWithValue("@uuid", existing.Print_Settings_UUID);
        updateCommand.Parameters.AddWithValue("@hesap", settings.Hesap_Yazici_UUID ?? (object)DBNull.Value);
        updateCommand.Parameters.AddWithValue("@adisyon", settings.Adisyon_Yazici_UUID ?? (object)DBNull.Value);
        updateCommand.Parameters.AddWithValue("@tahsilat", settings.Tahsilat_Yazici_UUID ?? (object)DBNull.Value);
        updateCommand.Parameters.AddWithValue("@tasima", settings.Tasima_Yazici_UUID ?? (object)DBNull.Value);
        updateCommand.Parameters.AddWithValue("@iptal", settings.Iptal_Yazici_UUID ?? (object)DBNull.Value);
        updateCommand.Parameters.AddWithValue("@varsayilanPos", settings.Varsayilan_Pos_UUID ?? (object)DBNull.Value);
        updateCommand.Parameters.AddWithValue("@atTime", settings.atTime);

        await updateCommand.ExecuteNonQueryAsync();
        settings.Print_Settings_UUID = existing.Print_Settings_UUID;

        return Ok(settings);
    }

    /// <summary>
    /// Treats empty and whitespace-only strings like null, so blank client input is stored as NULL.
    /// </summary>
    private static string? NormalizeId(string? value)
        => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    internal static async Task<PrintSettings?> ReadSettingsAsync(MySqlConnection conn)
    {
        // Only the row with the latest atTime is read and older rows are ignored. Rows with equal
        // atTime have no defined order between them.
        const string sql = @"SELECT Print_Settings_UUID, Hesap_Yazici_UUID, Adisyon_Yazici_UUID, Tahsilat_Yazici_UUID, Tasima_Yazici_UUID, Iptal_Yazici_UUID, Varsayilan_Pos_UUID, atTime
FROM print_settings
ORDER BY atTime DESC
LIMIT 1;";

        await using var command = new MySqlCommand(sql, conn);
        await using var reader = await command.ExecuteReaderAsync();
        // An empty table yields null, which both actions take as the cue to insert.
        if (!await reader.ReadAsync())
        {
            return null;
        }

        // The nullable id columns are checked with IsDBNull first, because GetString throws on
        // NULL. The key column and atTime are read without that check.
        return new PrintSettings
        {
            Print_Settings_UUID = reader.GetString("Print_Settings_UUID"),
            Hesap_Yazici_UUID = reader.IsDBNull(reader.GetOrdinal("Hesap_Yazici_UUID")) ? null : reader.GetString("Hesap_Yazici_UUID"),
            Adisyon_Yazici_UUID = reader.IsDBNull(reader.GetOrdinal("Adisyon_Yazici_UUID")) ? null : reader.GetString("Adisyon_Yazici_UUID"),
            Tahsilat_Yazici_UUID = reader.IsDBNull(reader.GetOrdinal("Tahsilat_Yazici_UUID")) ? null : reader.GetString("Tahsilat_Yazici_UUID"),
            Tasima_Yazici_UUID = reader.IsDBNull(reader.GetOrdinal("Tasima_Yazici_UUID")) ? null : reader.GetString("Tasima_Yazici_UUID"),
            Iptal_Yazici_UUID = reader.IsDBNull(reader.GetOrdinal("Iptal_Yazici_UUID")) ? null : reader.GetString("Iptal_Yazici_UUID"),
            Varsayilan_Pos_UUID = reader.IsDBNull(reader.GetOrdinal("Varsayilan_Pos_UUID")) ? null : reader.GetString("Varsayilan_Pos_UUID"),
            atTime = reader.GetDateTime("atTime")
        };
    }

    /// <summary>
    /// Writes all fields as a new row, passing DBNull for null ids. Both callers set the id
    /// beforehand and pass a connection that is already open.
    /// </summary>
    private static async Task InsertSettingsAsync(MySqlConnection conn, PrintSettings settings)
    {
        const string insertSql = @"INSERT INTO print_settings
(Print_Settings_UUID, Hesap_Yazici_UUID, Adisyon_Yazici_UUID, Tahsilat_Yazici_UUID, Tasima_Yazici_UUID, Iptal_Yazici_UUID, Varsayilan_Pos_UUID, atTime)
VALUES (@uuid, @hesap, @adisyon, @tahsilat, @tasima, @iptal, @varsayilanPos, @atTime);";

        await using var insertCommand = new MySqlCommand(insertSql, conn);
        insertCommand.Parameters.AddWithValue("@uuid", settings.Print_Settings_UUID);
        insertCommand.Parameters.AddWithValue("@hesap", settings.Hesap_Yazici_UUID ?? (object)DBNull.Value);
        insertCommand.Parameters.AddWithValue("@adisyon", settings.Adisyon_Yazici_UUID ?? (object)DBNull.Value);
        insertCommand.Parameters.AddWithValue("@tahsilat", settings.Tahsilat_Yazici_UUID ?? (object)DBNull.Value);
        insertCommand.Parameters.AddWithValue("@tasima", settings.Tasima_Yazici_UUID ?? (object)DBNull.Value);
        insertCommand.Parameters.AddWithValue("@iptal", settings.Iptal_Yazici_UUID ?? (object)DBNull.Value);
        insertCommand.Parameters.AddWithValue("@varsayilanPos", settings.Varsayilan_Pos_UUID ?? (object)DBNull.Value);
        insertCommand.Parameters.AddWithValue("@atTime", settings.atTime);
        await insertCommand.ExecuteNonQueryAsync();
    }
}
