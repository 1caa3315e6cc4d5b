/*
 * Holds the default label definitions for the waiter mobile page and its basket QR scanner page.
 * Two small factories fill in the fixed scope, client and page fields. Each entry then only states
 * a key and its default text. The texts keep brace tokens such as {count}, {error} and {masaNo}
 * literally, so an edited text should keep the same tokens.
 */
namespace RenmeVia.Services;

/// <summary>
/// Static and internal: the list is read-only from outside and built once per application run.
/// </summary>
internal static class WaiterPageGeneratedSeeds
{
    /// <summary>
    /// Every waiter seed shares the "client" and "waiter" arguments and the waiter page identifier.
    /// Its description is derived from the key, so "waiter.appbar.refresh" gets the description
    /// "Garson mobil labeli: waiter.appbar.refresh". Renaming a key therefore also changes its
    /// description.
    /// </summary>
    private static LabelSeed WaiterSeed(string key, string defaultText) => new(
        key,
        "client",
        "waiter",
        "waiter_mobile_page",
        "Garson mobil labeli: " + key,
        defaultText);

    /// <summary>
    /// Differs from the waiter factory only in the page identifier and the description prefix.
    /// Scanner keys still begin with "waiter.scanner".
    /// </summary>
    private static LabelSeed ScannerSeed(string key, string defaultText) => new(
        key,
        "client",
        "waiter",
        "basket_qr_scanner_page",
        "Garson QR tarayici labeli: " + key,
        defaultText);

