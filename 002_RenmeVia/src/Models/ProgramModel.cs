/*
 * Holds the program settings row together with static helpers that coerce raw setting values into
 * the forms its properties expect. Each Normalize method accepts loose input (null, padding, other
 * letter case, aliases or database types). It returns either a canonical value or the matching
 * default constant declared at the top, so normalized results stay within the supported set or
 * range.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace RenmeVia.Models
{
    public class ProgramModel
    {
        public const string MasaCiftTiklamaEylemiUrunEkleme = "urun_ekleme";
        public const string MasaCiftTiklamaEylemiTahsilat = "tahsilat";
        /// <summary>
        /// Uses the same HH:mm:00 shape that NormalizeSanalMasaTemizlemeSaati produces.
        /// </summary>
        public const string DefaultSanalMasaTemizlemeSaati = "04:00:00";
        /// <summary>
        /// Lies inside the 0 to 1440 range that NormalizeMasaBeklemeUyariDakika enforces.
        /// </summary>
        public const int DefaultMasaBeklemeUyariDakika = 60;
        /// <summary>
        /// Already in the uppercase #RRGGBB form the color check accepts, so the fallback passes
        /// its own rule.
        /// </summary>
        public const string DefaultMasaBeklemeUyariRenk = "#FFB74D";

        public int ID { get; set; }
        public string Program_UUID { get; set; } = string.Empty;
        public string Firma_Adi { get; set; } = string.Empty;
        public string Telefon { get; set; } = string.Empty;
        public string Adres { get; set; } = string.Empty;
        public string Il { get; set; } = string.Empty;
        public string Ilce { get; set; } = string.Empty;
        public string Dil_Kodu { get; set; } = "TR";
        public string Doviz { get; set; } = "TRY";
        public bool Offline_Odeme_Yanitinda_Oto_Kapat { get; set; } = true;
        public bool SelfQr_Siparis_Dogrudan_Yazdir { get; set; }
        public string Masa_Cift_Tiklama_Eylemi { get; set; } = MasaCiftTiklamaEylemiUrunEkleme;
        public string Sanal_Masa_Temizleme_Saati { get; set; } = DefaultSanalMasaTemizlemeSaati;
        public bool Musteri_Butonu_Goster { get; set; } = true;
        public bool Masa_Tutar_Goster { get; set; } = true;
        public int Masa_Bekleme_Uyari_Dakika { get; set; } = DefaultMasaBeklemeUyariDakika;
        public string Masa_Bekleme_Uyari_Renk { get; set; } = DefaultMasaBeklemeUyariRenk;
        public DateTime atTime { get; set; } = DateTime.Now;

        /// <summary>
        /// The fallback is first checked against the supported set and replaced by "TR" if unknown.
        /// The value is then trimmed and upper-cased, so " en " returns "EN", while "xx", null or
        /// blank returns the fallback. The fallback is tested before trimming, so a padded fallback
        /// such as " de" fails and yields "TR".
        /// </summary>
        public static string NormalizeLanguageCode(string? value, string fallback = "TR")
        {
            var normalizedFallback = SupportedLanguageCodes.Contains(fallback)
                ? fallback.Trim().ToUpperInvariant()
                : "TR";

            var normalized = value?.Trim().ToUpperInvariant();
            if (string.IsNullOrWhiteSpace(normalized))
                return normalizedFallback;

            return SupportedLanguageCodes.Contains(normalized)
                ? normalized
                : normalizedFallback;
        }

        public static int NormalizeMasaBeklemeUyariDakika(int value)
        {
            // Bounds the warning delay to one day: -5 becomes 0 and 2000 becomes 1440.
            return Math.Clamp(value, 0, 24 * 60);
        }

        /// <summary>
        /// Null becomes "#" after prefixing, which fails the pattern and returns the default.
        /// "ffb74d" becomes "#FFB74D" because upper-casing happens before the six-digit hex check.
        /// Three-digit shorthand such as "#abc" is rejected.
        /// </summary>
        public static string NormalizeMasaBeklemeUyariRenk(string? value)
        {
            var normalized = value?.Trim().ToUpperInvariant() ?? string.Empty;
            if (!normalized.StartsWith('#'))
                normalized = $"#{normalized}";

            if (!Regex.IsMatch(normalized, "^#[0-9A-F]{6}$"))
                return DefaultMasaBeklemeUyariRenk;

            return normalized;
        }

        /// <summary>
        /// Trims and lower-cases, then maps the payment aliases to "tahsilat"; every other value,
        /// null and unknown text included, ends as "urun_ekleme".
        /// </summary>
        public static string NormalizeMasaCiftTiklamaEylemi(string? value)
        {
            return (value?.Trim().ToLowerInvariant()) switch
            {
                MasaCiftTiklamaEylemiTahsilat or "odeme" or "payment" => MasaCiftTiklamaEylemiTahsilat,
                MasaCiftTiklamaEylemiUrunEkleme or "product_add" or "add_product" or "urunekleme" =>
                    MasaCiftTiklamaEylemiUrunEkleme,
                _ => MasaCiftTiklamaEylemiUrunEkleme
            };
        }

        /// <summary>
        /// Tries TimeSpan first, then DateTime, both under current culture rules, and keeps only
        /// hours and minutes. "4:30:15" gives "04:30:00", and text such as "4:30 PM" that only
        /// DateTime accepts gives "16:30:00" where the culture allows it. Days in a parsed TimeSpan
        /// are dropped. Blank or unparseable text yields the default.
        /// </summary>
        public static string NormalizeSanalMasaTemizlemeSaati(string? value)
        {
            var normalized = value?.Trim();
            if (string.IsNullOrWhiteSpace(normalized))
                return DefaultSanalMasaTemizlemeSaati;

            if (TimeSpan.TryParse(normalized, out var timeSpan))
                return $"{timeSpan.Hours:D2}:{timeSpan.Minutes:D2}:00";

            if (DateTime.TryParse(normalized, out var dateTime))
                return $"{dateTime.Hour:D2}:{dateTime.Minute:D2}:00";

            return DefaultSanalMasaTemizlemeSaati;
        }

        /// <summary>
        /// Lets database reads pass their raw value. Null and DBNull give the default, and TimeSpan
        /// and DateTime are formatted directly. The string arm and the ToString fallback bind to
        /// the string overload, so no call recurses back into this one.
        /// </summary>
        public static string NormalizeSanalMasaTemizlemeSaati(object? value)
        {
            return value switch
            {
                null => DefaultSanalMasaTemizlemeSaati,
                DBNull => DefaultSanalMasaTemizlemeSaati,
                TimeSpan timeSpan => $"{timeSpan.Hours:D2}:{timeSpan.Minutes:D2}:00",
                DateTime dateTime => $"{dateTime.Hour:D2}:{dateTime.Minute:D2}:00",
                string text => NormalizeSanalMasaTemizlemeSaati(text),
                _ => NormalizeSanalMasaTemizlemeSaati(value.ToString())
            };
        }

        /// <summary>
        /// Compared case-insensitively, so Contains accepts "en" as well as "EN". It is initialized
        /// before the methods above first use it, even though it is declared below them.
        /// </summary>
        private static readonly HashSet<string> SupportedLanguageCodes =
            new(StringComparer.OrdinalIgnoreCase)
            {
                "TR", "EN", "DE", "RU", "EL", "ES", "IT", "FR",
                "BG", "AR", "PT", "RO", "SK", "ID", "MS", "TH"
            };
    }
}
