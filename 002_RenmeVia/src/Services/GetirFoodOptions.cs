namespace RenmeVia.Services;

/// <summary>
/// Settings bound from the "Getir" configuration section.
/// </summary>
public sealed class GetirFoodOptions
{
    public const string SectionName = "Getir";

    public bool Enabled { get; set; } = false;
    public bool PullOrdersEnabled { get; set; } = true;
    public string ApiBaseUrl { get; set; } = "https://food-external-api-gateway.getirapi.com";
    public string AppSecretKey { get; set; } = string.Empty;
    public string RestaurantSecretKey { get; set; } = string.Empty;
    public int PollIntervalSeconds { get; set; } = 15;
    public int RequestTimeoutSeconds { get; set; } = 25;

    /// <summary>
    /// Both secret keys are needed for the login call; PullOrdersEnabled only gates the pull.
    /// </summary>
    public bool CanCallApi =>
        Enabled &&
        !string.IsNullOrWhiteSpace(ApiBaseUrl) &&
        !string.IsNullOrWhiteSpace(AppSecretKey) &&
        !string.IsNullOrWhiteSpace(RestaurantSecretKey);

    public TimeSpan GetPollDelay() =>
        TimeSpan.FromSeconds(Math.Clamp(PollIntervalSeconds, 5, 300));
}
