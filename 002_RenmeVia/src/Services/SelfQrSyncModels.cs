/*
 * Defines the shapes of the records mapped to and from JSON, one sealed class per record kind.
 * Each JsonPropertyName attribute binds a snake_case key to a property, so renaming a property
 * keeps the mapping, but editing an attribute string breaks it. Every property is nullable, so a
 * key missing from the payload leaves null rather than zero or empty, and callers must tell these
 * cases apart. Flags are ints rather than bools and timestamps are raw strings, so no conversion
 * or format check happens while reading.
 */
using System.Text.Json.Serialization;

namespace RenmeVia.Services;

/// <summary>
/// is_deleted is typed as a number because, with default options, System.Text.Json rejects a JSON
/// number for a bool property.
/// </summary>
public sealed class RemoteMasaMekan
{
    [JsonPropertyName("masa_mekan_uuid")] public string? MasaMekanUuid { get; set; }
    [JsonPropertyName("masa_mekan")] public string? MasaMekan { get; set; }
    [JsonPropertyName("is_deleted")] public int? IsDeleted { get; set; }
}

/// <summary>
/// Shares the masa_mekan_uuid key with RemoteMasaMekan. masa_no is text while masa_sira is an int,
/// so masa_no keeps its characters exactly as sent, leading zeros included.
/// </summary>
public sealed class RemoteMasa
{
    [JsonPropertyName("masa_uuid")] public string? MasaUuid { get; set; }
    [JsonPropertyName("masa_mekan_uuid")] public string? MasaMekanUuid { get; set; }
    [JsonPropertyName("masa_no")] public string? MasaNo { get; set; }
    [JsonPropertyName("masa_sira")] public int? MasaSira { get; set; }
    [JsonPropertyName("selfqr_menu_siparis_aktif")] public int? SelfQrMenuSiparisAktif { get; set; }
    [JsonPropertyName("selfqr_garson_cagri_aktif")] public int? SelfQrGarsonCagriAktif { get; set; }
    [JsonPropertyName("is_deleted")] public int? IsDeleted { get; set; }
}

/// <summary>
/// baglanti_port and pavo_sequence are ints, so under default serializer options a JSON string such
/// as "9100" in either key makes deserialization fail. pos_ip and eslesme_zamani stay plain
/// strings.
/// </summary>
public sealed class RemotePos
{
    [JsonPropertyName("pos_uuid")] public string? PosUuid { get; set; }
    [JsonPropertyName("gorunen_adi")] public string? GorunenAdi { get; set; }
    [JsonPropertyName("makine_no")] public string? MakineNo { get; set; }
    [JsonPropertyName("pos_marka")] public string? PosMarka { get; set; }
    [JsonPropertyName("entegrasyon_modu")] public string? EntegrasyonModu { get; set; }
    [JsonPropertyName("pos_ip")] public string? PosIp { get; set; }
    [JsonPropertyName("baglanti_port")] public int? BaglantiPort { get; set; }
    [JsonPropertyName("logical_yazici_no")] public string? LogicalYaziciNo { get; set; }
    [JsonPropertyName("cihaz_seri_no")] public string? CihazSeriNo { get; set; }
    [JsonPropertyName("lisans_referansi")] public string? LisansReferansi { get; set; }
    [JsonPropertyName("aciklama")] public string? Aciklama { get; set; }
    [JsonPropertyName("aktif")] public int? Aktif { get; set; }
    [JsonPropertyName("eslesme_zamani")] public string? EslesmeZamani { get; set; }
    [JsonPropertyName("pavo_sequence")] public int? PavoSequence { get; set; }
    [JsonPropertyName("fis_genislik")] public string? FisGenislik { get; set; }
    [JsonPropertyName("is_deleted")] public int? IsDeleted { get; set; }
}

/// <summary>
/// baglanti_port and fis_genislik have the same types here as in RemotePos, int and string, so
/// values move between the two classes without conversion.
/// </summary>
public sealed class RemoteYazici
{
    [JsonPropertyName("yazici_uuid")] public string? YaziciUuid { get; set; }
    [JsonPropertyName("yazici_adi")] public string? YaziciAdi { get; set; }
    [JsonPropertyName("yazici_tipi")] public string? YaziciTipi { get; set; }
    [JsonPropertyName("ip_adresi")] public string? IpAdresi { get; set; }
    [JsonPropertyName("baglanti_port")] public int? BaglantiPort { get; set; }
    [JsonPropertyName("aktif")] public int? Aktif { get; set; }
    [JsonPropertyName("fis_genislik")] public string? FisGenislik { get; set; }
    [JsonPropertyName("karakter_satiri")] public int? KarakterSatiri { get; set; }
    [JsonPropertyName("kod_sayfasi")] public string? KodSayfasi { get; set; }
    [JsonPropertyName("yazici_dili")] public string? YaziciDili { get; set; }
    [JsonPropertyName("is_deleted")] public int? IsDeleted { get; set; }
}

/// <summary>
/// Carries both urun_uuid and urun_kategori_uuid next to yazici_uuid. Either may be null, and
/// nothing in this class requires one of them to be set.
/// </summary>
public sealed class RemoteUrunYazici
{
    [JsonPropertyName("urun_yazici_uuid")] public string? UrunYaziciUuid { get; set; }
    [JsonPropertyName("urun_uuid")] public string? UrunUuid { get; set; }
    [JsonPropertyName("urun_kategori_uuid")] public string? UrunKategoriUuid { get; set; }
    [JsonPropertyName("yazici_uuid")] public string? YaziciUuid { get; set; }
    [JsonPropertyName("is_deleted")] public int? IsDeleted { get; set; }
}

