using System.Net;

namespace RenmeVia.Services;

/// <summary>
/// Connection values for the agent API half of SelfQrMenuClient (the "/api/agentapi/selfqr/..."
/// calls). They match what RemoteInitializationResult hands out: the remote address, the licence
/// key, the device key and the admin password hash.
/// </summary>
public sealed class SelfQrRemoteSettings
{
    public string? BaseUrl { get; set; }
    public string? DeviceKey { get; set; }
    public string? PasswordHash { get; set; }
    public string? LicenseKey { get; set; }
}

/// <summary>
/// Header names of the agent API authentication.
/// </summary>
public static class RemoteApiAuthConstants
{
    public const string LicenseHeader = "X-License-Key";
    public const string PasswordHeader = "X-Password-Hash";
    public const string DeviceKeyHeader = "X-Device-Key";
}

/// <summary>
/// Auto sends the device key when there is a usable one and the licence/password headers
/// otherwise; None sends no authentication at all.
/// </summary>
public enum RemoteApiAuthProfile
{
    Auto,
    None
}

/// <summary>
/// Payload of "/api/agentapi/selfqr/windows-app-latest": the latest Windows app published for
/// SelfQR, in the same shape as the desktop update manifest.
/// </summary>
public sealed class RemoteAppProbeData
{
    public string Version { get; set; } = string.Empty;
    public string SetupUrl { get; set; } = string.Empty;
    public string? ReleaseNotes { get; set; }
    public bool Mandatory { get; set; }
}

public static class RemoteApiUrlHelper
{
    /// <summary>
    /// Trims the address and drops a trailing slash; a bare host gets https://. Blank input gives
    /// an empty string.
    /// </summary>
    public static string NormalizeBaseUrl(string? baseUrl)
    {
        var value = Trim(baseUrl);
        if (value.Length == 0)
        {
            return string.Empty;
        }

        if (!value.Contains("://", StringComparison.Ordinal))
        {
            value = "https://" + value;
        }

        return value.TrimEnd('/');
    }

    /// <summary>
    /// Credentials are only sent over https, or over plain http to this machine (loopback), so
    /// they never cross the network in clear text.
    /// </summary>
    public static bool ShouldSendProxyHeaders(string baseUrl)
    {
        if (!Uri.TryCreate(baseUrl, UriKind.Absolute, out var uri))
        {
            return false;
        }

        if (string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        return uri.IsLoopback
            || (IPAddress.TryParse(uri.Host, out var address) && IPAddress.IsLoopback(address));
    }

    /// <summary>
    /// Password hashes are hex text; they are compared lowercased, so the header carries the
    /// lowercased, trimmed value.
    /// </summary>
    public static string NormalizePasswordHash(string? passwordHash)
    {
        return Trim(passwordHash).ToLowerInvariant();
    }

    public static string Trim(string? value)
    {
        return value?.Trim() ?? string.Empty;
    }

    /// <summary>
    /// A device key is 64 hex digits (see CatalogSyncService.NormalizeDeviceKey); only such a key
    /// gives an Authorization header "Device {key}".
    /// </summary>
    public static bool TryCreateDeviceKeyAuthorizationHeader(string? deviceKey, out string? header)
    {
        header = null;
        var key = Trim(deviceKey).ToLowerInvariant();
        if (key.Length != 64 || !key.All(Uri.IsHexDigit))
        {
            return false;
        }

        header = "Device " + key;
        return true;
    }
}
