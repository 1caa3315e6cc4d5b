/*
 * Pulls Uber Eats order events from the Self-QR queue, fetches each notified order from the Uber
 * Eats API and keeps its raw JSON and a local state in the MySQL table ubereats_siparis. It also
 * offers panel actions (accept, deny, partial approve, delivery status) that call the API first
 * and then update the local state. RunOnceAsync drives the polling: ids of events handled in one
 * round are sent as acknowledgements with the next pull and are dropped from the pending list only
 * once that pull succeeds. Every API call goes through CallAsync, which takes a cached token from
 * EnsureTokenAsync and retries once after a 401. The table is created lazily by EnsureSchemaAsync,
 * and read methods turn stored JSON into summaries through ParseOrder, which accepts several
 * spellings of each field.
 */
using System.Data.Common;
using System.Globalization;
using System.Text.Json;
using Microsoft.Extensions.Options;
using MySqlConnector;
using RenmeVia.Data;

namespace RenmeVia.Services;

// Uber Eats olaylari Self-QR kuyrugundan cekilir; siparis detaylari yereldeki
// ubereats_siparis tablosunda tutulur.
public sealed class UberEatsIntegrationService
{
    /// <summary>
    /// Event types matched in HandleEventAsync: the two notification types fetch and store the
    /// order, and cancel and failure mark it CANCELED.
    /// </summary>
    private const string EventOrderNotification = "orders.notification";
    private const string EventScheduledOrderNotification = "orders.scheduled.notification";
    private const string EventOrderCancel = "orders.cancel";
    private const string EventOrderFailure = "orders.failure";

    private readonly ILogger<UberEatsIntegrationService> _logger;
    private readonly MarketplaceIntegrationSettingsService _settings;
    private readonly IOptionsMonitor<SelfQrMenuOptions> _selfQrOptions;
    private readonly SelfQrMenuClient _selfQrMenuClient;
    private readonly UberEatsApiClient _apiClient;
    /// <summary>
    /// _tokenGate makes concurrent callers wait so that only one login runs at a time, while
    /// _runGate lets only one RunOnceAsync pass at a time.
    /// </summary>
    private readonly SemaphoreSlim _tokenGate = new(1, 1);
    private readonly SemaphoreSlim _runGate = new(1, 1);
    /// <summary>
    /// Cached bearer token, valid while UtcNow is before _tokenExpiresAtUtc; both are cleared by
    /// CallAsync after a 401 to force a new login.
    /// </summary>
    private string? _accessToken;
    /// <summary>
    /// Set only after CREATE TABLE succeeds, so a failed attempt is repeated on the next call and
    /// later calls skip the DDL.
    /// </summary>
    private bool _schemaEnsured;
    private DateTime _tokenExpiresAtUtc = DateTime.MinValue;
    /// <summary>
    /// Ids of events handled without error but not yet acknowledged to the queue; every access
    /// locks on the list itself.
    /// </summary>
    private readonly List<long> _pendingAcks = new();

    public UberEatsIntegrationService(
        ILogger<UberEatsIntegrationService> logger,
        MarketplaceIntegrationSettingsService settings,
        IOptionsMonitor<SelfQrMenuOptions> selfQrOptions,
        SelfQrMenuClient selfQrMenuClient,
        UberEatsApiClient apiClient)
    {
        _logger = logger;
        _settings = settings;
        _selfQrOptions = selfQrOptions;
        _selfQrMenuClient = selfQrMenuClient;
        _apiClient = apiClient;
    }

    public Task<UberEatsOptions> GetOptionsAsync(CancellationToken ct)
        => _settings.GetUberEatsOptionsAsync(ct);

