/*
 * Static helpers that copy remote JSON rows into local MySQL tables, each row run as an INSERT …
 * ON DUPLICATE KEY UPDATE on the caller's connection and transaction. Each upsert reads fields
 * through ReadJsonString, ReadJsonInt or ReadJsonDecimal, which try snake_case and PascalCase
 * spellings in order. Identifiers pass through NormalizeUuid, and a row is skipped when a required
 * one comes back null. Most upserts also skip rows that HistoricalDataRetentionPolicy rejects
 * against the caller's retention boundary. The Db* helpers turn missing values into DBNull so that
 * absent JSON fields are stored as NULL.
 */
using System.Data.Common;
using System.Globalization;
using System.Text;
using System.Text.Json;
using MySqlConnector;
using RenmeVia.Models;

namespace RenmeVia.Services;

public partial class CatalogSyncService
{
    private static readonly TimeSpan PushDebounceWindow = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan PushRetryWindow = TimeSpan.FromSeconds(1);
    /// <summary>
    /// Lookups ignore case, so "UI_LABEL" matches the "ui_label" entry as well.
    /// </summary>
    private static readonly HashSet<string> RawMirrorExcludedTables = new(StringComparer.OrdinalIgnoreCase)
    {
        "ui_label",
        "ui_label_translation"
    };

    // ─── Stateless Upsert Helpers ────────────────────────────────────────────

