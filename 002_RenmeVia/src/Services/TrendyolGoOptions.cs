/*
 * Holds the meal integration settings and derives request inputs from them: a clamped poll delay
 * and page size, the user-agent string, and an HTTP Basic authorization header. CanCallMealApi
 * combines the enable flags with these derived values, and it gates every API call in
 * TrendyolGoManagementService.
 */
using System.Text;

namespace RenmeVia.Services;

public sealed class TrendyolGoOptions
{
    public const string SectionName = "TrendyolGo";

    public bool Enabled { get; set; } = false;
    public bool PullMealOrdersEnabled { get; set; } = true;
    public string ApiBaseUrl { get; set; } = "https://api.tgoapis.com/integrator/";
    public string SupplierId { get; set; } = string.Empty;
    public string StoreId { get; set; } = string.Empty;
    public string ApiKey { get; set; } = string.Empty;
    public string ApiSecretKey { get; set; } = string.Empty;
    public string AuthorizationHeader { get; set; } = string.Empty;
    public string BasicAuthUsername { get; set; } = string.Empty;
    public string BasicAuthPassword { get; set; } = string.Empty;
    public string IntegratorName { get; set; } = "SelfIntegration";
    public string ExecutorUser { get; set; } = string.Empty;
    public int PollIntervalSeconds { get; set; } = 60;
    public int PageSize { get; set; } = 20;
    public int LookbackMinutes { get; set; } = 30;
    public int CursorOverlapSeconds { get; set; } = 120;
    public int RequestTimeoutSeconds { get; set; } = 25;
    public int DefaultPreparationTimeMinutes { get; set; } = 20;
    public int DefaultCancelReasonId { get; set; } = 500;

    /// <summary>
    /// BuildUserAgent is non-empty exactly when SupplierId is non-blank. ResolveAuthorizationHeader
    /// returns null when no credential set is complete.
    /// </summary>
    public bool CanCallMealApi =>
        Enabled &&
        PullMealOrdersEnabled &&
        !string.IsNullOrWhiteSpace(SupplierId) &&
        !string.IsNullOrWhiteSpace(ExecutorUser) &&
        !string.IsNullOrWhiteSpace(BuildUserAgent()) &&
        !string.IsNullOrWhiteSpace(ResolveAuthorizationHeader());

    /// <summary>
    /// Out-of-range intervals are clamped. For example, 0 gives 5 seconds and 600 gives 300
    /// seconds.
    /// </summary>
    public TimeSpan GetPollDelay() =>
        TimeSpan.FromSeconds(Math.Clamp(PollIntervalSeconds, 5, 300));

    /// <summary>
    /// Clamped to 1..50. For example, 0 becomes 1 and 100 becomes 50.
    /// </summary>
    public int GetValidatedPageSize() => Math.Clamp(PageSize, 1, 50);

    public string GetAgentName()
    {
        if (!string.IsNullOrWhiteSpace(IntegratorName))
            return IntegratorName.Trim();
        return "SelfIntegration";
    }

    /// <summary>
    /// For example, SupplierId " 123 " with a blank IntegratorName gives "123 - SelfIntegration".
    /// </summary>
    public string BuildUserAgent()
    {
        var supplierId = SupplierId?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(supplierId))
            return string.Empty;
        return $"{supplierId} - {GetAgentName()}";
    }

    /// <summary>
    /// The first complete source wins. A non-blank AuthorizationHeader is returned trimmed and used
    /// as is. Next, username and password are used, and both are required. Last, SupplierId with
    /// ApiKey and ApiSecretKey is used, and all three are required. In that last case the password
    /// is key:secret, so SupplierId 123, key k and secret s encode the text "123:k:s" as UTF-8
    /// before Base64.
    /// </summary>
    public string? ResolveAuthorizationHeader()
    {
        if (!string.IsNullOrWhiteSpace(AuthorizationHeader))
            return AuthorizationHeader.Trim();

        string? user = null;
        string? password = null;

        if (!string.IsNullOrWhiteSpace(BasicAuthUsername) && !string.IsNullOrWhiteSpace(BasicAuthPassword))
        {
            user = BasicAuthUsername.Trim();
            password = BasicAuthPassword.Trim();
        }
        else if (!string.IsNullOrWhiteSpace(SupplierId) && !string.IsNullOrWhiteSpace(ApiKey) && !string.IsNullOrWhiteSpace(ApiSecretKey))
        {
            user = SupplierId.Trim();
            password = $"{ApiKey.Trim()}:{ApiSecretKey.Trim()}";
        }

        if (string.IsNullOrWhiteSpace(user) || string.IsNullOrWhiteSpace(password))
            return null;

        var raw = $"{user}:{password}";
        var encoded = Convert.ToBase64String(Encoding.UTF8.GetBytes(raw));
        return $"Basic {encoded}";
    }
}
