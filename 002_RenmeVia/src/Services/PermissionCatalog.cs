/*
 * Defines the permission resources the app knows about and the default access each user gets to
 * them. All lists every resource with its display title, group, sort order and whether it is a
 * tab. BuildDefaultGrant derives read/create/update/delete flags from the username and role, using
 * Full and None as the all-true and all-false building blocks.
 */
namespace RenmeVia.Services;

public sealed record PermissionDefinition(
    string ResourceKey,
    string Title,
    string Group,
    string Description,
    int Order,
    bool IsTab);

public sealed record PermissionGrant(
    string ResourceKey,
    bool CanRead,
    bool CanCreate,
    bool CanUpdate,
    bool CanDelete);

public static class PermissionCatalog
{
    public const string Kasa = "kasa";
    public const string Adisyon = "adisyon";
    public const string PavoPending = "pavoPending";
    public const string Reports = "reports";
    public const string Connection = "connection";
    public const string Program = "program";
    public const string Products = "products";
    public const string Categories = "categories";
    public const string Users = "users";
    public const string SelfQrDashboard = "selfQrDashboard";
    public const string Tahsilat = "tahsilat";
    public const string MasaTutar = "masaTutar";

    /// <summary>
    /// Order values go up in steps of 10, except Tahsilat at 105. Nine entries are tabs (IsTab
    /// true) and the last three are feature permissions.
    /// </summary>
    public static readonly IReadOnlyList<PermissionDefinition> All = new List<PermissionDefinition>
    {
        new PermissionDefinition(Kasa, "Kasa", "Sekmeler", "Masa ve siparis operasyonlari", 10, true),
        new PermissionDefinition(Adisyon, "Adisyon", "Sekmeler", "Adisyon ozet sekmesi", 20, true),
        new PermissionDefinition(PavoPending, "Pavo Askida", "Sekmeler", "Bekleyen ve askidaki Pavo islemleri", 30, true),
        new PermissionDefinition(Reports, "Raporlar", "Sekmeler", "Rapor ekranlari", 40, true),
        new PermissionDefinition(Connection, "Baglanti", "Sekmeler", "Yazici, cihaz ve baglanti ayarlari", 50, true),
        new PermissionDefinition(Program, "Program", "Sekmeler", "Program ayarlari", 60, true),
        new PermissionDefinition(Products, "Urunler", "Sekmeler", "Urun yonetimi", 70, true),
        new PermissionDefinition(Categories, "Kategoriler", "Sekmeler", "Kategori, secenek ve yazici eslesmeleri", 80, true),
        new PermissionDefinition(Users, "Kullanicilar", "Yonetim", "Kullanici ve yetki yonetimi", 90, true),
        new PermissionDefinition(SelfQrDashboard, "SelfQR Panel", "Ozellikler", "Web dashboard acma yetkisi", 100, false),
        new PermissionDefinition(Tahsilat, "Tahsilat", "Ozellikler", "Kasada odeme alma yetkisi", 105, false),
        new PermissionDefinition(MasaTutar, "Masa Tutarlari", "Ozellikler", "Masalarda toplam tutar goruntuleme", 110, false)
    };

    /// <summary>
    /// Case-insensitive, so "KASA" and "kasa" both exist.
    /// </summary>
    public static bool Exists(string resourceKey)
        => All.Any(item => string.Equals(item.ResourceKey, resourceKey, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// A username of "root" in any case gets full access to any key, even one that Exists would
    /// reject. Other users are judged by role only, and the role is trimmed and lower-cased first.
    /// For example, role " Garson " with key "KASA" gives read and create but no update or delete.
    /// The returned grant keeps resourceKey exactly as passed in.
    /// </summary>
    public static PermissionGrant BuildDefaultGrant(string? username, string? role, string resourceKey)
    {
        if (string.Equals(username, "root", StringComparison.OrdinalIgnoreCase))
        {
            return Full(resourceKey);
        }

        var normalizedRole = (role ?? string.Empty).Trim().ToLowerInvariant();
        // The "kasa" role gets every resource except Users. The "garson" role gets only the Kasa
        // resource, partly. A null, empty or unknown role gets nothing.
        return normalizedRole switch
        {
            "kasa" when !string.Equals(resourceKey, Users, StringComparison.OrdinalIgnoreCase) => Full(resourceKey),
            "kasa" => None(resourceKey),
            "garson" when string.Equals(resourceKey, Kasa, StringComparison.OrdinalIgnoreCase) => new PermissionGrant(resourceKey, true, true, false, false),
            "garson" => None(resourceKey),
            _ => None(resourceKey)
        };
    }

    public static PermissionGrant Full(string resourceKey)
        => new(resourceKey, true, true, true, true);

    public static PermissionGrant None(string resourceKey)
        => new(resourceKey, false, false, false, false);
}