    private static async Task UpsertPavoSatislarAsync(
        MySqlConnection connection,
        MySqlTransaction transaction,
        List<JsonElement> rows,
        DateTime retentionBoundary,
        CancellationToken cancellationToken)
    {
        // A null or empty batch does nothing, so callers may pass an absent array without checking
        // it first.
        if (rows == null || rows.Count == 0) return;
        foreach (var e in rows)
        {
            // A row needs both UUIDs after normalization and a non-blank order number; if any is
            // missing, the row is skipped before any SQL runs.
            var siparisUuid = NormalizeUuid(ReadJsonString(e, "siparis_uuid", "Siparis_UUID"));
            var pavoUuid = NormalizeUuid(ReadJsonString(e, "pavo_satis_uuid", "Pavo_Satis_UUID"));
            var orderNo = ReadJsonString(e, "pavo_order_no", "Pavo_OrderNo");
            if (pavoUuid == null || siparisUuid == null || string.IsNullOrWhiteSpace(orderNo)) continue;
            // The retention check uses the update time and falls back to the creation time. When
            // both are missing or unparseable, null goes to the policy and it decides.
            var updatedAt = ParseRemoteDateTime(ReadJsonString(e, "guncelleme_zamani", "Guncelleme_Zamani"));
            var createdAt = ParseRemoteDateTime(ReadJsonString(e, "olusturma_zamani", "Olusturma_Zamani"));
            if (!HistoricalDataRetentionPolicy.ShouldKeepTimestampLocally(updatedAt ?? createdAt, retentionBoundary)) continue;

            // Only MySqlException is caught per row, so one bad row is skipped and the batch goes
            // on. Cancellation and any other exception still end the whole loop.
            try
            {
                // Pavo_Satis_UUID is not in the update list, so a row that already exists under
                // that key has every other column overwritten with the incoming values.
                await using var cmd = new MySqlCommand(@"INSERT INTO pavo_satis (Pavo_Satis_UUID, Siparis_UUID, Pos_UUID, Pavo_OrderNo, Pavo_ID, Pavo_TypeId, Pavo_StatusId, Pavo_IsOffline,
                          Pavo_SaleNumber, Pavo_SaleUid, Pavo_IsInFlightSale, Pavo_CancelRequested, Pavo_IsSuspendedSale, Toplam_Tutar,
                          Odeme_Bilgileri_Json, Son_Hata_Kodu, Son_Hata_Mesaji, Olusturma_Zamani, Guncelleme_Zamani, Iptal_Istek_Zamani, Iptal_Tamamlanma_Zamani)
                      VALUES (@id, @siparis, @pos, @orderNo, @pavoId, @typeId, @statusId, @offline,
                          @saleNumber, @saleUid, @inFlight, @cancelRequested, @suspended, @toplam,
                          @odemeJson, @hataKodu, @hataMesaji, @olusturma, @guncelleme, @iptalIstek, @iptalTamam)
                      ON DUPLICATE KEY UPDATE Siparis_UUID = VALUES(Siparis_UUID), Pos_UUID = VALUES(Pos_UUID), Pavo_OrderNo = VALUES(Pavo_OrderNo),
                          Pavo_ID = VALUES(Pavo_ID), Pavo_TypeId = VALUES(Pavo_TypeId), Pavo_StatusId = VALUES(Pavo_StatusId), Pavo_IsOffline = VALUES(Pavo_IsOffline),
                          Pavo_SaleNumber = VALUES(Pavo_SaleNumber), Pavo_SaleUid = VALUES(Pavo_SaleUid), Pavo_IsInFlightSale = VALUES(Pavo_IsInFlightSale),
                          Pavo_CancelRequested = VALUES(Pavo_CancelRequested), Pavo_IsSuspendedSale = VALUES(Pavo_IsSuspendedSale), Toplam_Tutar = VALUES(Toplam_Tutar),
                          Odeme_Bilgileri_Json = VALUES(Odeme_Bilgileri_Json), Son_Hata_Kodu = VALUES(Son_Hata_Kodu), Son_Hata_Mesaji = VALUES(Son_Hata_Mesaji),
                          Olusturma_Zamani = VALUES(Olusturma_Zamani), Guncelleme_Zamani = VALUES(Guncelleme_Zamani), Iptal_Istek_Zamani = VALUES(Iptal_Istek_Zamani),
                          Iptal_Tamamlanma_Zamani = VALUES(Iptal_Tamamlanma_Zamani)", connection, transaction);
                cmd.Parameters.AddWithValue("@id", pavoUuid);
                cmd.Parameters.AddWithValue("@siparis", siparisUuid);
                // A Pos UUID that normalizes to null or blank is stored as NULL rather than an
                // empty string.
                cmd.Parameters.AddWithValue("@pos", DbString(NormalizeUuid(ReadJsonString(e, "pos_uuid", "Pos_UUID"))));
                cmd.Parameters.AddWithValue("@orderNo", orderNo);
                cmd.Parameters.AddWithValue("@pavoId", DbInt(ReadJsonInt(e, "pavo_id", "Pavo_ID")));
                cmd.Parameters.AddWithValue("@typeId", DbInt(ReadJsonInt(e, "pavo_type_id", "Pavo_TypeId")));
                cmd.Parameters.AddWithValue("@statusId", DbInt(ReadJsonInt(e, "pavo_status_id", "Pavo_StatusId")));
                // Flags are stored as 1 only when the value reads as exactly 1. ReadJsonInt maps
                // true or "true" to 1, and a missing field, false, 0 or 2 all become 0.
                cmd.Parameters.AddWithValue("@offline", (ReadJsonInt(e, "pavo_is_offline", "Pavo_IsOffline") ?? 0) == 1 ? 1 : 0);
                cmd.Parameters.AddWithValue("@saleNumber", DbString(ReadJsonString(e, "pavo_sale_number", "Pavo_SaleNumber")));
                cmd.Parameters.AddWithValue("@saleUid", DbString(ReadJsonString(e, "pavo_sale_uid", "Pavo_SaleUid")));
                cmd.Parameters.AddWithValue("@inFlight", (ReadJsonInt(e, "pavo_is_in_flight_sale", "Pavo_IsInFlightSale") ?? 0) == 1 ? 1 : 0);
                cmd.Parameters.AddWithValue("@cancelRequested", (ReadJsonInt(e, "pavo_cancel_requested", "Pavo_CancelRequested") ?? 0) == 1 ? 1 : 0);
                cmd.Parameters.AddWithValue("@suspended", (ReadJsonInt(e, "pavo_is_suspended_sale", "Pavo_IsSuspendedSale") ?? 0) == 1 ? 1 : 0);
                // A missing total is stored as 0, not NULL, unlike the nullable amounts in
                // UpsertAdisyonOdemelerAsync.
                cmd.Parameters.AddWithValue("@toplam", ReadJsonDecimal(e, "toplam_tutar", "Toplam_Tutar") ?? 0m);
                cmd.Parameters.AddWithValue("@odemeJson", DbString(ReadJsonString(e, "odeme_bilgileri_json", "Odeme_Bilgileri_Json", "Odeme_Bilgileri_JSON")));
                cmd.Parameters.AddWithValue("@hataKodu", DbInt(ReadJsonInt(e, "son_hata_kodu", "Son_Hata_Kodu")));
                cmd.Parameters.AddWithValue("@hataMesaji", DbString(ReadJsonString(e, "son_hata_mesaji", "Son_Hata_Mesaji")));
                // Missing timestamps take the local clock at insert time. A later sync of the same
                // row without timestamps therefore moves both columns forward.
                cmd.Parameters.AddWithValue("@olusturma", createdAt ?? DateTime.Now);
                cmd.Parameters.AddWithValue("@guncelleme", updatedAt ?? DateTime.Now);
                // DbDate parses the text, and a missing or unparseable cancellation time is stored
                // as NULL instead of failing the row.
                cmd.Parameters.AddWithValue("@iptalIstek", DbDate(ReadJsonString(e, "iptal_istek_zamani", "Iptal_Istek_Zamani")));
                cmd.Parameters.AddWithValue("@iptalTamam", DbDate(ReadJsonString(e, "iptal_tamamlanma_zamani", "Iptal_Tamamlanma_Zamani")));
                await cmd.ExecuteNonQueryAsync(cancellationToken);
            }
            catch (MySqlException) { /* Individual row failures should not block the entire batch */ }
        }
    }

