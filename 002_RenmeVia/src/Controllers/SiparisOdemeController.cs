/*
 * Serves the HTTP API for order payment rows in siparis_odeme, open only to authenticated callers
 * with the tahsilat permission. Create and Update validate a request through
 * NormalizePaymentAsync, which checks the amount against the remaining balance computed by
 * LoadOrderFinancialsAsync and maps the payment type to its stored form. They then pick a POS for
 * card payments, write the row and call RefreshOrderPaymentStateAsync to recompute the order's
 * Odendi and Odeme_Zamani. Delete either cancels a linked Pavo sale on the device and removes
 * every payment row of that sale, or removes a single payment with its product split.
 * CleanupStalePending first marks completed pending Pavo payments as settled, then deletes the
 * remaining stale pending ones. Each request opens one MySqlConnection that all static helpers
 * share, and each successful write asks CatalogSyncService to push soon.
 */
using System.Data;
using MySqlConnector;
using System.Globalization;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using RenmeVia.Data;
using RenmeVia.Models;
using System.Linq;
using RenmeVia.Services;

namespace RenmeVia.Controllers
{
    /// <summary>
    /// Every endpoint inherits the Authorize and tahsilat permission attributes; all helpers are
    /// static and take the request's open connection, so the controller keeps no per-request state
    /// beyond its two injected services.
    /// </summary>
    [ApiController]
    [Route("api/[controller]")]
    [Authorize]
    [RenmeVia.Security.RequiresPermission("tahsilat")]
    public class SiparisOdemeController : ControllerBase
    {
        /// <summary>
        /// Written into Aciklama by ClassifyPayment for an Indirim payment, which is stored with
        /// type Nakit; the confirm and cleanup SQL match it so discount rows are never confirmed or
        /// deleted there.
        /// </summary>
        private const string DiscountNoteMarker = "__DISCOUNT__";
        /// <summary>
        /// Prefix for a percent discount: ClassifyPayment appends the caller's note, so a note of
        /// 10 is stored as __DISCOUNT_PERCENT__:10, and the SQL matches it through LIKE with a
        /// trailing %.
        /// </summary>
        private const string DiscountPercentNotePrefix = "__DISCOUNT_PERCENT__:";
        /// <summary>
        /// Used only to call TriggerPushSoon after a write succeeds.
        /// </summary>
        private readonly CatalogSyncService _sync;
        /// <summary>
        /// Used by Delete to cancel the persisted Pavo sale before its payment rows are removed.
        /// </summary>
        private readonly PavoDeviceService _pavoDeviceService;
        public SiparisOdemeController(CatalogSyncService sync, PavoDeviceService pavoDeviceService) { _sync = sync; _pavoDeviceService = pavoDeviceService; }

        /// <summary>
        /// Returns every payment row without filtering; Pos_UUID, Pavo_Satis_UUID, Aciklama and
        /// Ikram_Aciklama become null when NULL, while the other columns are read without a null
        /// check.
        /// </summary>
        [HttpGet]
        public async Task<ActionResult<List<SiparisOdeme>>> GetAll()
        {
            var list = new List<SiparisOdeme>();
            // Each endpoint opens its own connection and disposes it when the method ends.
            using var conn = DatabaseHelper.GetConnection();
            await conn.OpenAsync();
            using var cmd = new MySqlCommand(@"SELECT Siparis_Odeme_UUID, Siparis_UUID, Odeme_Tarih, Odeme_Tipi, Tutar, Pos_UUID, Pavo_Satis_UUID, Odeme_Kontrol, Fis_Yazildi, Aciklama, Ikram_Aciklama FROM siparis_odeme", conn);
            using var reader = await cmd.ExecuteReaderAsync();
            while (await reader.ReadAsync()) { list.Add(new SiparisOdeme { Siparis_Odeme_UUID = reader.GetString("Siparis_Odeme_UUID"), Siparis_UUID = reader.GetString("Siparis_UUID"), Odeme_Tarih = reader.GetDateTime("Odeme_Tarih"), Odeme_Tipi = reader.GetString("Odeme_Tipi"), Tutar = reader.GetDecimal("Tutar"), Pos_UUID = reader.IsDBNull(reader.GetOrdinal("Pos_UUID")) ? null : reader.GetString("Pos_UUID"), Pavo_Satis_UUID = reader.IsDBNull(reader.GetOrdinal("Pavo_Satis_UUID")) ? null : reader.GetString("Pavo_Satis_UUID"), Odeme_Kontrol = reader.GetBoolean("Odeme_Kontrol"), Fis_Yazildi = reader.GetBoolean("Fis_Yazildi"), Aciklama = reader.IsDBNull(reader.GetOrdinal("Aciklama")) ? null : reader.GetString("Aciklama"), Ikram_Aciklama = reader.IsDBNull(reader.GetOrdinal("Ikram_Aciklama")) ? null : reader.GetString("Ikram_Aciklama") }); }
            return Ok(list);
        }