    private async Task<string> EnsureTokenAsync(UberEatsOptions options, CancellationToken ct)
    {
        // Fast path with no lock while the cached token is still valid.
        if (!string.IsNullOrWhiteSpace(_accessToken) && DateTime.UtcNow < _tokenExpiresAtUtc)
        {
            return _accessToken;
        }

        await _tokenGate.WaitAsync(ct);
        try
        {
            // Checked again after taking the gate, because another caller may have logged in while
            // this one was waiting, and that avoids a second login.
            if (!string.IsNullOrWhiteSpace(_accessToken) && DateTime.UtcNow < _tokenExpiresAtUtc)
            {
                return _accessToken;
            }

            var (token, expiresIn) = await _apiClient.LoginAsync(options, ct);
            _accessToken = token;
            // Expiry is kept 60 seconds early, with Math.Max as a floor: expiresIn 3600 gives 3540
            // seconds, while expiresIn 30 gives 60 - 60 = 0, so such a token is treated as expired
            // on the next call.
            _tokenExpiresAtUtc = DateTime.UtcNow.AddSeconds(Math.Max(60, expiresIn) - 60);
            return token;
        }
        finally
        {
            _tokenGate.Release();
        }
    }

    // Token suresi dolmus/gecersiz ise tek seferlik kontrollu yeniden oturum acma.
    private async Task<string> CallAsync(
        UberEatsOptions options,
        Func<string, Task<string>> action,
        CancellationToken ct)
    {
        // Only a 401 is caught; any other failure, or a second 401 on the retry, reaches the
        // caller.
        var token = await EnsureTokenAsync(options, ct);
        try
        {
            return await action(token);
        }
        catch (UberEatsApiException ex) when (ex.StatusCode == 401)
        {
            // Clearing the cache makes EnsureTokenAsync skip both validity checks and log in again
            // before the single retry.
            _accessToken = null;
            _tokenExpiresAtUtc = DateTime.MinValue;
            token = await EnsureTokenAsync(options, ct);
            return await action(token);
        }
    }

    public async Task RunOnceAsync(CancellationToken cancellationToken)
    {
        var options = await _settings.GetUberEatsOptionsAsync(cancellationToken);
        // When the API cannot be called the round does nothing, and pending acknowledgements wait
        // for a later round.
        if (!options.CanCallApi)
        {
            return;
        }

        // A zero timeout makes this non-blocking: if a round is already running, this call returns
        // at once and does not queue.
        if (!await _runGate.WaitAsync(0, cancellationToken))
        {
            return;
        }

        try
        {
            await EnsureSchemaAsync(cancellationToken);
            var selfQrOptions = _selfQrOptions.CurrentValue;

            // Bir onceki turda basariyla islenen olaylarin id'leri onay olarak gonderilir.
            long[] acks;
            lock (_pendingAcks)
            {
                // A snapshot is taken so the lock is not held across the network pull.
                acks = _pendingAcks.ToArray();
            }

            JsonElement pull;
            try
            {
                // The batch size is clamped to 1..100, so a setting of 0 asks for 1 event and 500
                // asks for 100.
                pull = await _selfQrMenuClient.PullUberEatsEventsAsync(
                    selfQrOptions, acks, Math.Clamp(options.ProcessBatchSize, 1, 100), cancellationToken);
            }
            catch (Exception ex)
            {
                // On a failed pull the snapshot is not removed, so the same ids are sent again
                // next round.
                _logger.LogWarning(ex, "Uber Eats olay kuyrugu okunamadi.");
                return;
            }

            lock (_pendingAcks)
            {
                // Only the ids that were in the sent snapshot are removed; ids added after the
                // snapshot stay pending.
                foreach (var id in acks)
                {
                    _pendingAcks.Remove(id);
                }
            }

            // A reply with no events array ends the round after the acknowledgements have been
            // sent.
            if (!pull.TryGetProperty("events", out var events) || events.ValueKind != JsonValueKind.Array)
            {
                return;
            }

            foreach (var evt in events.EnumerateArray())
            {
                // Cancellation is checked between events; events already handled have been added
                // to the pending list and are acknowledged on a later round.
                cancellationToken.ThrowIfCancellationRequested();
                // GetInt64 yields 0 when the id is missing or cannot be parsed, and such events
                // are never acknowledged.
                var eventRowId = GetInt64(evt, "id");
                var eventType = GetString(evt, "event_type") ?? string.Empty;
                var orderId = GetString(evt, "resource_id");

                try
                {
                    await HandleEventAsync(options, eventType, orderId, evt, cancellationToken);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Uber Eats olayi islenemedi. EventRowId={Id} Type={Type} OrderId={OrderId}", eventRowId, eventType, orderId);
                    // A failed event is logged and skipped without being added to the pending
                    // acknowledgements.
                    continue;
                }

                if (eventRowId > 0)
                {
                    lock (_pendingAcks)
                    {
                        // The Contains check keeps an id from being listed twice if the same event
                        // is handled twice.
                        if (!_pendingAcks.Contains(eventRowId))
                        {
                            _pendingAcks.Add(eventRowId);
                        }
                    }
                }
            }
        }
        finally
        {
            _runGate.Release();
        }
    }

