namespace RenmeVia.Services;

/// <summary>
/// Bound from the configuration section named below; any value left unset keeps the default shown.
/// </summary>
public sealed class HuginS1Options
{
    public const string SectionName = "HuginS1";

    /// <summary>
    /// Hugin S1 TCP Machine/Software ID.
    /// </summary>
    public string SoftwareId { get; set; } = string.Empty;

    /// <summary>Default TCP port.</summary>
    public int DefaultPort { get; set; } = 4443;

    /// <summary>How long to wait for the device to complete a payment transaction.</summary>
    public int PaymentTimeoutSeconds { get; set; } = 180;

    /// <summary>TCP request timeout.</summary>
    public int RequestTimeoutSeconds { get; set; } = 20;
}
