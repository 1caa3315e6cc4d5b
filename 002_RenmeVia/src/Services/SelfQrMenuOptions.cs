/*
 * Holds the connection and scheduling settings for a remote menu service: host, credentials,
 * relative endpoint paths, a local API address, and pull/push switches and intervals. Every
 * assignment to Host passes through NormalizeHost, so the stored value is empty, the trimmed raw
 * text, or a scheme-and-authority base with the legacy test host swapped for the production host.
 * IsConfigured and ResolvedLocalApiBase compute their results from the other properties on each
 * read.
 */
namespace RenmeVia.Services;

public class SelfQrMenuOptions
{
    private const string LegacyTestHost = "test.tablecloud.example";
    private const string ProductionHost = "tablecloud.example";
    private const string ProductionBaseUrl = "https://tablecloud.example";
    private string _host = string.Empty;

    public string Host
    {
        get => _host;
        set => _host = NormalizeHost(value);
    }

    public static string NormalizeHost(string? host)
    {
        var raw = host?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(raw))
        {
            return string.Empty;
        }

        // The bare legacy host has no scheme and would fail the absolute-URI parse below, so it
        // and its exact http and https forms map to the fixed production URL. That URL is https
        // even when the input was the http form.
        if (string.Equals(raw, LegacyTestHost, StringComparison.OrdinalIgnoreCase)
            || string.Equals(raw, "https://test.tablecloud.example", StringComparison.OrdinalIgnoreCase)
            || string.Equals(raw, "http://test.tablecloud.example", StringComparison.OrdinalIgnoreCase))
        {
            return ProductionBaseUrl;
        }

        // Text that is not an absolute URI, such as a different bare hostname, is returned trimmed
        // but otherwise unchanged.
        if (!Uri.TryCreate(raw, UriKind.Absolute, out var uri))
        {
            return raw;
        }

        if (!string.Equals(uri.Host, LegacyTestHost, StringComparison.OrdinalIgnoreCase))
        {
            return uri.GetLeftPart(UriPartial.Authority).TrimEnd('/');
        }

        // A legacy-host URI with a path, query or port reaches this point. Only the host is
        // swapped, so the http form with port 8080 and a path keeps http and 8080 and loses the
        // path.
        var builder = new UriBuilder(uri)
        {
            Host = ProductionHost,
            Path = string.Empty,
            Query = string.Empty
        };

        return builder.Uri.GetLeftPart(UriPartial.Authority).TrimEnd('/');
    }
    public string Username { get; set; } = string.Empty;
    public string Password { get; set; } = string.Empty;
    public string ExportEndpoint { get; set; } = "admin.php?endpoint=selmetra_sync_export";
    public string PushEndpoint { get; set; } = "admin.php?endpoint=selmetra_sync_push";
    public string ReportOverviewEndpoint { get; set; } = "admin.php?endpoint=selmetra_rapor_ozet";
    public string WaiterPerformanceEndpoint { get; set; } = "admin.php?endpoint=selmetra_kullanici_performans";
    public string BasketSessionBindEndpoint { get; set; } = "api.php?endpoint=selfqr_session_bind";
    public string CloudEventsPullEndpoint { get; set; } = "admin.php?endpoint=selfqr_cloud_events_pull";
    public string CloudEventsAckEndpoint { get; set; } = "admin.php?endpoint=selfqr_cloud_events_ack";
    public string LocalApiScheme { get; set; } = "https";
    public string LocalApiHost { get; set; } = string.Empty;
    public int LocalApiPort { get; set; } = 5000;
    public string LocalApiBase { get; set; } = string.Empty;
    public string ResolvedLocalApiBase
    {
        get
        {
            if (string.IsNullOrWhiteSpace(LocalApiBase))
            {
                if (string.IsNullOrWhiteSpace(LocalApiHost))
                {
                    return string.Empty;
                }

                return $"{(string.IsNullOrWhiteSpace(LocalApiScheme) ? "https" : LocalApiScheme.Trim().ToLowerInvariant())}://{LocalApiHost.Trim()}:{Math.Max(1, LocalApiPort)}";
            }

            return LocalApiBase.Trim().TrimEnd('/');
        }
    }
    public bool EnablePull { get; set; } = true;
    public bool EnablePush { get; set; } = true;
    public int PullIntervalMinutes { get; set; } = 60;
    public int PushIntervalMinutes { get; set; } = 2;
    public int CloudEventPollSeconds { get; set; } = 5;
    public int RequestTimeoutSeconds { get; set; } = 25;
    public string DevClientSourceRoot { get; set; } = string.Empty;
    public bool IsConfigured => !string.IsNullOrWhiteSpace(Host)
        && !string.IsNullOrWhiteSpace(Username)
        && !string.IsNullOrWhiteSpace(Password);
}
