/*
 * Collects a description of the local machine into one snapshot: machine name, OS description, the
 * registry MachineGuid, MAC addresses, and WMI baseboard, BIOS and disk records. The snapshot's
 * JSON property names are fixed by attributes. GetSnapshot keeps one snapshot for ten minutes and
 * builds a new one after that. Each collector catches its own exceptions, logs them at Debug level
 * and returns null or an empty list, so one failing source leaves the others filled. On
 * non-Windows hosts the machine id is null and the hardware lists are empty. Every string is
 * trimmed, blank values become null, and long values are cut to a per-field length.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Management;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;

namespace RenmeVia.Services;

public sealed class LocalDeviceInfoProvider
{
    private static readonly TimeSpan CacheLifetime = TimeSpan.FromMinutes(10);

    private readonly ILogger<LocalDeviceInfoProvider> _logger;
    private readonly object _cacheLock = new();

    /// <summary>
    /// Null until the first build; read together with _cachedAtUtc, both only inside _cacheLock.
    /// </summary>
    private LocalDeviceInfoSnapshot? _cachedSnapshot;
    private DateTime _cachedAtUtc = DateTime.MinValue;

    public LocalDeviceInfoProvider(ILogger<LocalDeviceInfoProvider> logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// The lock is held only to check and to store; the build itself runs outside it.
    /// </summary>
    internal LocalDeviceInfoSnapshot GetSnapshot()
    {
        lock (_cacheLock)
        {
            if (_cachedSnapshot is not null &&
                DateTime.UtcNow - _cachedAtUtc < CacheLifetime)
            {
                return _cachedSnapshot;
            }
        }

        // Two callers that find the cache expired at once may each build a snapshot. The later
        // store wins, and each caller returns the snapshot it just stored.
        var snapshot = BuildSnapshot();
        lock (_cacheLock)
        {
            _cachedSnapshot = snapshot;
            _cachedAtUtc = DateTime.UtcNow;
            return _cachedSnapshot;
        }
    }

    private LocalDeviceInfoSnapshot BuildSnapshot()
    {
        // The "O" format gives an ISO 8601 round-trip timestamp that does not depend on the
        // current culture.
        return new LocalDeviceInfoSnapshot
        {
            ToplanmaTarihiUtc = DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture),
            BilgisayarAdi = TrimOrNull(Environment.MachineName, 255),
            IsletimSistemi = TrimOrNull(RuntimeInformation.OSDescription, 255),
            MakineGuid = GetMachineGuid(),
            MacAdresleri = LoadMacAddresses(),
            Anakartlar = QueryWmiList(
                "SELECT Manufacturer, Product, SerialNumber FROM Win32_BaseBoard",
                item =>
                {
                    var board = new LocalDeviceBaseBoardInfo
                    {
                        Uretici = GetWmiString(item, "Manufacturer", 120),
                        Urun = GetWmiString(item, "Product", 120),
                        SeriNo = GetWmiString(item, "SerialNumber", 120)
                    };
                    // Returning null for a record with every field blank makes QueryWmiList drop
                    // it.
                    return board.HasValue ? board : null;
                }),
            Bioslar = QueryWmiList(
                "SELECT Manufacturer, SMBIOSBIOSVersion, SerialNumber FROM Win32_BIOS",
                item =>
                {
                    var bios = new LocalDeviceBiosInfo
                    {
                        Uretici = GetWmiString(item, "Manufacturer", 120),
                        Versiyon = GetWmiString(item, "SMBIOSBIOSVersion", 120),
                        SeriNo = GetWmiString(item, "SerialNumber", 120)
                    };
                    return bios.HasValue ? bios : null;
                }),
            Diskler = QueryWmiList(
                "SELECT Model, SerialNumber, InterfaceType, MediaType, Size FROM Win32_DiskDrive",
                item =>
                {
                    var disk = new LocalDeviceDiskInfo
                    {
                        Model = GetWmiString(item, "Model", 180),
                        SeriNo = GetWmiString(item, "SerialNumber", 120),
                        Arayuz = GetWmiString(item, "InterfaceType", 60),
                        MedyaTipi = GetWmiString(item, "MediaType", 80),
                        BoyutGb = GetWmiSizeGb(item, "Size")
                    };
                    // A disk is kept even when only its size could be read.
                    return disk.HasValue ? disk : null;
                })
        };
    }

    private string? GetMachineGuid()
    {
        // The registry exists only on Windows; elsewhere the snapshot carries no machine id.
        if (!OperatingSystem.IsWindows())
        {
            return null;
        }

        try
        {
            // On a 64-bit OS the 64-bit registry view is opened explicitly, so a 32-bit process
            // reads the same key instead of the WOW64-redirected one.
            using var key = RegistryKey.OpenBaseKey(
                    RegistryHive.LocalMachine,
                    Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Default)
                .OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");

            // A missing key or value yields null through the ?. chain; the id is cut to 80
            // characters.
            return TrimOrNull(key?.GetValue("MachineGuid")?.ToString(), 80);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "MachineGuid okunamadi.");
            return null;
        }
    }

    private List<string> LoadMacAddresses()
    {
        try
        {
            // Down interfaces are not filtered out, only loopback and tunnel ones. Addresses that
            // are not six bytes drop out in FormatMacAddress. Duplicates are removed ignoring
            // case, and at most 12 are kept. Cast turns the null-filtered string? values into
            // string.
            return NetworkInterface.GetAllNetworkInterfaces()
                .Where(item => item.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .Where(item => item.NetworkInterfaceType != NetworkInterfaceType.Tunnel)
                .Select(item => FormatMacAddress(item.GetPhysicalAddress()))
                .Where(item => !string.IsNullOrWhiteSpace(item))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Take(12)
                .Cast<string>()
                .ToList();
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "MAC adresleri okunamadi.");
            return [];
        }
    }

    /// <summary>
    /// Entries that are not ManagementObject are skipped, and a null from map drops the entry. Any
    /// exception returns an empty list, which also discards items gathered before the failure.
    /// </summary>
    private List<T> QueryWmiList<T>(string query, Func<ManagementObject, T?> map)
        where T : class
    {
        // WMI exists only on Windows; elsewhere the hardware lists stay empty.
        if (!OperatingSystem.IsWindows())
        {
            return [];
        }

        try
        {
            using var searcher = new ManagementObjectSearcher(query);
            using var results = searcher.Get();
            var items = new List<T>();
            foreach (var entry in results)
            {
                if (entry is not ManagementObject item)
                {
                    continue;
                }

                var value = map(item);
                if (value is not null)
                {
                    items.Add(value);
                }
            }

            return items;
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "WMI sorgusu basarisiz oldu: {Query}", query);
            return [];
        }
    }

    private static string? GetWmiString(ManagementObject item, string propertyName, int maxLength)
    {
        return TrimOrNull(item[propertyName]?.ToString(), maxLength);
    }

    /// <summary>
    /// Unparsable, zero or negative sizes give null, so a disk without a size reports no BoyutGb.
    /// </summary>
    private static int? GetWmiSizeGb(ManagementObject item, string propertyName)
    {
        var raw = item[propertyName]?.ToString();
        if (!long.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out var bytes) || bytes <= 0)
        {
            return null;
        }

        // Bytes are divided by 1024³ and rounded half away from zero. Example: 500107862016 bytes
        // gives 465.76, which becomes 466.
        return (int)Math.Round(bytes / 1024d / 1024d / 1024d, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// PhysicalAddress.ToString yields bare hex digits, so only a 12-digit (six-byte) address is
    /// formatted. Example: "001A2B3C4D5E" becomes "00:1A:2B:3C:4D:5E"; an empty address gives null.
    /// </summary>
    private static string? FormatMacAddress(PhysicalAddress address)
    {
        var raw = address.ToString().Trim();
        if (raw.Length != 12)
        {
            return null;
        }

        return string.Join(":", Enumerable.Range(0, 6).Select(index => raw.Substring(index * 2, 2))).ToUpperInvariant();
    }

    /// <summary>
    /// Example: "  abcdef  " with maxLength 3 becomes "abc"; null or whitespace becomes null.
    /// </summary>
    private static string? TrimOrNull(string? value, int maxLength)
    {
        var normalized = value?.Trim();
        if (string.IsNullOrWhiteSpace(normalized))
        {
            return null;
        }

        return normalized.Length <= maxLength
            ? normalized
            : normalized[..maxLength];
    }
}

internal sealed class LocalDeviceInfoSnapshot
{
    [JsonPropertyName("bilgisayar_adi")]
    public string? BilgisayarAdi { get; init; }

    [JsonPropertyName("isletim_sistemi")]
    public string? IsletimSistemi { get; init; }

    [JsonPropertyName("makine_guid")]
    public string? MakineGuid { get; init; }

    /// <summary>
    /// Always set by BuildSnapshot; the empty default applies only to instances made elsewhere.
    /// </summary>
    [JsonPropertyName("toplanma_tarihi_utc")]
    public string ToplanmaTarihiUtc { get; init; } = string.Empty;

    [JsonPropertyName("mac_adresleri")]
    public List<string> MacAdresleri { get; init; } = [];

    [JsonPropertyName("anakartlar")]
    public List<LocalDeviceBaseBoardInfo> Anakartlar { get; init; } = [];

    [JsonPropertyName("bioslar")]
    public List<LocalDeviceBiosInfo> Bioslar { get; init; } = [];

    [JsonPropertyName("diskler")]
    public List<LocalDeviceDiskInfo> Diskler { get; init; } = [];
}

internal sealed class LocalDeviceBaseBoardInfo
{
    [JsonPropertyName("uretici")]
    public string? Uretici { get; init; }

    [JsonPropertyName("urun")]
    public string? Urun { get; init; }

    [JsonPropertyName("seri_no")]
    public string? SeriNo { get; init; }

    /// <summary>
    /// Marked JsonIgnore so it stays out of the JSON. It is true when any one field is non-blank.
    /// </summary>
    [JsonIgnore]
    public bool HasValue =>
        !string.IsNullOrWhiteSpace(Uretici) ||
        !string.IsNullOrWhiteSpace(Urun) ||
        !string.IsNullOrWhiteSpace(SeriNo);
}

internal sealed class LocalDeviceBiosInfo
{
    [JsonPropertyName("uretici")]
    public string? Uretici { get; init; }

    [JsonPropertyName("versiyon")]
    public string? Versiyon { get; init; }

    [JsonPropertyName("seri_no")]
    public string? SeriNo { get; init; }

    [JsonIgnore]
    public bool HasValue =>
        !string.IsNullOrWhiteSpace(Uretici) ||
        !string.IsNullOrWhiteSpace(Versiyon) ||
        !string.IsNullOrWhiteSpace(SeriNo);
}

internal sealed class LocalDeviceDiskInfo
{
    [JsonPropertyName("model")]
    public string? Model { get; init; }

    [JsonPropertyName("seri_no")]
    public string? SeriNo { get; init; }

    [JsonPropertyName("arayuz")]
    public string? Arayuz { get; init; }

    [JsonPropertyName("medya_tipi")]
    public string? MedyaTipi { get; init; }

    [JsonPropertyName("boyut_gb")]
    public int? BoyutGb { get; init; }

    /// <summary>
    /// For disks, a size alone also counts as a value.
    /// </summary>
    [JsonIgnore]
    public bool HasValue =>
        !string.IsNullOrWhiteSpace(Model) ||
        !string.IsNullOrWhiteSpace(SeriNo) ||
        !string.IsNullOrWhiteSpace(Arayuz) ||
        !string.IsNullOrWhiteSpace(MedyaTipi) ||
        BoyutGb.HasValue;
}
