/*
 * Collects translation label keys and their default texts from Dart sources on a developer
 * machine. ScanUsedLabels asks ResolveSourceRoot for a source directory, reads every .dart file
 * beneath it, applies the label regex to each file's text and keeps one ScannedLabel per key.
 * DeriveMeta and NormalizeRelative turn each file path into group, component and source-file
 * values, and Unescape cleans the captured fallback text.
 */
using System.Text.RegularExpressions;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace RenmeVia.Services;

/// <summary>
/// Dev makinesinde <c>AdisyonClient/lib</c> dart kaynaklarini tarar; <c>fallback:</c> verilen
/// etiket cagrilarindan anahtarlari ve varsayilan metinleri cikartir.
/// </summary>
public sealed class DevClientLabelScanner
{
    /// <summary>
    /// One discovered key; Area is always client here, and SourceFile is relative to the scanned
    /// root with forward slashes.
    /// </summary>
    public sealed record ScannedLabel(
        string Key,
        string Area,
        string Group,
        string Component,
        string Description,
        string DefaultText,
        string SourceFile);

    /// <summary>
    /// Matches a quoted key that starts with a lowercase letter and has at least one dot, then a
    /// comma, fallback: and a quoted literal that must close with its own opening quote; backslash
    /// escapes are skipped over and Singleline lets the text span lines. For example 'menu.title',
    /// fallback: 'Men\'u' yields key menu.title and raw text Men\'u.
    /// </summary>
    private static readonly Regex LabelUsageRegex = new(
        @"(?<kq>['""])(?<key>[a-z][a-z0-9_]*(?:\.[a-z0-9_]+)+)\k<kq>\s*,\s*fallback\s*:\s*(?<vq>['""])(?<tr>(?:\\.|(?!\k<vq>).)*)\k<vq>",
        RegexOptions.Compiled | RegexOptions.Singleline);

    private readonly IHostEnvironment _environment;
    private readonly IOptionsMonitor<SelfQrMenuOptions> _options;
    private readonly ILogger<DevClientLabelScanner> _logger;

    public DevClientLabelScanner(
        IHostEnvironment environment,
        IOptionsMonitor<SelfQrMenuOptions> options,
        ILogger<DevClientLabelScanner> logger)
    {
        _environment = environment;
        _options = options;
        _logger = logger;
    }

    /// <summary>
    /// Returns false with an empty string when no candidate directory exists, so callers can check
    /// availability without scanning.
    /// </summary>
    public bool TryResolveSourceRoot(out string sourceRoot)
    {
        sourceRoot = ResolveSourceRoot() ?? string.Empty;
        return sourceRoot.Length > 0;
    }

    public IReadOnlyList<ScannedLabel> ScanUsedLabels()
    {
        var root = ResolveSourceRoot();
        if (root is null)
        {
            _logger.LogInformation("Dev label tarama: istemci kaynak koku bulunamadi (dev makinesi degil).");
            return Array.Empty<ScannedLabel>();
        }

        // Keyed ordinally, so keys differing only in case stay separate.
        var output = new Dictionary<string, ScannedLabel>(StringComparer.Ordinal);
        IEnumerable<string> files;
        try
        {
            // If the root cannot be listed here, the scan returns an empty list instead of
            // throwing.
            files = Directory.EnumerateFiles(root, "*.dart", SearchOption.AllDirectories);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Dev label tarama: {Root} okunamadi.", root);
            return Array.Empty<ScannedLabel>();
        }

        foreach (var file in files)
        {
            string content;
            // Files that fail to read are skipped silently.
            try { content = File.ReadAllText(file); }
            catch { continue; }

            var (group, component) = DeriveMeta(root, file);
            foreach (Match match in LabelUsageRegex.Matches(content))
            {
                var key = match.Groups["key"].Value.Trim();
                if (key.Length == 0)
                {
                    continue;
                }

                var defaultText = Unescape(match.Groups["tr"].Value).Trim();
                // The first file to use a key owns its group, component and source file; a later
                // occurrence only supplies default text when the stored one is empty.
                if (output.TryGetValue(key, out var existing))
                {
                    if (existing.DefaultText.Length == 0 && defaultText.Length > 0)
                    {
                        output[key] = existing with { DefaultText = defaultText };
                    }

                    continue;
                }

                output[key] = new ScannedLabel(
                    Key: key,
                    Area: "client",
                    Group: group,
                    Component: component,
                    Description: group + " labeli: " + key,
                    DefaultText: defaultText,
                    SourceFile: NormalizeRelative(root, file));
            }
        }

        // Ordinal sorting makes the result order independent of file enumeration order.
        return output.Values.OrderBy(x => x.Key, StringComparer.Ordinal).ToList();
    }

