/*
 * Holds the Yemeksepeti settings and derives from them whether the partner API may be called, the
 * full token URL and the pause between processing rounds.
 */
namespace RenmeVia.Services;

/// <summary>
/// Settings bound from the "Yemeksepeti" configuration section (Delivery Hero partner API).
/// </summary>
public sealed class YemeksepetiOptions
{
    public const string SectionName = "Yemeksepeti";

    public bool Enabled { get; set; } = false;
    public string ApiBaseUrl { get; set; } = "https://yemeksepeti.partner.deliveryhero.io";
    /// <summary>
    /// A relative path is joined to ApiBaseUrl; an absolute URL is used as given.
    /// </summary>
    public string TokenEndpoint { get; set; } = "/v2/oauth/token";
    public string ClientId { get; set; } = string.Empty;
    public string ClientSecret { get; set; } = string.Empty;
    public string ChainId { get; set; } = string.Empty;
    public string WebhookAuthorizationToken { get; set; } = string.Empty;
    public int ProcessIntervalSeconds { get; set; } = 5;
    public int ProcessBatchSize { get; set; } = 10;
    public int RequestTimeoutSeconds { get; set; } = 25;

    /// <summary>
    /// All five conditions must hold, so leaving any one of the base URL, client id, client secret
    /// or chain id blank turns API calls off even when Enabled is true.
    /// </summary>
    public bool CanCallApi =>
        Enabled &&
        !string.IsNullOrWhiteSpace(ApiBaseUrl) &&
        !string.IsNullOrWhiteSpace(ClientId) &&
        !string.IsNullOrWhiteSpace(ClientSecret) &&
        !string.IsNullOrWhiteSpace(ChainId);

    public bool WebhookTokenConfigured => !string.IsNullOrWhiteSpace(WebhookAuthorizationToken);

    public string ResolvedTokenEndpoint =>
        Uri.TryCreate(TokenEndpoint, UriKind.Absolute, out var absolute) && absolute.Scheme.StartsWith("http", StringComparison.OrdinalIgnoreCase)
            ? TokenEndpoint
            : ApiBaseUrl.TrimEnd('/') + "/" + (TokenEndpoint ?? string.Empty).TrimStart('/');

    /// <summary>
    /// The configured interval is clamped to 1 to 300 seconds: 0 gives a 1-second pause and 600
    /// gives 300 seconds.
    /// </summary>
    public TimeSpan GetProcessDelay() =>
        TimeSpan.FromSeconds(Math.Clamp(ProcessIntervalSeconds, 1, 300));
}