    private async Task HandleEventAsync(
        UberEatsOptions options,
        string eventType,
        string? orderId,
        JsonElement evt,
        CancellationToken ct)
    {
        // HandleEventAsync returning without error counts as success, so an event with no order id
        // or an unknown type is still acknowledged.
        switch (eventType)
        {
            case EventOrderNotification:
            case EventScheduledOrderNotification:
                if (string.IsNullOrWhiteSpace(orderId))
                {
                    return;
                }
                // The full order is fetched from the API through CallAsync; the event gives only
                // the order id and store id.
                var raw = await CallAsync(options,
                    token => _apiClient.GetOrderRawAsync(options, token, orderId, ct), ct);
                await SaveOrderAsync(orderId, raw, GetString(evt, "store_id"), ct);
                break;
            case EventOrderCancel:
            case EventOrderFailure:
                if (string.IsNullOrWhiteSpace(orderId))
                {
                    return;
                }
                // SetOrderStateAsync is an UPDATE, so a cancel for an order that was never stored
                // changes no row.
                await SetOrderStateAsync(orderId, "CANCELED", ct);
                break;
            default:
                _logger.LogInformation("Uber Eats olayi bilgi amacli gecildi. Type={Type}", eventType);
                break;
        }
    }

    // ---------- Siparis aksiyonlari (panelden) ----------

    public async Task AcceptOrderAsync(string orderId, CancellationToken ct)
    {
        // AcceptOrderAsync: the local state becomes ACCEPTED only after the API call returns; if
        // it throws, the stored state is left as it was.
        var options = await _settings.GetUberEatsOptionsAsync(ct);
        if (!options.CanCallApi)
        {
            throw new InvalidOperationException("Uber Eats entegrasyonu yapilandirilmamis.");
        }

        await CallAsync(options, token => _apiClient.AcceptOrderAsync(options, token, orderId, ct), ct);
        await SetOrderStateAsync(orderId, "ACCEPTED", ct);
    }

    public async Task DenyOrderAsync(
        string orderId,
        string reasonCode,
        string? explanation,
        IReadOnlyList<string> outOfStockItems,
        CancellationToken ct)
    {
        // DenyOrderAsync: a blank reasonCode is sent as OTHER, and the local row is marked DENIED
        // only after the API call succeeds.
        var options = await _settings.GetUberEatsOptionsAsync(ct);
        if (!options.CanCallApi)
        {
            throw new InvalidOperationException("Uber Eats entegrasyonu yapilandirilmamis.");
        }

        // Uber Eats gecerli kod bekler; bos gelirse guvenli varsayilan OTHER kullanilir.
        var code = string.IsNullOrWhiteSpace(reasonCode) ? "OTHER" : reasonCode;
        await CallAsync(options,
            token => _apiClient.DenyOrderAsync(options, token, orderId, code, explanation, outOfStockItems, null, ct), ct);
        await SetOrderStateAsync(orderId, "DENIED", ct);
    }

