/*
 * Manages POS and payment-device records in the MySQL pos table over HTTP: it lists live rows,
 * creates, updates and soft-deletes them, and passes pairing requests on to the Pavo and Hugin S1
 * device services. Create and Update first normalize the body with the private helpers. They then
 * reject a Makine_No held by another live row and write on a freshly opened connection. Each
 * successful write ends with _sync.TriggerPushSoon(). The pairing endpoints write nothing to the
 * database; they return the device's reply, or the exception message as a 400.
 */
using System.Data;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using MySqlConnector;
using RenmeVia.Data;
using RenmeVia.Models;
using RenmeVia.Security;
using RenmeVia.Services;

namespace RenmeVia.Controllers;

/// <summary>
/// Every action needs an authenticated caller and the "connection" permission; the two delete
/// routes add a RequiresPermission for PermissionAction.Delete.
/// </summary>
[Authorize]
[ApiController]
[Route("api/[controller]")]
[RequiresPermission("connection")]
public class PosController : ControllerBase
{
    /// <summary>
    /// Called only after a database write has succeeded, so a rejected or failed request never
    /// triggers a push.
    /// </summary>
    private readonly CatalogSyncService _sync;
    private readonly PavoDeviceService _pavo;
    private readonly HuginS1DeviceService _huginS1;

    public PosController(CatalogSyncService sync, PavoDeviceService pavo, HuginS1DeviceService huginS1)
    {
        _sync = sync;
        _pavo = pavo;
        _huginS1 = huginS1;
    }

