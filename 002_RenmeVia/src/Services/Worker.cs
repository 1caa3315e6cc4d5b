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

        return Task.WhenAll(
            RunLoopAsync("SelfQR senkronizasyon", sync.RunDueOperationsAsync, () => SyncTick, stoppingToken),
            RunLoopAsync("Gecmis veri saklama", retention.RunOnceAsync, () => RetentionTick, stoppingToken));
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
