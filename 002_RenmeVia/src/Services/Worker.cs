using Microsoft.Extensions.Options;

namespace RenmeVia.Services;

/// <summary>
/// Runs the background loops: each one waits its own delay (so the first pass comes after the startup
/// schema steps), calls its service and logs a failure as a warning. A loop never stops the others.
/// </summary>
public sealed class Worker : BackgroundService
{
    private static readonly TimeSpan SyncTick = TimeSpan.FromSeconds(15);
    private static readonly TimeSpan RetentionTick = TimeSpan.FromHours(1);

    private readonly IServiceProvider _services;
    private readonly ILogger<Worker> _logger;

    public Worker(IServiceProvider services, ILogger<Worker> logger)
    {
        _services = services;
        _logger = logger;
    }

    protected override Task ExecuteAsync(CancellationToken stoppingToken)
    {
        var sync = _services.GetRequiredService<CatalogSyncService>();
        var retention = _services.GetRequiredService<HistoricalDataRetentionService>();
        var yemeksepeti = _services.GetRequiredService<YemeksepetiIntegrationService>();
        var trendyolGo = _services.GetRequiredService<TrendyolGoIntegrationService>();
        var getir = _services.GetRequiredService<GetirFoodIntegrationService>();
        var uberEats = _services.GetRequiredService<UberEatsIntegrationService>();
        var cloudEvents = _services.GetRequiredService<SelfQrCloudEventService>();
        var yemeksepetiOptions = _services.GetRequiredService<IOptionsMonitor<YemeksepetiOptions>>();
        var trendyolGoOptions = _services.GetRequiredService<IOptionsMonitor<TrendyolGoOptions>>();
        var getirOptions = _services.GetRequiredService<IOptionsMonitor<GetirFoodOptions>>();
        var uberEatsOptions = _services.GetRequiredService<IOptionsMonitor<UberEatsOptions>>();

        return Task.WhenAll(
            RunLoopAsync("SelfQR senkronizasyon", sync.RunDueOperationsAsync, () => SyncTick, stoppingToken),
            RunLoopAsync("Gecmis veri saklama", retention.RunOnceAsync, () => RetentionTick, stoppingToken),
            RunLoopAsync("SelfQR bulut olaylari", cloudEvents.RunOnceAsync, cloudEvents.GetPollDelay, stoppingToken),
            RunLoopAsync("Yemeksepeti kuyruk", yemeksepeti.ProcessQueueAsync, () => yemeksepetiOptions.CurrentValue.GetProcessDelay(), stoppingToken),
            RunLoopAsync("Trendyol Go siparis cekme", trendyolGo.RunNowAsync, () => trendyolGoOptions.CurrentValue.GetPollDelay(), stoppingToken),
            RunLoopAsync("Getir siparis cekme", getir.RunNowAsync, () => getirOptions.CurrentValue.GetPollDelay(), stoppingToken),
            RunLoopAsync("Uber Eats olaylari", uberEats.RunOnceAsync, () => TimeSpan.FromSeconds(Math.Clamp(uberEatsOptions.CurrentValue.ProcessIntervalSeconds, 5, 300)), stoppingToken));
    }

    private async Task RunLoopAsync(string name, Func<CancellationToken, Task> pass, Func<TimeSpan> delay, CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                await Task.Delay(delay(), stoppingToken);
                await pass(stoppingToken);
            }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
            {
                return;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "{Name} dongusu hata verdi.", name);
            }
        }
    }
}
