/*
 * Serves the program settings table over HTTP. GET returns every row, newest first. PUT merges the
 * request body over the most recent row and saves it. Update reads the latest row with
 * ReadLatestAsync, combines it with the body in MergeProgram, then either inserts a first row
 * through InsertAsync or updates that latest row by its ID. Several fields pass through
 * ProgramModel normalizers both when read and when written, so stored and returned values follow
 * the same rules.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using MySqlConnector;
using RenmeVia.Data;
using RenmeVia.Models;
using RenmeVia.Security;

namespace RenmeVia.Controllers;

/// <summary>
/// Every action requires an authenticated caller, plus whatever the RequiresPermission filter
/// enforces for "program".
/// </summary>
[Authorize]
[ApiController]
[Route("api/[controller]")]
[RequiresPermission("program")]
public class ProgramController : ControllerBase
{
    /// <summary>
    /// Lists all rows with the same ordering ReadLatestAsync uses, so the first item is the row
    /// that a PUT would modify. An empty table gives an empty list.
    /// </summary>
    [HttpGet]
    public async Task<ActionResult<List<ProgramModel>>> GetAll()
    {
        var list = new List<ProgramModel>();
        using var conn = DatabaseHelper.GetConnection();
        await conn.OpenAsync();

        // Ties on atTime are broken by the higher ID, so the order is fixed even when two rows
        // share a timestamp.
        using var cmd = new MySqlCommand(
            "SELECT ID, Program_UUID, Firma_Adi, Telefon, Adres, Il, Ilce, Dil_Kodu, Doviz, Offline_Odeme_Yanitinda_Oto_Kapat, Masa_Cift_Tiklama_Eylemi, Sanal_Masa_Temizleme_Saati, SelfQr_Siparis_Dogrudan_Yazdir, Musteri_Butonu_Goster, Masa_Tutar_Goster, Masa_Bekleme_Uyari_Dakika, Masa_Bekleme_Uyari_Renk, atTime\r\nFROM program\r\nORDER BY atTime DESC, ID DESC",
            conn);
        // Unlike ReadLatestAsync, Dil_Kodu is returned as stored, without NormalizeLanguageCode.
        // Sanal_Masa_Temizleme_Saati is read with GetValue, so its normalizer receives the raw
        // column object rather than a typed value.
        using var reader = await cmd.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            list.Add(new ProgramModel
            {
                ID = reader.GetInt32("ID"),
                Program_UUID = reader.GetString("Program_UUID"),
                Firma_Adi = reader.GetString("Firma_Adi"),
                Telefon = reader.GetString("Telefon"),
                Adres = reader.GetString("Adres"),
                Il = reader.GetString("Il"),
                Ilce = reader.GetString("Ilce"),
                Dil_Kodu = reader.GetString("Dil_Kodu"),
                Doviz = reader.GetString("Doviz"),
                Offline_Odeme_Yanitinda_Oto_Kapat = reader.GetBoolean("Offline_Odeme_Yanitinda_Oto_Kapat"),
                Masa_Cift_Tiklama_Eylemi = ProgramModel.NormalizeMasaCiftTiklamaEylemi(reader.GetString("Masa_Cift_Tiklama_Eylemi")),
                Sanal_Masa_Temizleme_Saati = ProgramModel.NormalizeSanalMasaTemizlemeSaati(reader.GetValue(reader.GetOrdinal("Sanal_Masa_Temizleme_Saati"))),
                SelfQr_Siparis_Dogrudan_Yazdir = reader.GetBoolean("SelfQr_Siparis_Dogrudan_Yazdir"),
                Musteri_Butonu_Goster = reader.GetBoolean("Musteri_Butonu_Goster"),
                Masa_Tutar_Goster = reader.GetBoolean("Masa_Tutar_Goster"),
                Masa_Bekleme_Uyari_Dakika = ProgramModel.NormalizeMasaBeklemeUyariDakika(reader.GetInt32("Masa_Bekleme_Uyari_Dakika")),
                Masa_Bekleme_Uyari_Renk = ProgramModel.NormalizeMasaBeklemeUyariRenk(reader.GetString("Masa_Bekleme_Uyari_Renk")),
                atTime = reader.GetDateTime("atTime")
            });
        }

        // The result is 200 with the list, even when the list is empty.
        return Ok(list);
    }

    /// <summary>
    /// The body may be null. In that case every field comes from the stored row or from a default,
    /// and only atTime changes.
    /// </summary>
    [HttpPut]
    public async Task<ActionResult<ProgramModel>> Update([FromBody] ProgramModel? body)
    {
        using var conn = DatabaseHelper.GetConnection();
        await conn.OpenAsync();

        // The stored row is read first so that any field the body leaves out keeps its current
        // value.
        var existing = await ReadLatestAsync(conn);
        var model = MergeProgram(body, existing);

        // The table is empty, so a first row is created. Program_UUID is taken from the body if
        // one was given, otherwise a new GUID is generated.
        if (existing == null)
        {
            model.Program_UUID = string.IsNullOrWhiteSpace(model.Program_UUID)
                ? Guid.NewGuid().ToString()
                : model.Program_UUID.Trim();
            // InsertAsync writes the generated ID back into model, so the response carries it.
            await InsertAsync(conn, model);
            return Ok(model);
        }

        // Only the row found by ReadLatestAsync is changed. Program_UUID is not in the SET list,
        // so it stays fixed once the row exists.
        await using var cmd = new MySqlCommand(@"UPDATE program
SET Firma_Adi = @firmaAdi,
    Telefon = @telefon,
    Adres = @adres,
    Il = @il,
    Ilce = @ilce,
    Dil_Kodu = @dilKodu,
    Doviz = @doviz,
    Offline_Odeme_Yanitinda_Oto_Kapat = @offlineAutoClose,
    Masa_Cift_Tiklama_Eylemi = @masaCiftTiklamaEylemi,
    Sanal_Masa_Temizleme_Saati = @sanalMasaTemizlemeSaati,
    SelfQr_Siparis_Dogrudan_Yazdir = @selfQrSiparisDogrudanYazdir,
    Musteri_Butonu_Goster = @musteriButonuGoster,
    Masa_Tutar_Goster = @masaTutarGoster,
    Masa_Bekleme_Uyari_Dakika = @masaBeklemeUyariDakika,
    Masa_Bekleme_Uyari_Renk = @masaBeklemeUyariRenk,
    atTime = @atTime
WHERE ID = @id;", conn);
        // The stored ID is used, not the one in the body, so the body cannot send the update to a
        // different row.
        cmd.Parameters.AddWithValue("@id", existing.ID);
        cmd.Parameters.AddWithValue("@firmaAdi", model.Firma_Adi);
        cmd.Parameters.AddWithValue("@telefon", model.Telefon);
        cmd.Parameters.AddWithValue("@adres", model.Adres);
        cmd.Parameters.AddWithValue("@il", model.Il);
        cmd.Parameters.AddWithValue("@ilce", model.Ilce);
        cmd.Parameters.AddWithValue("@dilKodu", model.Dil_Kodu);
        cmd.Parameters.AddWithValue("@doviz", model.Doviz);
        cmd.Parameters.AddWithValue("@offlineAutoClose", model.Offline_Odeme_Yanitinda_Oto_Kapat);
        cmd.Parameters.AddWithValue("@masaCiftTiklamaEylemi", model.Masa_Cift_Tiklama_Eylemi);
        cmd.Parameters.AddWithValue("@sanalMasaTemizlemeSaati", model.Sanal_Masa_Temizleme_Saati);
        cmd.Parameters.AddWithValue("@selfQrSiparisDogrudanYazdir", model.SelfQr_Siparis_Dogrudan_Yazdir);
        cmd.Parameters.AddWithValue("@musteriButonuGoster", model.Musteri_Butonu_Goster);
        cmd.Parameters.AddWithValue("@masaTutarGoster", model.Masa_Tutar_Goster);
        cmd.Parameters.AddWithValue("@masaBeklemeUyariDakika", model.Masa_Bekleme_Uyari_Dakika);
        cmd.Parameters.AddWithValue("@masaBeklemeUyariRenk", model.Masa_Bekleme_Uyari_Renk);
        // atTime comes from MergeProgram as the current time, which keeps this row first under
        // ORDER BY atTime DESC on later reads.
        cmd.Parameters.AddWithValue("@atTime", model.atTime);
        await cmd.ExecuteNonQueryAsync();

        // The UPDATE ignored the body's ID and UUID, so the stored ones are copied back to make
        // the response match the database.
        model.ID = existing.ID;
        model.Program_UUID = existing.Program_UUID;

        return Ok(model);
    }

    /// <summary>
    /// Builds the model to save, taking each field from the body first, then the stored row, then a
    /// default. Text fields go through NormalizeText, so a blank body value counts as missing. For
    /// example, Firma_Adi "  " with stored "Cafe" gives "Cafe". Other fields use ?? chains, so any
    /// non-null body value wins.
    /// </summary>
    private static ProgramModel MergeProgram(ProgramModel? body, ProgramModel? existing)
    {
        return new ProgramModel
        {
            ID = existing?.ID ?? body?.ID ?? 0,
            Program_UUID = NormalizeText(body?.Program_UUID, existing?.Program_UUID),
            Firma_Adi = NormalizeText(body?.Firma_Adi, existing?.Firma_Adi),
            Telefon = NormalizeText(body?.Telefon, existing?.Telefon),
            Adres = NormalizeText(body?.Adres, existing?.Adres),
            Il = NormalizeText(body?.Il, existing?.Il),
            Ilce = NormalizeText(body?.Ilce, existing?.Ilce),
            Dil_Kodu = ProgramModel.NormalizeLanguageCode(body?.Dil_Kodu ?? existing?.Dil_Kodu, "TR"),
            Doviz = NormalizeText(body?.Doviz, existing?.Doviz, "TRY"),
            Offline_Odeme_Yanitinda_Oto_Kapat = body?.Offline_Odeme_Yanitinda_Oto_Kapat ?? existing?.Offline_Odeme_Yanitinda_Oto_Kapat ?? true,
            Masa_Cift_Tiklama_Eylemi = ProgramModel.NormalizeMasaCiftTiklamaEylemi(body?.Masa_Cift_Tiklama_Eylemi ?? existing?.Masa_Cift_Tiklama_Eylemi),
            Sanal_Masa_Temizleme_Saati = ProgramModel.NormalizeSanalMasaTemizlemeSaati(
                body?.Sanal_Masa_Temizleme_Saati ?? existing?.Sanal_Masa_Temizleme_Saati),
            SelfQr_Siparis_Dogrudan_Yazdir = body?.SelfQr_Siparis_Dogrudan_Yazdir ?? existing?.SelfQr_Siparis_Dogrudan_Yazdir ?? false,
            Musteri_Butonu_Goster = body?.Musteri_Butonu_Goster ?? existing?.Musteri_Butonu_Goster ?? true,
            Masa_Tutar_Goster = body?.Masa_Tutar_Goster ?? existing?.Masa_Tutar_Goster ?? true,
            Masa_Bekleme_Uyari_Dakika = ProgramModel.NormalizeMasaBeklemeUyariDakika(
                body?.Masa_Bekleme_Uyari_Dakika ?? existing?.Masa_Bekleme_Uyari_Dakika ?? ProgramModel.DefaultMasaBeklemeUyariDakika),
            Masa_Bekleme_Uyari_Renk = ProgramModel.NormalizeMasaBeklemeUyariRenk(
                body?.Masa_Bekleme_Uyari_Renk ?? existing?.Masa_Bekleme_Uyari_Renk),
            atTime = DateTime.Now
        };
    }

    /// <summary>
    /// Returns the first non-blank input, trimmed. For example, (" Ankara ", "Izmir") gives
    /// "Ankara", ("", "Izmir ") gives "Izmir", and (null, " ") gives defaultValue, which is an
    /// empty string unless the caller passes one.
    /// </summary>
    private static string NormalizeText(string? value, string? fallback, string defaultValue = "")
    {
        if (!string.IsNullOrWhiteSpace(value))
        {
            return value.Trim();
        }

        if (!string.IsNullOrWhiteSpace(fallback))
        {
            return fallback.Trim();
        }

        return defaultValue;
    }

    /// <summary>
    /// Returns the newest row by atTime, then ID, or null when the table is empty. The reader is
    /// disposed when this method returns, which frees the connection for the UPDATE or INSERT that
    /// Update runs next on the same connection.
    /// </summary>
    private static async Task<ProgramModel?> ReadLatestAsync(MySqlConnection conn)
    {
        await using var cmd = new MySqlCommand(
            "SELECT ID, Program_UUID, Firma_Adi, Telefon, Adres, Il, Ilce, Dil_Kodu, Doviz, Offline_Odeme_Yanitinda_Oto_Kapat, Masa_Cift_Tiklama_Eylemi, Sanal_Masa_Temizleme_Saati, SelfQr_Siparis_Dogrudan_Yazdir, Musteri_Butonu_Goster, Masa_Tutar_Goster, Masa_Bekleme_Uyari_Dakika, Masa_Bekleme_Uyari_Renk, atTime\r\nFROM program\r\nORDER BY atTime DESC, ID DESC\r\nLIMIT 1;",
            conn);

        await using var reader = await cmd.ExecuteReaderAsync();
        if (!await reader.ReadAsync()) return null;

        // Dil_Kodu is normalized here with "TR" as the fallback, so the stored row merged in
        // Update already has a normalized language code.
        return new ProgramModel
        {
            ID = reader.GetInt32("ID"),
            Program_UUID = reader.GetString("Program_UUID"),
            Firma_Adi = reader.GetString("Firma_Adi"),
            Telefon = reader.GetString("Telefon"),
            Adres = reader.GetString("Adres"),
            Il = reader.GetString("Il"),
            Ilce = reader.GetString("Ilce"),
            Dil_Kodu = ProgramModel.NormalizeLanguageCode(reader.GetString("Dil_Kodu"), "TR"),
            Doviz = reader.GetString("Doviz"),
            Offline_Odeme_Yanitinda_Oto_Kapat = reader.GetBoolean("Offline_Odeme_Yanitinda_Oto_Kapat"),
            Masa_Cift_Tiklama_Eylemi = ProgramModel.NormalizeMasaCiftTiklamaEylemi(reader.GetString("Masa_Cift_Tiklama_Eylemi")),
            Sanal_Masa_Temizleme_Saati = ProgramModel.NormalizeSanalMasaTemizlemeSaati(reader.GetValue(reader.GetOrdinal("Sanal_Masa_Temizleme_Saati"))),
            SelfQr_Siparis_Dogrudan_Yazdir = reader.GetBoolean("SelfQr_Siparis_Dogrudan_Yazdir"),
            Musteri_Butonu_Goster = reader.GetBoolean("Musteri_Butonu_Goster"),
            Masa_Tutar_Goster = reader.GetBoolean("Masa_Tutar_Goster"),
            Masa_Bekleme_Uyari_Dakika = ProgramModel.NormalizeMasaBeklemeUyariDakika(reader.GetInt32("Masa_Bekleme_Uyari_Dakika")),
            Masa_Bekleme_Uyari_Renk = ProgramModel.NormalizeMasaBeklemeUyariRenk(reader.GetString("Masa_Bekleme_Uyari_Renk")),
            atTime = reader.GetDateTime("atTime")
        };
    }

    /// <summary>
    /// Inserts the model and sets its ID in place. The caller returns the same instance, so the new
    /// ID reaches the response.
    /// </summary>
    private static async Task InsertAsync(MySqlConnection conn, ProgramModel model)
    {
        // The INSERT and SELECT LAST_INSERT_ID() run as one batch on the same connection, so the
        // id read back belongs to this insert.
        await using var cmd = new MySqlCommand(@"INSERT INTO program
(Program_UUID, Firma_Adi, Telefon, Adres, Il, Ilce, Dil_Kodu, Doviz, Offline_Odeme_Yanitinda_Oto_Kapat, Masa_Cift_Tiklama_Eylemi, Sanal_Masa_Temizleme_Saati, SelfQr_Siparis_Dogrudan_Yazdir, Musteri_Butonu_Goster, Masa_Tutar_Goster, Masa_Bekleme_Uyari_Dakika, Masa_Bekleme_Uyari_Renk, atTime)
VALUES
(@programUuid, @firmaAdi, @telefon, @adres, @il, @ilce, @dilKodu, @doviz, @offlineAutoClose, @masaCiftTiklamaEylemi, @sanalMasaTemizlemeSaati, @selfQrSiparisDogrudanYazdir, @musteriButonuGoster, @masaTutarGoster, @masaBeklemeUyariDakika, @masaBeklemeUyariRenk, @atTime);
SELECT LAST_INSERT_ID();",
            conn);
        cmd.Parameters.AddWithValue("@programUuid", model.Program_UUID);
        cmd.Parameters.AddWithValue("@firmaAdi", model.Firma_Adi);
        cmd.Parameters.AddWithValue("@telefon", model.Telefon);
        cmd.Parameters.AddWithValue("@adres", model.Adres);
        cmd.Parameters.AddWithValue("@il", model.Il);
        cmd.Parameters.AddWithValue("@ilce", model.Ilce);
        cmd.Parameters.AddWithValue("@dilKodu", model.Dil_Kodu);
        cmd.Parameters.AddWithValue("@doviz", model.Doviz);
        cmd.Parameters.AddWithValue("@offlineAutoClose", model.Offline_Odeme_Yanitinda_Oto_Kapat);
        cmd.Parameters.AddWithValue("@masaCiftTiklamaEylemi", model.Masa_Cift_Tiklama_Eylemi);
        cmd.Parameters.AddWithValue("@sanalMasaTemizlemeSaati", model.Sanal_Masa_Temizleme_Saati);
        cmd.Parameters.AddWithValue("@selfQrSiparisDogrudanYazdir", model.SelfQr_Siparis_Dogrudan_Yazdir);
        cmd.Parameters.AddWithValue("@musteriButonuGoster", model.Musteri_Butonu_Goster);
        cmd.Parameters.AddWithValue("@masaTutarGoster", model.Masa_Tutar_Goster);
        cmd.Parameters.AddWithValue("@masaBeklemeUyariDakika", model.Masa_Bekleme_Uyari_Dakika);
        cmd.Parameters.AddWithValue("@masaBeklemeUyariRenk", model.Masa_Bekleme_Uyari_Renk);
        cmd.Parameters.AddWithValue("@atTime", model.atTime);
        // ExecuteScalarAsync returns the first column of the first result set. The INSERT produces
        // no rows, so that value is the SELECT's id, which arrives as an object and is converted
        // to int.
        model.ID = Convert.ToInt32(await cmd.ExecuteScalarAsync());
    }
}