        /// <summary>
        /// Bu bir odeme (cek) altinda hangi urunlerin ne miktarda odendigi.
        /// siparis_odeme_detay satirlarini siparis_detay ile esleyerek urun adi,
        /// birim fiyat ve satir tutariyla birlikte doner.
        /// </summary>
        [HttpGet("{uuid}/detay")]
        public async Task<ActionResult<List<SiparisOdemeDetaySatir>>> GetDetay(string uuid, CancellationToken cancellationToken)
        {
            // A null or whitespace id becomes empty and is rejected with 400 before any connection
            // is opened.
            var normalized = (uuid ?? string.Empty).Trim();
            if (normalized.Length == 0)
                return BadRequest(new { error = "Odeme kimligi zorunludur." });

            var list = new List<SiparisOdemeDetaySatir>();
            using var conn = DatabaseHelper.GetConnection();
            await conn.OpenAsync(cancellationToken);
            try
            {
                // The LEFT JOIN keeps split rows whose siparis_detay line no longer exists;
                // COALESCE then yields an empty name and price 0, so such a row reports Tutar 0.
                using var cmd = new MySqlCommand(@"SELECT sod.Siparis_Detay_UUID, sod.Miktar,
       COALESCE(sd.Urun_Adi, '') AS Urun_Adi,
       COALESCE(sd.Birim_Fiyat, 0) AS Birim_Fiyat
FROM siparis_odeme_detay sod
LEFT JOIN siparis_detay sd ON sd.Siparis_Detay_UUID = sod.Siparis_Detay_UUID
WHERE sod.Siparis_Odeme_UUID = @uuid
ORDER BY sd.Sira, sd.Urun_Adi", conn);
                cmd.Parameters.AddWithValue("@uuid", normalized);
                using var reader = await cmd.ExecuteReaderAsync(cancellationToken);
                while (await reader.ReadAsync(cancellationToken))
                {
                    var miktar = reader.GetDecimal("Miktar");
                    var birimFiyat = reader.GetDecimal("Birim_Fiyat");
                    // The line amount is computed here rather than read: Miktar 2 at Birim_Fiyat
                    // 12.50 gives Tutar 25.00.
                    list.Add(new SiparisOdemeDetaySatir
                    {
                        Siparis_Detay_UUID = reader.GetString("Siparis_Detay_UUID"),
                        Urun_Adi = reader.GetString("Urun_Adi"),
                        Miktar = miktar,
                        Birim_Fiyat = birimFiyat,
                        Tutar = miktar * birimFiyat
                    });
                }
            }
            catch (MySqlException)
            {
                // Tablo henuz uygulanmamis. Geriye bos liste doneriz;
                // istemci hata vermez, ayrintiyi gostermez.
            }
            return Ok(list);
        }

        /// <summary>
        /// Every validation runs before the insert; a failed check throws
        /// InvalidOperationException, which the catch returns as 400 with its message. The new row
        /// is always stored with Odeme_Kontrol true, which LoadOrderFinancialsAsync treats as
        /// pending rather than settled, and the response echoes the normalized values actually
        /// written rather than the raw request.
        /// </summary>
        [HttpPost]
        public async Task<ActionResult<SiparisOdeme>> Create([FromBody] SiparisOdeme item, CancellationToken cancellationToken)
        {
            try
            {
                using var conn = DatabaseHelper.GetConnection();
                await conn.OpenAsync();
                // Runs before validation, so it happens even when the payment is then rejected
                // with 400.
                await TimedItemService.SyncAsync(conn, item.Siparis_UUID, null, cancellationToken);
                var normalized = await NormalizePaymentAsync(conn, item, null, cancellationToken);
                // Trimmed only after validation; NormalizePaymentAsync trims its own copy for the
                // lookup, and the trimmed id is what gets inserted and used below.
                item.Siparis_UUID = item.Siparis_UUID.Trim();
                var posId = await ResolvePosIdForPaymentAsync(conn, normalized.DbPaymentType, item.Pos_UUID, cancellationToken);
                // A caller-supplied payment id is kept; a blank one is replaced with a new Guid
                // string.
                item.Siparis_Odeme_UUID = string.IsNullOrWhiteSpace(item.Siparis_Odeme_UUID) ? Guid.NewGuid().ToString() : item.Siparis_Odeme_UUID;
                using var cmd = new MySqlCommand(@"INSERT INTO siparis_odeme (Siparis_Odeme_UUID, Siparis_UUID, Odeme_Tarih, Odeme_Tipi, Tutar, Pos_UUID, Odeme_Kontrol, Aciklama, Ikram_Aciklama) 
                                    VALUES (@Siparis_Odeme_UUID, @Siparis_UUID, @Odeme_Tarih, @Odeme_Tipi, @Tutar, @Pos_UUID, @Odeme_Kontrol, @Aciklama, @Ikram_Aciklama)", conn);
                cmd.Parameters.AddWithValue("@Siparis_Odeme_UUID", item.Siparis_Odeme_UUID);
                cmd.Parameters.AddWithValue("@Siparis_UUID", item.Siparis_UUID);
                cmd.Parameters.AddWithValue("@Odeme_Tarih", normalized.PaymentDate);
                cmd.Parameters.AddWithValue("@Odeme_Tipi", normalized.DbPaymentType);
                cmd.Parameters.AddWithValue("@Tutar", normalized.Amount);
                cmd.Parameters.AddWithValue("@Pos_UUID", (object?)posId ?? DBNull.Value);
                // New payments start pending; Update keeps the stored flag, and in this controller
                // only ConfirmSuccessfulPendingPaymentsAsync sets it to 0.
                cmd.Parameters.AddWithValue("@Odeme_Kontrol", true);
                cmd.Parameters.AddWithValue("@Aciklama", (object?)normalized.DbNote ?? DBNull.Value);
                var normalizedCompReason = NormalizeCompReason(item.Ikram_Aciklama);
                cmd.Parameters.AddWithValue("@Ikram_Aciklama", (object?)normalizedCompReason ?? DBNull.Value);
                await cmd.ExecuteNonQueryAsync();
                item.Odeme_Tarih = normalized.PaymentDate;
                item.Odeme_Tipi = normalized.DbPaymentType;
                item.Tutar = normalized.Amount;
                item.Pos_UUID = posId;
                item.Odeme_Kontrol = true;
                item.Aciklama = normalized.DbNote;
                item.Ikram_Aciklama = NormalizeCompReason(item.Ikram_Aciklama);

                // The split and order state are written after the payment row exists; a null or
                // empty Kalemler stores no split.
                await InsertPaymentDetailsAsync(conn, item.Siparis_Odeme_UUID, item.Siparis_UUID, item.Kalemler, cancellationToken);
                // Odendi is computed from settled amounts, so a pending payment created here does
                // not by itself raise the settled amount.
                await RefreshOrderPaymentStateAsync(conn, item.Siparis_UUID, cancellationToken);

                _sync.TriggerPushSoon();
                return Ok(item);
            }
            catch (InvalidOperationException ex)
            {
                return BadRequest(new { error = ex.Message });
            }
        }

        /// <summary>
        /// Requires the payment id to exist (404 otherwise) and revalidates with this payment left
        /// out of the balance, so its old amount is not counted against its new one. Example: total
        /// 100 with payments 60 and 40 (this one); excluding it leaves 60 planned and 40 remaining,
        /// so changing it to 40 passes, while 45 fails unless 5 is within BalanceTolerance. The
        /// split rows and Pavo_Satis_UUID are not touched.
        /// </summary>
        [HttpPut]
        public async Task<ActionResult> Update([FromBody] SiparisOdeme item, CancellationToken cancellationToken)
        {
            try
            {
                using var conn = DatabaseHelper.GetConnection();
                await conn.OpenAsync();
                var existingPayment = await LoadStoredPaymentAsync(conn, item.Siparis_Odeme_UUID, cancellationToken);
                if (existingPayment == null)
                    return NotFound("Odeme bulunamadi.");
                // Runs after the existence check, so a missing payment gives 404 rather than a
                // validation error.
                var normalized = await NormalizePaymentAsync(conn, item, item.Siparis_Odeme_UUID, cancellationToken);
                item.Siparis_UUID = item.Siparis_UUID.Trim();
                var posId = await ResolvePosIdForPaymentAsync(conn, normalized.DbPaymentType, item.Pos_UUID, cancellationToken);
                using var cmd = new MySqlCommand(@"UPDATE siparis_odeme SET Siparis_UUID=@Siparis_UUID, Odeme_Tarih=@Odeme_Tarih, 
                                Odeme_Tipi=@Odeme_Tipi, Tutar=@Tutar, Pos_UUID=@Pos_UUID, Odeme_Kontrol=@Odeme_Kontrol, Aciklama=@Aciklama, Ikram_Aciklama=@Ikram_Aciklama 
                  WHERE Siparis_Odeme_UUID=@Siparis_Odeme_UUID", conn);
                cmd.Parameters.AddWithValue("@Siparis_Odeme_UUID", item.Siparis_Odeme_UUID);
                cmd.Parameters.AddWithValue("@Siparis_UUID", item.Siparis_UUID);
                cmd.Parameters.AddWithValue("@Odeme_Tarih", normalized.PaymentDate);
                cmd.Parameters.AddWithValue("@Odeme_Tipi", normalized.DbPaymentType);
                cmd.Parameters.AddWithValue("@Tutar", normalized.Amount);
                cmd.Parameters.AddWithValue("@Pos_UUID", (object?)posId ?? DBNull.Value);
                // The pending or settled flag is carried over from the stored row; the request's
                // Odeme_Kontrol is ignored.
                cmd.Parameters.AddWithValue("@Odeme_Kontrol", existingPayment.Value.OdemeKontrol);
                cmd.Parameters.AddWithValue("@Aciklama", (object?)normalized.DbNote ?? DBNull.Value);
                var normalizedCompReason = NormalizeCompReason(item.Ikram_Aciklama);
                cmd.Parameters.AddWithValue("@Ikram_Aciklama", (object?)normalizedCompReason ?? DBNull.Value);
                await cmd.ExecuteNonQueryAsync();
                item.Pos_UUID = posId;
                item.Odeme_Kontrol = existingPayment.Value.OdemeKontrol;
                // Refreshes the order the payment now belongs to, and also its previous order when
                // Siparis_UUID changed, so both orders' Odendi reflect the move.
                await RefreshOrderPaymentStateAsync(conn, item.Siparis_UUID, cancellationToken);
                if (!string.Equals(existingPayment.Value.OrderId, item.Siparis_UUID, StringComparison.OrdinalIgnoreCase))
                    await RefreshOrderPaymentStateAsync(conn, existingPayment.Value.OrderId, cancellationToken);
                _sync.TriggerPushSoon();
                return Ok("Güncellendi");
            }
            catch (InvalidOperationException ex)
            {
                return BadRequest(new { error = ex.Message });
            }
        }

        /// <summary>
        /// With cancelPavo true (the default) and a Pavo sale on the payment, the whole sale is
        /// cancelled on the device and all of its payment rows are deleted; otherwise only this
        /// payment and its split are deleted. In both branches, if the order was closed before and
        /// is no longer fully paid afterwards, the order state is not refreshed and the response
        /// reports ReopenPending true.
        /// </summary>
        [HttpDelete("{uuid}")]
        public async Task<ActionResult<PaymentCancelResponse>> Delete(
            string uuid,
            [FromQuery] bool cancelPavo = true,
            CancellationToken cancellationToken = default)
        {
            try
            {
                using var conn = DatabaseHelper.GetConnection();
                await conn.OpenAsync(cancellationToken);

                // The snapshot, including whether the order was closed, is taken before anything
                // is deleted.
                var storedPayment = await LoadStoredPaymentAsync(conn, uuid, cancellationToken);
                if (storedPayment == null)
                    return NotFound("Odeme bulunamadi.");
                var existingPayment = storedPayment.Value;

                // A blank Pavo_Satis_UUID counts as none and falls through to the single-row
                // delete.
                if (cancelPavo && !string.IsNullOrWhiteSpace(existingPayment.PavoSaleId))
                {
                    // The device call comes first, and the payment rows are deleted whatever
                    // status it returns.
                    var pavoResult = await _pavoDeviceService.CancelPersistedSaleAsync(existingPayment.PavoSaleId, cancellationToken);
                    var removedCount = await DeletePaymentsByPavoSaleAsync(conn, existingPayment.PavoSaleId, cancellationToken);
                    // Only status 7 or 11 counts as cancelled here; any other status still deletes
                    // the rows but never sets reopenPending.
                    var pavoCancelled = pavoResult.StatusId is 7 or 11;

                    // Financials are read after the rows are gone, so the settled amount already
                    // excludes the removed sale.
                    var financials = await LoadOrderFinancialsAsync(conn, existingPayment.OrderId, null, cancellationToken);
                    var fullyPaid = financials.Exists && OrderPaymentState.IsOrderPaid(financials.OrderTotal, financials.SettledAmount);
                    // Example: a closed order of 100 paid by one Pavo sale of 100; after status 7
                    // the settled amount is 0, so reopenPending is true and Odendi is left as it
                    // was.
                    var reopenPending = pavoCancelled && existingPayment.OrderWasClosed && financials.Exists && !fullyPaid;

                    // Skipping the refresh keeps the order's Odendi and Odeme_Zamani unchanged
                    // while a reopen is pending.
                    if (!reopenPending)
                        await RefreshOrderPaymentStateAsync(conn, existingPayment.OrderId, cancellationToken);

                    _sync.TriggerPushSoon();

                    // CancelledPavoSale is true in this branch whatever status came back; the
                    // message prefers the device's own text unless a reopen is pending.
                    return Ok(new PaymentCancelResponse
                    {
                        Message = reopenPending
                            ? "Pavo satisi iptal edildi."
                            : string.IsNullOrWhiteSpace(pavoResult.Message)
                                ? $"Pavo satisi iptal edildi. {removedCount} odeme satiri kaldirildi."
                                : pavoResult.Message,
                        CancelledPavoSale = true,
                        CancelledPaymentCount = removedCount,
                        PavoSaleUuid = existingPayment.PavoSaleId,
                        PavoStatusId = pavoResult.StatusId,
                        ReopenPending = reopenPending,
                        OrderUuid = existingPayment.OrderId
                    });
                }

                // Bu cekin urun dagilimi varsa once onu sil. Tablo yoksa
                // (eski sunucu) hata vermez; sadece cek silinir.
                try
                {
                    // Reached for payments without a Pavo sale, or when cancelPavo is false, in
                    // which case only this one row of a Pavo sale is removed and the device is not
                    // contacted.
                    using var detayCmd = new MySqlCommand("DELETE FROM siparis_odeme_detay WHERE Siparis_Odeme_UUID=@Siparis_Odeme_UUID", conn);
                    detayCmd.Parameters.AddWithValue("@Siparis_Odeme_UUID", uuid);
                    await detayCmd.ExecuteNonQueryAsync(cancellationToken);
                }
                catch (MySqlException)
                {
                }

                // Deletes by the route id, which matched a stored row above.
                using var cmd = new MySqlCommand("DELETE FROM siparis_odeme WHERE Siparis_Odeme_UUID=@Siparis_Odeme_UUID", conn);
                cmd.Parameters.AddWithValue("@Siparis_Odeme_UUID", uuid);
                await cmd.ExecuteNonQueryAsync(cancellationToken);

                var financialsAfterCancel = await LoadOrderFinancialsAsync(conn, existingPayment.OrderId, null, cancellationToken);
                var fullyPaidAfterCancel = financialsAfterCancel.Exists && OrderPaymentState.IsOrderPaid(financialsAfterCancel.OrderTotal, financialsAfterCancel.SettledAmount);
                // Same reopen rule as the Pavo branch without the status check: a closed order
                // left short of its total keeps its state and reports ReopenPending.
                var nonPavoReopenPending = existingPayment.OrderWasClosed && financialsAfterCancel.Exists && !fullyPaidAfterCancel;

                if (!nonPavoReopenPending)
                    await RefreshOrderPaymentStateAsync(conn, existingPayment.OrderId, cancellationToken);

                _sync.TriggerPushSoon();
                return Ok(new PaymentCancelResponse
                {
                    Message = "Odeme kaydi silindi.",
                    CancelledPavoSale = false,
                    CancelledPaymentCount = 1,
                    ReopenPending = nonPavoReopenPending,
                    OrderUuid = existingPayment.OrderId
                });
            }
            catch (InvalidOperationException ex)
            {
                return BadRequest(new { error = ex.Message });
            }
        }

        /// <summary>
        /// Blank order ids get 400. The order state and sync push are refreshed only when something
        /// was confirmed or deleted; the counts and a summary message are returned either way.
        /// </summary>
        [HttpPost("cleanup-stale-pending/{orderId}")]
        public async Task<ActionResult<object>> CleanupStalePending(string orderId, CancellationToken cancellationToken)
        {
            var normalizedOrderId = NormalizeId(orderId);
            if (normalizedOrderId == null)
                return BadRequest(new { error = "Siparis kimligi zorunludur." });

            using var conn = DatabaseHelper.GetConnection();
            await conn.OpenAsync(cancellationToken);

            var cleanup = await CleanupStalePendingPaymentsAsync(conn, normalizedOrderId, cancellationToken);
            if (cleanup.DeletedPaymentCount > 0 || cleanup.ConfirmedPaymentCount > 0)
            {
                await RefreshOrderPaymentStateAsync(conn, normalizedOrderId, cancellationToken);
                _sync.TriggerPushSoon();
            }

            return Ok(new
            {
                deletedPaymentCount = cleanup.DeletedPaymentCount,
                confirmedPaymentCount = cleanup.ConfirmedPaymentCount,
                affectedPavoSaleCount = cleanup.AffectedPavoSaleCount,
                message = cleanup.DeletedPaymentCount == 0 && cleanup.ConfirmedPaymentCount == 0
                    ? "Bekleyen eski odeme kaydi bulunmadi."
                    : $"{cleanup.DeletedPaymentCount} eski bekleyen odeme kaydi temizlendi, {cleanup.ConfirmedPaymentCount} tamamlanmis odeme onaylandi."
            });
        }

        /// <summary>
        /// Checks run in this order, each throwing InvalidOperationException: order id present,
        /// amount above zero, order exists, payment type known (inside ClassifyPayment), comp
        /// reason given for an __IKRAM__ note, order total above zero, and amount within the
        /// remaining balance. excludePaymentId leaves the payment being edited out of the planned
        /// amount.
        /// </summary>
        private static async Task<NormalizedPayment> NormalizePaymentAsync(MySqlConnection conn, SiparisOdeme item, string? excludePaymentId, CancellationToken cancellationToken)
        {
            if (string.IsNullOrWhiteSpace(item.Siparis_UUID))
                throw new InvalidOperationException("Siparis_UUID zorunludur.");

            if (item.Tutar <= 0)
                throw new InvalidOperationException("Odeme tutari sifirdan buyuk olmalidir.");

            var financials = await LoadOrderFinancialsAsync(conn, item.Siparis_UUID.Trim(), excludePaymentId, cancellationToken);
            if (!financials.Exists)
                throw new InvalidOperationException("Siparis bulunamadi.");

            // Remaining is measured against the planned amount, which includes pending payments
            // without a Pavo sale, and is floored at 0. Example: total 100 and planned 70 give 30
            // remaining; with planned 110 remaining is 0, so any amount above tolerance is
            // refused.
            var remainingAmount = financials.OrderTotal - financials.PlannedAmount;
            if (remainingAmount < 0)
                remainingAmount = 0;

            var classification = ClassifyPayment(item.Odeme_Tipi, item.Aciklama);

            if (RequiresCompReason(item.Aciklama) && string.IsNullOrWhiteSpace(item.Ikram_Aciklama))
                throw new InvalidOperationException("Ikram islemi icin aciklama zorunludur.");

            if (financials.OrderTotal <= 0)
                throw new InvalidOperationException("Sipariste tahsil edilecek tutar bulunamadi.");

            if (item.Tutar - remainingAmount > OrderPaymentState.BalanceTolerance)
                throw new InvalidOperationException($"Girilen tutar kalan bakiyeyi asiyor. Kalan: {remainingAmount.ToString("0.00", CultureInfo.InvariantCulture)}");

            // An unset Odeme_Tarih becomes the server's local current time; the amount passes
            // through unchanged.
            return new NormalizedPayment(item.Tutar, classification.DbPaymentType, classification.DbNote, item.Odeme_Tarih == default ? DateTime.Now : item.Odeme_Tarih);
        }

        /// <summary>
        /// True only for a trimmed note equal to __IKRAM__ in any letter case; it is checked on the
        /// raw note, which ClassifyPayment keeps as is for non-discount types.
        /// </summary>
        private static bool RequiresCompReason(string? rawNote)
        {
            var normalized = (rawNote ?? string.Empty).Trim();
            return string.Equals(normalized, "__IKRAM__", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Blank becomes null so an empty reason is stored as SQL NULL; anything else is trimmed.
        /// </summary>
        private static string? NormalizeCompReason(string? reason)
        {
            return string.IsNullOrWhiteSpace(reason) ? null : reason.Trim();
        }

        /// <summary>
        /// Sets Odendi from the settled amount (settled payment rows or the manual closed amount,
        /// whichever is larger) and sets Odeme_Zamani to the latest settled payment date when paid,
        /// or clears it. Does nothing for a missing order.
        /// </summary>
        private static async Task RefreshOrderPaymentStateAsync(MySqlConnection conn, string orderId, CancellationToken cancellationToken)
        {
            var financials = await LoadOrderFinancialsAsync(conn, orderId, null, cancellationToken);
            if (!financials.Exists)
                return;

            var isPaid = OrderPaymentState.IsOrderPaid(financials.OrderTotal, financials.SettledAmount);
            // When paid but no settled row has a date, as when only the manual closed amount
            // covers the total, Odeme_Zamani is written as NULL.
            var paidAt = isPaid ? financials.LastSettlementAt : null;

            // Siparisin tamami odemeye baglandiginda zamanli urunler dondurulur.
            if (financials.PlannedAmount + OrderPaymentState.BalanceTolerance >= financials.OrderTotal && financials.OrderTotal > 0)
            {
                // Freezing uses the planned amount, so timed items stop once payments cover the
                // total even while still pending; a total of 0 never freezes. MySql errors here
                // are swallowed so the order update below still runs.
                try { await TimedItemService.FreezeAsync(conn, orderId, null, null, cancellationToken); }
                catch (MySqlException) { }
            }

            using var cmd = new MySqlCommand(@"UPDATE siparis
SET Odendi = @odendi,
    Odeme_Zamani = @odemeZamani
WHERE Siparis_UUID = @id", conn);
            cmd.Parameters.AddWithValue("@odendi", isPaid ? 1 : 0);
            cmd.Parameters.AddWithValue("@odemeZamani", (object?)paidAt ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@id", orderId);
            await cmd.ExecuteNonQueryAsync(cancellationToken);
        }

        /// <summary>
        /// Removes every payment row carrying this Pavo sale id, whatever order it belongs to, and
        /// returns how many payment rows went. Split rows are deleted first through a subquery on
        /// the same sale id, and a failure there is ignored.
        /// </summary>
        private static async Task<int> DeletePaymentsByPavoSaleAsync(MySqlConnection conn, string pavoSaleId, CancellationToken cancellationToken)
        {
            // Urun dagilim satirlari cekten once silinir.
            try
            {
                using var detayCmd = new MySqlCommand(@"DELETE FROM siparis_odeme_detay
WHERE Siparis_Odeme_UUID IN (SELECT Siparis_Odeme_UUID FROM siparis_odeme WHERE Pavo_Satis_UUID = @id);", conn);
                detayCmd.Parameters.AddWithValue("@id", pavoSaleId);
                await detayCmd.ExecuteNonQueryAsync(cancellationToken);
            }
            catch (MySqlException)
            {
            }

            using var cmd = new MySqlCommand(@"DELETE FROM siparis_odeme
WHERE Pavo_Satis_UUID = @id;", conn);
            cmd.Parameters.AddWithValue("@id", pavoSaleId);
            return await cmd.ExecuteNonQueryAsync(cancellationToken);
        }

        /// <summary>
        /// Stores how much of each order line this payment covers. Example: entries (A,1), (a,2),
        /// (B,0) and one with a blank id merge into A=3, because keys compare case-insensitively
        /// and blank, zero or negative entries are dropped; the first spelling of a key is kept.
        /// </summary>
        private static async Task InsertPaymentDetailsAsync(
            MySqlConnection conn,
            string paymentUuid,
            string orderId,
            List<SiparisOdemeDetayGiris>? kalemler,
            CancellationToken cancellationToken)
        {
            // With no split given, nothing is written and no timed items are frozen.
            if (kalemler == null || kalemler.Count == 0) return;

            // Ayni urun tekrar gelirse tek satira topla (PK cakismasini onler).
            var merged = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);
            foreach (var k in kalemler)
            {
                var id = (k.Siparis_Detay_UUID ?? string.Empty).Trim();
                if (id.Length == 0 || k.Miktar <= 0) continue;
                merged[id] = merged.TryGetValue(id, out var cur) ? cur + k.Miktar : k.Miktar;
            }
            // If every entry was dropped, nothing is written or frozen.
            if (merged.Count == 0) return;

            try
            {
                // One timestamp for all rows, so creation and update times match within a payment.
                var now = DateTime.Now;
                foreach (var kv in merged)
                {
                    // ON DUPLICATE KEY replaces Miktar instead of adding to it, so a repeated line
                    // for the same payment overwrites the earlier quantity.
                    using var cmd = new MySqlCommand(@"INSERT INTO siparis_odeme_detay
(Siparis_Odeme_UUID, Siparis_UUID, Siparis_Detay_UUID, Miktar, Olusturma_Zamani, Guncelleme_Zamani)
VALUES (@odeme, @siparis, @detay, @miktar, @olusturma, @guncelleme)
ON DUPLICATE KEY UPDATE Miktar = VALUES(Miktar), Guncelleme_Zamani = VALUES(Guncelleme_Zamani);", conn);
                    cmd.Parameters.AddWithValue("@odeme", paymentUuid);
                    cmd.Parameters.AddWithValue("@siparis", orderId);
                    cmd.Parameters.AddWithValue("@detay", kv.Key);
                    cmd.Parameters.AddWithValue("@miktar", kv.Value);
                    cmd.Parameters.AddWithValue("@olusturma", now);
                    cmd.Parameters.AddWithValue("@guncelleme", now);
                    await cmd.ExecuteNonQueryAsync(cancellationToken);
                }
            }
            catch (MySqlException)
            {
                // Tablo henuz uygulanmamis: dagilim kaydedilmez;
                // cek normal sekilde alinir.
            }

            // Odenen zamanli urunler dondurulur.
            try { await TimedItemService.FreezeAsync(conn, orderId, merged.Keys.ToList(), null, cancellationToken); }
            catch (MySqlException) { }
        }

        /// <summary>
        /// Builds the balance view shared by validation, refresh and delete. Example with no manual
        /// closed amount: total 100, a settled row of 40 (Odeme_Kontrol 0), a pending row of 30
        /// without a Pavo sale and a pending row of 20 with one give PlannedAmount 70 and
        /// SettledAmount 40; a manual closed amount of 80 would raise both to 80.
        /// </summary>
        private static async Task<OrderFinancials> LoadOrderFinancialsAsync(MySqlConnection conn, string orderId, string? excludePaymentId, CancellationToken cancellationToken)
        {
            var orderTotal = 0m;
            var manualClosedAmount = 0m;
            // The fragment from OrderPaymentState takes @id as its parameter name, so @id must be
            // bound on this command.
            var manualClosedSql = OrderPaymentState.ManualClosedAmountSql("@id");
            using var orderCmd = new MySqlCommand($@"SELECT COUNT(*) AS Cnt,
           COALESCE((SELECT SUM(Tutar) FROM siparis_detay WHERE Siparis_UUID = @id), 0) AS OrderTotal,
           {manualClosedSql} AS ManualClosedAmount
FROM siparis
WHERE Siparis_UUID = @id;", conn);
            orderCmd.Parameters.AddWithValue("@id", orderId);
            bool exists;
            using (var reader = await orderCmd.ExecuteReaderAsync(cancellationToken))
            {
                // COUNT(*) without GROUP BY always yields one row, so the read result is not
                // checked; Cnt 0 means the order is missing.
                await reader.ReadAsync(cancellationToken);
                exists = Convert.ToInt32(reader["Cnt"], CultureInfo.InvariantCulture) > 0;
                // OrderTotal is the sum of the order's siparis_detay Tutar values, 0 when it has
                // no lines.
                orderTotal = reader["OrderTotal"] is DBNull ? 0m : Convert.ToDecimal(reader["OrderTotal"], CultureInfo.InvariantCulture);
                manualClosedAmount = reader["ManualClosedAmount"] is DBNull ? 0m : Convert.ToDecimal(reader["ManualClosedAmount"], CultureInfo.InvariantCulture);
            }

            if (!exists)
                return OrderFinancials.Missing;

            var plannedAmount = 0m;
            var settledAmount = 0m;
            DateTime? lastSettlementAt = null;

            // Pending rows with a non-blank Pavo sale id add 0 to PlannedAmount while every other
            // row adds its Tutar; SettledAmount and LastSettlementAt use only rows whose
            // Odeme_Kontrol is 0 or NULL.
            const string financeSql = @"SELECT COALESCE(SUM(CASE
               WHEN COALESCE(Odeme_Kontrol, 0) = 1
                    AND Pavo_Satis_UUID IS NOT NULL
                    AND TRIM(Pavo_Satis_UUID) <> '' THEN 0
               ELSE Tutar END), 0) AS PlannedAmount,
           COALESCE(SUM(CASE WHEN COALESCE(Odeme_Kontrol, 0) = 0 THEN Tutar ELSE 0 END), 0) AS SettledAmount,
           MAX(CASE WHEN COALESCE(Odeme_Kontrol, 0) = 0 THEN Odeme_Tarih ELSE NULL END) AS LastSettlementAt
FROM siparis_odeme
WHERE Siparis_UUID = @id";
            // The exclusion is appended to the WHERE clause, and its parameter is bound only when
            // an id is given.
            var financeSqlWithExclusion = financeSql + " AND Siparis_Odeme_UUID <> @exclude";

            using (var financeCmd = new MySqlCommand(!string.IsNullOrWhiteSpace(excludePaymentId) ? financeSqlWithExclusion : financeSql, conn))
            {
                financeCmd.Parameters.AddWithValue("@id", orderId);
                if (!string.IsNullOrWhiteSpace(excludePaymentId))
                    financeCmd.Parameters.AddWithValue("@exclude", excludePaymentId);

                using (var reader = await financeCmd.ExecuteReaderAsync(cancellationToken))
                {
                    // An aggregate without GROUP BY returns one row even with no payments, giving
                    // 0, 0 and NULL.
                    if (await reader.ReadAsync(cancellationToken))
                    {
                        plannedAmount = reader["PlannedAmount"] is DBNull ? 0m : Convert.ToDecimal(reader["PlannedAmount"], CultureInfo.InvariantCulture);
                        settledAmount = reader["SettledAmount"] is DBNull ? 0m : Convert.ToDecimal(reader["SettledAmount"], CultureInfo.InvariantCulture);
                        if (!(reader["LastSettlementAt"] is DBNull))
                            lastSettlementAt = Convert.ToDateTime(reader["LastSettlementAt"], CultureInfo.InvariantCulture);
                    }
                }
            }

            // The manual closed amount acts as a floor for both the planned and the settled
            // amount.
            return new OrderFinancials(true, orderTotal, Math.Max(plannedAmount, manualClosedAmount), Math.Max(settledAmount, manualClosedAmount), lastSettlementAt);
        }

        /// <summary>
        /// Confirmation runs first, so pending payments whose Pavo sale succeeded are set to
        /// Odeme_Kontrol 0 and no longer match the delete query. Returns the deleted row count, the
        /// confirmed count and the number of distinct non-blank Pavo sale ids among the deleted
        /// rows.
        /// </summary>
        private static async Task<StalePendingCleanupResult> CleanupStalePendingPaymentsAsync(MySqlConnection conn, string orderId, CancellationToken cancellationToken)
        {
            var confirmedPaymentCount = await ConfirmSuccessfulPendingPaymentsAsync(conn, orderId, cancellationToken);
            var paymentIds = new List<string>();
            var pavoSaleIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // Selects pending, non-discount payments that are Pavo-related (a sale id, or a POS
            // whose brand is Pavo, NULL or empty) and whose sale id is absent, missing from
            // pavo_satis, has an error message or has one of the listed status ids; a pending
            // payment with neither POS nor sale is never selected.
            using (var selectCmd = new MySqlCommand(@"SELECT o.Siparis_Odeme_UUID,
       o.Pavo_Satis_UUID
FROM siparis_odeme o
LEFT JOIN pavo_satis p ON p.Pavo_Satis_UUID = o.Pavo_Satis_UUID
WHERE o.Siparis_UUID = @orderId
  AND COALESCE(o.Odeme_Kontrol, 0) = 1
  AND NOT (
      o.Odeme_Tipi IN ('Indirim', 'Indirim%')
      OR COALESCE(o.Aciklama, '') = @discountNoteMarker
      OR COALESCE(o.Aciklama, '') LIKE @discountPercentPrefix
  )
  -- Bu temizlik YALNIZCA Pavo'ya ait taslak (yarim kalmis) odemeler icindir.
  -- Nakit (Pos_UUID NULL) ve diger cihazlarin (FisYazici test dahil)
  -- beklemedeki odemeleri GERCEK tahsilat kaydidir; silinmemeli, aksi halde
  -- ekran tekrar acildiginda tahsil edilen tutarlar kaybolur. Pavo odemesi:
  -- Pavo satisi olan VEYA POS markasi Pavo (ya da varsayilan/bos) olanlar.
  AND (
      o.Pavo_Satis_UUID IS NOT NULL
      OR EXISTS (
          SELECT 1 FROM pos pp
          WHERE pp.Pos_UUID = o.Pos_UUID
            AND (pp.Pos_Marka = 'Pavo' OR pp.Pos_Marka IS NULL OR pp.Pos_Marka = '')
      )
  )
  AND (
      o.Pavo_Satis_UUID IS NULL
      OR p.Pavo_Satis_UUID IS NULL
      OR p.Son_Hata_Mesaji IS NOT NULL
      OR p.Pavo_StatusId IN (7, 8, 10, 11, 13, 14, 16, 17, 21)
  )
ORDER BY o.Odeme_Tarih ASC, o.Siparis_Odeme_UUID ASC;", conn))
            {
                selectCmd.Parameters.AddWithValue("@orderId", orderId);
                selectCmd.Parameters.AddWithValue("@discountNoteMarker", DiscountNoteMarker);
                selectCmd.Parameters.AddWithValue("@discountPercentPrefix", DiscountPercentNotePrefix + "%");

                using var reader = await selectCmd.ExecuteReaderAsync(cancellationToken);
                while (await reader.ReadAsync(cancellationToken))
                {
                    paymentIds.Add(reader.GetString("Siparis_Odeme_UUID"));
                    if (!reader.IsDBNull(reader.GetOrdinal("Pavo_Satis_UUID")))
                    {
                        var pavoSaleId = reader.GetString("Pavo_Satis_UUID").Trim();
                        if (pavoSaleId.Length > 0)
                            pavoSaleIds.Add(pavoSaleId);
                    }
                }
            }

            // Nothing stale was found, so only the confirmed count is reported.
            if (paymentIds.Count == 0)
                return new StalePendingCleanupResult(0, confirmedPaymentCount, 0);

            // The IN list uses numbered placeholders, one per id, with values bound separately:
            // three ids give IN (@pid0,@pid1,@pid2).
            var sql = "DELETE FROM siparis_odeme WHERE Siparis_Odeme_UUID IN (";
            for (var i = 0; i < paymentIds.Count; i++)
            {
                if (i > 0)
                    sql += ",";
                sql += $"@pid{i}";
            }
            sql += ");";

            using var deleteCmd = new MySqlCommand(sql, conn);
            for (var i = 0; i < paymentIds.Count; i++)
                deleteCmd.Parameters.AddWithValue($"@pid{i}", paymentIds[i]);

            var deletedPaymentCount = await deleteCmd.ExecuteNonQueryAsync(cancellationToken);
            return new StalePendingCleanupResult(deletedPaymentCount, confirmedPaymentCount, pavoSaleIds.Count);
        }

        /// <summary>
        /// Marks pending payments as settled when their pavo_satis row has no error message and one
        /// of the listed status ids; the INNER JOIN limits this to payments whose sale row exists.
        /// Discount rows are left out by the same test as the cleanup query. Returns the number of
        /// rows changed.
        /// </summary>
        private static async Task<int> ConfirmSuccessfulPendingPaymentsAsync(MySqlConnection conn, string orderId, CancellationToken cancellationToken)
        {
            using var cmd = new MySqlCommand(@"UPDATE siparis_odeme o
INNER JOIN pavo_satis p ON p.Pavo_Satis_UUID = o.Pavo_Satis_UUID
SET o.Odeme_Kontrol = 0
WHERE o.Siparis_UUID = @orderId
  AND COALESCE(o.Odeme_Kontrol, 0) = 1
  AND NOT (
      o.Odeme_Tipi IN ('Indirim', 'Indirim%')
      OR COALESCE(o.Aciklama, '') = @discountNoteMarker
      OR COALESCE(o.Aciklama, '') LIKE @discountPercentPrefix
  )
  AND p.Son_Hata_Mesaji IS NULL
  AND p.Pavo_StatusId IN (3, 4, 5, 6, 9, 18, 19, 20, 22);", conn);

            cmd.Parameters.AddWithValue("@orderId", orderId);
            cmd.Parameters.AddWithValue("@discountNoteMarker", DiscountNoteMarker);
            cmd.Parameters.AddWithValue("@discountPercentPrefix", DiscountPercentNotePrefix + "%");
            return await cmd.ExecuteNonQueryAsync(cancellationToken);
        }

        private static PaymentClassification ClassifyPayment(string rawType, string? rawNote)
        {
            var normalizedType = (rawType ?? string.Empty).Trim();
            var normalizedNote = string.IsNullOrWhiteSpace(rawNote) ? null : rawNote.Trim();

            switch (normalizedType.ToUpperInvariant())
            {
                case "NAKIT": return new PaymentClassification("Nakit", normalizedNote);
                case "KART":
                case "KREDI KARTI":
                case "KREDI KARTİ":
                case "POS": return new PaymentClassification("Kart", normalizedNote);
                case "ONLINE": return new PaymentClassification("Online", normalizedNote);
                case "YEMEK KARTI":
                case "YEMEK KARTİ":
                case "YEMEKKARTI": return new PaymentClassification("YemekKarti", normalizedNote);
                case "INDIRIM": return new PaymentClassification("Nakit", DiscountNoteMarker);
                case "INDIRIM%": return new PaymentClassification("Nakit", DiscountPercentNotePrefix + (normalizedNote ?? string.Empty));
                default:
                    throw new InvalidOperationException("Desteklenmeyen odeme tipi: " + rawType);
            }
        }

        /// <summary>
        /// Non-card payments keep the requested POS id, trimmed, without any lookup. Card payments
        /// fall back to the default POS when none is given, and the chosen POS must exist, not be
        /// deleted and be active; otherwise the thrown InvalidOperationException ends the request
        /// with 400.
        /// </summary>
        private static async Task<string?> ResolvePosIdForPaymentAsync(MySqlConnection conn, string dbPaymentType, string? requestedPosId, CancellationToken cancellationToken)
        {
            var normalizedPosId = NormalizeId(requestedPosId);
            if (!string.Equals(dbPaymentType, "Kart", StringComparison.OrdinalIgnoreCase))
                return normalizedPosId;

            normalizedPosId ??= await LoadDefaultPosIdAsync(conn, cancellationToken);
            if (normalizedPosId == null)
                throw new InvalidOperationException("Kart odemesi icin varsayilan POS secilmelidir.");

            var pos = await LoadPosAsync(conn, normalizedPosId, cancellationToken);
            if (pos == null)
                throw new InvalidOperationException("Secilen varsayilan POS bulunamadi.");

            if (!pos.Value.Active)
                throw new InvalidOperationException("Secilen varsayilan POS aktif degil.");

            // Returns the id as stored in pos.
            return pos.Value.Id;
        }

        /// <summary>
        /// The default comes from the newest print_settings row by atTime. No row gives null from
        /// ExecuteScalar and a NULL column gives DBNull, whose ToString is empty; NormalizeId turns
        /// both into null.
        /// </summary>
        private static async Task<string?> LoadDefaultPosIdAsync(MySqlConnection conn, CancellationToken cancellationToken)
        {
            using var cmd = new MySqlCommand(@"SELECT Varsayilan_Pos_UUID
FROM print_settings
ORDER BY atTime DESC
LIMIT 1;", conn);
            var result = await cmd.ExecuteScalarAsync(cancellationToken);
            return NormalizeId(result?.ToString());
        }

        /// <summary>
        /// Rows flagged isDeleted count as not found; Aktif is returned separately so the caller
        /// can report an inactive POS apart from a missing one.
        /// </summary>
        private static async Task<PosLookup?> LoadPosAsync(MySqlConnection conn, string posId, CancellationToken cancellationToken)
        {
            using var cmd = new MySqlCommand(@"SELECT Pos_UUID, Aktif
FROM pos
WHERE Pos_UUID = @id AND isDeleted = 0
LIMIT 1;", conn);
            cmd.Parameters.AddWithValue("@id", posId);

            using var reader = await cmd.ExecuteReaderAsync(cancellationToken);
            if (!await reader.ReadAsync(cancellationToken))
                return null;

            return new PosLookup(reader.GetString("Pos_UUID"), reader.GetBoolean("Aktif"));
        }

        /// <summary>
        /// Loads what Update and Delete need about an existing payment, or null when the id has no
        /// row. The LEFT JOIN with COALESCE makes OrderWasClosed false when the order row is
        /// missing.
        /// </summary>
        private static async Task<StoredPayment?> LoadStoredPaymentAsync(MySqlConnection conn, string paymentId, CancellationToken cancellationToken)
        {
            using var cmd = new MySqlCommand(@"SELECT o.Siparis_UUID, o.Odeme_Tipi, o.Pos_UUID, o.Pavo_Satis_UUID, o.Odeme_Kontrol,
       COALESCE(s.Odendi, 0) AS OrderClosed
FROM siparis_odeme o
LEFT JOIN siparis s ON s.Siparis_UUID = o.Siparis_UUID
WHERE o.Siparis_Odeme_UUID = @id
LIMIT 1;", conn);
            cmd.Parameters.AddWithValue("@id", paymentId);

            using var reader = await cmd.ExecuteReaderAsync(cancellationToken);
            if (!await reader.ReadAsync(cancellationToken))
                return null;

            var orderId = reader.GetString("Siparis_UUID");
            var dbPaymentType = reader.GetString("Odeme_Tipi");
            var posId = reader.IsDBNull(reader.GetOrdinal("Pos_UUID")) ? null : reader.GetString("Pos_UUID");
            var pavoSaleId = reader.IsDBNull(reader.GetOrdinal("Pavo_Satis_UUID")) ? null : reader.GetString("Pavo_Satis_UUID");
            return new StoredPayment(orderId, dbPaymentType, posId, pavoSaleId, reader.GetBoolean("Odeme_Kontrol"), reader.GetBoolean("OrderClosed"));
        }

        /// <summary>
        /// Null, empty and whitespace-only values all become null; anything else is trimmed.
        /// </summary>
        private static string? NormalizeId(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

        /// <summary>
        /// Validated values that Create and Update write in place of the raw request fields.
        /// </summary>
        private readonly record struct NormalizedPayment(decimal Amount, string DbPaymentType, string? DbNote, DateTime PaymentDate);
        private readonly record struct PaymentClassification(string DbPaymentType, string? DbNote);
        /// <summary>
        /// Exists false marks a missing order, with every amount 0.
        /// </summary>
        private readonly record struct OrderFinancials(bool Exists, decimal OrderTotal, decimal PlannedAmount, decimal SettledAmount, DateTime? LastSettlementAt)
        {
            public static OrderFinancials Missing => new(false, 0m, 0m, 0m, null);
        }
        private readonly record struct PosLookup(string Id, bool Active);
        /// <summary>
        /// Snapshot of a payment taken before Update or Delete changes it; OrderWasClosed is the
        /// order's Odendi at that moment.
        /// </summary>
        private readonly record struct StoredPayment(string OrderId, string DbPaymentType, string? PosId, string? PavoSaleId, bool OdemeKontrol, bool OrderWasClosed);
        /// <summary>
        /// AffectedPavoSaleCount counts distinct sale ids, not rows, so two deleted rows of one
        /// sale count once.
        /// </summary>
        private readonly record struct StalePendingCleanupResult(int DeletedPaymentCount, int ConfirmedPaymentCount, int AffectedPavoSaleCount);
    }
}
