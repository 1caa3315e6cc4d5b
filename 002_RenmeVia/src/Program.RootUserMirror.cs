using Swashbuckle.AspNetCore.SwaggerUI;

internal partial class Program
{
    /// <summary>
    /// Gives the SelfQR web user (SelfQrMenu:Username/Password) a local root account with the same
    /// credentials, so the owner signs in to the local client as on the web. Nothing happens while
    /// the web user is not configured.
    /// </summary>
    internal static async Task MirrorWebUserToLocalRootAsync(IServiceProvider services, IConfiguration configuration)
    {
        var username = configuration["SelfQrMenu:Username"]?.Trim();
        var password = configuration["SelfQrMenu:Password"];
        if (string.IsNullOrWhiteSpace(username) || string.IsNullOrEmpty(password)) return;

        await using var conn = RenmeVia.Data.DatabaseHelper.GetConnection();
        await conn.OpenAsync();
        await using (var column = new MySqlConnector.MySqlCommand(
            "ALTER TABLE local_kullanici ADD COLUMN IF NOT EXISTS IsRoot TINYINT(1) NOT NULL DEFAULT 0 AFTER Kullanici_Rol", conn))
        {
            await column.ExecuteNonQueryAsync();
        }

        string? userId = null, stored = null;
        await using (var find = new MySqlConnector.MySqlCommand(
            "SELECT Local_Kullanici_UUID, Parola FROM local_kullanici WHERE Kullanici_Adi = @u LIMIT 1", conn))
        {
            find.Parameters.AddWithValue("@u", username);
            await using var reader = await find.ExecuteReaderAsync();
            if (await reader.ReadAsync())
            {
                userId = reader.GetString(0);
                stored = reader.IsDBNull(1) ? null : reader.GetString(1);
            }
        }

        // The stored hash is kept while it still matches, so a restart does not rewrite the row.
        var parola = stored is not null && RenmeVia.Security.PasswordHasher.Verify(stored, password)
            ? stored
            : RenmeVia.Security.PasswordHasher.Hash(password);
        await using var upsert = new MySqlConnector.MySqlCommand(@"INSERT INTO local_kullanici
  (Local_Kullanici_UUID, Kullanici_Adi, Parola, Kullanici_Rol, IsRoot, atTime, isDeleted)
VALUES (@id, @u, @p, 'Kasa', 1, NOW(), 0)
ON DUPLICATE KEY UPDATE Parola = @p, IsRoot = 1, isDeleted = 0;", conn);
        upsert.Parameters.AddWithValue("@id", userId ?? Guid.NewGuid().ToString());
        upsert.Parameters.AddWithValue("@u", username);
        upsert.Parameters.AddWithValue("@p", parola);
        await upsert.ExecuteNonQueryAsync();
    }
}