    /// <summary>
    /// Built once by the property initializer; callers see it only as an IReadOnlyList. Some
    /// defaults are fragments that begin with their own separator. When " - Masa {masaNo}" fills
    /// the {tableSuffix} token of "Mevcut Siparişler{tableSuffix}" with masaNo 5, the result is
    /// "Mevcut Siparişler - Masa 5". Keys are plain strings here, so a duplicate key would not be
    /// caught by this list.
    /// </summary>
    public static IReadOnlyList<LabelSeed> All { get; } = new List<LabelSeed>
    {
        WaiterSeed("waiter.call.closed", "Garson çağrısi kapatildi."),
        WaiterSeed("waiter.call.close_failed", "Garson çağrısi kapatilamadi: {error}"),
        WaiterSeed("waiter.status.pending.compact", "{count} bekliyor"),
        WaiterSeed("waiter.status.pending.full", "{count} kalem onay bekliyor"),
        WaiterSeed("waiter.status.confirmed.compact", "Hepsi onaylı"),
        WaiterSeed("waiter.status.confirmed.full", "Tüm kalemler onaylı"),
        WaiterSeed("waiter.order.confirm.none", "Onaylanacak sipariş yok."),
        WaiterSeed("waiter.order.confirm.failed", "Sipariş onaylanamadi: {error}"),
        WaiterSeed("waiter.table.required", "Önce bir masa seçin."),
        WaiterSeed("waiter.order.added", "{product} eklendi. Onaylayinca veritabanına yazilacak."),
        WaiterSeed("waiter.order.delete_printed", "Onaylanan sipariş silinemez."),
        WaiterSeed("waiter.error.delete", "Silinemedi: {error}"),
        WaiterSeed("waiter.qr.import.failed", "QR sepeti aktarılamadı: {error}"),
        WaiterSeed("waiter.appbar.title", "Garson - Masa Seç"),
        WaiterSeed("waiter.appbar.search_hint", "Masa {masaNo} ürün ara"),
        WaiterSeed("waiter.appbar.refresh", "Yenile"),
        WaiterSeed("waiter.appbar.logout", "Çıkış"),
        WaiterSeed("waiter.action.retry", "Tekrar dene"),
        WaiterSeed("waiter.location.default", "Mekan"),
        WaiterSeed("waiter.table.card.waiter_call", "Garson"),
        WaiterSeed("waiter.table.card.pending_count", "{count} Bekliyor"),
        WaiterSeed("waiter.table.card.open", "Dolu"),
        WaiterSeed("waiter.category.all", "Tümu"),
        WaiterSeed("waiter.order.sheet.title", "Mevcut Siparişler{tableSuffix}"),
        WaiterSeed("waiter.order.sheet.table_suffix", " - Masa {masaNo}"),
        WaiterSeed("waiter.order.sheet.item_count", "{count} kalem listeleniyor"),
        WaiterSeed("waiter.order.sheet.empty", "Sipariş kalemi yok"),
        WaiterSeed("waiter.common.close", "Kapat"),
        WaiterSeed("waiter.order.sheet.empty_description", "Sipariş kalemi yok. Ürün ekledikce burada listelenir."),
        WaiterSeed("waiter.order.panel.title", "Mevcut Siparişler{tableSuffix}{countSuffix}"),
        WaiterSeed("waiter.order.panel.table_suffix", " - {masaNo}"),
        WaiterSeed("waiter.order.panel.count_suffix", " - {count}"),
        WaiterSeed("waiter.common.cancel", "Vazgec"),
        WaiterSeed("waiter.common.confirm", "Onayla"),
        WaiterSeed("waiter.order.confirmed", "Onaylı"),
        WaiterSeed("waiter.quantity.label", "{quantity} adet"),
        WaiterSeed("waiter.order.panel.empty_description", "Sipariş kalemi yok. Ürün ekledikce buraya düşer."),
        WaiterSeed("waiter.common.delete", "Sil"),
        WaiterSeed("waiter.order.delete_printed_tooltip", "Onaylanan sipariş silinemez"),
        WaiterSeed("waiter.options.validation.invalid_selection", "Zorunlu seçim(ler) eksik veya limit aşıldı."),
        WaiterSeed("waiter.options.selection.multi_range", "Coklu ({min}-{max})"),
        WaiterSeed("waiter.options.manager.group_save_failed", "Grup kaydedilemedi: {error}"),
        WaiterSeed("waiter.options.manager.option_save_failed", "Seçenek kaydedilemedi: {error}"),
        WaiterSeed("waiter.options.manager.title", "{product} - Seçenekler"),
        WaiterSeed("waiter.options.manager.add_group", "Yeni Grup"),
        WaiterSeed("waiter.options.manager.empty", "Henüz seçenek grubu yok."),
        WaiterSeed("waiter.options.group.summary", "{selectionMode} - min:{min} max:{max}{requiredSuffix}"),
        WaiterSeed("waiter.options.group.required_suffix", " - Zorunlu"),
        WaiterSeed("waiter.options.option.summary", "Fark: {priceDiff}{defaultSuffix}{activeSuffix}"),
        WaiterSeed("waiter.options.option.default_suffix", " - Varsayılan"),
        WaiterSeed("waiter.options.option.passive_suffix", " - Pasif"),
        WaiterSeed("waiter.common.save", "Kaydet"),
        ScannerSeed("waiter.scanner.manual.title", "QR İçeriği Gir"),
        ScannerSeed("waiter.scanner.manual.hint", "Sepet linkini veya QR içeriğini buraya yapistirin"),
        ScannerSeed("waiter.scanner.manual.cancel", "Vazgec"),
        ScannerSeed("waiter.scanner.manual.confirm", "Aktar"),
        ScannerSeed("waiter.scanner.camera.error", "Kamera açılamadı: {error}"),
        ScannerSeed("waiter.scanner.camera.inseçure_help", "Web tarayıcısında kamera için HTTPS veya localhost gerekir. Isterseniz sağ üstteki kalem ikonundan QR linkini elle yapistirabilirsiniz."),
        ScannerSeed("waiter.scanner.title", "Sepet QR Okut"),
        ScannerSeed("waiter.scanner.action.flash", "Flas"),
        ScannerSeed("waiter.scanner.action.switch_camera", "Kamera degistir"),
        ScannerSeed("waiter.scanner.action.paste", "QR içeriği yapistir"),
        ScannerSeed("waiter.scanner.banner.inseçure", "Web kamerasinin çalışması için adresin HTTPS veya localhost olmasi gerekir. Bu adreste kamera acilmazsa sağ üstteki kalem ikonundan QR linkini yapistirabilirsiniz.")
    };
}