    /// <summary>
    /// Probes in priority order: the SELMETRA_DEV_CLIENT_SOURCE variable, the configured
    /// DevClientSourceRoot, an AdisyonClient/lib folder up to eight levels above the content root,
    /// base directory or working directory, then fixed paths on drives C to E; returns null when
    /// none exists.
    /// </summary>
    private string? ResolveSourceRoot()
    {
        var env = Environment.GetEnvironmentVariable("SELMETRA_DEV_CLIENT_SOURCE")?.Trim();
        if (!string.IsNullOrWhiteSpace(env) && Directory.Exists(env))
        {
            return Path.GetFullPath(env);
        }

        var configured = _options.CurrentValue.DevClientSourceRoot?.Trim();
        if (!string.IsNullOrWhiteSpace(configured) && Directory.Exists(configured))
        {
            return Path.GetFullPath(configured);
        }

        var candidateStarts = new[] { _environment.ContentRootPath, AppContext.BaseDirectory, Directory.GetCurrentDirectory() };
        foreach (var start in candidateStarts)
        {
            if (string.IsNullOrWhiteSpace(start))
            {
                continue;
            }

            var dir = new DirectoryInfo(start);
            for (var hops = 0; hops < 8 && dir is not null; dir = dir.Parent, hops++)
            {
                var probe = Path.Combine(dir.FullName, "AdisyonClient", "lib");
                if (Directory.Exists(probe))
                {
                    return Path.GetFullPath(probe);
                }
            }
        }

        // Dev makinesinde tipik repo yolu.
        foreach (var drive in new[] { "C", "D", "E" })
        {
            var probe = Path.Combine(drive + ":\\", "PROJELERIM", "adisyon", "AdisyonClient", "lib");
            if (Directory.Exists(probe))
            {
                return Path.GetFullPath(probe);
            }
        }

        return null;
    }

    /// <summary>
    /// Group is the folder after the first features segment, else the first folder of the relative
    /// path, else client for files directly in the root; component is the file name without
    /// extension. For example features/orders/order_page.dart gives orders and order_page, and
    /// widgets/button.dart gives widgets and button.
    /// </summary>
    private static (string Group, string Component) DeriveMeta(string root, string file)
    {
        var relative = NormalizeRelative(root, file);
        var parts = relative.Split('/', StringSplitOptions.RemoveEmptyEntries);
        var component = Path.GetFileNameWithoutExtension(file);
        var group = "client";
        for (var i = 0; i < parts.Length; i++)
        {
            if (string.Equals(parts[i], "features", StringComparison.OrdinalIgnoreCase) && i + 1 < parts.Length)
            {
                group = parts[i + 1];
                break;
            }

            if (i == 0 && parts.Length > 1)
            {
                group = parts[0];
            }
        }

        return (group, component);
    }

    /// <summary>
    /// Backslashes become forward slashes so DeriveMeta can split on '/' and stored paths look the
    /// same on Windows.
    /// </summary>
    private static string NormalizeRelative(string root, string file)
    {
        var relative = Path.GetRelativePath(root, file);
        return relative.Replace('\\', '/');
    }

    /// <summary>
    /// Text without a backslash is returned unchanged; otherwise only escaped quotes, \n, \t and
    /// doubled backslashes are converted, and any other escape stays as written.
    /// </summary>
    private static string Unescape(string raw)
    {
        if (raw.IndexOf('\\') < 0)
        {
            return raw;
        }

        return raw.Replace("\\'", "'")
            .Replace("\\\"", "\"")
            .Replace("\\n", "\n")
            .Replace("\\t", "\t")
            .Replace("\\\\", "\\");
    }
}
