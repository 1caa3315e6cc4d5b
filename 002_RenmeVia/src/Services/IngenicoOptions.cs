/*
 * Holds the Ingenico section's settings: a default integration mode and a request timeout in
 * seconds.
 */
namespace RenmeVia.Services;

public sealed class IngenicoOptions
{
    public const string SectionName = "Ingenico";

    public string DefaultIntegrationMode { get; set; } = "Gmp3Tcp";

    public int RequestTimeoutSeconds { get; set; } = 120;
}
