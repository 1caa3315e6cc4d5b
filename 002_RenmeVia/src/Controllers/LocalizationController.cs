/*
 * Serves UI label localization over HTTP: an anonymous bootstrap payload, plus developer endpoints
 * that list local labels, insert keys missing from a source scan or seed registry, save edits,
 * sync with a cloud service and forward translation requests. Every dev endpoint first awaits
 * EnsureDevLicenseAsync and returns its result unchanged when it is not null. Sync is split in
 * two. ComputeReconcilePlanAsync reads cloud and local rows, reduces both to language-code to text
 * maps, and marks each local key as push, pull or skip. ReconcileWithCloudAsync applies the pulls
 * locally, then sends the pushes in batches of 100.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Options;
using System.Text.Json;
using RenmeVia.Services;

namespace RenmeVia.Controllers;

[ApiController]
[Route("api/[controller]")]
public sealed class LocalizationController : ControllerBase
{
    /// <summary>
    /// Only a license summary whose MainLicenseId equals this value passes EnsureDevLicenseAsync.
    /// </summary>
    private const int DevLicenseId = 1013;

    private readonly LocalizationService _localizationService;
    private readonly SelfQrMenuClient _selfQrMenuClient;
    private readonly LicenseRuntimeService _licenseRuntimeService;
    private readonly DevClientLabelScanner _labelScanner;
    /// <summary>
    /// Read through CurrentValue on each request, so configuration reloads take effect without
    /// rebuilding the controller.
    /// </summary>
    private readonly IOptionsMonitor<SelfQrMenuOptions> _options;

    public LocalizationController(
        LocalizationService localizationService,
        SelfQrMenuClient selfQrMenuClient,
        LicenseRuntimeService licenseRuntimeService,
        DevClientLabelScanner labelScanner,
        IOptionsMonitor<SelfQrMenuOptions> options)
    {
        _localizationService = localizationService;
        _selfQrMenuClient = selfQrMenuClient;
        _licenseRuntimeService = licenseRuntimeService;
        _labelScanner = labelScanner;
        _options = options;
    }

    /// <summary>
    /// Uses the live source scan when it finds at least one label, otherwise the service's seed
    /// registry. An empty scan and an unresolvable source root both fall back to the seed list.
    /// </summary>
    private IReadOnlyList<(string Key, string Area, string Group, string Component, string Description, string DefaultText)> BuildLabelRegistry()
    {
        var scanned = _labelScanner.ScanUsedLabels();
        if (scanned.Count > 0)
        {
            return scanned
                .Select(s => (s.Key, s.Area, s.Group, s.Component, s.Description, s.DefaultText))
                .ToList();
        }
        return _localizationService.GetSeedRegistry();
    }

    /// <summary>
    /// The only endpoint here that skips authorization and the license guard. A null or empty
    /// language code is passed straight to the service.
    /// </summary>
    [AllowAnonymous]
    [HttpGet("bootstrap")]
    public async Task<ActionResult<object>> GetBootstrap([FromQuery] string? dilKodu, CancellationToken cancellationToken)
    {
        var payload = await _localizationService.GetBootstrapPayloadAsync(dilKodu, cancellationToken);
        return Ok(payload);
    }

    [HttpGet("dev/labels")]
    public async Task<IActionResult> GetDevLabels(CancellationToken cancellationToken)
    {
        var guardResult = await EnsureDevLicenseAsync(cancellationToken);
        if (guardResult != null)
        {
            return guardResult;
        }

        var local = await _localizationService.GetDevLabelsLocalAsync(cancellationToken);
        // Local rows are column dictionaries. Rows with no label_key or a blank label_key are left
        // out, and keys are compared case-sensitively.
        var existingKeys = new HashSet<string>(
            local.Labellar.Select(row => row.TryGetValue("label_key", out var key) ? key?.ToString() : null)
                  .Where(key => !string.IsNullOrWhiteSpace(key))!,
            StringComparer.Ordinal);
        // Registry keys that have no local row, sorted ordinally. For example, a registry of a, b,
        // c with local rows a and c gives [b].
        var missing = BuildLabelRegistry()
            .Where(seed => !existingKeys.Contains(seed.Key))
            .Select(seed => seed.Key)
            .OrderBy(key => key, StringComparer.Ordinal)
            .ToList();
        // canliTaraildi here reflects whether a source root was resolved, not whether the scan
        // returned labels as in ScanMissing.
        _labelScanner.TryResolveSourceRoot(out var sourceRoot);
        return Ok(new
        {
            diller = local.Diller,
            labellar = local.Labellar,
            eksikent = missing.Count,
            eksikanahtarlar = missing,
            canliTaraildi = sourceRoot.Length > 0,
            kaynakkok = sourceRoot,
        });
    }

    [HttpPost("dev/scan")]
    public async Task<IActionResult> ScanMissing(CancellationToken cancellationToken)
    {
        var guardResult = await EnsureDevLicenseAsync(cancellationToken);
        if (guardResult != null)
        {
            return guardResult;
        }

        var local = await _localizationService.GetDevLabelsLocalAsync(cancellationToken);
        var existingKeys = new HashSet<string>(
            local.Labellar.Select(row => row.TryGetValue("label_key", out var key) ? key?.ToString() : null)
                  .Where(key => !string.IsNullOrWhiteSpace(key))!,
            StringComparer.Ordinal);
        // The registry choice is repeated inline rather than taken from BuildLabelRegistry,
        // because liveScanned.Count is reported back to the caller.
        var liveScanned = _labelScanner.ScanUsedLabels();
        _labelScanner.TryResolveSourceRoot(out var sourceRoot);
        var registry = liveScanned.Count > 0
            ? liveScanned.Select(s => (s.Key, s.Area, s.Group, s.Component, s.Description, s.DefaultText)).ToList()
            : _localizationService.GetSeedRegistry().ToList();
        var allMissing = registry.Where(seed => !existingKeys.Contains(seed.Key)).ToList();
        // Missing keys with a blank default text are never inserted and are only reported in
        // atlanbos. For example, with 10 registry keys, 7 present locally and 3 missing of which 1
        // has a blank default, 2 are inserted and 1 is skipped.
        var skippedEmpty = allMissing
            .Where(seed => string.IsNullOrWhiteSpace(seed.DefaultText))
            .Select(seed => seed.Key)
            .OrderBy(key => key, StringComparer.Ordinal)
            .ToList();
        var missing = allMissing.Where(seed => !string.IsNullOrWhiteSpace(seed.DefaultText)).ToList();
        // With nothing insertable the service is not called, but the same counters are still
        // returned so the caller sees why.
        if (missing.Count == 0)
        {
            return Ok(new
            {
                eklenenadet = 0,
                eksikanahtarlar = Array.Empty<string>(),
                atlanbos = skippedEmpty,
                canliTaraildi = liveScanned.Count > 0,
                kaynakkok = sourceRoot,
                tazenir = registry.Count,
                mevcut = existingKeys.Count,
                eksikbulundu = allMissing.Count,
            });
        }

        var inserted = await _localizationService.InsertMissingLabelsLocalAsync(missing, cancellationToken);
        return Ok(new
        {
            eklenenadet = inserted,
            eksikanahtarlar = missing.Select(seed => seed.Key).OrderBy(key => key, StringComparer.Ordinal).ToList(),
            atlanbos = skippedEmpty,
            canliTaraildi = liveScanned.Count > 0,
            kaynakkok = sourceRoot,
            tazenir = registry.Count,
            mevcut = existingKeys.Count,
            eksikbulundu = allMissing.Count,
        });
    }

    [HttpPost("dev/save")]
    public async Task<IActionResult> SaveLabel([FromBody] JsonElement body, CancellationToken cancellationToken)
    {
        var guardResult = await EnsureDevLicenseAsync(cancellationToken);
        if (guardResult != null)
        {
            return guardResult;
        }

        // A body without a labels array yields an empty list, which is still handed to the save
        // call.
        var items = ParseSaveItems(body);
        var savedCount = await _localizationService.SaveDevLabelsLocalAsync(items, cancellationToken);
        // The cloud sync runs only after the local save has completed, so a cloud failure cannot
        // undo it. That is why ok stays true in the catch and the message goes to buluthatasi.
        try
        {
            var (pushed, pulled) = await ReconcileWithCloudAsync(cancellationToken);
            return Ok(new { ok = true, kaydedilen = savedCount, buluta_gonderilen = pushed, buluttan_gelen = pulled, buluthatasi = (string?)null });
        }
        catch (Exception ex)
        {
            return Ok(new { ok = true, kaydedilen = savedCount, buluta_gonderilen = 0, buluttan_gelen = 0, buluthatasi = ex.Message });
        }
    }

    /// <summary>
    /// Lokal ile bulut yazi/ceviri kayitlarini iki yonlu senkronize eder.
    /// </summary>
    [HttpPost("dev/push")]
    public async Task<IActionResult> PushToCloud(CancellationToken cancellationToken)
    {
        var guardResult = await EnsureDevLicenseAsync(cancellationToken);
        if (guardResult != null)
        {
            return guardResult;
        }

        try
        {
            var (pushed, pulled) = await ReconcileWithCloudAsync(cancellationToken);
            return Ok(new { ok = true, buluta_gonderilen = pushed, buluttan_gelen = pulled, buluthatasi = (string?)null });
        }
        catch (Exception ex)
        {
            // Unlike SaveLabel, nothing was written locally before the failure, so ok is false
            // here.
            return Ok(new { ok = false, buluta_gonderilen = 0, buluttan_gelen = 0, buluthatasi = ex.Message });
        }
    }

    /// <summary>
    /// Senkronizasyonu uygulamadan once sayilarin ne olacagini hesaplar (degistirmez).
    /// </summary>
    [HttpGet("dev/cloud-diff")]
    public async Task<IActionResult> GetCloudDiff(CancellationToken cancellationToken)
    {
        var guardResult = await EnsureDevLicenseAsync(cancellationToken);
        if (guardResult != null)
        {
            return guardResult;
        }

        try
        {
            // Runs the same planning as a real sync but only returns list sizes; it still makes a
            // network call to read the cloud labels.
            var (toPush, toPull) = await ComputeReconcilePlanAsync(cancellationToken);
            return Ok(new { ok = true, bulutagidecek = toPush.Count, buluttangelecek = toPull.Count, buluthatasi = (string?)null });
        }
        catch (Exception ex)
        {
            return Ok(new { ok = false, bulutagidecek = 0, buluttangelecek = 0, buluthatasi = ex.Message });
        }
    }

    /// <summary>
    /// Lokal ile bulut yazi/ceviri kayitlari arasinda senkronizasyon yapar (son degisen kazanir).
    /// </summary>
    private async Task<(int pushed, int pulled)> ReconcileWithCloudAsync(CancellationToken cancellationToken)
    {
        // Pulls are applied before any push. If a push batch throws, earlier batches have already
        // been sent and the pulled rows already saved, and the exception reaches the caller's
        // catch.
        var plan = await ComputeReconcilePlanAsync(cancellationToken);

        var pulled = await _localizationService.ApplyCloudLabelsLocalAsync(plan.ToPull, cancellationToken);

        var pushed = 0;
        var batchSize = 100;
        // Sends ToPush in slices of 100. For example, 250 rows go out as 100, 100 and 50, and
        // pushed ends at 250 only if all three calls succeed.
        for (var offset = 0; offset < plan.ToPush.Count; offset += batchSize)
        {
            var batch = plan.ToPush.Skip(offset).Take(batchSize).ToList();
            await _selfQrMenuClient.SaveUiLabelsDevAsync(_options.CurrentValue, new { labellar = batch }, cancellationToken);
            pushed += batch.Count;
        }

        return (pushed, pulled);
    }

    /// <summary>
    /// Hangi yonlerin senkronlanacagini belirler (ceviriler eslesen kayitlara dokunmaz).
    /// </summary>
    private async Task<(List<Dictionary<string, object?>> ToPush, List<LocalizationService.CloudLabelRow> ToPull)> ComputeReconcilePlanAsync(CancellationToken cancellationToken)
    {
        var options = _options.CurrentValue;
        var cloudEnvelope = await _selfQrMenuClient.GetUiLabelsDevAsync(options, cancellationToken);
        // A malformed or empty envelope produces an empty map, which sends every local key to
        // ToPush.
        var cloud = ParseCloudLabels(cloudEnvelope);
        var local = await _localizationService.GetDevLabelsLocalAsync(cancellationToken);

        // If two local rows share a key, the later row overwrites the earlier one.
        var localByKey = new Dictionary<string, Dictionary<string, object?>>(StringComparer.Ordinal);
        foreach (var row in local.Labellar)
        {
            var key = row.TryGetValue("label_key", out var keyValue) ? keyValue?.ToString() : null;
            if (!string.IsNullOrWhiteSpace(key))
            {
                localByKey[key] = row;
            }
        }

        var toPush = new List<Dictionary<string, object?>>();
        var toPull = new List<LocalizationService.CloudLabelRow>();

        // Only local keys are visited, so a label present only in the cloud is neither pulled nor
        // counted.
        foreach (var (key, row) in localByKey)
        {
            // A missing or unparsable local timestamp becomes DateTime.MinValue.
            var localUpdated = AsDateTime(row.TryGetValue("guncelleme_zamani", out var updatedValue) ? updatedValue : null);
            var localTranslations = ExtractLocalTranslations(row);

            if (!cloud.TryGetValue(key, out var cloudRow))
            {
                toPush.Add(BuildCloudPayload(row, localTranslations));
                continue;
            }

            // When the normalized translations match, the timestamps are not consulted at all.
            var identical = TranslationsEqual(localTranslations, cloudRow.Translations);
            if (identical)
            {
                continue;
            }

            // Local wins only when strictly newer, and a tie pulls from the cloud. For example, a
            // local time of 10:00 against a cloud string of 12:30 (shifted to 09:30) pushes. If
            // both timestamps are MinValue, the row is pulled.
            if (localUpdated > cloudRow.UpdatedUtc)
            {
                toPush.Add(BuildCloudPayload(row, localTranslations));
            }
            else
            {
                toPull.Add(cloudRow);
            }
        }

        return (toPush, toPull);
    }

    private static Dictionary<string, LocalizationService.CloudLabelRow> ParseCloudLabels(JsonElement web)
    {
        var result = new Dictionary<string, LocalizationService.CloudLabelRow>(StringComparer.Ordinal);
        // Expects an object with a labellar array. Any other shape returns an empty map rather
        // than throwing.
        if (web.ValueKind != JsonValueKind.Object || !web.TryGetProperty("labellar", out var labellar) || labellar.ValueKind != JsonValueKind.Array)
        {
            return result;
        }

        foreach (var element in labellar.EnumerateArray())
        {
            if (element.ValueKind != JsonValueKind.Object)
            {
                continue;
            }
            var labelKey = ReadString(element, "label_key");
            if (string.IsNullOrWhiteSpace(labelKey))
            {
                continue;
            }
            var translations = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (element.TryGetProperty("ceviriler", out var translationsElement) && translationsElement.ValueKind == JsonValueKind.Array)
            {
                foreach (var translation in translationsElement.EnumerateArray())
                {
                    if (translation.ValueKind != JsonValueKind.Object)
                    {
                        continue;
                    }
                    var code = ReadString(translation, "dil_kodu");
                    if (string.IsNullOrWhiteSpace(code))
                    {
                        continue;
                    }
                    // Language codes are lowercased so they line up with ExtractLocalTranslations,
                    // and a non-string or absent metin becomes an empty string.
                    translations[code.ToLowerInvariant()] = ReadString(translation, "metin") ?? string.Empty;
                }
            }

            // The spelling with ü is tried first, then the ASCII one. When neither parses, the row
            // gets MinValue and loses to any parsed local timestamp.
            var rawUpdated = ReadString(element, "güncelleme_zamani") ?? ReadString(element, "guncelleme_zamani");
            // Parsed with DateTime.TryParse and then shifted back by CloudUtcOffset. For example,
            // "2024-01-01 12:00" becomes 09:00 before it is compared with the local time.
            var updatedUtc = DateTime.TryParse(rawUpdated, out var parsedUpdated) ? parsedUpdated - CloudUtcOffset : DateTime.MinValue;
            // A later array element with the same key replaces an earlier one.
            result[labelKey] = new LocalizationService.CloudLabelRow(
                labelKey,
                ReadString(element, "alan") ?? "client",
                ReadString(element, "grup") ?? string.Empty,
                ReadString(element, "bilesen") ?? string.Empty,
                ReadString(element, "aciklama") ?? string.Empty,
                ReadString(element, "varsayilan_metin") ?? string.Empty,
                updatedUtc,
                translations);
        }
        return result;
    }

    private static Dictionary<string, string> ExtractLocalTranslations(Dictionary<string, object?> row)
    {
        var translations = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Only a value that is a List of column dictionaries is read. Any other type leaves the
        // map empty, which makes the row compare as having no translations.
        if (row.TryGetValue("ceviriler", out var translationsValue) && translationsValue is List<Dictionary<string, object?>> localTranslations)
        {
            foreach (var translation in localTranslations)
            {
                var code = translation.TryGetValue("dil_kodu", out var codeValue) ? codeValue?.ToString() : null;
                if (!string.IsNullOrWhiteSpace(code))
                {
                    translations[code.ToLowerInvariant()] = translation.TryGetValue("metin", out var textValue) ? textValue?.ToString() ?? string.Empty : string.Empty;
                }
            }
        }
        return translations;
    }

    private static bool TranslationsEqual(IReadOnlyDictionary<string, string> left, IReadOnlyDictionary<string, string> right)
    {
        // Blank texts are dropped, keys lowercased and texts trimmed before comparing. So {"TR":"
        // Merhaba ","en":""} equals {"tr":"Merhaba"}, while differing letter case inside the text
        // still counts as a difference.
        var l = left.Where(p => !string.IsNullOrWhiteSpace(p.Value)).ToDictionary(p => p.Key.ToLowerInvariant(), p => p.Value.Trim(), StringComparer.Ordinal);
        var r = right.Where(p => !string.IsNullOrWhiteSpace(p.Value)).ToDictionary(p => p.Key.ToLowerInvariant(), p => p.Value.Trim(), StringComparer.Ordinal);
        // After normalization, equal counts and a matching value for every left key mean the two
        // key sets are identical.
        if (l.Count != r.Count)
        {
            return false;
        }
        foreach (var kv in l)
        {
            if (!r.TryGetValue(kv.Key, out var value) || !string.Equals(value, kv.Value, StringComparison.Ordinal))
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Subtracted from every parsed cloud timestamp in ParseCloudLabels so cloud times can be
    /// compared with local ones.
    /// </summary>
    private static readonly TimeSpan CloudUtcOffset = TimeSpan.FromHours(3);

    /// <summary>
    /// Lokal satiri bulutun bekledigi kayit sekline getirir.
    /// </summary>
    private static Dictionary<string, object?> BuildCloudPayload(Dictionary<string, object?> localRow, IReadOnlyDictionary<string, string> translations)
    {
        // Builds the push shape. Area defaults to client, the default language code is fixed to
        // tr, and ceviriler is sent as a code to text object built by ToDictionary.
        return new Dictionary<string, object?>
        {
            ["label_key"] = localRow.TryGetValue("label_key", out var key) ? key?.ToString() : null,
            ["alan"] = localRow.TryGetValue("alan", out var area) ? area?.ToString() ?? "client" : "client",
            ["grup"] = localRow.TryGetValue("grup", out var group) ? group?.ToString() ?? string.Empty : string.Empty,
            ["bilesen"] = localRow.TryGetValue("bilesen", out var comp) ? comp?.ToString() ?? string.Empty : string.Empty,
            ["aciklama"] = localRow.TryGetValue("aciklama", out var desc) ? desc?.ToString() ?? string.Empty : string.Empty,
            ["varsayılan_dil_kodu"] = "tr",
            ["varsayilan_metin"] = translations.TryGetValue("tr", out var defaultText) ? defaultText : (localRow.TryGetValue("varsayilan_metin", out var dval) ? dval?.ToString() : null),
            ["ceviriler"] = translations.ToDictionary(pair => pair.Key, pair => pair.Value),
        };
    }

    /// <summary>
    /// A DateTime passes through unchanged. Strings are parsed with the current culture, and null
    /// or unparsable input gives DateTime.MinValue.
    /// </summary>
    private static DateTime AsDateTime(object? value)
    {
        if (value is DateTime dt)
        {
            return dt;
        }
        return DateTime.TryParse(value?.ToString(), out var parsed) ? parsed : DateTime.MinValue;
    }

    /// <summary>
    /// Reads {"labels":[...]} where each ceviriler is an object mapping language code to text,
    /// unlike the array form that comes from the cloud. Items without a label_key are skipped.
    /// </summary>
    private static List<LocalizationService.DevLabelSaveItem> ParseSaveItems(JsonElement body)
    {
        var result = new List<LocalizationService.DevLabelSaveItem>();
        if (body.ValueKind != JsonValueKind.Object || !body.TryGetProperty("labels", out var arr) || arr.ValueKind != JsonValueKind.Array)
        {
            return result;
        }

        foreach (var element in arr.EnumerateArray())
        {
            if (element.ValueKind != JsonValueKind.Object)
            {
                continue;
            }
            var labelKey = ReadString(element, "label_key");
            if (string.IsNullOrWhiteSpace(labelKey))
            {
                continue;
            }
            var translations = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (element.TryGetProperty("ceviriler", out var translationsElement) && translationsElement.ValueKind == JsonValueKind.Object)
            {
                foreach (var prop in translationsElement.EnumerateObject())
                {
                    // Keys are kept as sent; because the map is case-insensitive, a later key
                    // differing only in case overwrites the earlier one. Non-string values are
                    // stored as their raw JSON text, so 5 becomes "5".
                    translations[prop.Name] = prop.Value.ValueKind == JsonValueKind.String ? (prop.Value.GetString() ?? string.Empty) : prop.Value.ToString();
                }
            }
            result.Add(new LocalizationService.DevLabelSaveItem(
                labelKey,
                ReadString(element, "alan") ?? "client",
                ReadString(element, "grup") ?? string.Empty,
                ReadString(element, "bilesen") ?? string.Empty,
                ReadString(element, "aciklama") ?? string.Empty,
                ReadString(element, "varsayilan_metin") ?? string.Empty,
                translations));
        }

        return result;
    }

    private static string? ReadString(JsonElement element, string property)
    {
        // Returns null both when the property is absent and when it is not a JSON string, so a
        // numeric field falls back to the caller's default.
        if (!element.TryGetProperty(property, out var value) || value.ValueKind != JsonValueKind.String)
        {
            return null;
        }
        return value.GetString();
    }

    [HttpPost("dev/translate")]
    public async Task<IActionResult> Translate([FromBody] JsonElement body, CancellationToken cancellationToken)
    {
        var guardResult = await EnsureDevLicenseAsync(cancellationToken);
        if (guardResult != null)
        {
            return guardResult;
        }

        // The request body is forwarded to the client unchanged, and its result is returned as-is.
        var options = _options.CurrentValue;
        var result = await _selfQrMenuClient.TranslateUiLabelsDevAsync(options, body, cancellationToken);
        return Ok(result);
    }

    /// <summary>
    /// Yerel lisansin LISANS_ID'si 1013 degilse 403 doner, aksi halde null.
    /// </summary>
    private async Task<IActionResult?> EnsureDevLicenseAsync(CancellationToken cancellationToken)
    {
        var options = _options.CurrentValue;
        // The configuration check runs before the license lookup, so an unconfigured install gets
        // 503 even on a developer license.
        if (!options.IsConfigured)
        {
            return StatusCode(StatusCodes.Status503ServiceUnavailable, new
            {
                basarili = false,
                mesaj = "Web senkron yapilandirmasi eksik.",
            });
        }

        var summary = await _licenseRuntimeService.GetCurrentSummaryAsync(cancellationToken);
        // A null summary also fails this comparison and yields 403.
        if (summary?.MainLicenseId != DevLicenseId)
        {
            return StatusCode(StatusCodes.Status403Forbidden, new
            {
                basarili = false,
                mesaj = "Bu arac yalnizca gelistirici lisansinda kullanilabilir.",
            });
        }

        return null;
    }

    private static HashSet<string> ExtractExistingKeys(JsonElement web)
    {
        var set = new HashSet<string>(StringComparer.Ordinal);
        if (web.ValueKind == JsonValueKind.Object &&
            web.TryGetProperty("labellar", out var labellar) &&
            labellar.ValueKind == JsonValueKind.Array)
        {
            foreach (var element in labellar.EnumerateArray())
            {
                if (element.ValueKind == JsonValueKind.Object &&
                    element.TryGetProperty("label_key", out var keyElement) &&
                    keyElement.ValueKind == JsonValueKind.String)
                {
                    var key = keyElement.GetString();
                    if (!string.IsNullOrWhiteSpace(key))
                    {
                        set.Add(key);
                    }
                }
            }
        }
        return set;
    }

    private static object? ElementOrNull(JsonElement source, string propertyName)
    {
        if (source.ValueKind == JsonValueKind.Object && source.TryGetProperty(propertyName, out var value))
        {
            return value.Clone();
        }
        return null;
    }

    private static int ElementInt(JsonElement source, string propertyName, int fallback)
    {
        if (source.ValueKind == JsonValueKind.Object &&
            source.TryGetProperty(propertyName, out var value) &&
            value.ValueKind == JsonValueKind.Number &&
            value.TryGetInt32(out var number))
        {
            return number;
        }
        return fallback;
    }
}