    public async Task PartialApproveAsync(
        string orderId,
        IReadOnlyList<string> outOfStockInstanceIds,
        CancellationToken ct)
    {
        // PartialApproveAsync: out-of-stock items are removed from the cart first, then the order
        // is accepted; an empty list gives a plain accept.
        var options = await RequireOptionsAsync(ct);

        if (outOfStockInstanceIds.Count > 0)
        {
            // If this cart patch throws, no accept is sent; if the patch succeeds but the accept
            // fails, the cart is already changed while the local state stays unchanged.
            await CallAsync(options,
                token => _apiClient.PatchCartRemoveItemsAsync(options, token, orderId, outOfStockInstanceIds, ct), ct);
        }

        await CallAsync(options, token => _apiClient.AcceptOrderAsync(options, token, orderId, ct), ct);
        await SetOrderStateAsync(orderId, "ACCEPTED", ct);
    }

    public Task MarkDeliveryStartedAsync(string orderId, CancellationToken ct)
        => UpdateDeliveryStatusAsync(orderId, "started", ct);

    public Task MarkDeliveredAsync(string orderId, CancellationToken ct)
        => UpdateDeliveryStatusAsync(orderId, "delivered", ct);

    /// <summary>
    /// UpdateDeliveryStatusAsync sends the status to the API for every value, but only "delivered"
    /// (any letter case) also changes the local state; "started" leaves it unchanged.
    /// </summary>
    private async Task UpdateDeliveryStatusAsync(string orderId, string status, CancellationToken ct)
    {
        var options = await RequireOptionsAsync(ct);

        await CallAsync(options,
            token => _apiClient.UpdateRestaurantDeliveryStatusAsync(options, token, orderId, status, ct), ct);

        if (string.Equals(status, "delivered", StringComparison.OrdinalIgnoreCase))
        {
            await SetOrderStateAsync(orderId, "DELIVERED", ct);
        }
    }

    /// <summary>
    /// RequireOptionsAsync throws when the API cannot be called, which is the same check
    /// AcceptOrderAsync and DenyOrderAsync run inline.
    /// </summary>
    private async Task<UberEatsOptions> RequireOptionsAsync(CancellationToken ct)
    {
        var options = await _settings.GetUberEatsOptionsAsync(ct);
        if (!options.CanCallApi)
        {
            throw new InvalidOperationException("Uber Eats entegrasyonu yapilandirilmamis.");
        }
        return options;
    }

    // ---------- Kalici depolama ----------
    // Siparisler ham JSON ve yerel durumlariyla ubereats_siparis tablosunda tutulur.

    private async Task EnsureSchemaAsync(CancellationToken ct)
    {
        if (_schemaEnsured)
        {
            return;
        }

        using var connection = DatabaseHelper.GetConnection();
        await connection.OpenAsync(ct);
        // Order_Id is the primary key, which is what the ON DUPLICATE KEY upsert in SaveOrderAsync
        // relies on; Durum starts as NEW.
        using var command = new MySqlCommand(@"CREATE TABLE IF NOT EXISTS ubereats_siparis (
                Order_Id varchar(120) NOT NULL,
                Store_Id varchar(120) DEFAULT NULL,
                Durum varchar(32) NOT NULL DEFAULT 'NEW',
                Ham_Json mediumtext,
                Olusturma_Zamani datetime NOT NULL DEFAULT CURRENT_TIMESTAMP,
                Guncelleme_Zamani datetime NOT NULL DEFAULT CURRENT_TIMESTAMP,
                PRIMARY KEY (Order_Id),
                KEY idx_durum (Durum),
                KEY idx_olusturma (Olusturma_Zamani)
            ) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4", connection);
        await command.ExecuteNonQueryAsync(ct);
        _schemaEnsured = true;
    }

