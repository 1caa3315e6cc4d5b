/*
 * Data shapes exchanged with the remote SelfQR API. Every response is read as an ApiEnvelope whose
 * Payload holds one of these result classes. SendAsync deserializes it with case-insensitive
 * property names and throws SelfQrMenuRequestException, carrying the status code and raw body,
 * when a call fails. String properties start as empty strings and several settings have defaults,
 * so a field missing from the JSON keeps that default instead of becoming null.
 */
using System.Net;
using System.Text.Json;

namespace RenmeVia.Services;

/// <summary>
/// Wrapper for every API response. A call counts as successful only when the HTTP status is a
/// success code and Success is true; otherwise Message supplies the exception text. For non-JSON
/// calls, SendAsync builds this wrapper itself with a default Payload.
/// </summary>
public sealed class ApiEnvelope<T>
{
    public bool Success { get; set; }
    public T? Payload { get; set; }
    public string Message { get; set; } = string.Empty;
}

public sealed class RemoteMenuCreateResult
{
    public string IsletmeAdi { get; set; } = string.Empty;
    public string DeviceKey { get; set; } = string.Empty;
    public string StoreLinkUuid { get; set; } = string.Empty;
    public string MenuUuid { get; set; } = string.Empty;
    public string MenuAdi { get; set; } = string.Empty;
}

public sealed class RemoteInitializationResult
{
    public string EndpointUrl { get; set; } = string.Empty;
    public string RemoteAdress { get; set; } = string.Empty;
    public string RemoteDB { get; set; } = string.Empty;
    public string RemoteUsername { get; set; } = string.Empty;
    public string RemotePassword { get; set; } = string.Empty;
    public string LicenseKey { get; set; } = string.Empty;
    public string DeviceKey { get; set; } = string.Empty;
    public string StoreLinkUuid { get; set; } = string.Empty;
    public string MenuUuid { get; set; } = string.Empty;
    public string MenuAdi { get; set; } = string.Empty;
    /// <summary>
    /// Stays 5 when the response omits the field.
    /// </summary>
    public int SyncIntervalMinutes { get; set; } = 5;
    public string IsletmeAdi { get; set; } = string.Empty;
    public string AdminPasswordHash { get; set; } = string.Empty;
    public decimal KdvOran { get; set; } = 0m;
    public string ProgramDb { get; set; } = string.Empty;
    public string MarketplaceSoftwareKey { get; set; } = string.Empty;
}

public sealed class RemoteSnapshotDate
{
    public string AtLocal { get; set; } = string.Empty;
    public long AtUnix { get; set; }
}

public sealed class RemoteCorporate
{
    public string FirmaAdi { get; set; } = string.Empty;
    public string Telefon { get; set; } = string.Empty;
    public string Adres { get; set; } = string.Empty;
    public string Il { get; set; } = string.Empty;
    public string Ilce { get; set; } = string.Empty;
    public string DilKodu { get; set; } = "TR";
    public string Doviz { get; set; } = "TRY";
    /// <summary>
    /// Nullable, so an absent value can be told apart from an explicit 0.
    /// </summary>
    public int? OfflineOdemeYanitindaOtoKapat { get; set; }
    public string MasaCiftTiklamaEylemi { get; set; } = "KAPATMA";
}

public sealed class RemoteProgram
{
    public string ProgramUuid { get; set; } = string.Empty;
    public string FirmaAdi { get; set; } = string.Empty;
    public string Telefon { get; set; } = string.Empty;
    public string Adres { get; set; } = string.Empty;
    public string Il { get; set; } = string.Empty;
    public string Ilce { get; set; } = string.Empty;
    public string DilKodu { get; set; } = "TR";
    public string Doviz { get; set; } = "TRY";
    public int? OfflineOdemeYanitindaOtoKapat { get; set; }
    public string MasaCiftTiklamaEylemi { get; set; } = "KAPATMA";
    public string SanalMasaTemizlemeSaati { get; set; } = "GECE_YARISI";
    public DateTime? AtTime { get; set; }
}


public sealed class RemoteStore
{
    public string LinkUuid { get; set; } = string.Empty;
    public string SystemId { get; set; } = string.Empty;
    public string SoftwareKey { get; set; } = string.Empty;
    public string StoreCode { get; set; } = string.Empty;
    public string StoreName { get; set; } = string.Empty;
    public string ProgramDb { get; set; } = string.Empty;
    public string AdminPasswordHash { get; set; } = string.Empty;
    public string DeviceKey { get; set; } = string.Empty;
    /// <summary>
    /// Nullable, so a rate that was not sent differs from an explicit zero rate.
    /// </summary>
    public decimal? KdvOran { get; set; }
    public int? AktifUrunSayisi { get; set; }
    public string AtTime { get; set; } = string.Empty;
}

public sealed class RemoteMenuSettings
{
    public int? SyncIntervalMinutes { get; set; }
}

public sealed class RemoteMenu
{
    public string LinkUuid { get; set; } = string.Empty;
    public string ProgramUuid { get; set; } = string.Empty;
    public string MagazaUuid { get; set; } = string.Empty;
    public string MenuUuid { get; set; } = string.Empty;
    public string MenuAdi { get; set; } = string.Empty;
    public string DeviceKey { get; set; } = string.Empty;
    public int? IsletmeOzeti { get; set; }
    public int? GecerliTelefonGoster { get; set; }
    public string FirmaAdi { get; set; } = string.Empty;
    public string Il { get; set; } = string.Empty;
    public string Ilce { get; set; } = string.Empty;
    public string Adres { get; set; } = string.Empty;
    public string GecerliTelefon { get; set; } = string.Empty;
    public string KayitTelefonu { get; set; } = string.Empty;
    public string KayitTelefon { get; set; } = string.Empty;
    public string PasswordHash { get; set; } = string.Empty;
    public string AtTime { get; set; } = string.Empty;
    public long? AtTimeUnix { get; set; }
}

/// <summary>
/// Thrown by SendAsync for a non-success status or a false Success flag. ShouldEnableRemoteSync and
/// ShouldRecoverSameDeviceKey inspect StatusCode and ResponseBody to decide whether a case matches.
/// </summary>
public sealed class SelfQrMenuRequestException : InvalidOperationException
{
    public SelfQrMenuRequestException(string message, HttpStatusCode statusCode, string responseBody)
        : base(message)
    {
        StatusCode = statusCode;
        // A null body is stored as empty, so readers can call string methods on ResponseBody
        // without checking for null.
        ResponseBody = responseBody ?? string.Empty;
    }

    public HttpStatusCode StatusCode { get; }
    public string ResponseBody { get; }
}