    /// <summary>
    /// Returns every row with isDeleted=0, with no paging. Nullable columns go through IsDBNull and
    /// map to null. The columns read without that check must hold values for the read to succeed.
    /// </summary>
    [HttpGet]
    public async Task<ActionResult<List<Pos>>> GetAll()
    {
        var list = new List<Pos>();
        using var conn = DatabaseHelper.GetConnection();
        await conn.OpenAsync();
        // There is no ORDER BY, so the database decides the order of the list.
        using var cmd = new MySqlCommand(
            "SELECT Pos_UUID, Gorunen_Adi, Makine_No, Pos_Marka, Entegrasyon_Modu, Pos_IP, Baglanti_Port, Logical_Yazici_No, Cihaz_Seri_No, Lisans_Referansi, PavoFingerprint, Aciklama, Aktif, Eslesme_Zamani, PavoSequence, FisGenislik, atTime FROM pos WHERE isDeleted=0",
            conn);
        using var reader = await cmd.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            list.Add(new Pos
            {
                Pos_UUID = reader.GetString("Pos_UUID"),
                Gorunen_Adi = reader.GetString("Gorunen_Adi"),
                Makine_No = reader.GetString("Makine_No"),
                Pos_Marka = reader.GetString("Pos_Marka"),
                Entegrasyon_Modu = reader.IsDBNull(reader.GetOrdinal("Entegrasyon_Modu")) ? null : reader.GetString("Entegrasyon_Modu"),
                Pos_IP = reader.GetString("Pos_IP"),
                Baglanti_Port = reader.IsDBNull(reader.GetOrdinal("Baglanti_Port")) ? null : reader.GetInt32("Baglanti_Port"),
                Logical_Yazici_No = reader.IsDBNull(reader.GetOrdinal("Logical_Yazici_No")) ? null : reader.GetString("Logical_Yazici_No"),
                Cihaz_Seri_No = reader.IsDBNull(reader.GetOrdinal("Cihaz_Seri_No")) ? null : reader.GetString("Cihaz_Seri_No"),
                Lisans_Referansi = reader.IsDBNull(reader.GetOrdinal("Lisans_Referansi")) ? null : reader.GetString("Lisans_Referansi"),
                PavoFingerprint = reader.IsDBNull(reader.GetOrdinal("PavoFingerprint")) ? null : reader.GetString("PavoFingerprint"),
                Aciklama = reader.IsDBNull(reader.GetOrdinal("Aciklama")) ? null : reader.GetString("Aciklama"),
                Aktif = reader.GetBoolean("Aktif"),
                Eslesme_Zamani = reader.IsDBNull(reader.GetOrdinal("Eslesme_Zamani")) ? null : reader.GetDateTime("Eslesme_Zamani"),
                PavoSequence = reader.GetInt32("PavoSequence"),
                FisGenislik = reader.GetString("FisGenislik"),
                atTime = reader.GetDateTime("atTime")
            });
        }
        return Ok(list);
    }

    /// <summary>
    /// All validation and normalization runs before the connection opens, so a missing Gorunen_Adi
    /// or an unknown provider returns 400 without touching the database.
    /// </summary>
    [HttpPost]
    public async Task<ActionResult<Pos>> Create([FromBody] Pos body)
    {
        if (body == null || string.IsNullOrWhiteSpace(body.Gorunen_Adi)) return BadRequest("Gorunen_Adi zorunludur.");
        // A caller may supply its own UUID; only a blank one is replaced with a new Guid.
        if (string.IsNullOrWhiteSpace(body.Pos_UUID)) body.Pos_UUID = Guid.NewGuid().ToString();
        // Validity is checked on the normalized value, so any alias that
        // PaymentDeviceProviderCatalog.Normalize maps onto one of the ten accepted names is
        // allowed.
        if (!TryNormalizeProvider(body.Pos_Marka, out var provider)) return BadRequest("Pos_Marka yalnizca Pavo, PayGo, EltradeA3, Ingenico, BekoToken/ArcelikToken, Sentos, Odeal, Inpos, HuginS1 veya FisYazici olabilir.");
        body.Pos_Marka = provider;
        if (string.IsNullOrWhiteSpace(body.FisGenislik)) body.FisGenislik = "58mm";
        // The mode follows from the provider. For example, EltradeA3 always becomes
        // "DirectFiscalProtocol" whatever was sent, while Pavo keeps the trimmed value the caller
        // sent.
        body.Entegrasyon_Modu = NormalizeIntegrationMode(body.Pos_Marka, body.Entegrasyon_Modu);
        body.Baglanti_Port = NormalizePort(body.Baglanti_Port);
        body.Logical_Yazici_No = NormalizeOptionalText(body.Logical_Yazici_No);
        body.Cihaz_Seri_No = NormalizeOptionalText(body.Cihaz_Seri_No);
        body.Lisans_Referansi = NormalizeOptionalText(body.Lisans_Referansi);
        // Must run after Pos_Marka is normalized, because the fingerprint is kept only when the
        // provider is exactly Pavo.
        body.PavoFingerprint = NormalizeFingerprint(body.Pos_Marka, body.PavoFingerprint);
        // Server local time overwrites any atTime sent by the client; the same value is stored and
        // returned.
        body.atTime = DateTime.Now;
        using var conn = DatabaseHelper.GetConnection();
        await conn.OpenAsync();
        // The current UUID is excluded from the check, and a blank Makine_No skips the check and
        // is stored as "".
        if (await MakineNoInUseAsync(conn, body.Makine_No, body.Pos_UUID))
            return BadRequest($"'{body.Makine_No}' makine numarasi baska bir cihazda kullaniliyor. Farkli bir makine numarasi girin.");
        // Unlike Update, the insert writes Eslesme_Zamani from the body, and it always starts the
        // row with isDeleted=0.
        using var cmd = new MySqlCommand("INSERT INTO pos (Pos_UUID, Gorunen_Adi, Makine_No, Pos_Marka, Entegrasyon_Modu, Pos_IP, Baglanti_Port, Logical_Yazici_No, Cihaz_Seri_No, Lisans_Referansi, PavoFingerprint, Aciklama, Aktif, Eslesme_Zamani, PavoSequence, FisGenislik, atTime, isDeleted) VALUES (@uuid, @ad, @mak, @marka, @mode, @ip, @port, @logical, @serial, @license, @fingerprint, @acik, @aktif, @esl, @seq, @fis, @at, 0)", conn);
        cmd.Parameters.AddWithValue("@uuid", body.Pos_UUID);
        cmd.Parameters.AddWithValue("@ad", body.Gorunen_Adi);
        cmd.Parameters.AddWithValue("@mak", body.Makine_No ?? "");
        cmd.Parameters.AddWithValue("@marka", body.Pos_Marka);
        cmd.Parameters.AddWithValue("@mode", body.Entegrasyon_Modu ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("@ip", body.Pos_IP ?? "");
        cmd.Parameters.AddWithValue("@port", body.Baglanti_Port ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("@logical", body.Logical_Yazici_No ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("@serial", body.Cihaz_Seri_No ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("@license", body.Lisans_Referansi ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("@fingerprint", body.PavoFingerprint ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("@acik", body.Aciklama ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("@aktif", body.Aktif);
        cmd.Parameters.AddWithValue("@esl", body.Eslesme_Zamani ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("@seq", body.PavoSequence);
        cmd.Parameters.AddWithValue("@fis", body.FisGenislik);
        cmd.Parameters.AddWithValue("@at", body.atTime);
        await cmd.ExecuteNonQueryAsync();
        _sync.TriggerPushSoon();
        return Ok(body);
    }

    /// <summary>
    /// Only Pos_UUID is required here; Gorunen_Adi is not checked as it is in Create.
    /// Eslesme_Zamani is absent from the SET list, so an update never changes the stored pairing
    /// time.
    /// </summary>
    [HttpPut]
    public async Task<ActionResult<Pos>> Update([FromBody] Pos body)
    {
        if (body == null || string.IsNullOrWhiteSpace(body.Pos_UUID)) return BadRequest("Pos_UUID zorunludur.");
        if (!TryNormalizeProvider(body.Pos_Marka, out var provider)) return BadRequest("Pos_Marka yalnizca Pavo, PayGo, EltradeA3, Ingenico, BekoToken/ArcelikToken, Sentos, Odeal, Inpos, HuginS1 veya FisYazici olabilir.");
        body.Pos_Marka = provider;
        body.Entegrasyon_Modu = NormalizeIntegrationMode(body.Pos_Marka, body.Entegrasyon_Modu);
        body.Baglanti_Port = NormalizePort(body.Baglanti_Port);
        body.Logical_Yazici_No = NormalizeOptionalText(body.Logical_Yazici_No);
        body.Cihaz_Seri_No = NormalizeOptionalText(body.Cihaz_Seri_No);
        body.Lisans_Referansi = NormalizeOptionalText(body.Lisans_Referansi);
        body.PavoFingerprint = NormalizeFingerprint(body.Pos_Marka, body.PavoFingerprint);
        body.atTime = DateTime.Now;
        using var conn = DatabaseHelper.GetConnection();
        await conn.OpenAsync();
        if (await MakineNoInUseAsync(conn, body.Makine_No, body.Pos_UUID))
            return BadRequest($"'{body.Makine_No}' makine numarasi baska bir cihazda kullaniliyor. Farkli bir makine numarasi girin.");
        // The isDeleted=0 filter means a soft-deleted row cannot be updated and yields NotFound.
        using var cmd = new MySqlCommand("UPDATE pos SET Gorunen_Adi=@ad, Makine_No=@mak, Pos_Marka=@marka, Entegrasyon_Modu=@mode, Pos_IP=@ip, Baglanti_Port=@port, Logical_Yazici_No=@logical, Cihaz_Seri_No=@serial, Lisans_Referansi=@license, PavoFingerprint=@fingerprint, Aciklama=@acik, Aktif=@aktif, PavoSequence=@seq, FisGenislik=@fis, atTime=@at WHERE Pos_UUID=@uuid AND isDeleted=0", conn);
        cmd.Parameters.AddWithValue("@uuid", body.Pos_UUID);
        cmd.Parameters.AddWithValue("@ad", body.Gorunen_Adi);
        cmd.Parameters.AddWithValue("@mak", body.Makine_No ?? "");
        cmd.Parameters.AddWithValue("@marka", body.Pos_Marka);
        cmd.Parameters.AddWithValue("@mode", body.Entegrasyon_Modu ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("@ip", body.Pos_IP ?? "");
        cmd.Parameters.AddWithValue("@port", body.Baglanti_Port ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("@logical", body.Logical_Yazici_No ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("@serial", body.Cihaz_Seri_No ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("@license", body.Lisans_Referansi ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("@fingerprint", body.PavoFingerprint ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("@acik", body.Aciklama ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("@aktif", body.Aktif);
        cmd.Parameters.AddWithValue("@seq", body.PavoSequence);
        // The "58mm" default applies only to the stored value; the body returned below still
        // carries the blank FisGenislik.
        cmd.Parameters.AddWithValue("@fis", string.IsNullOrWhiteSpace(body.FisGenislik) ? "58mm" : body.FisGenislik);
        cmd.Parameters.AddWithValue("@at", body.atTime);
        var n = await cmd.ExecuteNonQueryAsync();
        // Zero affected rows means no live row has this UUID; no push is triggered in that case.
        if (n == 0) return NotFound("Pos bulunamadi.");
        _sync.TriggerPushSoon();
        return Ok(body);
    }

    /// <summary>
    /// Pairs with a Pavo device and reports the result without storing it. A sequence of zero or
    /// below is sent as 1, so 0 becomes 1 and 5 stays 5. Any exception, including one from
    /// cancellation, becomes a 400 carrying its message.
    /// </summary>
    [HttpPost("pavo/pair")]
    public async Task<ActionResult> PairPavoDevice([FromBody] PavoPairRequest body, CancellationToken cancellationToken)
    {
        if (body == null || string.IsNullOrWhiteSpace(body.Pos_IP)) return BadRequest("Pavo cihaz IP zorunludur.");

        try
        {
            // The request's cancellation token flows into the device call, so an aborted HTTP
            // request can stop the pairing.
            var result = await _pavo.PairDeviceAsync(body.Pos_IP, body.Baglanti_Port, body.Makine_No, body.PavoSequence <= 0 ? 1 : body.PavoSequence, cancellationToken);
            return Ok(new
            {
                eslesmeDurumu = "basarili",
                serialNumber = result.SerialNumber,
                fingerprint = result.FingerPrint,
                networkStatus = result.NetworkStatus,
                terminalCount = result.TerminalCount,
                tarih = DateTime.Now
            });
        }
        catch (Exception ex)
        {
            return BadRequest(ex.Message);
        }
    }

    /// <summary>
    /// Pairs with a Hugin S1 device. The license reference and logical printer number are passed
    /// exactly as received, without the trimming applied on Create and Update. Failures become a
    /// 400 with the exception message.
    /// </summary>
    [HttpPost("hugin/pair")]
    public async Task<ActionResult> PairHuginDevice([FromBody] HuginPairRequest body, CancellationToken cancellationToken)
    {
        if (body == null || string.IsNullOrWhiteSpace(body.Pos_IP)) return BadRequest("Hugin S1 cihaz IP zorunludur.");

        try
        {
            var result = await _huginS1.PairAsync(body.Pos_IP, body.Baglanti_Port, body.Lisans_Referansi, body.Logical_Yazici_No, cancellationToken);
            return Ok(new
            {
                eslesmeDurumu = "basarili",
                serialNo = result.SerialNo,
                hardwareId = result.HardwareId,
                softwareId = result.SoftwareId,
                licenceExpirationDate = result.LicenceExpirationDate,
                merchantTaxId = result.MerchantTaxId,
                departments = result.Departments,
                tarih = DateTime.Now
            });
        }
        catch (Exception ex)
        {
            return BadRequest(ex.Message);
        }
    }

    /// <summary>
    /// Both delete routes share DeleteInternalAsync and the same Delete permission; this one uses
    /// the HTTP DELETE verb.
    /// </summary>
    [HttpDelete("{uuid}")]
    [RequiresPermission("connection", PermissionAction.Delete)]
    public Task<ActionResult> Delete(string uuid) => DeleteInternalAsync(uuid);

    /// <summary>
    /// Same behaviour as Delete, reached with a POST.
    /// </summary>
    [HttpPost("delete/{uuid}")]
    [RequiresPermission("connection", PermissionAction.Delete)]
    public Task<ActionResult> DeleteViaPost(string uuid) => DeleteInternalAsync(uuid);

    /// <summary>
    /// Soft delete: the row stays, with isDeleted=1 and a fresh atTime. GetAll then hides it, and
    /// MakineNoInUseAsync ignores it, so its machine number can be reused. A second delete of the
    /// same UUID returns 404.
    /// </summary>
    private async Task<ActionResult> DeleteInternalAsync(string uuid)
    {
        if (string.IsNullOrWhiteSpace(uuid)) return BadRequest("uuid zorunludur.");
        using var conn = DatabaseHelper.GetConnection();
        await conn.OpenAsync();
        using var cmd = new MySqlCommand("UPDATE pos SET isDeleted=1, atTime=@at WHERE Pos_UUID=@uuid AND isDeleted=0", conn);
        cmd.Parameters.AddWithValue("@uuid", uuid);
        cmd.Parameters.AddWithValue("@at", DateTime.Now);
        var n = await cmd.ExecuteNonQueryAsync();
        if (n == 0) return NotFound("Pos bulunamadi.");
        _sync.TriggerPushSoon();
        return Ok(new { Pos_UUID = uuid });
    }

    /// <summary>
    /// Reports whether another live row already uses this machine number. For example, row A holds
    /// "12": saving A with "12" returns false because A's own UUID is excluded, while saving row B
    /// with "12" returns true.
    /// </summary>
    private static async Task<bool> MakineNoInUseAsync(MySqlConnection conn, string? makineNo, string excludeUuid)
    {
        var makine = (makineNo ?? "").Trim();
        // An empty or whitespace-only number is never treated as a clash, so many devices may
        // share a blank Makine_No.
        if (makine.Length == 0) return false;
        using var cmd = new MySqlCommand(
            "SELECT COUNT(*) FROM pos WHERE isDeleted=0 AND Makine_No=@mak AND Pos_UUID<>@uuid",
            conn);
        cmd.Parameters.AddWithValue("@mak", makine);
        cmd.Parameters.AddWithValue("@uuid", excludeUuid ?? "");
        // COUNT(*) returns a long; the null fallback makes an empty scalar count as zero.
        var n = Convert.ToInt64(await cmd.ExecuteScalarAsync() ?? 0L);
        return n > 0;
    }

    /// <summary>
    /// The out value is set even when the method returns false. The match against the ten names is
    /// exact and case-sensitive, so it relies on Normalize producing these spellings.
    /// </summary>
    private static bool TryNormalizeProvider(string? rawProvider, out string normalizedProvider)
    {
        normalizedProvider = PaymentDeviceProviderCatalog.Normalize(rawProvider);
        return normalizedProvider is "Pavo" or "PayGo" or "EltradeA3" or "Ingenico" or "BekoToken" or "Sentos" or "Odeal" or "Inpos" or "HuginS1" or "FisYazici";
    }

    /// <summary>
    /// Request body for Pavo pairing. PavoSequence is a plain int, so an omitted value arrives as 0
    /// and is sent as 1.
    /// </summary>
    public sealed class PavoPairRequest
    {
        public string? Pos_IP { get; set; }
        public int? Baglanti_Port { get; set; }
        public string? Makine_No { get; set; }
        public int PavoSequence { get; set; }
    }

    /// <summary>
    /// Request body for Hugin S1 pairing; every field is optional at binding, but PairHuginDevice
    /// rejects a blank Pos_IP.
    /// </summary>
    public sealed class HuginPairRequest
    {
        public string? Pos_IP { get; set; }
        public int? Baglanti_Port { get; set; }
        public string? Lisans_Referansi { get; set; }
        public string? Logical_Yazici_No { get; set; }
    }

    /// <summary>
    /// Most providers get a fixed mode whatever was sent. PayGo and Ingenico pick from a small set,
    /// case-insensitively, return the canonical spelling and fall back to a default. For example,
    /// PayGo "pgweblib" gives "PGWebLib" and "foo" gives "AndroidUri"; Ingenico "tlvtcp" gives
    /// "TlvTcp" and null gives "Gmp3Tcp". Other providers keep the trimmed input, or null.
    /// </summary>
    private static string? NormalizeIntegrationMode(string provider, string? mode)
    {
        var normalized = NormalizeOptionalText(mode);
        if (provider == "EltradeA3") return "DirectFiscalProtocol";
        if (provider == "PayGo")
        {
            if (string.Equals(normalized, "AndroidAar", StringComparison.OrdinalIgnoreCase)) return "AndroidAar";
            if (string.Equals(normalized, "PGWebLib", StringComparison.OrdinalIgnoreCase)) return "PGWebLib";
            if (string.Equals(normalized, "ControlPayWebService", StringComparison.OrdinalIgnoreCase)) return "ControlPayWebService";
            return "AndroidUri";
        }
        if (provider == "Ingenico")
        {
            if (string.Equals(normalized, "TlvTcp", StringComparison.OrdinalIgnoreCase))
                return "TlvTcp";
            return "Gmp3Tcp";
        }
        if (provider == "BekoToken") return "TokenXCloud";
        if (provider == "Sentos") return "SentosApi";
        if (provider == "Odeal") return "Device2Device";
        if (provider == "Inpos") return "Gmp3";
        if (provider == "HuginS1") return "PcLink";
        return normalized;
    }

    /// <summary>
    /// Null, zero and negative ports become null and are stored as DBNull; for example, 9100 stays
    /// 9100 and 0 becomes null.
    /// </summary>
    private static int? NormalizePort(int? value) => value is > 0 ? value : null;

    /// <summary>
    /// Trims the value, and turns null, empty or whitespace-only input into null, so the column is
    /// stored as NULL rather than "".
    /// </summary>
    private static string? NormalizeOptionalText(string? value)
    {
        var trimmed = (value ?? "").Trim();
        return trimmed.Length == 0 ? null : trimmed;
    }

    private static string? NormalizeFingerprint(string provider, string? value)
    {
        // Any non-Pavo provider clears the fingerprint, even if one was sent, so switching a
        // device away from Pavo erases the stored value on update.
        if (!string.Equals(provider, "Pavo", StringComparison.OrdinalIgnoreCase)) return null;
        return NormalizeOptionalText(value);
    }
}
