using Microsoft.Extensions.Options;
using MySqlConnector;
using RenmeVia.Data;

namespace RenmeVia.Services;

/// <summary>
/// The local database keeps the last 7 days of closed orders and payments; older data lives in the
/// SelfQR cloud archive (the reports read it from there, the catalog pull does not bring it back).
/// </summary>
public static class HistoricalDataRetentionPolicy
{
    public const int LocalWindowDays = 7;

    /// <summary>
    /// Start of the local window: midnight of the day 7 days before the given local time.
    /// </summary>
    public static DateTime GetLocalWindowStart(DateTime localNow)
    {
        return localNow.Date.AddDays(-LocalWindowDays);
    }

    /// <summary>
    /// An undated row cannot be placed outside the window, so it is kept.
    /// </summary>
    public static bool ShouldKeepTimestampLocally(DateTime? timestamp, DateTime windowStart)
    {
        return !timestamp.HasValue || timestamp.Value >= windowStart;
    }

    /// <summary>
    /// Open (unpaid) orders are always kept, whatever their age; paid ones by their open time.
    /// </summary>
    public static bool ShouldKeepClosedOrderLocally(DateTime? orderOpenedAt, bool isPaid, DateTime windowStart)
    {
        return !isPaid || ShouldKeepTimestampLocally(orderOpenedAt, windowStart);
    }
}

/// <summary>
/// Removes paid orders older than the local window (with their lines, options, closures, payments
/// and device sales) and old bill payments, after a full push has put them into the cloud archive.
/// Without a working archive push nothing is removed.
/// </summary>
public sealed class HistoricalDataRetentionService
{
    private readonly CatalogSyncService _catalogSyncService;
    private readonly IOptionsMonitor<SelfQrMenuOptions> _options;
    private readonly ILogger<HistoricalDataRetentionService> _logger;

    public HistoricalDataRetentionService(
        CatalogSyncService catalogSyncService,
        IOptionsMonitor<SelfQrMenuOptions> options,
        ILogger<HistoricalDataRetentionService> logger)
    {
        _catalogSyncService = catalogSyncService;
        _options = options;
        _logger = logger;
    }

    public async Task RunOnceAsync(CancellationToken cancellationToken)
    {
        var options = _options.CurrentValue;
        if (!options.IsConfigured || !options.EnablePush)
        {
            return;
        }

        await _catalogSyncService.RunArchivePushAsync(cancellationToken);

        var windowStart = HistoricalDataRetentionPolicy.GetLocalWindowStart(DateTime.Now);
        const string oldOrders = "SELECT Siparis_UUID FROM siparis WHERE Odendi = 1 AND Siparis_Tarih < @windowStart";
        var statements = new[]
        {
            $"DELETE sds FROM siparis_detay_secenek sds INNER JOIN siparis_detay sd ON sd.Siparis_Detay_UUID = sds.Siparis_Detay_UUID WHERE sd.Siparis_UUID IN ({oldOrders})",
            $"DELETE FROM siparis_odeme_detay WHERE Siparis_UUID IN ({oldOrders})",
            $"DELETE FROM siparis_detay_kapanis WHERE Siparis_UUID IN ({oldOrders})",
            $"DELETE FROM pavo_satis_detay WHERE Siparis_UUID IN ({oldOrders})",
            $"DELETE FROM pavo_satis WHERE Siparis_UUID IN ({oldOrders})",
            $"DELETE FROM siparis_odeme WHERE Siparis_UUID IN ({oldOrders})",
            $"DELETE FROM siparis_detay WHERE Siparis_UUID IN ({oldOrders})",
            "DELETE FROM siparis WHERE Odendi = 1 AND Siparis_Tarih < @windowStart",
            "DELETE FROM adisyon_odeme WHERE Odeme_Zamani < @windowStart"
        };

        await using var connection = DatabaseHelper.GetConnection();
        await connection.OpenAsync(cancellationToken);
        await using var transaction = await connection.BeginTransactionAsync(cancellationToken);
        var removed = 0;
        foreach (var sql in statements)
        {
            await using var command = new MySqlCommand(sql, connection, transaction);
            command.Parameters.AddWithValue("@windowStart", windowStart);
            removed += await command.ExecuteNonQueryAsync(cancellationToken);
        }

        await transaction.CommitAsync(cancellationToken);
        if (removed > 0)
        {
            _logger.LogInformation("Arsive gonderilen eski siparis kayitlari yerelden silindi. Sinir={WindowStart} Satir={Removed}", windowStart, removed);
        }
    }
}
