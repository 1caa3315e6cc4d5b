/*
 * Defines the settings, data shapes and service for card payments collected through a remote
 * basket API. StartReceiptOnlyAsync totals an order's pending payment rows, opens a remote basket
 * for that amount and records it in beko_token_sepet as 'Bekliyor'. HandleWebhookAsync later finds
 * that row by Basket_ID and marks it completed or failed. On payment it also settles the stored
 * payment ids and refreshes the order in one transaction. GetSepetDurumAsync reads the row back
 * for status checks, and EnsureTablesAsync must have created the table before any of these run.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Extensions.Options;
using MySqlConnector;
using Microsoft.Extensions.Configuration;
using RenmeVia.Models;

namespace RenmeVia.Services
{
    /// <summary>
    /// Connection settings for the basket API. Each address is split into a base URL and an
    /// endpoint path, the request timeout defaults to 60 seconds, and the credential and webhook
    /// fields stay empty unless they are set.
    /// </summary>
    public sealed class BekoTokenOptions
    {
        public const string SectionName = "BekoToken";
        public string AuthBaseUrl { get; set; } = "https://auth.tokeninc.com";
        public string ApiBaseUrl { get; set; } = "https://xci.tokeninc.com";
        public string AuthEndpointPath { get; set; } = "/app-store/external/v1/auth/token";
        public string IntegrationEndpointPath { get; set; } = "/dtokc/integration/v1";
        public string ClientId { get; set; } = string.Empty;
        public string ClientSecret { get; set; } = string.Empty;
        public int RequestTimeoutSeconds { get; set; } = 60;
        public string WebhookAuthorizationToken { get; set; } = string.Empty;
        public string WebhookBaseUrl { get; set; } = string.Empty;
    }

    /// <summary>
    /// Snapshot of one beko_token_sepet row as built by GetSepetDurumAsync; the nullable members
    /// match the nullable columns Webhook_Status and Tamamlanma_Zamani.
    /// </summary>
    public sealed class BekoTokenSepetDurumResponse
    {
        public string SepetUuid { get; set; }
        public string Durum { get; set; } = string.Empty;
        public string SiparisUuid { get; set; }
        public string BasketId { get; set; }
        public decimal TalepTutar { get; set; }
        public decimal TamamlananTutar { get; set; }
        public int? WebhookStatus { get; set; }
        public DateTime? BaslangicZamani { get; set; }
        public DateTime? TamamlanmaZamani { get; set; }
    }
    /// <summary>
    /// Body of the Token cloud's webhook call: the basket it is about, its payment status
    /// (1 = paid) and the amount collected.
    /// </summary>
    public sealed class BekoTokenWebhookPayload
    {
        public string? BasketID { get; set; }
        public int? Status { get; set; }
        public decimal? PaidAmount { get; set; }
        public string? Message { get; set; }
    }

    /// <summary>
    /// Beko/Arcelik Token payments: a receipt opens a basket in the Token cloud for the order's
    /// pending payments, the device collects it and the cloud reports the result on the webhook,
    /// which settles the payments. Baskets are kept in beko_token_sepet.
    /// </summary>
    public sealed class BekoTokenDeviceService
    {
        /// <summary>
        /// Only this exact status counts as paid; any other value, including a missing status,
        /// marks the basket failed.
        /// </summary>
        private const int PaidWebhookStatus = 1;
        /// <summary>
        /// Payment rows whose Aciklama equals this marker, or starts with the percent prefix below,
        /// are treated as discounts and contribute 0 to the basket amount.
        /// </summary>
        private const string DiscountNoteMarker = "__DISCOUNT__";
        private const string DiscountPercentNotePrefix = "__DISCOUNT_PERCENT__:";
        private readonly BekoTokenApiClient _apiClient;
        private readonly CatalogSyncService _sync;
        private readonly ILogger<BekoTokenDeviceService> _logger;

        public BekoTokenDeviceService(BekoTokenApiClient apiClient, CatalogSyncService sync, ILogger<BekoTokenDeviceService> logger)
        {
            _apiClient = apiClient;
            _sync = sync;
            _logger = logger;
        }

        /// <summary>
        /// Idempotent because of IF NOT EXISTS. Basket_ID is unique so a webhook resolves to at
        /// most one row, and Siparis_UUID is indexed for lookups by order.
        /// </summary>
        public async Task EnsureTablesAsync()
        {
            await using var connection = RenmeVia.Data.DatabaseHelper.GetConnection();
            await connection.OpenAsync();
            await using var command = new MySqlCommand(@"CREATE TABLE IF NOT EXISTS `beko_token_sepet` (
  `Sepet_UUID` char(36) COLLATE utf8_bin NOT NULL,
  `Siparis_UUID` char(36) COLLATE utf8_bin NOT NULL,
  `Pos_UUID` char(36) COLLATE utf8_bin DEFAULT NULL,
  `Basket_ID` varchar(100) COLLATE utf8_bin DEFAULT NULL,
  `Durum` varchar(32) COLLATE utf8_bin NOT NULL DEFAULT 'Bekliyor',
  `Talep_Tutar` decimal(20,6) NOT NULL DEFAULT '0.000000',
  `Tamamlanan_Tutar` decimal(20,6) NOT NULL DEFAULT '0.000000',
  `Webhook_Status` int(11) DEFAULT NULL,
  `Odeme_UUIDleri` text COLLATE utf8_bin DEFAULT NULL,
  `Webhook_Mesaji` varchar(1000) COLLATE utf8_bin DEFAULT NULL,
  `Baslangic_Zamani` datetime NOT NULL,
  `Tamamlanma_Zamani` datetime DEFAULT NULL,
  PRIMARY KEY (`Sepet_UUID`),
  UNIQUE KEY `UX_beko_token_sepet_basket` (`Basket_ID`),
  KEY `IX_beko_token_sepet_siparis` (`Siparis_UUID`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8 COLLATE=utf8_bin;", connection);
            await command.ExecuteNonQueryAsync();
        }

        public async Task<PrintOperationResponse> StartReceiptOnlyAsync(
            string orderId,
            decimal? requestedAmount,
            CancellationToken cancellationToken,
            IReadOnlyList<string>? paymentIds = null,
            IReadOnlyList<DetailQuantityItem>? detailQuantities = null,
            string? paymentMode = null,
            string? selectedPosId = null,
            InvoiceCustomerInfo? invoiceCustomer = null)
        {
            // Both checks run before any database work, so a rejected request opens no connection.
            if (string.IsNullOrWhiteSpace(orderId))
                throw new InvalidOperationException("Beko Token odemesi icin siparis kimligi gereklidir.");
            if (string.Equals(paymentMode?.Trim(), "offline", StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Beko Token icin offline tahsilat desteklenmiyor.");

            var normalizedOrderId = orderId.Trim();
            await using var connection = RenmeVia.Data.DatabaseHelper.GetConnection();
            await connection.OpenAsync(cancellationToken);

            // The basket collects the order's pending payments (or the ones chosen); discount rows
            // are settled with them but not collected.
            var ids = (paymentIds ?? Array.Empty<string>()).Where(id => !string.IsNullOrWhiteSpace(id)).Select(id => id.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            // Only rows still pending (Odeme_Kontrol = 1) with a positive Tutar are read. Discount
            // rows come back with amount 0 but keep their id, so the webhook settles them along
            // with the collected rows.
            var sql = @"SELECT Siparis_Odeme_UUID,
       CASE WHEN Odeme_Tipi IN ('Indirim', 'Indirim%') OR COALESCE(Aciklama, '') = @marker OR COALESCE(Aciklama, '') LIKE @percent THEN 0 ELSE Tutar END AS Tutar
FROM siparis_odeme
WHERE Siparis_UUID = @id AND COALESCE(Odeme_Kontrol, 0) = 1 AND Tutar > 0";
            // An empty id list selects every pending row of the order. Example: ids ["a", " a ",
            // "b"] become ["a", "b"], giving "IN (@pid0,@pid1)".
            if (ids.Count > 0)
                sql += " AND Siparis_Odeme_UUID IN (" + string.Join(",", ids.Select((_, i) => $"@pid{i}")) + ")";
            var payments = new List<(string Id, decimal Amount)>();
            await using (var command = new MySqlCommand(sql, connection))
            {
                command.Parameters.AddWithValue("@id", normalizedOrderId);
                command.Parameters.AddWithValue("@marker", DiscountNoteMarker);
                command.Parameters.AddWithValue("@percent", DiscountPercentNotePrefix + "%");
                for (var i = 0; i < ids.Count; i++)
                    command.Parameters.AddWithValue($"@pid{i}", ids[i]);
                await using var reader = await command.ExecuteReaderAsync(cancellationToken);
                while (await reader.ReadAsync(cancellationToken))
                    payments.Add((reader.GetString("Siparis_Odeme_UUID"), decimal.Round(reader.GetDecimal("Tutar"), 2)));
            }

            // If there are no rows, or the rows are all discounts, the total is 0 and the method
            // throws before any remote basket is created.
            var amount = payments.Sum(payment => payment.Amount);
            if (amount <= 0m)
                throw new InvalidOperationException("Odeme tablosu bos. Once tahsilat ekranindaki tabloyu hazirlayin.");

            // The basket's item list comes from the order's detail lines with positive quantity,
            // in Sira order, carrying name, quantity and line amount.
            var items = new System.Text.Json.Nodes.JsonArray();
            await using (var command = new MySqlCommand("SELECT Urun_Adi, Miktar, Tutar FROM siparis_detay WHERE Siparis_UUID = @id AND Miktar > 0 ORDER BY Sira;", connection))
            {
                command.Parameters.AddWithValue("@id", normalizedOrderId);
                await using var reader = await command.ExecuteReaderAsync(cancellationToken);
                while (await reader.ReadAsync(cancellationToken))
                    items.Add(new System.Text.Json.Nodes.JsonObject { ["Name"] = reader.GetString("Urun_Adi"), ["Quantity"] = reader.GetDecimal("Miktar"), ["Amount"] = reader.GetDecimal("Tutar") });
            }

            // The local basket id is generated first and passed to the remote call. The remote
            // basket id it returns becomes the Basket_ID the webhook is matched on.
            var sepetUuid = Guid.NewGuid().ToString();
            // The row is inserted only after this call succeeds, so a failed remote call leaves no
            // local basket.
            var basketId = await _apiClient.CreateBasketAsync(sepetUuid, amount, items, cancellationToken);

            await using (var insert = new MySqlCommand(@"INSERT INTO beko_token_sepet (Sepet_UUID, Siparis_UUID, Pos_UUID, Basket_ID, Durum, Talep_Tutar, Odeme_UUIDleri, Baslangic_Zamani)
VALUES (@id, @orderId, @posId, @basketId, 'Bekliyor', @amount, @payments, @now);", connection))
            {
                insert.Parameters.AddWithValue("@id", sepetUuid);
                insert.Parameters.AddWithValue("@orderId", normalizedOrderId);
                // With no POS selected this stores an empty string rather than NULL.
                insert.Parameters.AddWithValue("@posId", (selectedPosId ?? string.Empty).Trim());
                insert.Parameters.AddWithValue("@basketId", basketId);
                insert.Parameters.AddWithValue("@amount", amount);
                // Stored as a JSON array of payment ids, for example ["a","b"]; HandleWebhookAsync
                // deserializes this list to know which rows to settle.
                insert.Parameters.AddWithValue("@payments", JsonSerializer.Serialize(payments.Select(payment => payment.Id)));
                // Local server time; Tamamlanma_Zamani is written the same way by the webhook.
                insert.Parameters.AddWithValue("@now", DateTime.Now);
                await insert.ExecuteNonQueryAsync(cancellationToken);
            }

            _logger.LogInformation("Beko Token sepeti olusturuldu. Siparis={OrderId}, Sepet={SepetUuid}, BasketID={BasketId}, Tutar={Amount}", normalizedOrderId, sepetUuid, basketId, amount);
            // StatusId 2 with the pending payload tells the caller the payment is not finished.
            // SepetUuid is the key GetSepetDurumAsync expects.
            return new PrintOperationResponse
            {
                Message = "Beko Token sepeti olusturuldu; odeme cihazda bekleniyor.",
                StatusId = 2,
                BekoTokenPending = new BekoTokenPendingPayload { SepetUuid = sepetUuid, BasketId = basketId, Amount = amount }
            };
        }

        /// <summary>
        /// A paid basket settles its payments and refreshes the order once; any other status marks
        /// the basket failed and leaves the payments pending.
        /// </summary>
        public async Task HandleWebhookAsync(BekoTokenWebhookPayload payload, CancellationToken cancellationToken)
        {
            // A missing BasketID becomes an empty string; if no row matches, the lookup below
            // throws and nothing is changed.
            var basketId = (payload.BasketID ?? string.Empty).Trim();
            await using var connection = RenmeVia.Data.DatabaseHelper.GetConnection();
            await connection.OpenAsync(cancellationToken);

            string sepetUuid;
            string orderId;
            string durum;
            string? paymentJson;
            await using (var command = new MySqlCommand("SELECT Sepet_UUID, Siparis_UUID, Durum, Odeme_UUIDleri FROM beko_token_sepet WHERE Basket_ID = @basketId LIMIT 1;", connection))
            {
                command.Parameters.AddWithValue("@basketId", basketId);
                await using var reader = await command.ExecuteReaderAsync(cancellationToken);
                if (!await reader.ReadAsync(cancellationToken))
                    throw new InvalidOperationException("Beko Token sepeti bulunamadi: " + basketId);
                sepetUuid = reader.GetString("Sepet_UUID");
                orderId = reader.GetString("Siparis_UUID");
                durum = reader.GetString("Durum");
                paymentJson = reader.IsDBNull(reader.GetOrdinal("Odeme_UUIDleri")) ? null : reader.GetString("Odeme_UUIDleri");
            }

            // A completed basket is left untouched, so a repeated paid webhook cannot settle its
            // payments twice. A basket marked 'Basarisiz' is not skipped, and a later paid webhook
            // still settles it.
            if (durum == "Tamamlandi")
                return;

            // Compares the nullable status with 1, so a null status is simply not paid.
            var paid = payload.Status == PaidWebhookStatus;
            // The basket update, payment settlement and order refresh commit together; an
            // exception before CommitAsync leaves all of them unapplied.
            await using var transaction = await connection.BeginTransactionAsync(cancellationToken);
            await using (var update = new MySqlCommand(@"UPDATE beko_token_sepet
SET Durum = @durum, Webhook_Status = @status, Tamamlanan_Tutar = @paidAmount, Webhook_Mesaji = @message, Tamamlanma_Zamani = @now
WHERE Sepet_UUID = @id;", connection, transaction))
            {
                update.Parameters.AddWithValue("@durum", paid ? "Tamamlandi" : "Basarisiz");
                update.Parameters.AddWithValue("@status", payload.Status ?? (object)DBNull.Value);
                // A paid basket without PaidAmount records 0; a failed basket always records 0,
                // whatever amount was sent.
                update.Parameters.AddWithValue("@paidAmount", paid ? payload.PaidAmount ?? 0m : 0m);
                update.Parameters.AddWithValue("@message", string.IsNullOrWhiteSpace(payload.Message) ? DBNull.Value : payload.Message.Trim());
                update.Parameters.AddWithValue("@now", DateTime.Now);
                update.Parameters.AddWithValue("@id", sepetUuid);
                await update.ExecuteNonQueryAsync(cancellationToken);
            }

            // A NULL, blank or JSON-null list yields no ids. In that case the basket status is
            // still updated, but no payment rows change.
            var paymentIds = string.IsNullOrWhiteSpace(paymentJson) ? new List<string>() : JsonSerializer.Deserialize<List<string>>(paymentJson) ?? new List<string>();
            if (paid && paymentIds.Count > 0)
            {
                // Setting Odeme_Kontrol to 0 takes these rows out of the pending set that
                // StartReceiptOnlyAsync selects, so they cannot go into another basket. The
                // Siparis_UUID condition keeps the update within the basket's own order.
                await using var settle = new MySqlCommand(
                    "UPDATE siparis_odeme SET Odeme_Kontrol = 0, Fis_Yazildi = 1 WHERE Siparis_UUID = @orderId AND Siparis_Odeme_UUID IN ("
                        + string.Join(",", paymentIds.Select((_, i) => $"@pid{i}")) + ");",
                    connection,
                    transaction);
                settle.Parameters.AddWithValue("@orderId", orderId);
                for (var i = 0; i < paymentIds.Count; i++)
                    settle.Parameters.AddWithValue($"@pid{i}", paymentIds[i]);
                await settle.ExecuteNonQueryAsync(cancellationToken);
                // Runs on the same connection and transaction, so its changes commit or roll back
                // together with the settlement.
                await EltradeDirectFiscalService.RefreshOrderPaymentStateAsync(connection, transaction, orderId, true, cancellationToken);
            }

            await transaction.CommitAsync(cancellationToken);
            // Called only after a successful commit, for failed baskets as well as paid ones.
            _sync.TriggerPushSoon();
            _logger.LogInformation("Beko Token webhook islendi. BasketID={BasketId}, Status={Status}, Odendi={Paid}", basketId, payload.Status, paid);
        }

        /// <summary>
        /// Read-only lookup by the local basket id; an unknown id throws instead of returning an
        /// empty status.
        /// </summary>
        public async Task<BekoTokenSepetDurumResponse> GetSepetDurumAsync(string sepetUuid, CancellationToken cancellationToken)
        {
            await using var connection = RenmeVia.Data.DatabaseHelper.GetConnection();
            await connection.OpenAsync(cancellationToken);
            await using var command = new MySqlCommand(@"SELECT Sepet_UUID, Durum, Siparis_UUID, Basket_ID, Talep_Tutar, Tamamlanan_Tutar, Webhook_Status, Baslangic_Zamani, Tamamlanma_Zamani
FROM beko_token_sepet WHERE Sepet_UUID = @id LIMIT 1;", connection);
            command.Parameters.AddWithValue("@id", sepetUuid);
            await using var reader = await command.ExecuteReaderAsync(cancellationToken);
            if (!await reader.ReadAsync(cancellationToken))
                throw new InvalidOperationException("Beko Token sepeti bulunamadi.");
            return new BekoTokenSepetDurumResponse
            {
                SepetUuid = reader.GetString("Sepet_UUID"),
                Durum = reader.GetString("Durum"),
                SiparisUuid = reader.GetString("Siparis_UUID"),
                BasketId = reader.IsDBNull(reader.GetOrdinal("Basket_ID")) ? null : reader.GetString("Basket_ID"),
                TalepTutar = reader.GetDecimal("Talep_Tutar"),
                TamamlananTutar = reader.GetDecimal("Tamamlanan_Tutar"),
                WebhookStatus = reader.IsDBNull(reader.GetOrdinal("Webhook_Status")) ? null : reader.GetInt32("Webhook_Status"),
                BaslangicZamani = reader.GetDateTime("Baslangic_Zamani"),
                TamamlanmaZamani = reader.IsDBNull(reader.GetOrdinal("Tamamlanma_Zamani")) ? null : reader.GetDateTime("Tamamlanma_Zamani")
            };
        }
    }
}
