/*
 * Appends lines stamped with time and process id to a log file in the temp folder, swallowing
 * every failure so logging cannot break setup.
 */
namespace SetupBootstrapper;

internal static class SetupDiagnostics
{
    private static readonly object SyncRoot = new();
    private static readonly string LogFilePath = Path.Combine(
        Path.GetTempPath(),
        "PrinoViaUi.log");

    public static void Log(string message)
    {
        try
        {
            var line = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] [PID {System.Diagnostics.Process.GetCurrentProcess().Id}] {message}{Environment.NewLine}";

            // The lock orders writes only within this process and does not coordinate other
            // processes.
            lock (SyncRoot)
            {
                File.AppendAllText(LogFilePath, line, System.Text.Encoding.UTF8);
            }
        }
        catch
        {
        }
    }

    public static string LogPath => LogFilePath;
}
