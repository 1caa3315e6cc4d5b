using MySqlConnector;
using RenmeVia.Models;

namespace RenmeVia.Services;

/// <summary>
/// Timed ("Dakika") order lines: Birim_Fiyat is the price of one minute, Miktar the minutes from
/// Baslangic_Zamani up to now (a started minute counts, at least 1), Tutar = Birim_Fiyat * Miktar.
/// A line whose Bitis_Zamani is set is frozen and no longer grows.
/// </summary>
public static class TimedItemService
{
    public static decimal HourlyToPerMinute(decimal hourly) => decimal.Round(hourly / 60m, 6);

    /// <summary>Brings the running timed lines of the order up to the current minute.</summary>
    public static Task SyncAsync(
        MySqlConnection connection,
        string orderId,
        MySqlTransaction? transaction,
        CancellationToken cancellationToken)
        => UpdateRunningLinesAsync(connection, orderId, null, transaction, freeze: false, cancellationToken);

    /// <summary>
    /// Syncs and stops the running timed lines of the order (only <paramref name="detailIds"/> when
    /// given), so a paid line keeps the minutes it was paid for.
    /// </summary>
    public static Task FreezeAsync(
        MySqlConnection connection,
        string orderId,
        IReadOnlyCollection<string>? detailIds,
        MySqlTransaction? transaction,
        CancellationToken cancellationToken)
        => UpdateRunningLinesAsync(connection, orderId, detailIds, transaction, freeze: true, cancellationToken);

    private static async Task UpdateRunningLinesAsync(
        MySqlConnection connection,
        string orderId,
        IReadOnlyCollection<string>? detailIds,
        MySqlTransaction? transaction,
        bool freeze,
        CancellationToken cancellationToken)
    {
        orderId = (orderId ?? string.Empty).Trim();
        if (orderId.Length == 0 || detailIds is { Count: 0 })
            return;

        var lines = new List<(string Id, DateTime Start, decimal UnitPrice)>();
        await using (var select = new MySqlCommand(@"SELECT Siparis_Detay_UUID, Baslangic_Zamani, Birim_Fiyat
FROM siparis_detay
WHERE Siparis_UUID = @orderId
  AND Birim = @unit
  AND Baslangic_Zamani IS NOT NULL
  AND Bitis_Zamani IS NULL", connection, transaction))
        {
            select.Parameters.AddWithValue("@orderId", orderId);
            select.Parameters.AddWithValue("@unit", SatisBirimi.Dakika);
            await using var reader = await select.ExecuteReaderAsync(cancellationToken);
            while (await reader.ReadAsync(cancellationToken))
                lines.Add((reader.GetString(0), reader.GetDateTime(1), reader.GetDecimal(2)));
        }

        var now = DateTime.Now;
        foreach (var line in lines)
        {
            if (detailIds != null && !detailIds.Contains(line.Id, StringComparer.OrdinalIgnoreCase))
                continue;

            var minutes = Math.Max(1m, (decimal)Math.Ceiling((now - line.Start).TotalMinutes));
            await using var update = new MySqlCommand(@"UPDATE siparis_detay
SET Miktar = @minutes,
    Tutar = @amount,
    Bitis_Zamani = @end
WHERE Siparis_Detay_UUID = @id AND Bitis_Zamani IS NULL", connection, transaction);
            update.Parameters.AddWithValue("@minutes", minutes);
            update.Parameters.AddWithValue("@amount", decimal.Round(line.UnitPrice * minutes, 2));
            update.Parameters.AddWithValue("@end", freeze ? now : DBNull.Value);
            update.Parameters.AddWithValue("@id", line.Id);
            await update.ExecuteNonQueryAsync(cancellationToken);
        }
    }
}
