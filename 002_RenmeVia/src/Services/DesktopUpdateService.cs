/*
 * Defines the JSON shape of a desktop update manifest, mapping snake_case keys to properties, and
 * an immutable record describing the outcome of an update check against that manifest.
 */
using System.Net.Http.Json;
using System.Text.Json.Serialization;

namespace RenmeVia.Services;

public sealed class DesktopUpdateManifest
{
    [JsonPropertyName("version")]
    public string Version { get; set; } = string.Empty;

    [JsonPropertyName("setup_url")]
    public string SetupUrl { get; set; } = string.Empty;

    [JsonPropertyName("release_notes")]
    public string? ReleaseNotes { get; set; }

    /// <summary>
    /// A missing published_at key leaves this null rather than failing deserialization.
    /// </summary>
    [JsonPropertyName("published_at")]
    public DateTimeOffset? PublishedUtc { get; set; }

    [JsonPropertyName("mandatory")]
    public bool Mandatory { get; set; }
}

/// <summary>
/// ErrorMessage lets a failed check still report the manifest URL and current version alongside the
/// error.
/// </summary>
public sealed record DesktopUpdateStatus(
    bool Enabled,
    string ManifestUrl,
    string CurrentVersion,
    bool UpdateAvailable,
    string? AvailableVersion,
    string? SetupUrl,
    string? ReleaseNotes,
    DateTimeOffset? PublishedUtc,
    string? ErrorMessage);
