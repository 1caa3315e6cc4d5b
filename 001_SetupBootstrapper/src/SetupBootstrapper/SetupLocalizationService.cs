/*
 * Holds the translated texts of the setup screens for the whole process through the static Current
 * instance. Callers ask Text or Format for a key and pass a Turkish fallback, and RefreshAsync
 * replaces the language list and the text table with those from a host's setup_localization
 * endpoint. SetLanguage and a successful refresh both raise Changed so listeners can read their
 * texts again. Until a refresh succeeds, only the built-in Turkish entry is listed and every
 * lookup returns its fallback.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SetupBootstrapper;

/// <summary>
/// Kurulum ekranlarinin dil metinleri. Diller ve metinler bulut host'tan
/// (api.php?endpoint=setup_localization) yuklenir; host cevap vermezse cagiranlarin verdigi
/// yerlesik Turkce metinler kullanilir.
/// </summary>
internal sealed class SetupLocalizationService
{
    internal sealed class SetupLanguage
    {
        public SetupLanguage(string code, string name)
        {
            Code = code;
            Name = name;
        }

        public string Code { get; }
        public string Name { get; }

        // The language combo shows the item's ToString.
        public override string ToString() => Name;
    }

    private sealed class LocalizationEnvelope
    {
        [JsonPropertyName("success")]
        public bool Success { get; set; }

        [JsonPropertyName("data")]
        public LocalizationData? Data { get; set; }
    }

    private sealed class LocalizationData
    {
        [JsonPropertyName("languages")]
        public List<LanguageItem> Languages { get; set; } = new();

        [JsonPropertyName("labels")]
        public List<LabelItem> Labels { get; set; } = new();
    }

    private sealed class LanguageItem
    {
        [JsonPropertyName("dil_kodu")]
        public string? DilKodu { get; set; }

        [JsonPropertyName("dil_ad")]
        public string? DilAd { get; set; }
    }

    private sealed class LabelItem
    {
        [JsonPropertyName("label_key")]
        public string? LabelKey { get; set; }

        [JsonPropertyName("ceviriler")]
        public List<TranslationItem> Ceviriler { get; set; } = new();
    }

    private sealed class TranslationItem
    {
        [JsonPropertyName("dil_kodu")]
        public string? DilKodu { get; set; }

        [JsonPropertyName("metin")]
        public string? Metin { get; set; }
    }

    private const string BuiltInLanguageCode = "tr";

    private List<SetupLanguage> _languages = new() { new SetupLanguage(BuiltInLanguageCode, "Turkce") };
    /// <summary>
    /// The outer key is the language code, compared ignoring case; the inner keys are label keys,
    /// compared exactly.
    /// </summary>
    private Dictionary<string, Dictionary<string, string>> _texts = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// This is the base URL of the last successful load; RefreshAsync skips a host equal to it
    /// unless force is set.
    /// </summary>
    private string _loadedHost = string.Empty;

    public static SetupLocalizationService Current { get; } = new();

    public event EventHandler? Changed;

    public string SelectedLanguageCode { get; private set; } = BuiltInLanguageCode;

    public IEnumerable<SetupLanguage> Languages => _languages;

    public string Text(string key, string fallback)
    {
        // The fallback is used when the selected language has no table, the key is absent, or its
        // text is blank, so an empty translation never blanks a label.
        return _texts.TryGetValue(SelectedLanguageCode, out var texts)
               && texts.TryGetValue(key, out var text)
               && !string.IsNullOrWhiteSpace(text)
            ? text
            : fallback;
    }

    public string Format(string key, string fallback, IReadOnlyDictionary<string, string> replacements)
    {
        // Placeholders are replaced after the lookup, so a fallback uses the same {name} form.
        // With port mapped to 8080, "Port {port}" becomes "Port 8080".
        var text = Text(key, fallback);
        foreach (var replacement in replacements)
        {
            text = text.Replace("{" + replacement.Key + "}", replacement.Value);
        }

        return text;
    }

    public void SetLanguage(string code)
    {
        if (string.IsNullOrWhiteSpace(code))
        {
            return;
        }

        // The code is not checked against Languages; an unknown code only makes Text return the
        // fallbacks.
        SelectedLanguageCode = code.Trim();
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Loads the languages and texts of the host once per host (force reloads). Never throws: the
    /// callers are async void event handlers. Changed is raised on the caller's (UI) thread.
    /// </summary>
    public async Task RefreshAsync(string host, bool force = false)
    {
        // The context is captured before any await so that Changed can be sent back to the calling
        // thread even if the continuation resumes elsewhere.
        var uiContext = SynchronizationContext.Current;
        try
        {
            var trimmed = (host ?? string.Empty).Trim();
            if (trimmed.Length == 0)
            {
                return;
            }

            if (trimmed.IndexOf("://", StringComparison.Ordinal) < 0)
            {
                trimmed = "https://" + trimmed;
            }

            if (!Uri.TryCreate(trimmed, UriKind.Absolute, out var uri) || string.IsNullOrWhiteSpace(uri.Host))
            {
                return;
            }

            var baseUrl = uri.GetLeftPart(UriPartial.Authority).TrimEnd('/');
            if (!force && string.Equals(baseUrl, _loadedHost, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            string body;
            using (var client = new HttpClient { Timeout = TimeSpan.FromSeconds(10) })
            {
                body = await client.GetStringAsync(baseUrl + "/api.php?endpoint=setup_localization");
            }

            var envelope = JsonSerializer.Deserialize<LocalizationEnvelope>(
                body,
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            // Changed is not raised on this or any other early return, so the texts already loaded
            // stay in use.
            if (envelope?.Success != true || envelope.Data == null)
            {
                SetupDiagnostics.Log($"Dil metinleri alinamadi. Host={baseUrl}");
                return;
            }

            var languages = envelope.Data.Languages
                .Where(item => !string.IsNullOrWhiteSpace(item.DilKodu))
                .Select(item => new SetupLanguage(item.DilKodu!.Trim(), string.IsNullOrWhiteSpace(item.DilAd) ? item.DilKodu!.Trim() : item.DilAd!.Trim()))
                .ToList();
            var texts = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
            foreach (var label in envelope.Data.Labels.Where(item => !string.IsNullOrWhiteSpace(item.LabelKey)))
            {
                foreach (var translation in label.Ceviriler.Where(item => !string.IsNullOrWhiteSpace(item.DilKodu)))
                {
                    if (!texts.TryGetValue(translation.DilKodu!.Trim(), out var languageTexts))
                    {
                        languageTexts = new Dictionary<string, string>(StringComparer.Ordinal);
                        texts[translation.DilKodu!.Trim()] = languageTexts;
                    }

                    // A label key repeated for one language overwrites the earlier entry; a null
                    // text is stored as empty, which Text treats as missing.
                    languageTexts[label.LabelKey!.Trim()] = translation.Metin ?? string.Empty;
                }
            }

            // The language combo needs at least one entry, so an empty list keeps the current one.
            if (languages.Count > 0)
            {
                _languages = languages;
            }

            // The texts are swapped as a whole, so a selected language that the new host lacks
            // falls back to the built-in texts.
            _texts = texts;
            _loadedHost = baseUrl;
        }
        catch (Exception ex)
        {
            SetupDiagnostics.Log($"Dil metinleri yuklenemedi. Host={host}; Hata={ex.Message}");
            return;
        }

        if (uiContext != null && SynchronizationContext.Current != uiContext)
        {
            uiContext.Post(_ => Changed?.Invoke(this, EventArgs.Empty), null);
        }
        else
        {
            Changed?.Invoke(this, EventArgs.Empty);
        }
    }
}