/// <summary>
/// Keyed by local_kullanici_uuid, the same key that RemoteLocalKullaniciYetki carries.
/// </summary>
public sealed class RemoteLocalKullanici
{
    [JsonPropertyName("local_kullanici_uuid")] public string? LocalKullaniciUuid { get; set; }
    [JsonPropertyName("kullanici_adi")] public string? KullaniciAdi { get; set; }
    [JsonPropertyName("parola")] public string? Parola { get; set; }
    [JsonPropertyName("kullanici_rol")] public string? KullaniciRol { get; set; }
    [JsonPropertyName("is_deleted")] public int? IsDeleted { get; set; }
}

/// <summary>
/// Has no uuid of its own and no is_deleted key. Its only string keys are local_kullanici_uuid and
/// kaynak_kodu, alongside four int flags and a raw at_time string.
/// </summary>
public sealed class RemoteLocalKullaniciYetki
{
    [JsonPropertyName("local_kullanici_uuid")] public string? LocalKullaniciUuid { get; set; }
    [JsonPropertyName("kaynak_kodu")] public string? KaynakKodu { get; set; }
    [JsonPropertyName("okuma")] public int? Okuma { get; set; }
    [JsonPropertyName("olusturma")] public int? Olusturma { get; set; }
    [JsonPropertyName("guncelleme")] public int? Guncelleme { get; set; }
    [JsonPropertyName("silme")] public int? Silme { get; set; }
    [JsonPropertyName("at_time")] public string? AtTime { get; set; }
}

/// <summary>
/// Holds only uuid strings and has neither is_deleted nor at_time. Six of its keys end in
/// yazici_uuid or pos_uuid, matching the key names in RemoteYazici and RemotePos.
/// </summary>
public sealed class RemotePrintSettings
{
    [JsonPropertyName("print_settings_uuid")] public string? PrintSettingsUuid { get; set; }
    [JsonPropertyName("hesap_yazici_uuid")] public string? HesapYaziciUuid { get; set; }
    [JsonPropertyName("adisyon_yazici_uuid")] public string? AdisyonYaziciUuid { get; set; }
    [JsonPropertyName("tahsilat_yazici_uuid")] public string? TahsilatYaziciUuid { get; set; }
    [JsonPropertyName("tasima_yazici_uuid")] public string? TasimaYaziciUuid { get; set; }
    [JsonPropertyName("iptal_yazici_uuid")] public string? IptalYaziciUuid { get; set; }
    [JsonPropertyName("varsayilan_pos_uuid")] public string? VarsayilanPosUuid { get; set; }
}

/// <summary>
/// Carries an integer kategori_id alongside two uuid keys. urun_kategori_uuid is also a key in
/// RemoteProduct and RemoteUrunYazici. zemin_rengi and font_rengi are kept as raw strings, with no
/// format check.
/// </summary>
public sealed class RemoteCategory
{
    [JsonPropertyName("kategori_id")] public int? KategoriId { get; set; }
    [JsonPropertyName("kategori_uuid")] public string? KategoriUuid { get; set; }
    [JsonPropertyName("urun_kategori_uuid")] public string? UrunKategoriUuid { get; set; }
    [JsonPropertyName("kategori_adi")] public string? KategoriAdi { get; set; }
    [JsonPropertyName("aktif")] public int? Aktif { get; set; }
    [JsonPropertyName("sira")] public int? Sira { get; set; }
    [JsonPropertyName("is_deleted")] public int? IsDeleted { get; set; }
    [JsonPropertyName("at_time")] public string? AtTime { get; set; }
    [JsonPropertyName("zemin_rengi")] public string? ZeminRengi { get; set; }
    [JsonPropertyName("font_rengi")] public string? FontRengi { get; set; }
}

/// <summary>
/// The three decimal fields read JSON numbers such as 12.10 exactly, with no binary floating-point
/// rounding. Under default options, a JSON string in any of them makes deserialization fail.
/// </summary>
public sealed class RemoteProduct
{
    [JsonPropertyName("urun_uuid")] public string? UrunUuid { get; set; }
    [JsonPropertyName("urun_kategori_uuid")] public string? UrunKategoriUuid { get; set; }
    [JsonPropertyName("urun_adi")] public string? UrunAdi { get; set; }
    [JsonPropertyName("aciklama")] public string? Aciklama { get; set; }
    [JsonPropertyName("birim_fiyati")] public decimal? BirimFiyati { get; set; }
    [JsonPropertyName("kdv_oran")] public decimal? KdvOran { get; set; }
    [JsonPropertyName("urun_kodu")] public string? UrunKodu { get; set; }
    [JsonPropertyName("erp_urun_kodu")] public string? ErpUrunKodu { get; set; }
    [JsonPropertyName("aktif")] public int? Aktif { get; set; }
    [JsonPropertyName("sira")] public int? Sira { get; set; }
    [JsonPropertyName("yazdirilmasin")] public int? Yazdirilmasin { get; set; }
    [JsonPropertyName("alis_fiyati")] public decimal? AlisFiyati { get; set; }
    [JsonPropertyName("is_deleted")] public int? IsDeleted { get; set; }
    [JsonPropertyName("at_time")] public string? AtTime { get; set; }
    [JsonPropertyName("alerjen_mi")] public int? AlerjenMi { get; set; }
}
