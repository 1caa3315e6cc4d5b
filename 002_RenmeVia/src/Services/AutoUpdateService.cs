using System.Net.Http.Json;
using Microsoft.Extensions.Options;

namespace RenmeVia.Services;

public sealed class AutoUpdateOptions
{
    public bool Enabled { get; set; } = true;
    public string ManifestUrl { get; set; } = string.Empty;
    public string AndroidManifestUrl { get; set; } = string.Empty;
    public int RequestTimeoutSeconds { get; set; } = 8;
}

/// <summary>
/// Tells a client whether the manifest of its platform (AutoUpdate:ManifestUrl for the desktop,
/// AndroidManifestUrl for Android) names a newer version than the one the client sent.
/// </summary>
public sealed class AutoUpdateService
{
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly IOptionsMonitor<AutoUpdateOptions> _options;
    private readonly ILogger<AutoUpdateService> _logger;

    public AutoUpdateService(IHttpClientFactory httpClientFactory, IOptionsMonitor<AutoUpdateOptions> options, ILogger<AutoUpdateService> logger)
    {
        _httpClientFactory = httpClientFactory;
        _options = options;
        _logger = logger;
    }

    public async Task<DesktopUpdateStatus> GetStatusAsync(string? clientVersion, string? clientPlatform, CancellationToken cancellationToken)
    {
        var options = _options.CurrentValue;
        var currentVersion = (clientVersion ?? string.Empty).Trim();
        var manifestUrl = (string.Equals(clientPlatform?.Trim(), "android", StringComparison.OrdinalIgnoreCase)
            ? options.AndroidManifestUrl
            : options.ManifestUrl)?.Trim() ?? string.Empty;

        if (!options.Enabled || manifestUrl.Length == 0)
        {
            return new DesktopUpdateStatus(false, manifestUrl, currentVersion, false, null, null, null, null, null);
        }

        try
        {
            var client = _httpClientFactory.CreateClient(nameof(AutoUpdateService));
            client.Timeout = TimeSpan.FromSeconds(Math.Max(1, options.RequestTimeoutSeconds));
            var manifest = await client.GetFromJsonAsync<DesktopUpdateManifest>(manifestUrl, cancellationToken)
                ?? throw new InvalidOperationException("Guncelleme bilgisi bos dondu.");

            var available = Version.TryParse(manifest.Version, out var latest) &&
                (!Version.TryParse(currentVersion, out var current) || latest > current);
            return new DesktopUpdateStatus(
                true,
                manifestUrl,
                currentVersion,
                available,
                manifest.Version,
                manifest.SetupUrl,
                manifest.ReleaseNotes,
                manifest.PublishedUtc,
                null);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or InvalidOperationException or System.Text.Json.JsonException)
        {
            _logger.LogWarning(ex, "Guncelleme bilgisi alinamadi: {Url}", manifestUrl);
            return new DesktopUpdateStatus(true, manifestUrl, currentVersion, false, null, null, null, null, ex.Message);
        }
    }
}
