/*
 * Builds the address under which a local API is advertised by merging explicit scheme, host and
 * port options, a parsed base URL, and a LAN IPv4 address found on the active network interfaces.
 * Resolve takes each part from the explicit option first, then from the parsed base, then from the
 * defaults "http" and port 5000. ChooseHost then decides whether the configured host or the
 * detected one is used. When neither yields a host, the Empty advertisement comes back, and its
 * HasValue is false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;

namespace RenmeVia.Services;

public sealed record LocalApiAdvertisement(
    string Scheme,
    string Host,
    int Port,
    string BaseUrl)
{
    /// <summary>
    /// BaseUrl is blank here, so HasValue is false; callers can test HasValue instead of inspecting
    /// Host or Port.
    /// </summary>
    public static LocalApiAdvertisement Empty { get; } = new("http", string.Empty, 0, string.Empty);
    public bool HasValue => !string.IsNullOrWhiteSpace(BaseUrl);
}

public sealed class LocalApiAddressResolver
{
    public LocalApiAdvertisement Resolve(SelfQrMenuOptions options)
    {
        // Returns null for a blank or non-absolute string, so every configuredBase?. below falls
        // through to its default.
        var configuredBase = ParseConfiguredBase(options.LocalApiBase);
        var scheme = NormalizeScheme(
            string.IsNullOrWhiteSpace(options.LocalApiScheme)
                ? configuredBase?.Scheme
                : options.LocalApiScheme,
            "http");
        var port = options.LocalApiPort > 0
            ? options.LocalApiPort
            : configuredBase?.Port ?? 5000;
        var configuredHost = NormalizeHost(
            string.IsNullOrWhiteSpace(options.LocalApiHost)
                ? configuredBase?.Host
                : options.LocalApiHost);

        // Detection runs on every call, even when a host name is configured and will win in
        // ChooseHost.
        var detectedHost = DetectPreferredLanHost();
        var resolvedHost = ChooseHost(configuredHost, detectedHost);

        if (string.IsNullOrWhiteSpace(resolvedHost))
        {
            return LocalApiAdvertisement.Empty;
        }

        var baseUrl = $"{scheme}://{resolvedHost}:{Math.Max(1, port)}";

        return new LocalApiAdvertisement(
            Scheme: scheme,
            Host: resolvedHost,
            Port: Math.Max(1, port),
            BaseUrl: baseUrl);
    }

    private static ConfiguredLocalApi? ParseConfiguredBase(string baseUrl)
    {
        if (string.IsNullOrWhiteSpace(baseUrl) || !Uri.TryCreate(baseUrl, UriKind.Absolute, out var parsed))
        {
            return null;
        }

        return new ConfiguredLocalApi(
            Scheme: NormalizeScheme(parsed.Scheme, "http"),
            Host: NormalizeHost(parsed.Host),
            Port: parsed.Port > 0
                ? parsed.Port
                : (parsed.Scheme.Equals("https", StringComparison.OrdinalIgnoreCase) ? 443 : 80));
    }

    private static string? DetectPreferredLanHost()
    {
        var candidates = new List<(string Host, int Score)>();
        foreach (var network in NetworkInterface.GetAllNetworkInterfaces())
        {
            // Down, loopback and tunnel interfaces are skipped before any of their addresses are
            // looked at.
            if (network.OperationalStatus != OperationalStatus.Up ||
                network.NetworkInterfaceType == NetworkInterfaceType.Loopback ||
                network.NetworkInterfaceType == NetworkInterfaceType.Tunnel)
            {
                continue;
            }

            var properties = network.GetIPProperties();
            var hasGateway = properties.GatewayAddresses.Any(gateway =>
                gateway.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork);

            foreach (var unicast in properties.UnicastAddresses)
            {
                if (unicast.Address.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork ||
                    IPAddress.IsLoopback(unicast.Address))
                {
                    continue;
                }

                var ip = unicast.Address.ToString();
                // Link-local 169.254.x.x addresses are self-assigned and are left out.
                if (ip.StartsWith("169.254.", StringComparison.Ordinal))
                {
                    continue;
                }

                var score = 0;
                if (hasGateway)
                {
                    score += 10;
                }

                if (IsPrivateIpv4(ip))
                {
                    score += 5;
                }

                if (network.NetworkInterfaceType == NetworkInterfaceType.Ethernet)
                {
                    score += 3;
                }

                candidates.Add((ip, score));
            }
        }

        return candidates
            .OrderByDescending(candidate => candidate.Score)
            .ThenBy(candidate => candidate.Host, StringComparer.OrdinalIgnoreCase)
            .Select(candidate => candidate.Host)
            .FirstOrDefault();
    }

    private static string? ChooseHost(string configuredHost, string? detectedHost)
    {
        if (string.IsNullOrWhiteSpace(configuredHost) || IsLoopbackHost(configuredHost))
        {
            return string.IsNullOrWhiteSpace(detectedHost) ? configuredHost ?? string.Empty : detectedHost;
        }

        if (IPAddress.TryParse(configuredHost, out _))
        {
            return string.IsNullOrWhiteSpace(detectedHost) ? configuredHost : detectedHost;
        }

        return configuredHost;
    }

    private static bool IsPrivateIpv4(string host)
    {
        if (!IPAddress.TryParse(host, out var address) ||
            address.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork)
        {
            return false;
        }

        var bytes = address.GetAddressBytes();
        return bytes[0] == 10 ||
               (bytes[0] == 172 && bytes[1] >= 16 && bytes[1] <= 31) ||
               (bytes[0] == 192 && bytes[1] == 168);
    }

    /// <summary>
    /// Compares literally against three spellings, ignoring case; any other loopback form is
    /// treated as a normal host.
    /// </summary>
    private static bool IsLoopbackHost(string host)
    {
        return host.Equals("localhost", StringComparison.OrdinalIgnoreCase) ||
               host.Equals("127.0.0.1", StringComparison.OrdinalIgnoreCase) ||
               host.Equals("::1", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Trims and lowercases, so " HTTPS " becomes "https"; blank input yields the fallback.
    /// </summary>
    private static string NormalizeScheme(string? value, string fallback)
    {
        return string.IsNullOrWhiteSpace(value)
            ? fallback
            : value.Trim().ToLowerInvariant();
    }

    private static string NormalizeHost(string? value)
    {
        return string.IsNullOrWhiteSpace(value)
            ? string.Empty
            : value.Trim();
    }

    /// <summary>
    /// Holds the parts of LocalApiBase after normalization, with the port already defaulted.
    /// </summary>
    private sealed record ConfiguredLocalApi(string Scheme, string Host, int Port);
}
