/*
 * Plain data shapes that System.Text.Json fills from the server's JSON replies; the classes hold
 * no logic beyond two fallback getters, and no shared state or call order. Most reply types pair a
 * Success flag and text fields with a Data payload, which is either a typed object or a raw
 * JsonElement left for the caller to read. Properties with a JsonPropertyName attribute bind to
 * that exact key, while the rest bind by their own C# name under whatever naming and case options
 * the caller passes. Two envelopes accept a value either inside data or at the top level and merge
 * the two through an ignored computed property.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RenmeVia.Services;


/// <summary>
/// Success, Message and Data carry no attribute, so they bind by property name; with default
/// options that match is case-sensitive, and a reply keyed "data" would leave Data null.
/// </summary>
public sealed class RemoteSnapshotEnvelope
{
    public bool Success { get; set; }
    public string Message { get; set; }
    public RemoteSnapshotData Data { get; set; }
}

/// <summary>
/// The server may put cihaz_key inside data or beside it, so both places are read into separate
/// properties and merged by CihazKey.
/// </summary>
public sealed class RemoteOperationEnvelope
{
    public bool Success { get; set; }
    public string Message { get; set; }
    [JsonPropertyName("data")]
    public RemoteOperationData Data { get; set; }
    [JsonPropertyName("cihaz_key")]
    public string CihazKeyTop { get; set; }
    /// <summary>
    /// Prefers the nested value and falls back to the top-level one only when Data is missing or
    /// its CihazKey is null; an empty string inside data still wins. Example:
    /// {"cihaz_key":"A","data":{}} yields "A". JsonIgnore keeps this merged value out of any
    /// serialized output.
    /// </summary>
    [JsonIgnore]
    public string CihazKey => Data?.CihazKey ?? CihazKeyTop;
}

public sealed class RemoteJsonEnvelope
{
    public bool Success { get; set; }
    public string Message { get; set; }
    public string Error { get; set; }
    /// <summary>
    /// When the reply has no data key this stays default(JsonElement) with ValueKind Undefined, and
    /// reading it then throws InvalidOperationException, so callers should check ValueKind first.
    /// </summary>
    [JsonPropertyName("data")]
    public JsonElement Data { get; set; }
}

public sealed class RemoteOperationData
{
    [JsonPropertyName("cihaz_key")]
    public string CihazKey { get; set; }
    [JsonPropertyName("message")]
    public string Message { get; set; }
}

/// <summary>
/// Same two-place layout as RemoteOperationEnvelope, here for auth_token, plus an Error text field
/// bound by name.
/// </summary>
public sealed class RemoteAdminLoginEnvelope
{
    public bool Success { get; set; }
    public string Message { get; set; }
    public string Error { get; set; }
    [JsonPropertyName("auth_token")]
    public string AuthTokenTop { get; set; }
    [JsonPropertyName("data")]
    public RemoteAdminLoginData Data { get; set; }
    /// <summary>
    /// Nested token first, top-level token second; null only when neither key is present or both
    /// are null.
    /// </summary>
    [JsonIgnore]
    public string AuthToken => Data?.AuthToken ?? AuthTokenTop;
}

public sealed class RemoteAdminLoginData
{
    [JsonPropertyName("auth_token")]
    public string AuthToken { get; set; }
    [JsonPropertyName("message")]
    public string Message { get; set; }
}

public sealed class RemoteSetupResolveEnvelope
{
    public bool Success { get; set; }
    public string Message { get; set; }
    public string Error { get; set; }
    [JsonPropertyName("data")]
    public RemoteSetupResolveData Data { get; set; }
}

/// <summary>
/// The expiry fields stay as strings, so their date format is parsed, if at all, by whoever reads
/// them.
/// </summary>
public sealed class RemoteSetupResolveData
{
    [JsonPropertyName("install_mode")]
    public string InstallMode { get; set; }
    [JsonPropertyName("reason")]
    public string Reason { get; set; }
    [JsonPropertyName("locked_main_key")]
    public string LockedMainKey { get; set; }
    [JsonPropertyName("client_key")]
    public string ClientKey { get; set; }
    [JsonPropertyName("license_scope")]
    public string LicenseScope { get; set; }
    /// <summary>
    /// The nullable ids tell a missing or null key apart from an id of 0.
    /// </summary>
    [JsonPropertyName("main_license_id")]
    public int? MainLicenseId { get; set; }
    [JsonPropertyName("main_license_expires_at")]
    public string MainLicenseExpiresAt { get; set; }
    [JsonPropertyName("license_expires_at")]
    public string LicenseExpiresAt { get; set; }
    [JsonPropertyName("plan_kodu")]
    public string PlanCode { get; set; }
    [JsonPropertyName("client_license_id")]
    public int? ClientLicenseId { get; set; }
    [JsonPropertyName("client_license_key")]
    public string ClientLicenseKey { get; set; }
    /// <summary>
    /// A missing key leaves this false; with default options only JSON true or false bind here, and
    /// a 0 or 1 number fails deserialization.
    /// </summary>
    [JsonPropertyName("client_license_active")]
    public bool ClientLicenseActive { get; set; }
}

public sealed class RemoteCloudEventsPullEnvelope
{
    public bool Success { get; set; }
    public string Message { get; set; }
    public string Error { get; set; }
    [JsonPropertyName("data")]
    public RemoteCloudEventsPullData Data { get; set; }
}

public sealed class RemoteCloudEventsPullData
{
    [JsonPropertyName("count")]
    public int Count { get; set; }
    [JsonPropertyName("cihaz_key")]
    public string CihazKey { get; set; }
    /// <summary>
    /// The empty default covers a missing events key, but an explicit null in the JSON replaces it
    /// with null; Count is read separately and is not derived from this list.
    /// </summary>
    [JsonPropertyName("events")]
    public List<RemoteCloudEvent> Events { get; set; } = new();
}

public sealed class RemoteCloudEvent
{
    [JsonPropertyName("cloud_event_uuid")]
    public string CloudEventUuid { get; set; }
    [JsonPropertyName("event_type")]
    public string EventType { get; set; }
    [JsonPropertyName("session_uuid")]
    public string SessionUuid { get; set; }
    [JsonPropertyName("basket_id")]
    public string BasketId { get; set; }
    [JsonPropertyName("masa_no")]
    public string TableNo { get; set; }
    [JsonPropertyName("siparis_uuid")]
    public string OrderId { get; set; }
    [JsonPropertyName("client_request_id")]
    public string ClientRequestId { get; set; }
    [JsonPropertyName("attempt_count")]
    public int AttemptCount { get; set; }
    [JsonPropertyName("created_at")]
    public string CreatedAt { get; set; }
    /// <summary>
    /// Kept as a raw JsonElement so each event type can read its own payload shape; if the key is
    /// absent it is Undefined, as with RemoteJsonEnvelope.Data.
    /// </summary>
    [JsonPropertyName("payload")]
    public JsonElement Payload { get; set; }
}

/// <summary>
/// No attributes here, so when serialized the keys follow the C# names and the options in use. The
/// id and status start as empty strings rather than null.
/// </summary>
public sealed class RemoteCloudEventAck
{
    public string CloudEventUuid { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public string Error { get; set; }
    /// <summary>
    /// Typed as object, so System.Text.Json serializes whatever runtime value is assigned,
    /// including null.
    /// </summary>
    public object LocalResult { get; set; }
}

/// <summary>
/// Positional record: the three values are fixed at construction and two results with equal values
/// compare equal.
/// </summary>
public sealed record SelfQrDashboardLaunchResult(
    string LaunchUrl,
    string Warning,
    bool AutoAuthenticated);

/// <summary>
/// Mirrors the snapshot reply field by field; any key missing from the JSON leaves its list empty,
/// while an explicit null sets that list to null.
/// </summary>
public sealed class RemoteSnapshotData
{
    [JsonPropertyName("olusturulma_tarihi")]
    public string OlusturulmaTarihi { get; set; }
    /// <summary>
    /// Nullable so a missing timeout is distinguishable from a timeout of 0.
    /// </summary>
    [JsonPropertyName("push_timeout_seconds")]
    public int? PushTimeoutSeconds { get; set; }
    /// <summary>
    /// Meta, Ayar and Program stay raw JsonElement values, read later by key, so a change in their
    /// inner layout does not break deserialization here.
    /// </summary>
    [JsonPropertyName("meta")]
    public JsonElement Meta { get; set; }
    [JsonPropertyName("ayar")]
    public JsonElement Ayar { get; set; }
    [JsonPropertyName("program")]
    public JsonElement Program { get; set; }
    [JsonPropertyName("print_settings")]
    public RemotePrintSettings PrintSettings { get; set; }
    [JsonPropertyName("cihaz_key")]
    public string CihazKey { get; set; }
    [JsonPropertyName("ui_languages")]
    public List<RemoteUiLanguage> UiLanguages { get; set; } = new();
    [JsonPropertyName("ui_labels")]
    public List<RemoteUiLabel> UiLabels { get; set; } = new();
    [JsonPropertyName("kategoriler")]
    public List<RemoteCategory> Kategoriler { get; set; } = new();
    [JsonPropertyName("urunler")]
    public List<RemoteProduct> Urunler { get; set; } = new();
    [JsonPropertyName("urun_secenek_gruplari")]
    public List<RemoteOptionGroup> UrunSecenekGruplari { get; set; } = new();
    [JsonPropertyName("urun_secenekleri")]
    public List<RemoteOption> UrunSecenekleri { get; set; } = new();
    [JsonPropertyName("masa_mekanlar")]
    public List<RemoteMasaMekan> MasaMekanlar { get; set; } = new();
    [JsonPropertyName("masalar")]
    public List<RemoteMasa> Masalar { get; set; } = new();
    [JsonPropertyName("poslar")]
    public List<RemotePos> Poslar { get; set; } = new();
    [JsonPropertyName("yazicilar")]
    public List<RemoteYazici> Yazicilar { get; set; } = new();
    [JsonPropertyName("urun_yazicilar")]
    public List<RemoteUrunYazici> UrunYazicilar { get; set; } = new();
    [JsonPropertyName("local_kullanicilar")]
    public List<RemoteLocalKullanici> LocalKullanicilar { get; set; } = new();
    [JsonPropertyName("local_kullanici_yetkileri")]
    public List<RemoteLocalKullaniciYetki> LocalKullaniciYetkileri { get; set; } = new();
    /// <summary>
    /// The deleted-record and payment-side lists are kept as raw JsonElement rows, with no typed
    /// shape checked at this point.
    /// </summary>
    [JsonPropertyName("silinen_kategoriler")]
    public List<JsonElement> SilinenKategoriler { get; set; } = new();
    [JsonPropertyName("silinen_urunler")]
    public List<JsonElement> SilinenUrunler { get; set; } = new();
    [JsonPropertyName("siparisler")]
    public List<RemoteSiparis> Siparisler { get; set; } = new();
    [JsonPropertyName("siparis_detaylar")]
    public List<RemoteSiparisDetay> SiparisDetaylar { get; set; } = new();
    [JsonPropertyName("siparis_detay_secenekler")]
    public List<RemoteSiparisDetaySecenek> SiparisDetaySecenekler { get; set; } = new();
    [JsonPropertyName("siparis_detay_kapanislar")]
    public List<RemoteSiparisDetayKapanis> SiparisDetayKapanislar { get; set; } = new();
    [JsonPropertyName("siparis_odemeler")]
    public List<RemoteSiparisOdeme> SiparisOdemeler { get; set; } = new();
    [JsonPropertyName("siparis_odeme_detaylar")]
    public List<JsonElement> SiparisOdemeDetaylar { get; set; } = new();
    [JsonPropertyName("pavo_satislar")]
    public List<JsonElement> PavoSatislar { get; set; } = new();
    [JsonPropertyName("pavo_satis_detaylar")]
    public List<JsonElement> PavoSatisDetaylar { get; set; } = new();
    [JsonPropertyName("adisyon_fatura_musterileri")]
    public List<JsonElement> AdisyonFaturaMusterileri { get; set; } = new();
    [JsonPropertyName("adisyon_odemeler")]
    public List<JsonElement> AdisyonOdemeler { get; set; } = new();
}

/// <summary>
/// Flags such as SagdanSola and Aktif are ints rather than bools, so JSON 0 or 1 bind directly and
/// a missing key reads as 0.
/// </summary>
public sealed class RemoteUiLanguage
{
    [JsonPropertyName("dil_kodu")]
    public string DilKodu { get; set; }
    [JsonPropertyName("dil_ad")]
    public string DilAd { get; set; }
    [JsonPropertyName("dil_en")]
    public string DilEn { get; set; }
    [JsonPropertyName("bayrak_kodu")]
    public string BayrakKodu { get; set; }
    [JsonPropertyName("sagdan_sola")]
    public int SagdanSola { get; set; }
    [JsonPropertyName("sira")]
    public int Sira { get; set; }
    [JsonPropertyName("aktif")]
    public int Aktif { get; set; }
}

/// <summary>
/// Each label carries its default text plus any number of translations in Ceviriler.
/// </summary>
public sealed class RemoteUiLabel
{
    [JsonPropertyName("label_key")]
    public string LabelKey { get; set; }
    [JsonPropertyName("alan")]
    public string Alan { get; set; }
    [JsonPropertyName("grup")]
    public string Grup { get; set; }
    [JsonPropertyName("bilesen")]
    public string Bilesen { get; set; }
    [JsonPropertyName("aciklama")]
    public string Aciklama { get; set; }
    [JsonPropertyName("varsayilan_dil_kodu")]
    public string VarsayilanDilKodu { get; set; }
    [JsonPropertyName("varsayilan_metin")]
    public string VarsayilanMetin { get; set; }
    [JsonPropertyName("guncelleme_zamani")]
    public string GuncellemeZamani { get; set; }
    /// <summary>
    /// Like the other lists, empty when the key is missing and null when the JSON sends null.
    /// </summary>
    [JsonPropertyName("ceviriler")]
    public List<RemoteUiLabelTranslation> Ceviriler { get; set; } = new();
}

public sealed class RemoteUiLabelTranslation
{
    [JsonPropertyName("dil_kodu")]
    public string DilKodu { get; set; }
    [JsonPropertyName("metin")]
    public string Metin { get; set; }
    [JsonPropertyName("ai_uretim")]
    public int AiUretim { get; set; }
    [JsonPropertyName("guncelleme_zamani")]
    public string GuncellemeZamani { get; set; }
}

/// <summary>
/// Dates stay as strings; Odendi is an int flag that reads 0 when absent.
/// </summary>
public sealed class RemoteSiparis
{
    [JsonPropertyName("siparis_uuid")]
    public string SiparisUuid { get; set; }
    [JsonPropertyName("masa_uuid")]
    public string MasaUuid { get; set; }
    [JsonPropertyName("siparis_tarih")]
    public string SiparisTarih { get; set; }
    [JsonPropertyName("aciklama")]
    public string Aciklama { get; set; }
    [JsonPropertyName("local_kullanici_uuid")]
    public string LocalKullaniciUuid { get; set; }
    [JsonPropertyName("kullanici_adi")]
    public string KullaniciAdi { get; set; }
    [JsonPropertyName("odendi")]
    public int Odendi { get; set; }
    [JsonPropertyName("odeme_zamani")]
    public string OdemeZamani { get; set; }
}

/// <summary>
/// Money and quantity fields are decimal, so they bind from JSON numbers; with default options a
/// quoted number such as "12.50" fails deserialization.
/// </summary>
public sealed class RemoteSiparisDetay
{
    [JsonPropertyName("siparis_detay_uuid")]
    public string SiparisDetayUuid { get; set; }
    [JsonPropertyName("siparis_uuid")]
    public string SiparisUuid { get; set; }
    [JsonPropertyName("urun_uuid")]
    public string UrunUuid { get; set; }
    [JsonPropertyName("urun_adi")]
    public string UrunAdi { get; set; }
    [JsonPropertyName("birim_fiyat")]
    public decimal BirimFiyat { get; set; }
    [JsonPropertyName("tutar")]
    public decimal Tutar { get; set; }
    [JsonPropertyName("kdv_oran")]
    public decimal KdvOran { get; set; }
    [JsonPropertyName("yazdirildi")]
    public int Yazdirildi { get; set; }
    [JsonPropertyName("yazdirma_zamani")]
    public string YazdirmaZamani { get; set; }
    [JsonPropertyName("aciklama")]
    public string Aciklama { get; set; }
    [JsonPropertyName("sira")]
    public int Sira { get; set; }
    /// <summary>
    /// The initializer runs before the JSON is applied, so a row without miktar keeps a quantity of
    /// 1, while an explicit 0 replaces it.
    /// </summary>
    [JsonPropertyName("miktar")]
    public decimal Miktar { get; set; } = 1m;
    /// <summary>
    /// Likewise a row without onaylandi stays 1, and only an explicit value changes it.
    /// </summary>
    [JsonPropertyName("onaylandi")]
    public int Onaylandi { get; set; } = 1;
}

/// <summary>
/// Rows link to their detail line through SiparisDetayUuid; FiyatFarki reads 0 when absent.
/// </summary>
public sealed class RemoteSiparisDetaySecenek
{
    [JsonPropertyName("siparis_detay_secenek_uuid")]
    public string SiparisDetaySecenekUuid { get; set; }
    [JsonPropertyName("siparis_detay_uuid")]
    public string SiparisDetayUuid { get; set; }
    [JsonPropertyName("urun_secenek_uuid")]
    public string UrunSecenekUuid { get; set; }
    [JsonPropertyName("secenek_adi")]
    public string SecenekAdi { get; set; }
    [JsonPropertyName("fiyat_farki")]
    public decimal FiyatFarki { get; set; }
}

/// <summary>
/// Miktar and IptalMiktar are separate decimals with no link enforced between them here; both read
/// 0 when absent.
/// </summary>
public sealed class RemoteSiparisDetayKapanis
{
    [JsonPropertyName("siparis_uuid")]
    public string SiparisUuid { get; set; }
    [JsonPropertyName("siparis_detay_uuid")]
    public string SiparisDetayUuid { get; set; }
    [JsonPropertyName("miktar")]
    public decimal Miktar { get; set; }
    [JsonPropertyName("iptal_miktar")]
    public decimal IptalMiktar { get; set; }
    [JsonPropertyName("olusturma_zamani")]
    public string OlusturmaZamani { get; set; }
    [JsonPropertyName("guncelleme_zamani")]
    public string GuncellemeZamani { get; set; }
    [JsonPropertyName("iptal_aciklama")]
    public string IptalAciklama { get; set; }
    [JsonPropertyName("iptal_guncelleme_zamani")]
    public string IptalGuncellemeZamani { get; set; }
}

/// <summary>
/// OdemeKontrol is an int flag and reads 0 when absent, while PosUuid and PavoSatisUuid stay null
/// when not sent.
/// </summary>
public sealed class RemoteSiparisOdeme
{
    [JsonPropertyName("siparis_odeme_uuid")]
    public string SiparisOdemeUuid { get; set; }
    [JsonPropertyName("siparis_uuid")]
    public string SiparisUuid { get; set; }
    [JsonPropertyName("odeme_tarih")]
    public string OdemeTarih { get; set; }
    [JsonPropertyName("odeme_tipi")]
    public string OdemeTipi { get; set; }
    [JsonPropertyName("tutar")]
    public decimal Tutar { get; set; }
    [JsonPropertyName("pos_uuid")]
    public string PosUuid { get; set; }
    [JsonPropertyName("pavo_satis_uuid")]
    public string PavoSatisUuid { get; set; }
    [JsonPropertyName("odeme_kontrol")]
    public int OdemeKontrol { get; set; }
    [JsonPropertyName("aciklama")]
    public string Aciklama { get; set; }
    [JsonPropertyName("ikram_aciklama")]
    public string IkramAciklama { get; set; }
}

/// <summary>
/// Unlike the order rows, every numeric field here is nullable, so a missing or null key stays null
/// instead of collapsing to 0.
/// </summary>
public sealed class RemoteOptionGroup
{
    [JsonPropertyName("urun_secenek_grup_uuid")]
    public string UrunSecenekGrupUuid { get; set; }
    [JsonPropertyName("urun_uuid")]
    public string UrunUuid { get; set; }
    [JsonPropertyName("urun_secenek_grup")]
    public string UrunSecenekGrup { get; set; }
    /// <summary>
    /// The group's selection counts have no check here that MinSecim is at most MaxSecim.
    /// </summary>
    [JsonPropertyName("coklu_secim")]
    public int? CokluSecim { get; set; }
    [JsonPropertyName("min_secim")]
    public int? MinSecim { get; set; }
    [JsonPropertyName("max_secim")]
    public int? MaxSecim { get; set; }
    [JsonPropertyName("zorunlu")]
    public int? Zorunlu { get; set; }
    [JsonPropertyName("sira")]
    public int? Sira { get; set; }
    [JsonPropertyName("is_deleted")]
    public int? IsDeleted { get; set; }
}

/// <summary>
/// Options point to their group through UrunSecenekGrupUuid, and IsDeleted marks removed rows that
/// still arrive in the list.
/// </summary>
public sealed class RemoteOption
{
    [JsonPropertyName("urun_secenek_uuid")]
    public string UrunSecenekUuid { get; set; }
    [JsonPropertyName("urun_secenek_grup_uuid")]
    public string UrunSecenekGrupUuid { get; set; }
    [JsonPropertyName("secenek_adi")]
    public string SecenekAdi { get; set; }
    [JsonPropertyName("aciklama")]
    public string Aciklama { get; set; }
    /// <summary>
    /// A null FiyatFarki means no value was sent, which a caller must handle apart from an explicit
    /// 0.
    /// </summary>
    [JsonPropertyName("fiyat_farki")]
    public decimal? FiyatFarki { get; set; }
    [JsonPropertyName("varsayilan")]
    public int? Varsayilan { get; set; }
    [JsonPropertyName("aktif")]
    public int? Aktif { get; set; }
    [JsonPropertyName("sira")]
    public int? Sira { get; set; }
    [JsonPropertyName("is_deleted")]
    public int? IsDeleted { get; set; }
}
