/*
 * Defers database maintenance until the host has started and runs it on the thread pool, so
 * startup does not wait for it.
 */
using Microsoft.Extensions.Logging;
using MySqlConnector;

internal partial class Program
{
    internal static void ScheduleStartupMaintenance(WebApplication app)
    {
        app.Lifetime.ApplicationStarted.Register(() =>
        {
            Task.Run(() => EnsureDatabaseDependentMaintenanceAsync(app));
        });
    }
}
