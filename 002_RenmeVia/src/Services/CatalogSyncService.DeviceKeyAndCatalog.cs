/*
 * Keeps the device key that identifies this installation to the remote SelfQR service, and writes
 * a remote catalog snapshot into local MySQL tables. The key lives in one file. LoadDeviceKey
 * reads it and accepts only a 64-digit hex value, and it moves any plain-text copy to the
 * protected form that SaveDeviceKey writes. The Upsert and MarkDeleted methods all take one
 * connection and transaction from their caller, so the caller decides when all of their writes
 * commit. Category and product writes, soft deletes included, first ask
 * ShouldApplyIncomingRowAsync whether the incoming atTime is at least as new as the stored one, so
 * an older remote row does not overwrite a newer local one.
 */
using System.Data.Common;
using System.Net;
using System.Threading;
using System.Globalization;
using System.Text.Json;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.Extensions.Logging;
using RenmeVia.Models;
using MySqlConnector;

namespace RenmeVia.Services;

public partial class CatalogSyncService {
    /// <summary>
    /// Returns the stored key in normalized form, or null when there is none. A file that starts
    /// with the protected prefix is unprotected and then validated. Any other content is treated as
    /// a plain key; if it is valid, it is rewritten in protected form so later loads take the first
    /// branch. A file whose content fails validation is deleted. Any exception, including an
    /// Unprotect failure, gives null and leaves the file in place.
    /// </summary>
    private string? LoadDeviceKey()
    {
        try
        {
            if (!File.Exists(DeviceKeyFilePath))
            {
                return null;
            }

            // Trimming drops surrounding whitespace or a trailing newline before the prefix check
            // and the 64-character check.
            var raw = File.ReadAllText(DeviceKeyFilePath).Trim();
            if (string.IsNullOrWhiteSpace(raw))
            {
                return null;
            }

            if (raw.StartsWith(ProtectedDeviceKeyPrefix, StringComparison.Ordinal))
            {
                // Only the text after the prefix goes to Unprotect; the prefix only marks which
                // format the file holds.
                var encryptedPayload = raw[ProtectedDeviceKeyPrefix.Length..];
                var decryptedPayload = _deviceKeyProtector.Unprotect(encryptedPayload);
                var normalizedProtectedKey = NormalizeDeviceKey(decryptedPayload);
                if (normalizedProtectedKey is not null)
                {
                    return normalizedProtectedKey;
                }

                _logger.LogWarning("Kaydedilen SelfQR device key formati gecersiz. Dosya temizlenecek.");
                // Deleting the bad file makes the next load return null at once instead of failing
                // validation again.
                DeleteDeviceKeyFile();
                return null;
            }

            var normalizedLegacyKey = NormalizeDeviceKey(raw);
            if (normalizedLegacyKey is not null)
            {
                // Rewriting through SaveDeviceKey stores the protected form from now on. If that
                // write fails, SaveDeviceKey swallows the error and the key is still returned.
                SaveDeviceKey(normalizedLegacyKey);
                return normalizedLegacyKey;
            }

            _logger.LogWarning("Kaydedilen SelfQR device key formati gecersiz. Dosya temizlenecek.");
            DeleteDeviceKeyFile();
            return null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Writes the protected prefix followed by the protected payload, which is the format
    /// LoadDeviceKey checks for first. A key that fails NormalizeDeviceKey is logged and not
    /// written, so an existing file stays as it was. IO and protection errors are swallowed, so the
    /// caller is not told that the key was not stored.
    /// </summary>
    private void SaveDeviceKey(string key)
    {
        try
        {
            var normalized = NormalizeDeviceKey(key);
            if (normalized is null)
            {
                _logger.LogWarning("Gecersiz formatta SelfQR device key kaydedilmedi.");
                return;
            }

            // GetDirectoryName gives null or empty for a bare file name; then nothing is created
            // and the file goes to the current directory.
            var directory = Path.GetDirectoryName(DeviceKeyFilePath);
            if (!string.IsNullOrEmpty(directory))
            {
                Directory.CreateDirectory(directory);
            }

            var protectedPayload = _deviceKeyProtector.Protect(normalized);
            File.WriteAllText(DeviceKeyFilePath, ProtectedDeviceKeyPrefix + protectedPayload);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Removes the key file if it exists. Errors are swallowed, so a locked or already removed file
    /// does not interrupt the load path that calls this.
    /// </summary>
    private void DeleteDeviceKeyFile()
    {
        try
        {
            if (File.Exists(DeviceKeyFilePath))
            {
                File.Delete(DeviceKeyFilePath);
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Accepts exactly 64 hexadecimal characters after trimming and returns them lowercased;
    /// anything else gives null. For example, 64 uppercase hex digits with a leading space come
    /// back as 64 lowercase digits. Sixty-three or 65 digits, or a single 'g' among them, give
    /// null. Null input gives null through the null-conditional trim.
    /// </summary>
    private static string? NormalizeDeviceKey(string? value)
    {
        var normalized = value?.Trim();
        if (string.IsNullOrWhiteSpace(normalized) || normalized.Length != 64)
        {
            return null;
        }

        foreach (var ch in normalized)
        {
            if (!Uri.IsHexDigit(ch))
            {
                return null;
            }
        }

        // Lowercasing makes one key compare equal whatever case it arrived in. BuildRequest
        // likewise lowercases an override key before sending it.
        return normalized.ToLowerInvariant();
    }

    /// <summary>
    /// True only for an HTTP 409 response whose raw body contains the phrase below, matched
    /// case-insensitively. Any other status, or a blank body, gives false.
    /// </summary>
    private static bool ShouldEnableRemoteSync(SelfQrMenuRequestException exception)
    {
        if (exception.StatusCode != HttpStatusCode.Conflict)
        {
            return false;
        }

        return !string.IsNullOrWhiteSpace(exception.ResponseBody)
            && exception.ResponseBody.Contains("aktif degil", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Same test as ShouldEnableRemoteSync, but for HTTP 403 and a different phrase. Both depend on
    /// ResponseBody holding the raw response text, which SendAsync passes in when it throws this
    /// exception.
    /// </summary>
    private static bool ShouldRecoverSameDeviceKey(SelfQrMenuRequestException exception)
    {
        if (exception.StatusCode != HttpStatusCode.Forbidden)
        {
            return false;
        }

        return !string.IsNullOrWhiteSpace(exception.ResponseBody)
            && exception.ResponseBody.Contains("baska bir cihaza kilitli", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Decides whether a periodic attempt should run, and never having tried counts as due. The
    /// interval is clamped to at least one minute, so 0 or a negative setting means every minute.
    /// With the last attempt at 10:00 and interval 0, a check at 10:00:30 gives false and one at
    /// 10:01:00 gives true. If the clock has moved backwards, the difference is negative and the
    /// result stays false until it catches up.
    /// </summary>
    private static bool IsDue(DateTime? lastAttemptUtc, int intervalMinutes, DateTime nowUtc)
    {
        if (!lastAttemptUtc.HasValue)
        {
            return true;
        }

        var safeIntervalMinutes = Math.Max(1, intervalMinutes);
        var timeSinceLastAttempt = nowUtc - lastAttemptUtc.Value;
        return timeSinceLastAttempt >= TimeSpan.FromMinutes(safeIntervalMinutes);
    }

    private static async Task UpsertProgramAsync(
        MySqlConnection connection,
        MySqlTransaction transaction,
        JsonElement program,
        DateTime importedAt,
        CancellationToken cancellationToken
    )
    {
        // A missing or JSON-null program section leaves the program table unchanged.
        if (program.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null)
        {
            return;
        }

        // Each field is looked up under both its snake_case and its Pascal-style name. A missing
        // program_uuid gets a new Guid, which cannot match an existing key, so the statement
        // inserts a new row instead of updating one.
        var programUuid = ReadJsonString(program, "program_uuid", "Program_UUID") ?? Guid.NewGuid().ToString();
        var firmaAdi = ReadJsonString(program, "firma_adi", "Firma_Adi") ?? string.Empty;
        var telefon = ReadJsonString(program, "telefon", "Telefon") ?? string.Empty;
        var adres = ReadJsonString(program, "adres", "Adres") ?? string.Empty;
        var il = ReadJsonString(program, "il", "Il") ?? string.Empty;
        var ilce = ReadJsonString(program, "ilce", "Ilce") ?? string.Empty;
        var dilKodu = ProgramModel.NormalizeLanguageCode(ReadJsonString(program, "dil_kodu", "Dil_Kodu"), "TR");
        // Currency defaults to TRY and is uppercased, so 'try' and 'TRY' store the same value.
        var doviz = (ReadJsonString(program, "doviz", "Doviz") ?? "TRY").ToUpperInvariant();
        // Defaults to 1 when absent and is reduced to 0 or 1 at binding, so any nonzero value such
        // as 2 stores 1.
        var offlineOdemeYanitindaOtoKapat = ReadJsonInt(
            program,
            "offline_odeme_yanitinda_oto_kapat",
            "Offline_Odeme_Yanitinda_Oto_Kapat"
        ) ?? 1;
        var masaCiftTiklamaEylemi = ProgramModel.NormalizeMasaCiftTiklamaEylemi(
            ReadJsonString(program, "masa_cift_tiklama_eylemi", "Masa_Cift_Tiklama_Eylemi")
        );
        var sanalMasaTemizlemeSaati = ProgramModel.NormalizeSanalMasaTemizlemeSaati(
            ReadJsonString(program, "sanal_masa_temizleme_saati", "Sanal_Masa_Temizleme_Saati")
        );
        // A missing or unparseable remote time falls back to the import time. Unlike categories
        // and products, there is no timestamp comparison here, so the program row is overwritten
        // on every import.
        var atTime = ParseRemoteDateTime(ReadJsonString(program, "at_time", "atTime")) ?? importedAt;

        // On a key conflict every column is replaced, except that a blank or whitespace-only
        // incoming Firma_Adi keeps the stored name through COALESCE(NULLIF(TRIM(...))). The other
        // text fields are overwritten with empty strings when the remote value is missing.
        await using var command = new MySqlCommand(
            @"INSERT INTO program (Program_UUID, Firma_Adi, Telefon, Adres, Il, Ilce, Dil_Kodu, Doviz, Offline_Odeme_Yanitinda_Oto_Kapat, Masa_Cift_Tiklama_Eylemi, Sanal_Masa_Temizleme_Saati, atTime)
                            VALUES (@Program_UUID, @Firma_Adi, @Telefon, @Adres, @Il, @Ilce, @Dil_Kodu, @Doviz, @Offline_Odeme_Yanitinda_Oto_Kapat, @Masa_Cift_Tiklama_Eylemi, @Sanal_Masa_Temizleme_Saati, @atTime)
              ON DUPLICATE KEY UPDATE
                Firma_Adi = COALESCE(NULLIF(TRIM(VALUES(Firma_Adi)), ''), Firma_Adi),
                Telefon = VALUES(Telefon),
                Adres = VALUES(Adres),
                Il = VALUES(Il),
                Ilce = VALUES(Ilce),
                Dil_Kodu = VALUES(Dil_Kodu),
                Doviz = VALUES(Doviz),
                Offline_Odeme_Yanitinda_Oto_Kapat = VALUES(Offline_Odeme_Yanitinda_Oto_Kapat),
                Masa_Cift_Tiklama_Eylemi = VALUES(Masa_Cift_Tiklama_Eylemi),
                Sanal_Masa_Temizleme_Saati = VALUES(Sanal_Masa_Temizleme_Saati),
                atTime = VALUES(atTime)",
            connection,
            transaction
        );

        command.Parameters.AddWithValue("@Program_UUID", programUuid);
        command.Parameters.AddWithValue("@Firma_Adi", firmaAdi);
        command.Parameters.AddWithValue("@Telefon", telefon);
        command.Parameters.AddWithValue("@Adres", adres);
        command.Parameters.AddWithValue("@Il", il);
        command.Parameters.AddWithValue("@Ilce", ilce);
        command.Parameters.AddWithValue("@Dil_Kodu", dilKodu);
        command.Parameters.AddWithValue("@Doviz", doviz);
        command.Parameters.AddWithValue("@Offline_Odeme_Yanitinda_Oto_Kapat", offlineOdemeYanitindaOtoKapat != 0 ? 1 : 0);
        command.Parameters.AddWithValue("@Masa_Cift_Tiklama_Eylemi", masaCiftTiklamaEylemi);
        command.Parameters.AddWithValue("@Sanal_Masa_Temizleme_Saati", sanalMasaTemizlemeSaati);
        command.Parameters.AddWithValue("@atTime", atTime);

        await command.ExecuteNonQueryAsync(cancellationToken);
    }

    /// <summary>
    /// Each usable row becomes one insert-or-update of app_language keyed by Dil_Kodu. atTime is
    /// stamped with importedAt, not with any remote time.
    /// </summary>
    private static async Task UpsertAppLanguagesAsync(
        MySqlConnection connection,
        MySqlTransaction transaction,
        IEnumerable<RemoteUiLanguage> rows,
        DateTime importedAt,
        CancellationToken cancellationToken
    )
    {
        foreach (var row in rows)
        {
            var code = row.DilKodu?.Trim();
            if (string.IsNullOrWhiteSpace(code))
            {
                continue;
            }

            // A code is kept only if NormalizeLanguageCode returns it unchanged apart from case. A
            // code that normalizes to a different value is skipped, so it cannot overwrite the row
            // of the code it maps to.
            var normalizedCode = ProgramModel.NormalizeLanguageCode(code, "TR");
            if (!string.Equals(normalizedCode, code, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            await using var command = new MySqlCommand(
                @"INSERT INTO app_language (
    Dil_Kodu,
    Dil_Ad,
    Dil_En,
    Bayrak_Kodu,
    Sagdan_Sola,
    Sira,
    Aktif,
    atTime)
VALUES (@kod, @ad, @en, @bayrak, @rtl, @sira, @aktif, @at)
ON DUPLICATE KEY UPDATE
    Dil_Ad = VALUES(Dil_Ad),
    Dil_En = VALUES(Dil_En),
    Bayrak_Kodu = VALUES(Bayrak_Kodu),
    Sagdan_Sola = VALUES(Sagdan_Sola),
    Sira = VALUES(Sira),
    Aktif = VALUES(Aktif),
    atTime = VALUES(atTime);",
                connection,
                transaction
            );

            command.Parameters.AddWithValue("@kod", normalizedCode);
            // Missing names fall back to the code itself. A blank flag code is stored as NULL, not
            // as an empty string.
            command.Parameters.AddWithValue("@ad", row.DilAd?.Trim() ?? normalizedCode);
            command.Parameters.AddWithValue("@en", row.DilEn?.Trim() ?? normalizedCode);
            command.Parameters.AddWithValue("@bayrak", string.IsNullOrWhiteSpace(row.BayrakKodu)
                ? DBNull.Value
                : row.BayrakKodu.Trim());
            // Flags are reduced to 0 or 1, with any nonzero value counting as 1. Sira is stored as
            // given.
            command.Parameters.AddWithValue("@rtl", row.SagdanSola != 0 ? 1 : 0);
            command.Parameters.AddWithValue("@sira", row.Sira);
            command.Parameters.AddWithValue("@aktif", row.Aktif != 0 ? 1 : 0);
            command.Parameters.AddWithValue("@at", importedAt);

            await command.ExecuteNonQueryAsync(cancellationToken);
        }
    }

    /// <summary>
    /// For each label with a non-blank key, upserts the ui_label row and then replaces its whole
    /// translation set. The stored translations are deleted and the filtered incoming ones are
    /// inserted, so a translation absent from the snapshot disappears locally. A TR translation is
    /// always present afterwards, taken from the default text when the snapshot has none.
    /// </summary>
    private static async Task UpsertUiLabelsAsync(
        MySqlConnection connection,
        MySqlTransaction transaction,
        IEnumerable<RemoteUiLabel> rows,
        DateTime importedAt,
        CancellationToken cancellationToken
    )
    {
        foreach (var row in rows)
        {
            var key = row.LabelKey?.Trim();
            if (string.IsNullOrWhiteSpace(key))
            {
                continue;
            }

            var defaultLanguage = ProgramModel.NormalizeLanguageCode(row.VarsayilanDilKodu, "TR");
            // The label's time falls back to importedAt, and it then serves as the fallback for
            // each translation's own time.
            var updatedAt = ParseRemoteDateTime(row.GuncellemeZamani) ?? importedAt;

            await using (var labelCommand = new MySqlCommand(
                @"INSERT INTO ui_label (
    Label_Key,
    Alan,
    Grup,
    Bilesen,
    Aciklama,
    Varsayilan_Dil_Kodu,
    Varsayilan_Metin,
    Guncelleme_Zamani)
VALUES (@key, @alan, @grup, @bilesen, @aciklama, @dil, @metin, @zaman)
ON DUPLICATE KEY UPDATE
    Alan = VALUES(Alan),
    Grup = VALUES(Grup),
    Bilesen = VALUES(Bilesen),
    Aciklama = VALUES(Aciklama),
    Varsayilan_Dil_Kodu = VALUES(Varsayilan_Dil_Kodu),
    Varsayilan_Metin = VALUES(Varsayilan_Metin),
    Guncelleme_Zamani = VALUES(Guncelleme_Zamani);",
                connection,
                transaction
            ))
            {
                labelCommand.Parameters.AddWithValue("@key", key);
                // Alan defaults to 'client'; the other missing text columns become empty strings.
                labelCommand.Parameters.AddWithValue("@alan", row.Alan?.Trim() ?? "client");
                labelCommand.Parameters.AddWithValue("@grup", row.Grup?.Trim() ?? string.Empty);
                labelCommand.Parameters.AddWithValue("@bilesen", row.Bilesen?.Trim() ?? string.Empty);
                labelCommand.Parameters.AddWithValue("@aciklama", row.Aciklama?.Trim() ?? string.Empty);
                labelCommand.Parameters.AddWithValue("@dil", defaultLanguage);
                labelCommand.Parameters.AddWithValue("@metin", row.VarsayilanMetin?.Trim() ?? string.Empty);
                labelCommand.Parameters.AddWithValue("@zaman", updatedAt);

                await labelCommand.ExecuteNonQueryAsync(cancellationToken);
            }

            var translations = new List<RemoteUiLabelTranslation>();
            foreach (var translation in row.Ceviriler)
            {
                var translationCode = translation.DilKodu?.Trim();
                if (string.IsNullOrWhiteSpace(translationCode))
                {
                    continue;
                }

                // Same rule as for app languages: codes that normalize to something else are
                // dropped, and the stored code is the normalized form.
                var normalizedTranslationCode = ProgramModel.NormalizeLanguageCode(translationCode, "TR");
                if (!string.Equals(normalizedTranslationCode, translationCode, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                translations.Add(new RemoteUiLabelTranslation
                {
                    DilKodu = normalizedTranslationCode,
                    Metin = translation.Metin?.Trim() ?? string.Empty,
                    AiUretim = translation.AiUretim,
                    GuncellemeZamani = translation.GuncellemeZamani
                });
            }

            // TR is added from VarsayilanMetin, with AiUretim 0, even when the label's default
            // language is another code. For example, a label with default EN and only an EN
            // translation ends up with both EN and TR rows.
            if (!translations.Any(item => string.Equals(item.DilKodu, "TR", StringComparison.OrdinalIgnoreCase)))
            {
                translations.Add(new RemoteUiLabelTranslation
                {
                    DilKodu = "TR",
                    Metin = row.VarsayilanMetin?.Trim() ?? string.Empty,
                    AiUretim = 0,
                    GuncellemeZamani = row.GuncellemeZamani
                });
            }

            // The delete runs before the inserts, inside the same transaction. Since this key then
            // has no stored translations, ON DUPLICATE KEY below fires only when the incoming list
            // repeats a code, and the later entry wins.
            await using (var deleteTranslationsCommand = new MySqlCommand(
                "DELETE FROM ui_label_translation WHERE Label_Key = @key",
                connection,
                transaction
            ))
            {
                deleteTranslationsCommand.Parameters.AddWithValue("@key", key);
                await deleteTranslationsCommand.ExecuteNonQueryAsync(cancellationToken);
            }

            foreach (var translation in translations)
            {
                await using var translationCommand = new MySqlCommand(
                    @"INSERT INTO ui_label_translation (
    Label_Key,
    Dil_Kodu,
    Metin,
    Ai_Uretim,
    Guncelleme_Zamani)
VALUES (@key, @dil, @metin, @ai, @zaman)
ON DUPLICATE KEY UPDATE
    Metin = VALUES(Metin),
    Ai_Uretim = VALUES(Ai_Uretim),
    Guncelleme_Zamani = VALUES(Guncelleme_Zamani);",
                    connection,
                    transaction
                );

                translationCommand.Parameters.AddWithValue("@key", key);
                translationCommand.Parameters.AddWithValue("@dil", translation.DilKodu ?? "TR");
                translationCommand.Parameters.AddWithValue("@metin", translation.Metin ?? string.Empty);
                translationCommand.Parameters.AddWithValue("@ai", translation.AiUretim != 0 ? 1 : 0);
                translationCommand.Parameters.AddWithValue(
                    "@zaman",
                    ParseRemoteDateTime(translation.GuncellemeZamani) ?? updatedAt
                );

                await translationCommand.ExecuteNonQueryAsync(cancellationToken);
            }
        }
    }

    /// <summary>
    /// Applies each category only when its time is not older than the stored one, using the same
    /// per-row check as products and deletions.
    /// </summary>
    private static async Task UpsertCategoriesAsync(
        MySqlConnection connection,
        MySqlTransaction transaction,
        IEnumerable<RemoteCategory> categories,
        DateTime importedAt,
        CancellationToken cancellationToken
    )
    {
        foreach (var category in categories)
        {
            // The id comes from FirstNonEmpty over the two UUID fields. When that gives null, a
            // new Guid is used, and the statement then always inserts a fresh row.
            var id = FirstNonEmpty(category.UrunKategoriUuid, category.KategoriUuid) ?? Guid.NewGuid().ToString();
            var atTime = ParseRemoteDateTime(category.AtTime) ?? importedAt;

            // The check runs inside the same transaction, so a UUID repeated within one snapshot
            // is compared against the copy written a moment earlier.
            var shouldApply = await ShouldApplyIncomingRowAsync(
                connection,
                transaction,
                "urun_kategori",
                "Urun_Kategori_UUID",
                id,
                atTime,
                cancellationToken
            );

            if (!shouldApply)
            {
                continue;
            }

            var zeminRengi = NormalizeHexColorStatic(category.ZeminRengi);
            var fontRengi = NormalizeHexColorStatic(category.FontRengi);
            // Local_Sira is updated only when the snapshot carries Sira. Otherwise an existing row
            // keeps its local order, while a new row is inserted with 0.
            var localSiraUpdate = category.Sira.HasValue ? "Local_Sira = VALUES(Local_Sira)," : string.Empty;

            await using var command = new MySqlCommand(
                @$"INSERT INTO urun_kategori (Urun_Kategori_UUID, Urun_Kategori, Local_Sira, atTime, isDeleted, ZeminRengi, FontRengi)
                  VALUES (@Urun_Kategori_UUID, @Urun_Kategori, @Local_Sira, @atTime, @isDeleted, @ZeminRengi, @FontRengi)
                  ON DUPLICATE KEY UPDATE
                    Urun_Kategori_UUID = VALUES(Urun_Kategori_UUID),
                    Urun_Kategori = VALUES(Urun_Kategori),
                    {localSiraUpdate}
                    atTime = VALUES(atTime),
                    isDeleted = VALUES(isDeleted),
                    ZeminRengi = VALUES(ZeminRengi),
                    FontRengi = VALUES(FontRengi)",
                connection,
                transaction
            );

            command.Parameters.AddWithValue("@Urun_Kategori_UUID", id);
            command.Parameters.AddWithValue("@Urun_Kategori", category.KategoriAdi ?? "Adsız Kategori");
            command.Parameters.AddWithValue("@Local_Sira", category.Sira ?? 0);
            command.Parameters.AddWithValue("@atTime", atTime);
            // Only an exact 1 marks the row deleted; null, 0 and 2 all store 0. Colors that
            // NormalizeHexColorStatic returns as null are stored as NULL.
            command.Parameters.AddWithValue("@isDeleted", (category.IsDeleted ?? 0) == 1 ? 1 : 0);
            command.Parameters.AddWithValue("@ZeminRengi", zeminRengi ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("@FontRengi", fontRengi ?? (object)DBNull.Value);

            await command.ExecuteNonQueryAsync(cancellationToken);
        }
    }

    /// <summary>
    /// Same timestamp-gated upsert as for categories, applied to products, with one extra VAT rule:
    /// a positive defaultKdvRate overrides every product's own rate.
    /// </summary>
    private static async Task UpsertProductsAsync(
        MySqlConnection connection,
        MySqlTransaction transaction,
        IEnumerable<RemoteProduct> products,
        DateTime importedAt,
        decimal? defaultKdvRate,
        CancellationToken cancellationToken
    )
    {
        foreach (var product in products)
        {
            var productId = product.UrunUuid ?? Guid.NewGuid().ToString();
            var atTime = ParseRemoteDateTime(product.AtTime) ?? importedAt;

            var shouldApply = await ShouldApplyIncomingRowAsync(
                connection,
                transaction,
                "urun",
                "Urun_UUID",
                productId,
                atTime,
                cancellationToken
            );

            if (!shouldApply)
            {
                continue;
            }

            // A product without a category is stored with an empty category UUID, not NULL.
            var kategoriUuid = product.UrunKategoriUuid ?? string.Empty;
            // Product code is taken through FirstNonEmpty over the two code fields and the UUID. A
            // new Guid is used only when that gives null.
            var urunKodu = FirstNonEmpty(product.UrunKodu, product.ErpUrunKodu, product.UrunUuid) ?? Guid.NewGuid().ToString();
            // A positive default rate wins, then a positive product rate, and otherwise 0 at
            // binding. With default 10 and product 20, the row gets 10. With no default and
            // product 20, it gets 20. With no default and a product rate of 0 or null, it gets 0.
            var kdvOran = defaultKdvRate is > 0
                ? defaultKdvRate
                : (product.KdvOran is > 0 ? product.KdvOran : null);
            var birimFiyati = product.BirimFiyati ?? 0m;

            await using var command = new MySqlCommand(
                @"INSERT INTO urun (
                    Urun_UUID,
                    Urun_Kodu,
                    Urun_Adi,
                    Urun_Kategori_UUID,
                    Birim_Fiyati,
                    Kdv_Oran,
                    Aciklama,
                    Aktif,
                    Sira,
                    Yazdirilmasin,
                    Alis_Fiyati,
                    Alerjen_Mi,
                    atTime,
                    isDeleted)
                  VALUES (
                    @Urun_UUID,
                    @Urun_Kodu,
                    @Urun_Adi,
                    @Urun_Kategori_UUID,
                    @Birim_Fiyati,
                    @Kdv_Oran,
                    @Aciklama,
                    @Aktif,
                    @Sira,
                    @Yazdirilmasin,
                    @Alis_Fiyati,
                    @Alerjen_Mi,
                    @atTime,
                    @isDeleted)
                  ON DUPLICATE KEY UPDATE
                    Urun_UUID = VALUES(Urun_UUID),
                    Urun_Kodu = VALUES(Urun_Kodu),
                    Urun_Adi = VALUES(Urun_Adi),
                    Urun_Kategori_UUID = VALUES(Urun_Kategori_UUID),
                    Birim_Fiyati = VALUES(Birim_Fiyati),
                    Kdv_Oran = VALUES(Kdv_Oran),
                    Aciklama = VALUES(Aciklama),
                    Aktif = VALUES(Aktif),
                    Sira = VALUES(Sira),
                    Yazdirilmasin = VALUES(Yazdirilmasin),
                    Alis_Fiyati = VALUES(Alis_Fiyati),
                    Alerjen_Mi = VALUES(Alerjen_Mi),
                    atTime = VALUES(atTime),
                    isDeleted = VALUES(isDeleted)",
                connection,
                transaction
            );

            command.Parameters.AddWithValue("@Urun_UUID", productId);
            command.Parameters.AddWithValue("@Urun_Kodu", urunKodu);
            command.Parameters.AddWithValue("@Urun_Adi", product.UrunAdi ?? "Adsiz Urun");
            command.Parameters.AddWithValue("@Urun_Kategori_UUID", kategoriUuid);
            command.Parameters.AddWithValue("@Birim_Fiyati", birimFiyati);
            command.Parameters.AddWithValue("@Kdv_Oran", kdvOran ?? 0m);
            command.Parameters.AddWithValue("@Aciklama", (object?)product.Aciklama ?? DBNull.Value);
            // Aktif, Yazdirilmasin and Alerjen_Mi store 1 only for an exact 1, so a product with
            // no Aktif value is stored inactive.
            command.Parameters.AddWithValue("@Aktif", (product.Aktif ?? 0) == 1 ? 1 : 0);
            command.Parameters.AddWithValue("@Sira", product.Sira ?? 0);
            command.Parameters.AddWithValue("@Yazdirilmasin", (product.Yazdirilmasin ?? 0) == 1 ? 1 : 0);
            command.Parameters.AddWithValue("@Alis_Fiyati", product.AlisFiyati ?? 0m);
            command.Parameters.AddWithValue("@Alerjen_Mi", (product.AlerjenMi ?? 0) == 1 ? 1 : 0);
            command.Parameters.AddWithValue("@atTime", atTime);
            command.Parameters.AddWithValue("@isDeleted", (product.IsDeleted ?? 0) == 1 ? 1 : 0);

            await command.ExecuteNonQueryAsync(cancellationToken);
        }

        // Runs after the loop and updates every urun row. That includes products this snapshot did
        // not contain and products skipped by the timestamp check, so all products end with the
        // default rate.
        if (defaultKdvRate is > 0)
        {
            await using var updateKdvCommand = new MySqlCommand(
                "UPDATE urun SET Kdv_Oran = @kdv",
                connection,
                transaction
            );
            updateKdvCommand.Parameters.AddWithValue("@kdv", defaultKdvRate.Value);
            await updateKdvCommand.ExecuteNonQueryAsync(cancellationToken);
        }
    }

    /// <summary>
    /// Soft-deletes each category the snapshot lists as deleted: it sets isDeleted and moves atTime
    /// to the deletion time. The same timestamp check applies, so a local edit newer than the
    /// deletion survives. A UUID with no local row passes the check, but the UPDATE matches
    /// nothing, so no row is created.
    /// </summary>
    private static async Task MarkDeletedCategoriesAsync(
        MySqlConnection connection,
        MySqlTransaction transaction,
        RemoteSnapshotData snapshot,
        DateTime importedAt,
        CancellationToken cancellationToken
    )
    {
        foreach (var row in snapshot.SilinenKategoriler)
        {
            // Deletion rows are raw JSON, read under either UUID field name, and rows without a
            // usable id are skipped. The time comes from silinme_tarihi, at_time or atTime, and
            // otherwise importedAt.
            var categoryId = ReadJsonString(row, "urun_kategori_uuid", "kategori_uuid");
            if (string.IsNullOrWhiteSpace(categoryId))
            {
                continue;
            }

            var deletedAt = ParseRemoteDateTime(
                ReadJsonString(row, "silinme_tarihi", "at_time", "atTime")
            ) ?? importedAt;

            var shouldApply = await ShouldApplyIncomingRowAsync(
                connection,
                transaction,
                "urun_kategori",
                "Urun_Kategori_UUID",
                categoryId,
                deletedAt,
                cancellationToken
            );

            if (!shouldApply)
            {
                continue;
            }

            await using var command = new MySqlCommand(
                @"UPDATE urun_kategori SET isDeleted = 1, atTime = @atTime WHERE Urun_Kategori_UUID = @Urun_Kategori_UUID",
                connection,
                transaction
            );
            command.Parameters.AddWithValue("@Urun_Kategori_UUID", categoryId);
            command.Parameters.AddWithValue("@atTime", deletedAt);

            await command.ExecuteNonQueryAsync(cancellationToken);
        }
    }

    /// <summary>
    /// Product counterpart of MarkDeletedCategoriesAsync; besides setting isDeleted, it also sets
    /// Aktif to 0.
    /// </summary>
    private static async Task MarkDeletedProductsAsync(
        MySqlConnection connection,
        MySqlTransaction transaction,
        RemoteSnapshotData snapshot,
        DateTime importedAt,
        CancellationToken cancellationToken
    )
    {
        foreach (var row in snapshot.SilinenUrunler)
        {
            var productId = ReadJsonString(row, "urun_uuid", "Urun_UUID");
            if (string.IsNullOrWhiteSpace(productId))
            {
                continue;
            }

            var deletedAt = ParseRemoteDateTime(
                ReadJsonString(row, "silinme_tarihi", "at_time", "atTime")
            ) ?? importedAt;

            var shouldApply = await ShouldApplyIncomingRowAsync(
                connection,
                transaction,
                "urun",
                "Urun_UUID",
                productId,
                deletedAt,
                cancellationToken
            );

            if (!shouldApply)
            {
                continue;
            }

            await using var command = new MySqlCommand(
                @"UPDATE urun SET isDeleted = 1, Aktif = 0, atTime = @atTime WHERE Urun_UUID = @Urun_UUID",
                connection,
                transaction
            );
            command.Parameters.AddWithValue("@Urun_UUID", productId);
            command.Parameters.AddWithValue("@atTime", deletedAt);

            await command.ExecuteNonQueryAsync(cancellationToken);
        }
    }

    /// <summary>
    /// Returns true when the row is absent or its atTime is NULL. Otherwise it returns true when
    /// the incoming time equals or follows the stored one. A tie applies, so importing the same
    /// snapshot again rewrites those rows. Table and column names are interpolated into the SQL
    /// text, and the callers in this file pass fixed literals; only the id is a parameter.
    /// </summary>
    private static async Task<bool> ShouldApplyIncomingRowAsync(
        MySqlConnection connection,
        MySqlTransaction transaction,
        string tableName,
        string idColumn,
        string rowId,
        DateTime incomingAt,
        CancellationToken cancellationToken
    )
    {
        await using var command = new MySqlCommand(
            $"SELECT atTime FROM {tableName} WHERE {idColumn} = @id LIMIT 1",
            connection,
            transaction
        );

        command.Parameters.AddWithValue("@id", rowId);
        var result = await command.ExecuteScalarAsync(cancellationToken);
        if (result is null or DBNull)
        {
            return true;
        }

        // DateTime comparison ignores Kind, so the incoming and stored values are compared as
        // plain clock readings.
        var existingAt = Convert.ToDateTime(result, CultureInfo.InvariantCulture);
        return incomingAt >= existingAt;
    }
}