    private async Task SaveOrderAsync(string orderId, string rawJson, string? storeId, CancellationToken ct)
    {
        await EnsureSchemaAsync(ct);
        using var connection = DatabaseHelper.GetConnection();
        await connection.OpenAsync(ct);
        // New rows start as NEW. On a repeat notification Durum is not touched, so a state such as
        // ACCEPTED survives, Ham_Json is replaced, and COALESCE keeps the stored Store_Id when the
        // event gives none.
        using var command = new MySqlCommand(@"INSERT INTO ubereats_siparis (Order_Id, Store_Id, Durum, Ham_Json, Olusturma_Zamani, Guncelleme_Zamani)
              VALUES (@orderId, @storeId, 'NEW', @raw, NOW(), NOW())
              ON DUPLICATE KEY UPDATE
                Store_Id = COALESCE(VALUES(Store_Id), Store_Id),
                Ham_Json = VALUES(Ham_Json),
                Guncelleme_Zamani = NOW()", connection);
        command.Parameters.AddWithValue("@orderId", orderId);
        // A null store id has to be passed as DBNull so that COALESCE sees SQL NULL.
        command.Parameters.AddWithValue("@storeId", (object?)storeId ?? DBNull.Value);
        command.Parameters.AddWithValue("@raw", rawJson);
        await command.ExecuteNonQueryAsync(ct);
        _logger.LogInformation("Uber Eats siparisi kaydedildi. OrderId={OrderId}", orderId);
    }

    private async Task SetOrderStateAsync(string orderId, string state, CancellationToken ct)
    {
        await EnsureSchemaAsync(ct);
        using var connection = DatabaseHelper.GetConnection();
        await connection.OpenAsync(ct);
        // An unknown order id updates no row and raises no error.
        using var command = new MySqlCommand(
            "UPDATE ubereats_siparis SET Durum = @state, Guncelleme_Zamani = NOW() WHERE Order_Id = @orderId", connection);
        command.Parameters.AddWithValue("@state", state);
        command.Parameters.AddWithValue("@orderId", orderId);
        await command.ExecuteNonQueryAsync(ct);
    }

    public async Task<UberEatsIntegrationStatus> GetStatusAsync(CancellationToken ct)
    {
        var options = await _settings.GetUberEatsOptionsAsync(ct);
        // Enabled and CanCallApi come from the settings; the count and last activity keep their
        // defaults if the query below fails.
        var status = new UberEatsIntegrationStatus
        {
            Enabled = options.Enabled,
            CanCallApi = options.CanCallApi
        };

        try
        {
            await EnsureSchemaAsync(ct);
            using var connection = DatabaseHelper.GetConnection();
            await connection.OpenAsync(ct);
            using var command = new MySqlCommand(
                "SELECT COUNT(*), MAX(Guncelleme_Zamani) FROM ubereats_siparis", connection);
            using var reader = await command.ExecuteReaderAsync(ct);
            if (await reader.ReadAsync(ct))
            {
                // COUNT(*) is read as Int32, and MAX of the update time is null on an empty table.
                status.StoredOrderCount = reader.IsDBNull(0) ? 0 : reader.GetInt32(0);
                status.LastActivityUtc = reader.IsDBNull(1) ? null : reader.GetDateTime(1);
            }
        }
        catch (Exception ex)
        {
            // GetStatusAsync logs and swallows a database failure so the status can still be
            // returned; the other read methods let exceptions propagate.
            _logger.LogWarning(ex, "Uber Eats durum sorgusu basarisiz.");
        }

        return status;
    }

    public async Task<IReadOnlyList<UberEatsOrderSummary>> GetRecentOrdersAsync(int limit, CancellationToken ct)
    {
        await EnsureSchemaAsync(ct);
        var result = new List<UberEatsOrderSummary>();
        using var connection = DatabaseHelper.GetConnection();
        await connection.OpenAsync(ct);
        using var command = new MySqlCommand(@"SELECT Order_Id, Store_Id, Durum, Ham_Json, Olusturma_Zamani
              FROM ubereats_siparis
              ORDER BY Olusturma_Zamani DESC
              LIMIT @limit", connection);
        // The limit is clamped to 1..200, so 0 returns at most 1 row and 1000 returns at most 200,
        // newest first by creation time.
        command.Parameters.AddWithValue("@limit", Math.Clamp(limit, 1, 200));
        using var reader = await command.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
        {
            var raw = reader.IsDBNull(3) ? null : reader.GetString(3);
            var summary = ParseOrder(
                reader.GetString(0),
                reader.IsDBNull(1) ? null : reader.GetString(1),
                reader.GetString(2),
                raw);
            summary.CreatedAtUtc = reader.IsDBNull(4) ? null : reader.GetDateTime(4);
            result.Add(summary);
        }

        return result;
    }

    /// <summary>
    /// GetOrderAsync returns null when no row has the given order id.
    /// </summary>
    public async Task<UberEatsOrderSummary?> GetOrderAsync(string orderId, CancellationToken ct)
    {
        await EnsureSchemaAsync(ct);
        using var connection = DatabaseHelper.GetConnection();
        await connection.OpenAsync(ct);
        using var command = new MySqlCommand(@"SELECT Order_Id, Store_Id, Durum, Ham_Json, Olusturma_Zamani
              FROM ubereats_siparis WHERE Order_Id = @orderId LIMIT 1", connection);
        command.Parameters.AddWithValue("@orderId", orderId);
        using var reader = await command.ExecuteReaderAsync(ct);
        if (!await reader.ReadAsync(ct))
        {
            return null;
        }

        var summary = ParseOrder(
            reader.GetString(0),
            reader.IsDBNull(1) ? null : reader.GetString(1),
            reader.GetString(2),
            reader.IsDBNull(3) ? null : reader.GetString(3));
        summary.CreatedAtUtc = reader.IsDBNull(4) ? null : reader.GetDateTime(4);
        return summary;
    }

    private static UberEatsOrderSummary ParseOrder(string orderId, string? storeId, string localState, string? rawJson)
    {
        // DisplayCode starts as the order id, so a row with missing or malformed JSON still has a
        // code to show.
        var summary = new UberEatsOrderSummary
        {
            OrderId = orderId,
            StoreId = storeId,
            LocalState = localState,
            RawJson = rawJson,
            DisplayCode = orderId
        };

        if (string.IsNullOrWhiteSpace(rawJson))
        {
            return summary;
        }

        // A JsonException is swallowed, and any fields set before the parse error remain on the
        // summary.
        try
        {
            using var doc = JsonDocument.Parse(rawJson);
            var root = doc.RootElement;
            // Each field tries several key names in order and takes the first non-blank string; a
            // numeric display_id is not a string, so the order id is used instead.
            summary.DisplayCode = FirstString(root, "display_id", "displayId") ?? orderId;
            summary.RemoteState = FirstString(root, "current_state", "currentState", "state", "status");

            if (TryGetObject(root, out var eater, "eater", "customer"))
            {
                var firstName = FirstString(eater, "first_name", "firstName", "name");
                var lastName = FirstString(eater, "last_name", "lastName");
                // Only non-blank name parts are joined, so a first name with no last name gives
                // just the first name, and none at all leaves CustomerName null.
                var fullName = string.Join(" ", new[] { firstName, lastName }.Where(s => !string.IsNullOrWhiteSpace(s)));
                summary.CustomerName = string.IsNullOrWhiteSpace(fullName) ? null : fullName;
            }

            if (TryGetObject(root, out var cart, "cart")
                && cart.TryGetProperty("items", out var items)
                && items.ValueKind == JsonValueKind.Array)
            {
                // ItemCount counts every array entry, including non-object entries skipped below,
                // so it can be larger than Items.Count.
                summary.ItemCount = items.GetArrayLength();
                foreach (var item in items.EnumerateArray())
                {
                    if (item.ValueKind != JsonValueKind.Object)
                    {
                        continue;
                    }

                    // Quantity defaults to 1 when missing or unreadable; both a JSON number and a
                    // numeric string such as "2" are accepted.
                    var quantity = 1;
                    if (item.TryGetProperty("quantity", out var quantityElement))
                    {
                        if (quantityElement.ValueKind == JsonValueKind.Number && quantityElement.TryGetInt32(out var numberQuantity))
                        {
                            quantity = numberQuantity;
                        }
                        else if (quantityElement.ValueKind == JsonValueKind.String && int.TryParse(quantityElement.GetString(), out var textQuantity))
                        {
                            quantity = textQuantity;
                        }
                    }

                    summary.Items.Add(new UberEatsOrderItem
                    {
                        InstanceId = FirstString(item, "instance_id", "instanceId") ?? string.Empty,
                        StoreItemId = FirstString(item, "id"),
                        Title = FirstString(item, "title", "name") ?? "-",
                        Quantity = quantity
                    });
                }
            }

            summary.OrderType = FirstString(root, "type", "order_type", "fulfillment_type");
            // DeliveryText is simply the same value as OrderType.
            summary.DeliveryText = summary.OrderType;

            var placedAt = FirstString(root, "placed_at", "placedAt", "created_at");
            // The time is parsed with the invariant culture and converted to UTC, so "+03:00"
            // input is shifted back three hours; text that cannot be parsed leaves PlacedAtUtc
            // null.
            if (!string.IsNullOrWhiteSpace(placedAt)
                && DateTimeOffset.TryParse(placedAt, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out var placed))
            {
                summary.PlacedAtUtc = placed.UtcDateTime;
            }

            // The eater or customer object is looked up again here to read the phone number.
            if (TryGetObject(root, out var contact, "eater", "customer"))
            {
                summary.CustomerPhone = FirstString(contact, "phone", "phone_number", "phoneNumber");
            }

            summary.AddressText = ExtractAddress(root);

            if (TryGetObject(root, out var payment, "payment")
                && TryGetObject(payment, out var charges, "charges")
                && TryGetObject(charges, out var total, "total"))
            {
                if (total.TryGetProperty("amount", out var amount))
                {
                    // Both numeric and string amounts are divided by 100, so 12345 becomes 123.45.
                    if (amount.ValueKind == JsonValueKind.Number && amount.TryGetDecimal(out var numberAmount))
                    {
                        // Tutar kurus cinsinden gelir.
                        summary.Total = numberAmount / 100m;
                    }
                    else if (amount.ValueKind == JsonValueKind.String && decimal.TryParse(amount.GetString(), NumberStyles.Number, CultureInfo.InvariantCulture, out var textAmount))
                    {
                        summary.Total = textAmount / 100m;
                    }
                }
                // Currency is read even when the amount is missing or cannot be parsed.
                summary.Currency = FirstString(total, "currency_code", "currencyCode");
            }
        }
        catch (JsonException)
        {
        }

        return summary;
    }

    private static string? ExtractAddress(JsonElement root)
    {
        // ExtractAddress looks for the location object in a fixed order, and the first object
        // found wins: the first element of deliveries, then the delivery or drop_off object, then
        // the root, then the eater or customer.
        JsonElement location = default;
        var found = false;

        if (root.TryGetProperty("deliveries", out var deliveries)
            && deliveries.ValueKind == JsonValueKind.Array
            && deliveries.GetArrayLength() > 0)
        {
            // Only the first entry of deliveries is examined; an empty array falls through to the
            // next source.
            found = TryGetObject(deliveries[0], out location, "location", "address", "drop_off");
        }

        if (!found && TryGetObject(root, out var delivery, "delivery", "drop_off"))
        {
            found = TryGetObject(delivery, out location, "location", "address");
        }

        if (!found)
        {
            found = TryGetObject(root, out location, "location", "delivery_address", "address");
        }

        if (!found && TryGetObject(root, out var eater, "eater", "customer"))
        {
            found = TryGetObject(eater, out location, "delivery_address", "address", "location");
        }

        if (!found)
        {
            return null;
        }

        // A ready-made address string is returned as it is and takes precedence over building one
        // from parts.
        var formatted = FirstString(location, "formatted_address", "full_address", "address_text");
        if (!string.IsNullOrWhiteSpace(formatted))
        {
            return formatted;
        }

        var parts = new List<string>();

        // AddPart adds the first non-blank value among its alternative keys and skips a value
        // already present in any letter case, so a city and a state both equal to the same name
        // appear once.
        void AddPart(params string[] names)
        {
            var value = FirstString(location, names);
            if (!string.IsNullOrWhiteSpace(value) && !parts.Contains(value, StringComparer.OrdinalIgnoreCase))
            {
                parts.Add(value);
            }
        }

        // The calls run in address order (street, second line, building, city, region, postal
        // code, country), and that order is the order of the joined text.
        AddPart("street_address", "street_address_line_one", "address_line_1", "address1", "street");
        AddPart("street_address_line_two", "address_line_2", "address2", "apartment", "unit_number", "subpremise");
        AddPart("business_name", "building_name");
        AddPart("city", "locality", "town");
        AddPart("state", "region", "province");
        AddPart("postal_code", "postalCode", "zip_code", "zip");
        AddPart("country", "country_code");

        var text = string.Join(", ", parts);
        // Notes are appended after a dash, or stand alone when no address parts were found.
        var notes = FirstString(location, "notes", "instructions", "delivery_instructions");
        if (!string.IsNullOrWhiteSpace(notes))
        {
            text = string.IsNullOrWhiteSpace(text) ? notes : text + " — " + notes;
        }

        // The result is null rather than empty when neither parts nor notes were found.
        return string.IsNullOrWhiteSpace(text) ? null : text;
    }

    /// <summary>
    /// TryGetObject returns the first named property whose value is an object; a property that
    /// exists with another kind of value is skipped and the next name is tried.
    /// </summary>
    private static bool TryGetObject(JsonElement parent, out JsonElement value, params string[] names)
    {
        foreach (var name in names)
        {
            if (parent.TryGetProperty(name, out var candidate) && candidate.ValueKind == JsonValueKind.Object)
            {
                value = candidate;
                return true;
            }
        }

        value = default;
        return false;
    }

    /// <summary>
    /// FirstString treats blank or whitespace strings as missing and moves on to the next name.
    /// </summary>
    private static string? FirstString(JsonElement parent, params string[] names)
    {
        foreach (var name in names)
        {
            var value = GetString(parent, name);
            if (!string.IsNullOrWhiteSpace(value))
            {
                return value;
            }
        }

        return null;
    }

    /// <summary>
    /// GetString returns null for any non-string value, including numbers and JSON null.
    /// </summary>
    private static string? GetString(JsonElement element, string name)
    {
        if (!element.TryGetProperty(name, out var value) || value.ValueKind != JsonValueKind.String)
        {
            return null;
        }

        return value.GetString();
    }

    /// <summary>
    /// GetInt64 accepts either a JSON number or a numeric string; anything else, or a missing
    /// property, gives 0.
    /// </summary>
    private static long GetInt64(JsonElement element, string name)
    {
        if (!element.TryGetProperty(name, out var value))
        {
            return 0;
        }

        return value.ValueKind switch
        {
            JsonValueKind.String when long.TryParse(value.GetString(), out var parsed) => parsed,
            JsonValueKind.Number when value.TryGetInt64(out var number) => number,
            _ => 0
        };
    }
}