    /// <summary>
    /// Upserts sale-detail link rows. The same three-UUID rule and retention filter apply, and a
    /// failing row is skipped the same way as in UpsertPavoSatislarAsync.
    /// </summary>
    private static async Task UpsertPavoSatisDetaylarAsync(
        MySqlConnection connection,
        MySqlTransaction transaction,
        List<JsonElement> rows,
        DateTime retentionBoundary,
        CancellationToken cancellationToken)
    {
        if (rows == null || rows.Count == 0) return;
        foreach (var e in rows)
        {
            var pavoUuid = NormalizeUuid(ReadJsonString(e, "pavo_satis_uuid", "Pavo_Satis_UUID"));
            var siparisUuid = NormalizeUuid(ReadJsonString(e, "siparis_uuid", "Siparis_UUID"));
            var detayUuid = NormalizeUuid(ReadJsonString(e, "siparis_detay_uuid", "Siparis_Detay_UUID"));
            // All three UUIDs are required. The update clause leaves Pavo_Satis_UUID and
            // Siparis_Detay_UUID alone, so those two act as the row's identity.
            if (pavoUuid == null || siparisUuid == null || detayUuid == null) continue;
            var updatedAt = ParseRemoteDateTime(ReadJsonString(e, "guncelleme_zamani", "Guncelleme_Zamani"));
            var createdAt = ParseRemoteDateTime(ReadJsonString(e, "olusturma_zamani", "Olusturma_Zamani"));
            if (!HistoricalDataRetentionPolicy.ShouldKeepTimestampLocally(updatedAt ?? createdAt, retentionBoundary)) continue;

            try
            {
                await using var cmd = new MySqlCommand(@"INSERT INTO pavo_satis_detay (Pavo_Satis_UUID, Siparis_UUID, Siparis_Detay_UUID, Miktar, Olusturma_Zamani, Guncelleme_Zamani)
                                            VALUES (@pavo, @siparis, @detay, @miktar, @olusturma, @guncelleme)
                                            ON DUPLICATE KEY UPDATE Siparis_UUID = VALUES(Siparis_UUID), Miktar = VALUES(Miktar), Olusturma_Zamani = VALUES(Olusturma_Zamani), Guncelleme_Zamani = VALUES(Guncelleme_Zamani)", connection, transaction);
                cmd.Parameters.AddWithValue("@pavo", pavoUuid);
                cmd.Parameters.AddWithValue("@siparis", siparisUuid);
                cmd.Parameters.AddWithValue("@detay", detayUuid);
                // A missing or non-numeric quantity is written as 0.
                cmd.Parameters.AddWithValue("@miktar", ReadJsonDecimal(e, "miktar", "Miktar") ?? 0m);
                cmd.Parameters.AddWithValue("@olusturma", createdAt ?? DateTime.Now);
                cmd.Parameters.AddWithValue("@guncelleme", updatedAt ?? DateTime.Now);
                await cmd.ExecuteNonQueryAsync(cancellationToken);
            }
            catch (MySqlException) { }
        }
    }

    /// <summary>
    /// Same structure as UpsertPavoSatisDetaylarAsync, but keyed by the payment UUID together with
    /// the order-detail UUID.
    /// </summary>
    private static async Task UpsertSiparisOdemeDetaylarAsync(
        MySqlConnection connection,
        MySqlTransaction transaction,
        List<JsonElement> rows,
        DateTime retentionBoundary,
        CancellationToken cancellationToken)
    {
        if (rows == null || rows.Count == 0) return;
        foreach (var e in rows)
        {
            var odemeUuid = NormalizeUuid(ReadJsonString(e, "siparis_odeme_uuid", "Siparis_Odeme_UUID"));
            var siparisUuid = NormalizeUuid(ReadJsonString(e, "siparis_uuid", "Siparis_UUID"));
            var detayUuid = NormalizeUuid(ReadJsonString(e, "siparis_detay_uuid", "Siparis_Detay_UUID"));
            // A row with any of the three UUIDs missing is dropped silently, with no logging.
            if (odemeUuid == null || siparisUuid == null || detayUuid == null) continue;
            var updatedAt = ParseRemoteDateTime(ReadJsonString(e, "guncelleme_zamani", "Guncelleme_Zamani"));
            var createdAt = ParseRemoteDateTime(ReadJsonString(e, "olusturma_zamani", "Olusturma_Zamani"));
            if (!HistoricalDataRetentionPolicy.ShouldKeepTimestampLocally(updatedAt ?? createdAt, retentionBoundary)) continue;

            try
            {
                await using var cmd = new MySqlCommand(@"INSERT INTO siparis_odeme_detay (Siparis_Odeme_UUID, Siparis_UUID, Siparis_Detay_UUID, Miktar, Olusturma_Zamani, Guncelleme_Zamani)
                                            VALUES (@odeme, @siparis, @detay, @miktar, @olusturma, @guncelleme)
                                            ON DUPLICATE KEY UPDATE Siparis_UUID = VALUES(Siparis_UUID), Miktar = VALUES(Miktar), Olusturma_Zamani = VALUES(Olusturma_Zamani), Guncelleme_Zamani = VALUES(Guncelleme_Zamani)", connection, transaction);
                cmd.Parameters.AddWithValue("@odeme", odemeUuid);
                cmd.Parameters.AddWithValue("@siparis", siparisUuid);
                cmd.Parameters.AddWithValue("@detay", detayUuid);
                cmd.Parameters.AddWithValue("@miktar", ReadJsonDecimal(e, "miktar", "Miktar") ?? 0m);
                cmd.Parameters.AddWithValue("@olusturma", createdAt ?? DateTime.Now);
                cmd.Parameters.AddWithValue("@guncelleme", updatedAt ?? DateTime.Now);
                await cmd.ExecuteNonQueryAsync(cancellationToken);
            }
            catch (MySqlException) { }
        }
    }

    /// <summary>
    /// Upserts invoice customers. There is no retention filter and no per-row catch, so a
    /// MySqlException here leaves the loop and reaches the caller.
    /// </summary>
    private static async Task UpsertAdisyonFaturaMusterileriAsync(
        MySqlConnection connection,
        MySqlTransaction transaction,
        List<JsonElement> rows,
        CancellationToken cancellationToken)
    {
        if (rows == null || rows.Count == 0) return;
        foreach (var e in rows)
        {
            var uuid = NormalizeUuid(ReadJsonString(e, "fatura_musteri_uuid", "Fatura_Musteri_UUID"));
            // The customer UUID is the only required field; every other field has a default or
            // becomes NULL.
            if (uuid == null) continue;

            // Neither the numeric ID nor the UUID is in the update list, so an existing customer
            // keeps both and only its descriptive fields and timestamps change.
            await using var cmd = new MySqlCommand(@"INSERT INTO adisyon_fatura_musteri (Adisyon_Fatura_Musteri_ID, Fatura_Musteri_UUID, Musteri_Tipi, Unvan, Vergi_Dairesi, Vergi_No, Telefon, Eposta, Adres, Ilce, Il, Ulke, Olusturma_Zamani, Guncelleme_Zamani)
                                    VALUES (@id, @uuid, @tip, @unvan, @vd, @vno, @telefon, @eposta, @adres, @ilce, @il, @ulke, @olusturma, @guncelleme)
                  ON DUPLICATE KEY UPDATE Musteri_Tipi = VALUES(Musteri_Tipi), Unvan = VALUES(Unvan), Vergi_Dairesi = VALUES(Vergi_Dairesi), Vergi_No = VALUES(Vergi_No),
                                            Telefon = VALUES(Telefon), Eposta = VALUES(Eposta), Adres = VALUES(Adres), Ilce = VALUES(Ilce), Il = VALUES(Il), Ulke = VALUES(Ulke),
                                            Olusturma_Zamani = VALUES(Olusturma_Zamani), Guncelleme_Zamani = VALUES(Guncelleme_Zamani)", connection, transaction);
            // A missing numeric ID is sent as NULL; the database then decides what to store.
            cmd.Parameters.AddWithValue("@id", DbInt(ReadJsonInt(e, "adisyon_fatura_musteri_id", "Adisyon_Fatura_Musteri_ID")));
            cmd.Parameters.AddWithValue("@uuid", uuid);
            // Required-looking text columns get fallbacks: "legal" for the type and empty strings
            // for title, tax office and tax number. Optional contact fields become NULL when
            // blank.
            cmd.Parameters.AddWithValue("@tip", ReadJsonString(e, "musteri_tipi", "Musteri_Tipi") ?? "legal");
            cmd.Parameters.AddWithValue("@unvan", ReadJsonString(e, "unvan", "Unvan") ?? string.Empty);
            cmd.Parameters.AddWithValue("@vd", ReadJsonString(e, "vergi_dairesi", "Vergi_Dairesi") ?? string.Empty);
            cmd.Parameters.AddWithValue("@vno", ReadJsonString(e, "vergi_no", "Vergi_No") ?? string.Empty);
            cmd.Parameters.AddWithValue("@telefon", DbString(ReadJsonString(e, "telefon", "Telefon")));
            cmd.Parameters.AddWithValue("@eposta", DbString(ReadJsonString(e, "eposta", "Eposta")));
            cmd.Parameters.AddWithValue("@adres", DbString(ReadJsonString(e, "adres", "Adres")));
            cmd.Parameters.AddWithValue("@ilce", DbString(ReadJsonString(e, "ilce", "Ilce")));
            // The province may also come under "sehir" or "Sehir", which are tried only after "il"
            // and "Il" are missing or blank.
            cmd.Parameters.AddWithValue("@il", DbString(ReadJsonString(e, "il", "Il", "sehir", "Sehir")));
            cmd.Parameters.AddWithValue("@ulke", ReadJsonString(e, "ulke", "Ulke") ?? "Turkiye");
            cmd.Parameters.AddWithValue("@olusturma", ParseRemoteDateTime(ReadJsonString(e, "olusturma_zamani", "Olusturma_Zamani")) ?? DateTime.Now);
            cmd.Parameters.AddWithValue("@guncelleme", ParseRemoteDateTime(ReadJsonString(e, "guncelleme_zamani", "Guncelleme_Zamani")) ?? DateTime.Now);
            await cmd.ExecuteNonQueryAsync(cancellationToken);
        }
    }

    /// <summary>
    /// Upserts table payment rows, keyed in the JSON only by a non-blank table number. Like the
    /// invoice customer upsert, it has no per-row catch.
    /// </summary>
    private static async Task UpsertAdisyonOdemelerAsync(
        MySqlConnection connection,
        MySqlTransaction transaction,
        List<JsonElement> rows,
        DateTime retentionBoundary,
        CancellationToken cancellationToken)
    {
        if (rows == null || rows.Count == 0) return;
        foreach (var e in rows)
        {
            var masaNo = ReadJsonString(e, "masa_no", "Masa_No");
            if (string.IsNullOrWhiteSpace(masaNo)) continue;
            var paymentTime = ParseRemoteDateTime(ReadJsonString(e, "odeme_zamani", "Odeme_Zamani"));
            // The retention check looks only at the payment time. A row with no parseable payment
            // time is kept or dropped by the policy's handling of null, and if kept it is stored
            // with the current local time.
            if (!HistoricalDataRetentionPolicy.ShouldKeepTimestampLocally(paymentTime, retentionBoundary)) continue;

            // Adisyon_Odeme_ID is absent from the update list, so on a duplicate key the existing
            // ID stays and every other column is replaced.
            await using var cmd = new MySqlCommand(@"INSERT INTO adisyon_odeme (Adisyon_Odeme_ID, Masa_No, Odeme_Zamani, Adisyon_Tutari, Odeme_Tutari, Indirim_Tutari, Adisyon_Gun_Sonu_ID,
                      Odeme_UUID, Pavo_ID, Pavo_TypeId, Pavo_StatusId, Pavo_IsOffline, Pavo_OrderNo, Pavo_SaleNumber, Pavo_SaleUid,
                      Pavo_IsInFlightSale, Pavo_CancelRequested, Pavo_IsSuspendedSale, Pos_Adisyon_Siparis_IDs, Pos_ID, Adiyon_Fatura_Musteri_ID)
                  VALUES (@id, @masa, @zaman, @adisyonTutari, @odemeTutari, @indirimTutari, @gunSonu,
                      @uuid, @pavoId, @typeId, @statusId, @offline, @orderNo, @saleNumber, @saleUid,
                      @inFlight, @cancelRequested, @suspended, @siparisIds, @posId, @faturaMusteri)
                  ON DUPLICATE KEY UPDATE Masa_No = VALUES(Masa_No), Odeme_Zamani = VALUES(Odeme_Zamani), Adisyon_Tutari = VALUES(Adisyon_Tutari),
                      Odeme_Tutari = VALUES(Odeme_Tutari), Indirim_Tutari = VALUES(Indirim_Tutari), Adisyon_Gun_Sonu_ID = VALUES(Adisyon_Gun_Sonu_ID),
                      Odeme_UUID = VALUES(Odeme_UUID), Pavo_ID = VALUES(Pavo_ID), Pavo_TypeId = VALUES(Pavo_TypeId), Pavo_StatusId = VALUES(Pavo_StatusId),
                      Pavo_IsOffline = VALUES(Pavo_IsOffline), Pavo_OrderNo = VALUES(Pavo_OrderNo), Pavo_SaleNumber = VALUES(Pavo_SaleNumber), Pavo_SaleUid = VALUES(Pavo_SaleUid),
                      Pavo_IsInFlightSale = VALUES(Pavo_IsInFlightSale), Pavo_CancelRequested = VALUES(Pavo_CancelRequested), Pavo_IsSuspendedSale = VALUES(Pavo_IsSuspendedSale),
                      Pos_Adisyon_Siparis_IDs = VALUES(Pos_Adisyon_Siparis_IDs), Pos_ID = VALUES(Pos_ID), Adiyon_Fatura_Musteri_ID = VALUES(Adiyon_Fatura_Musteri_ID)", connection, transaction);
            cmd.Parameters.AddWithValue("@id", DbInt(ReadJsonInt(e, "adisyon_odeme_id", "Adisyon_Odeme_ID")));
            cmd.Parameters.AddWithValue("@masa", masaNo);
            cmd.Parameters.AddWithValue("@zaman", paymentTime ?? DateTime.Now);
            // Unlike the sale total in UpsertPavoSatislarAsync, missing amounts here are stored as
            // NULL, not 0.
            cmd.Parameters.AddWithValue("@adisyonTutari", DbDecimal(ReadJsonDecimal(e, "adisyon_tutari", "Adisyon_Tutari")));
            cmd.Parameters.AddWithValue("@odemeTutari", DbDecimal(ReadJsonDecimal(e, "odeme_tutari", "Odeme_Tutari")));
            cmd.Parameters.AddWithValue("@indirimTutari", DbDecimal(ReadJsonDecimal(e, "indirim_tutari", "Indirim_Tutari")));
            cmd.Parameters.AddWithValue("@gunSonu", DbInt(ReadJsonInt(e, "adisyon_gun_sonu_id", "Adisyon_Gun_Sonu_ID")));
            // The payment UUID is optional for this table; if it normalizes to null or blank, it
            // is stored as NULL.
            cmd.Parameters.AddWithValue("@uuid", DbString(NormalizeUuid(ReadJsonString(e, "odeme_uuid", "Odeme_UUID"))));
            cmd.Parameters.AddWithValue("@pavoId", DbInt(ReadJsonInt(e, "pavo_id", "Pavo_ID")));
            cmd.Parameters.AddWithValue("@typeId", DbInt(ReadJsonInt(e, "pavo_type_id", "Pavo_TypeId")));
            cmd.Parameters.AddWithValue("@statusId", DbInt(ReadJsonInt(e, "pavo_status_id", "Pavo_StatusId")));
            cmd.Parameters.AddWithValue("@offline", (ReadJsonInt(e, "pavo_is_offline", "Pavo_IsOffline") ?? 0) == 1 ? 1 : 0);
            cmd.Parameters.AddWithValue("@orderNo", DbString(ReadJsonString(e, "pavo_order_no", "Pavo_OrderNo")));
            cmd.Parameters.AddWithValue("@saleNumber", DbString(ReadJsonString(e, "pavo_sale_number", "Pavo_SaleNumber")));
            cmd.Parameters.AddWithValue("@saleUid", DbString(ReadJsonString(e, "pavo_sale_uid", "Pavo_SaleUid")));
            cmd.Parameters.AddWithValue("@inFlight", (ReadJsonInt(e, "pavo_is_in_flight_sale", "Pavo_IsInFlightSale") ?? 0) == 1 ? 1 : 0);
            cmd.Parameters.AddWithValue("@cancelRequested", (ReadJsonInt(e, "pavo_cancel_requested", "Pavo_CancelRequested") ?? 0) == 1 ? 1 : 0);
            cmd.Parameters.AddWithValue("@suspended", (ReadJsonInt(e, "pavo_is_suspended_sale", "Pavo_IsSuspendedSale") ?? 0) == 1 ? 1 : 0);
            cmd.Parameters.AddWithValue("@siparisIds", DbString(ReadJsonString(e, "pos_adisyon_siparis_ids", "Pos_Adisyon_Siparis_IDs")));
            cmd.Parameters.AddWithValue("@posId", DbInt(ReadJsonInt(e, "pos_id", "Pos_ID")));
            // The JSON names and the column name are read with this exact spelling, so the
            // incoming fields must match it for the value to arrive.
            cmd.Parameters.AddWithValue("@faturaMusteri", DbInt(ReadJsonInt(e, "adiyon_fatura_musteri_id", "Adiyon_Fatura_Musteri_ID")));
            await cmd.ExecuteNonQueryAsync(cancellationToken);
        }
    }

    // ─── Stateless Utility Helpers ───────────────────────────────────────────

    private static object DbString(string? value) => string.IsNullOrWhiteSpace(value) ? DBNull.Value : value;
    /// <summary>
    /// Null maps to DBNull, so AddWithValue sends SQL NULL instead of failing on a null reference.
    /// </summary>
    private static object DbInt(int? value) => value.HasValue ? value.Value : DBNull.Value;
    private static object DbDecimal(decimal? value) => value.HasValue ? value.Value : DBNull.Value;
    /// <summary>
    /// Parses through ParseRemoteDateTime; both blank and malformed text become DBNull.
    /// </summary>
    private static object DbDate(string? value) => ParseRemoteDateTime(value) is { } dt ? dt : DBNull.Value;

    /// <summary>
    /// Parses with the invariant culture. Text without an offset is taken as local time, and text
    /// with an offset or a trailing Z is converted to local time. Blank or unparseable text gives
    /// null, not an exception.
    /// </summary>
    private static DateTime? ParseRemoteDateTime(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null
        : DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var dt) ? dt
        : null;

    /// <summary>
    /// Returns the first property that yields usable text, parsed as a local DateTime, or null.
    /// </summary>
    private static DateTime? ReadJsonDateTime(JsonElement element, params string[] propertyNames) =>
        ParseRemoteDateTime(ReadJsonString(element, propertyNames));

    /// <summary>
    /// Tries the names in the order given and returns the first usable value, so the first spelling
    /// listed wins when several are present.
    /// </summary>
    private static string? ReadJsonString(JsonElement element, params string[] propertyNames)
    {
        foreach (var n in propertyNames)
        {
            if (!element.TryGetProperty(n, out var v)) continue;
            // A blank string does not end the search; the next name is tried, so {"unvan":"
            // ","Unvan":"X"} yields "X".
            if (v.ValueKind == JsonValueKind.String) { var s = v.GetString(); if (!string.IsNullOrWhiteSpace(s)) return s; }
            // Numbers and booleans come back as their text form, so a numeric order number still
            // reads as a string. Null, object and array values are skipped.
            if (v.ValueKind is JsonValueKind.Number or JsonValueKind.True or JsonValueKind.False) return v.ToString();
        }
        return null;
    }

    /// <summary>
    /// Converts the first property that can be read as an int. A property that cannot be converted
    /// does not stop the search for the next name.
    /// </summary>
    private static int? ReadJsonInt(JsonElement element, params string[] propertyNames)
    {
        foreach (var n in propertyNames)
        {
            if (!element.TryGetProperty(n, out var v)) continue;
            // A number outside Int32 or with a fraction, such as 3.5 or 3000000000, fails
            // TryGetInt32. It is then neither bool nor string, so the next name is tried.
            if (v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var i)) return i;
            if (v.ValueKind == JsonValueKind.True) return 1;
            if (v.ValueKind == JsonValueKind.False) return 0;
            if (v.ValueKind == JsonValueKind.String)
            {
                var t = v.GetString();
                // NumberStyles.Any with the invariant culture accepts signs, spaces and thousands
                // separators, so "1,234" parses to 1234.
                if (int.TryParse(t, NumberStyles.Any, CultureInfo.InvariantCulture, out var parsed)) return parsed;
                // "true" or "False" in any casing maps to 1 or 0. This is how string flags reach
                // the `== 1` checks in the upserts.
                if (bool.TryParse(t, out var b)) return b ? 1 : 0;
            }
        }
        return null;
    }

    /// <summary>
    /// Reads the first property that holds a decimal, either as a JSON number or as a numeric
    /// string. Booleans are not accepted here.
    /// </summary>
    private static decimal? ReadJsonDecimal(JsonElement element, params string[] propertyNames)
    {
        foreach (var n in propertyNames)
        {
            if (!element.TryGetProperty(n, out var v)) continue;
            if (v.ValueKind == JsonValueKind.Number && v.TryGetDecimal(out var d)) return d;
            // The invariant culture treats a comma as a thousands separator, so "12.50" gives
            // 12.50 while "12,50" gives 1250.
            if (v.ValueKind == JsonValueKind.String && decimal.TryParse(v.GetString(), NumberStyles.Any, CultureInfo.InvariantCulture, out var pd)) return pd;
        }
        return null;
    }

    /// <summary>
    /// Normalizes a color to the "#RRGGBB" form in upper case, or returns null.
    /// </summary>
    private static string? NormalizeHexColorStatic(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        var t = value.Trim();
        if (!t.StartsWith('#')) t = "#" + t;
        // Only the length is checked after the '#' is added. "ff8800" becomes "#FF8800", while the
        // three-digit "fa0" becomes "#fa0", has length 4 and returns null. The characters are not
        // checked to be hex digits.
        return t.Length is 7 ? t.ToUpperInvariant() : null;
    }
}
