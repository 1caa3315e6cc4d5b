/*
 * Combines four delivery-platform integration services behind one set of calls for status, a
 * merged order list, order detail and order actions. GetStatusAsync asks each service for its
 * status inside its own try/catch and maps the answer to a shared status record. GetOrdersAsync
 * runs that status pass first and then pulls orders only from the platforms that came back
 * configured. Each order is turned into a shared summary whose action flags come from the raw
 * platform status. GetOrderDetailAsync and the action methods trim and lowercase the platform key,
 * then route it to the matching service. Static helpers map status values to allowed actions and
 * flatten address JSON into one line.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;

namespace RenmeVia.Services;

/// <summary>
/// Tum pazaryeri entegrasyonlarini tek cephede toplar. Getir Yemek, Trendyol Go,
/// Yemeksepeti ve Uber Eats icin ortak durum, siparis listesi, siparis detayi ve aksiyonlar.
/// Per-platform servis cagrilari tek tek hata yiyebilir; birini bozmamak icin durum ve liste
/// sorgularinda her platform try/catch ile sarilir, hatasi loglanir.
/// </summary>
public sealed class MarketplaceAggregatorService
{
    /// <summary>
    /// Platform keys are lowercase because every incoming platform string is trimmed and lowercased
    /// before it is matched against these constants. An uppercase constant would never match.
    /// </summary>
    public const string PlatformGetir = "getir";
    public const string PlatformTrendyolGo = "trendyolgo";
    public const string PlatformYemeksepeti = "yemeksepeti";
    public const string PlatformUberEats = "ubereats";

    /// <summary>
    /// All five dependencies are set once in the constructor and never reassigned. The class keeps
    /// no other per-instance state.
    /// </summary>
    private readonly ILogger<MarketplaceAggregatorService> _logger;
    private readonly GetirFoodIntegrationService _getir;
    private readonly TrendyolGoIntegrationService _trendyolGo;
    private readonly YemeksepetiIntegrationService _yemeksepeti;
    private readonly UberEatsIntegrationService _uberEats;

    public MarketplaceAggregatorService(
        ILogger<MarketplaceAggregatorService> logger,
        GetirFoodIntegrationService getir,
        TrendyolGoIntegrationService trendyolGo,
        YemeksepetiIntegrationService yemeksepeti,
        UberEatsIntegrationService uberEats)
    {
        _logger = logger;
        _getir = getir;
        _trendyolGo = trendyolGo;
        _yemeksepeti = yemeksepeti;
        _uberEats = uberEats;
    }

    /// <summary>
    /// Maps a platform key to its label. Any unknown key comes back unchanged, so the Fail messages
    /// in the action methods show the raw, normalized key for unsupported platforms.
    /// </summary>
    public static string DisplayNameFor(string platform) => platform switch
    {
        PlatformGetir => "Getir Yemek",
        PlatformTrendyolGo => "Trendyol Go",
        PlatformYemeksepeti => "Yemeksepeti",
        PlatformUberEats => "Uber Eats",
        _ => platform,
    };

    /// <summary>
    /// Each platform is queried in its own try/catch, so one failing service does not hide the
    /// others. A platform whose query throws is left out of the list entirely rather than listed
    /// with an error. Successful entries keep a fixed order: Getir, Trendyol Go, Yemeksepeti, Uber
    /// Eats.
    /// </summary>
    public async Task<MarketplaceStatusResponse> GetStatusAsync(CancellationToken cancellationToken)
    {
        var platforms = new List<MarketplacePlatformStatus>();

        try
        {
            var g = await _getir.GetStatusAsync(cancellationToken);
            platforms.Add(new MarketplacePlatformStatus
            {
                Platform = PlatformGetir,
                DisplayName = DisplayNameFor(PlatformGetir),
                Enabled = g.Enabled,
                Configured = g.CanCallApi,
                StoredOrderCount = g.StoredOrderCount,
                PendingImportCount = g.PendingLocalImportCount,
                LastError = g.LastError,
                LastActivityUtc = g.LastSuccessAtUtc ?? g.LastAttemptAtUtc,
                SupportsActions = true,
            });
        }
        catch (Exception ex)
        {
            // The exception is logged and swallowed. The caller only notices that this platform is
            // missing from Platforms.
            _logger.LogWarning(ex, "Getir durum sorgusu basarisiz.");
        }

        try
        {
            var tg = await _trendyolGo.GetStatusAsync(cancellationToken);
            platforms.Add(new MarketplacePlatformStatus
            {
                Platform = PlatformTrendyolGo,
                DisplayName = DisplayNameFor(PlatformTrendyolGo),
                Enabled = tg.Enabled,
                Configured = tg.CanCallMealApi,
                StoredOrderCount = tg.StoredOrderCount,
                PendingImportCount = tg.PendingLocalImportCount,
                LastError = tg.LastError,
                LastActivityUtc = tg.LastSuccessAtUtc ?? tg.LastAttemptAtUtc,
                SupportsActions = false,
            });
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "TrendyolGo durum sorgusu basarisiz.");
        }

        try
        {
            var ys = await _yemeksepeti.GetStatusAsync(cancellationToken);
            platforms.Add(new MarketplacePlatformStatus
            {
                Platform = PlatformYemeksepeti,
                DisplayName = DisplayNameFor(PlatformYemeksepeti),
                Enabled = ys.Enabled,
                Configured = ys.CanCallApi || ys.WebhookTokenConfigured,
                StoredOrderCount = 0,
                PendingImportCount = 0,
                LastError = null,
                LastActivityUtc = ys.LastWebhookAt,
                SupportsActions = false,
            });
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Yemeksepeti durum sorgusu basarisiz.");
        }

        try
        {
            var ue = await _uberEats.GetStatusAsync(cancellationToken);
            platforms.Add(new MarketplacePlatformStatus
            {
                Platform = PlatformUberEats,
                DisplayName = DisplayNameFor(PlatformUberEats),
                Enabled = ue.Enabled,
                Configured = ue.CanCallApi,
                StoredOrderCount = ue.StoredOrderCount,
                PendingImportCount = 0,
                LastError = null,
                LastActivityUtc = ue.LastActivityUtc,
                SupportsActions = true,
            });
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Uber Eats durum sorgusu basarisiz.");
        }

        return new MarketplaceStatusResponse
        {
            AnyConfigured = platforms.Any(p => p.Configured),
            Platforms = platforms,
        };
    }

    /// <summary>
    /// Returns the newest orders across all configured platforms, mapped to one summary shape. The
    /// limit is clamped to 1..200, so 0 becomes 1 and 500 becomes 200. The same value is the
    /// per-platform request size and the final cap on the merged list.
    /// </summary>
    public async Task<IReadOnlyList<MarketplaceOrderSummary>> GetOrdersAsync(int limit, CancellationToken cancellationToken)
    {
        var items = new List<MarketplaceOrderSummary>();
        // Each call to this method first runs a full status pass against all four services. A
        // platform whose status failed or is unconfigured gets no order request at all.
        var status = await GetStatusAsync(cancellationToken);
        var configured = status.Platforms.Where(p => p.Configured).Select(p => p.Platform).ToHashSet();
        var perPlatformLimit = Math.Clamp(limit, 1, 200);

        if (configured.Contains(PlatformGetir))
        {
            try
            {
                var orders = await _getir.GetRecentOrdersAsync(perPlatformLimit, cancellationToken);
                foreach (var o in orders)
                {
                    items.Add(new MarketplaceOrderSummary
                    {
                        Platform = PlatformGetir,
                        DisplayName = DisplayNameFor(PlatformGetir),
                        OrderRef = o.OrderId,
                        DisplayCode = string.IsNullOrWhiteSpace(o.ConfirmationId) ? o.OrderId : o.ConfirmationId,
                        CustomerName = o.ClientName,
                        AddressText = FlattenAddress(o.AddressJson),
                        Total = o.TotalDiscountedPrice > 0 ? o.TotalDiscountedPrice : o.TotalPrice,
                        StatusText = GetirStatusText(o.OrderStatus),
                        ItemCount = o.ItemCount,
                        CheckoutAtUtc = o.LastPullAtUtc,
                        ImportStatus = o.ImportStatus,
                        CanApprove = GetirCanApprove(o.OrderStatus),
                        CanPrepared = GetirCanPrepared(o.OrderStatus),
                        CanHandover = GetirCanHandover(o.OrderStatus),
                        CanDeliver = GetirCanDeliver(o.OrderStatus),
                        CanReject = GetirCanReject(o.OrderStatus),
                    });
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Getir siparis listesi alinamadi.");
            }
        }

        if (configured.Contains(PlatformTrendyolGo))
        {
            try
            {
                var orders = await _trendyolGo.GetRecentOrdersAsync(perPlatformLimit, cancellationToken);
                foreach (var o in orders)
                {
                    items.Add(new MarketplaceOrderSummary
                    {
                        Platform = PlatformTrendyolGo,
                        DisplayName = DisplayNameFor(PlatformTrendyolGo),
                        OrderRef = o.PackageId,
                        DisplayCode = o.OrderNumber ?? o.OrderCode ?? o.PackageId,
                        CustomerName = null,
                        AddressText = FlattenAddress(o.AddressJson),
                        Total = o.TotalPrice,
                        StatusText = string.IsNullOrWhiteSpace(o.PackageStatus) ? "-" : o.PackageStatus!,
                        ItemCount = o.ItemCount,
                        CheckoutAtUtc = EpochMsToUtc(o.PackageCreationEpochMs) ?? o.LastPullAtUtc,
                        ImportStatus = o.ImportStatus,
                        CanApprove = TrendyolGoCanApprove(o.PackageStatus),
                        CanPrepared = TrendyolGoCanPrepared(o.PackageStatus),
                        CanHandover = TrendyolGoCanHandover(o.PackageStatus),
                        CanDeliver = TrendyolGoCanDeliver(o.PackageStatus),
                        CanReject = TrendyolGoCanReject(o.PackageStatus),
                    });
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "TrendyolGo siparis listesi alinamadi.");
            }
        }

        if (configured.Contains(PlatformYemeksepeti))
        {
            try
            {
                var orders = await _yemeksepeti.GetRecentOrdersAsync(perPlatformLimit, cancellationToken);
                foreach (var o in orders)
                {
                    items.Add(new MarketplaceOrderSummary
                    {
                        Platform = PlatformYemeksepeti,
                        DisplayName = DisplayNameFor(PlatformYemeksepeti),
                        OrderRef = o.OrderId,
                        DisplayCode = o.OrderCode ?? o.ExternalOrderId ?? o.OrderId,
                        CustomerName = null,
                        AddressText = FlattenAddress(o.ClientJson),
                        Total = o.OrderTotal,
                        StatusText = string.IsNullOrWhiteSpace(o.Status) ? "-" : o.Status!,
                        ItemCount = o.ItemCount,
                        CheckoutAtUtc = o.LastWebhookAt,
                        ImportStatus = o.ImportStatus,
                        CanApprove = false,
                        CanPrepared = YemeksepetiCanPrepared(o.Status),
                        CanHandover = YemeksepetiCanHandover(o.Status),
                        CanDeliver = false,
                        CanReject = YemeksepetiCanReject(o.Status),
                    });
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Yemeksepeti siparis listesi alinamadi.");
            }
        }

        if (configured.Contains(PlatformUberEats))
        {
            try
            {
                var orders = await _uberEats.GetRecentOrdersAsync(perPlatformLimit, cancellationToken);
                foreach (var o in orders)
                {
                    items.Add(new MarketplaceOrderSummary
                    {
                        Platform = PlatformUberEats,
                        DisplayName = DisplayNameFor(PlatformUberEats),
                        OrderRef = o.OrderId,
                        DisplayCode = o.DisplayCode,
                        CustomerName = o.CustomerName,
                        CustomerPhone = o.CustomerPhone,
                        AddressText = o.AddressText,
                        Total = o.Total,
                        StatusText = string.IsNullOrWhiteSpace(o.RemoteState) ? o.LocalState : o.RemoteState!,
                        ItemCount = o.ItemCount,
                        CheckoutAtUtc = o.CreatedAtUtc,
                        AcceptDeadlineUtc = o.AcceptDeadlineUtc,
                        DeliveryKind = o.DeliveryKind,
                        ImportStatus = o.LocalState,
                        CanApprove = o.CanApprove,
                        CanPrepared = false,
                        CanHandover = o.CanHandover,
                        CanDeliver = o.CanDeliver,
                        CanReject = o.CanReject,
                    });
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Uber Eats siparis listesi alinamadi.");
            }
        }

        // Rows with no timestamp sort as DateTime.MinValue and land at the end. For example, with
        // limit 50 and four platforms each returning 50 rows, 200 are collected and the newest 50
        // are kept.
        return items
            .OrderByDescending(o => o.CheckoutAtUtc ?? DateTime.MinValue)
            .Take(perPlatformLimit)
            .ToList();
    }

    /// <summary>
    /// Fetches one order from the platform named by the normalized key, so " Getir " matches
    /// "getir" and a null key becomes empty. Null is returned both for an unknown platform and for
    /// an order the service does not find. There is no try/catch here, so service exceptions reach
    /// the caller.
    /// </summary>
    public async Task<MarketplaceOrderDetail?> GetOrderDetailAsync(string platform, string orderRef, CancellationToken cancellationToken)
    {
        platform = (platform ?? string.Empty).Trim().ToLowerInvariant();
        switch (platform)
        {
            case PlatformGetir:
                var g = await _getir.GetOrderDetailAsync(orderRef, cancellationToken);
                if (g is null)
                {
                    return null;
                }
                return new MarketplaceOrderDetail
                {
                    Platform = PlatformGetir,
                    DisplayName = DisplayNameFor(PlatformGetir),
                    OrderRef = g.OrderId,
                    DisplayCode = string.IsNullOrWhiteSpace(g.ConfirmationId) ? g.OrderId : g.ConfirmationId,
                    CustomerName = g.ClientName,
                    CustomerPhone = g.ClientPhone,
                    AddressText = FlattenAddress(g.AddressJson),
                    Note = g.ClientNote,
                    PaymentText = g.PaymentMethod?.ToString(CultureInfo.InvariantCulture),
                    DeliveryText = g.DeliveryType?.ToString(CultureInfo.InvariantCulture),
                    Total = g.TotalDiscountedPrice > 0 ? g.TotalDiscountedPrice : g.TotalPrice,
                    StatusText = GetirStatusText(g.OrderStatus),
                    CheckoutAtUtc = g.LastPullAtUtc,
                    ImportStatus = g.ImportStatus,
                    CanApprove = GetirCanApprove(g.OrderStatus),
                    CanPrepared = GetirCanPrepared(g.OrderStatus),
                    CanHandover = GetirCanHandover(g.OrderStatus),
                    CanDeliver = GetirCanDeliver(g.OrderStatus),
                    CanReject = GetirCanReject(g.OrderStatus),
                    Items = g.Items.Select(i => new MarketplaceOrderItem
                    {
                        LineId = i.ProductId,
                        ProductName = i.ProductName,
                        Quantity = i.Quantity,
                        UnitPrice = i.UnitPrice,
                        Total = i.TotalPrice,
                        Note = i.Description,
                    }).ToList(),
                };

            case PlatformTrendyolGo:
                var tg = await _trendyolGo.GetOrderAsync(orderRef, cancellationToken);
                if (tg is null)
                {
                    return null;
                }
                return new MarketplaceOrderDetail
                {
                    Platform = PlatformTrendyolGo,
                    DisplayName = DisplayNameFor(PlatformTrendyolGo),
                    OrderRef = tg.PackageId,
                    DisplayCode = tg.OrderNumber ?? tg.OrderCode ?? tg.PackageId,
                    CustomerName = ReadFirstString(tg.CustomerJson, "firstName", "name", "fullName"),
                    CustomerPhone = tg.CallCenterPhone ?? ReadFirstString(tg.CustomerJson, "phone", "gsm", "phoneNumber"),
                    AddressText = FlattenAddress(tg.AddressJson),
                    Note = tg.CustomerNote,
                    PaymentText = tg.PaymentType,
                    DeliveryText = tg.DeliveryType,
                    Total = tg.TotalPrice,
                    StatusText = string.IsNullOrWhiteSpace(tg.PackageStatus) ? "-" : tg.PackageStatus!,
                    CheckoutAtUtc = EpochMsToUtc(tg.PackageCreationEpochMs) ?? tg.LastPullAtUtc,
                    ImportStatus = tg.ImportStatus,
                    CanApprove = TrendyolGoCanApprove(tg.PackageStatus),
                    CanPrepared = TrendyolGoCanPrepared(tg.PackageStatus),
                    CanHandover = TrendyolGoCanHandover(tg.PackageStatus),
                    CanDeliver = TrendyolGoCanDeliver(tg.PackageStatus),
                    CanReject = TrendyolGoCanReject(tg.PackageStatus),
                    Items = tg.Items.Select(i => new MarketplaceOrderItem
                    {
                        LineId = i.PackageItemId,
                        ProductName = i.ProductName,
                        Quantity = i.Quantity,
                        UnitPrice = i.UnitPrice,
                        Total = i.TotalPrice,
                        Note = i.Description,
                    }).ToList(),
                };

            case PlatformYemeksepeti:
                var ys = await _yemeksepeti.GetOrderAsync(orderRef, cancellationToken);
                if (ys is null)
                {
                    return null;
                }
                return new MarketplaceOrderDetail
                {
                    Platform = PlatformYemeksepeti,
                    DisplayName = DisplayNameFor(PlatformYemeksepeti),
                    OrderRef = ys.OrderId,
                    DisplayCode = ys.OrderCode ?? ys.ExternalOrderId ?? ys.OrderId,
                    CustomerName = ReadFirstString(ys.CustomerJson, "firstName", "name", "fullName"),
                    CustomerPhone = ReadFirstString(ys.CustomerJson, "mobilePhone", "phone", "phoneNumber"),
                    AddressText = FlattenAddress(ys.ClientJson),
                    Note = ys.Comment,
                    PaymentText = ys.PaymentType,
                    DeliveryText = ys.TransportType ?? ys.OrderType,
                    Total = ys.OrderTotal,
                    StatusText = string.IsNullOrWhiteSpace(ys.Status) ? "-" : ys.Status!,
                    CheckoutAtUtc = ys.LastWebhookAt,
                    ImportStatus = ys.ImportStatus,
                    CanApprove = false,
                    CanPrepared = YemeksepetiCanPrepared(ys.Status),
                    CanHandover = YemeksepetiCanHandover(ys.Status),
                    CanDeliver = false,
                    CanReject = YemeksepetiCanReject(ys.Status),
                    Items = ys.Items.Select(i => new MarketplaceOrderItem
                    {
                        LineId = i.ItemId,
                        ProductName = i.ProductName,
                        Quantity = i.Quantity,
                        UnitPrice = i.UnitPrice,
                        Total = i.Total,
                        Note = i.Instructions,
                    }).ToList(),
                };

            case PlatformUberEats:
                var ue = await _uberEats.GetOrderAsync(orderRef, cancellationToken);
                if (ue is null)
                {
                    return null;
                }
                return new MarketplaceOrderDetail
                {
                    Platform = PlatformUberEats,
                    DisplayName = DisplayNameFor(PlatformUberEats),
                    OrderRef = ue.OrderId,
                    DisplayCode = ue.DisplayCode,
                    CustomerName = ue.CustomerName,
                    CustomerPhone = ue.CustomerPhone,
                    AddressText = ue.AddressText,
                    Note = null,
                    PaymentText = null,
                    DeliveryText = ue.DeliveryText,
                    Total = ue.Total,
                    StatusText = string.IsNullOrWhiteSpace(ue.RemoteState) ? ue.LocalState : ue.RemoteState!,
                    CheckoutAtUtc = ue.CreatedAtUtc,
                    ImportStatus = ue.LocalState,
                    CanApprove = ue.CanApprove,
                    CanPrepared = false,
                    CanHandover = ue.CanHandover,
                    CanDeliver = ue.CanDeliver,
                    CanReject = ue.CanReject,
                    Items = ue.Items.Select(i => new MarketplaceOrderItem
                    {
                        LineId = i.InstanceId,
                        ProductName = i.Title,
                        Quantity = i.Quantity,
                        UnitPrice = 0,
                        Total = 0,
                        Note = null,
                    }).ToList(),
                };
        }

        // Reached for any normalized key that matches none of the four platform cases, including
        // the empty key from a null input.
        return null;
    }

    /// <summary>
    /// Each of the five action methods passes a fixed verb to RunActionAsync. Those verbs must
    /// match the inner switch strings exactly, or the call ends in the generic "not supported"
    /// Fail.
    /// </summary>
    public Task<MarketplaceActionResult> ApproveAsync(string platform, string orderRef, CancellationToken cancellationToken)
        => RunActionAsync(platform, orderRef, "approve", cancellationToken);

    public Task<MarketplaceActionResult> PreparedAsync(string platform, string orderRef, CancellationToken cancellationToken)
        => RunActionAsync(platform, orderRef, "prepared", cancellationToken);

    public Task<MarketplaceActionResult> HandoverAsync(string platform, string orderRef, CancellationToken cancellationToken)
        => RunActionAsync(platform, orderRef, "handover", cancellationToken);

    public Task<MarketplaceActionResult> DeliverAsync(string platform, string orderRef, CancellationToken cancellationToken)
        => RunActionAsync(platform, orderRef, "deliver", cancellationToken);

    public Task<MarketplaceActionResult> RejectAsync(string platform, string orderRef, CancellationToken cancellationToken)
        => RunActionAsync(platform, orderRef, "reject", cancellationToken);

    /// <summary>
    /// Approves an order while marking some lines unavailable. Blank item ids are dropped first, so
    /// the count in the result note covers only usable ids. Every platform call runs inside one
    /// try, and any exception becomes a Fail result.
    /// </summary>
    public async Task<MarketplaceActionResult> PartialApproveAsync(string platform, string orderRef, IReadOnlyList<string> unavailableItemIds, CancellationToken cancellationToken)
    {
        platform = (platform ?? string.Empty).Trim().ToLowerInvariant();
        var unavailable = unavailableItemIds.Where(x => !string.IsNullOrWhiteSpace(x)).ToList();
        try
        {
            switch (platform)
            {
                case PlatformGetir:
                    // Getir approves first, then cancels each unavailable line with one call per
                    // item. If a cancel throws partway through, the approval and earlier cancels
                    // have already been sent, and the result is a Fail.
                    await _getir.ApproveOrderAsync(orderRef, cancellationToken);
                    foreach (var itemId in unavailable)
                    {
                        await _getir.CancelOrderItemAsync(orderRef, itemId, cancellationToken);
                    }
                    break;
                case PlatformTrendyolGo:
                    // Trendyol Go accepts, then sends the whole unavailable list in one call. This
                    // second call is made even when the list is empty.
                    await _trendyolGo.AcceptOrderAsync(orderRef, cancellationToken);
                    await _trendyolGo.UnsupplyItemsAsync(orderRef, unavailable, cancellationToken);
                    break;
                case PlatformYemeksepeti:
                    // Yemeksepeti gets a single cart update and no separate approve call.
                    await _yemeksepeti.UpdateCartAsync(orderRef, unavailable, cancellationToken);
                    break;
                case PlatformUberEats:
                    await _uberEats.PartialApproveAsync(orderRef, unavailable, cancellationToken);
                    break;
                default:
                    return MarketplaceActionResult.Fail($"{DisplayNameFor(platform)} icin kismi onay desteklenmiyor.");
            }

            // For example, two usable ids produce "Siparis onaylandi. 2 kalem 'elde yok' olarak
            // isaretlendi."
            var note = unavailable.Count == 0
                ? "Siparis onaylandi."
                : $"Siparis onaylandi. {unavailable.Count} kalem 'elde yok' olarak isaretlendi.";
            return MarketplaceActionResult.Ok(note);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Pazaryeri kismi onay basarisiz. Platform={Platform} OrderRef={OrderRef}", platform, orderRef);
            // The exception message is returned to the caller as the Fail text.
            return MarketplaceActionResult.Fail(ex.Message);
        }
    }

    /// <summary>
    /// Routes one action with a two-level switch, first on the normalized platform and then on the
    /// verb. A supported pair returns Ok with a message for that action. A known platform with an
    /// unhandled verb breaks out of its inner switch and reaches the generic Fail at the end. An
    /// unknown platform returns its own Fail, and any service exception is logged and turned into
    /// Fail with the exception message.
    /// </summary>
    private async Task<MarketplaceActionResult> RunActionAsync(string platform, string orderRef, string action, CancellationToken cancellationToken)
    {
        platform = (platform ?? string.Empty).Trim().ToLowerInvariant();
        try
        {
            switch (platform)
            {
                case PlatformGetir:
                    switch (action)
                    {
                        // Each case awaits the service call and returns immediately, so the break
                        // below is reached only for verbs not listed.
                        case "approve": await _getir.ApproveOrderAsync(orderRef, cancellationToken); return MarketplaceActionResult.Ok("Siparis onaylandi.");
                        case "prepared": await _getir.PrepareOrderAsync(orderRef, cancellationToken); return MarketplaceActionResult.Ok("Siparis hazir olarak isaretlendi.");
                        case "handover": await _getir.HandoverOrderAsync(orderRef, cancellationToken); return MarketplaceActionResult.Ok("Siparis yola cikti olarak isaretlendi.");
                        case "deliver": await _getir.DeliverOrderAsync(orderRef, cancellationToken); return MarketplaceActionResult.Ok("Siparis teslim edildi.");
                        case "reject": await _getir.RejectOrderAsync(orderRef, cancellationToken); return MarketplaceActionResult.Ok("Siparis reddedildi.");
                    }
                    break;

                case PlatformTrendyolGo:
                    switch (action)
                    {
                        case "approve": await _trendyolGo.AcceptOrderAsync(orderRef, cancellationToken); return MarketplaceActionResult.Ok("Siparis kabul edildi.");
                        case "prepared": await _trendyolGo.MarkPreparedOrderAsync(orderRef, cancellationToken); return MarketplaceActionResult.Ok("Siparis hazir olarak isaretlendi.");
                        case "handover": await _trendyolGo.ShipOrderAsync(orderRef, cancellationToken); return MarketplaceActionResult.Ok("Siparis yola cikti.");
                        case "deliver": await _trendyolGo.DeliverOrderAsync(orderRef, cancellationToken); return MarketplaceActionResult.Ok("Siparis teslim edildi.");
                        case "reject": await _trendyolGo.RejectOrderAsync(orderRef, cancellationToken); return MarketplaceActionResult.Ok("Siparis reddedildi.");
                    }
                    break;

                case PlatformYemeksepeti:
                    switch (action)
                    {
                        // Yemeksepeti handles only prepared, handover and reject. Approve and
                        // deliver fall through to the generic Fail.
                        case "prepared": await _yemeksepeti.MarkReadyOrderAsync(orderRef, cancellationToken); return MarketplaceActionResult.Ok("Siparis hazir olarak isaretlendi.");
                        case "handover": await _yemeksepeti.DispatchOrderAsync(orderRef, cancellationToken); return MarketplaceActionResult.Ok("Siparis yola cikti.");
                        case "reject": await _yemeksepeti.CancelOrderAsync(orderRef, cancellationToken); return MarketplaceActionResult.Ok("Siparis iptal edildi.");
                    }
                    break;

                case PlatformUberEats:
                    switch (action)
                    {
                        case "approve": await _uberEats.AcceptOrderAsync(orderRef, cancellationToken); return MarketplaceActionResult.Ok("Siparis kabul edildi.");
                        // Denial always sends the fixed reason "STORE_CLOSED" and null for the two
                        // further arguments.
                        case "reject": await _uberEats.DenyOrderAsync(orderRef, "STORE_CLOSED", null, null, cancellationToken); return MarketplaceActionResult.Ok("Siparis reddedildi.");
                        case "handover": await _uberEats.MarkDeliveryStartedAsync(orderRef, cancellationToken); return MarketplaceActionResult.Ok("Kurye yola cikti olarak bildirildi.");
                        case "deliver": await _uberEats.MarkDeliveredAsync(orderRef, cancellationToken); return MarketplaceActionResult.Ok("Siparis teslim edildi olarak bildirildi.");
                        // "prepared" gets its own Fail message for Uber Eats instead of the
                        // generic one.
                        case "prepared": return MarketplaceActionResult.Fail("Uber Eats 'hazirlandi' bildirimini desteklemiyor.");
                    }
                    break;

                default:
                    // Only reached for a platform key outside the four constants, such as an empty
                    // string.
                    return MarketplaceActionResult.Fail($"{DisplayNameFor(platform)} icin islem henuz desteklenmiyor.");
            }

            // Reached when a known platform has no case for the requested verb.
            return MarketplaceActionResult.Fail($"{DisplayNameFor(platform)} icin bu islem desteklenmiyor.");
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Pazaryeri aksiyonu basarisiz. Platform={Platform} Action={Action} OrderRef={OrderRef}", platform, action, orderRef);
            return MarketplaceActionResult.Fail(ex.Message);
        }
    }

    // ------------------------------------------------------------------ helpers

    private static string NormStatus(string? s) => (s ?? string.Empty).Trim().ToLowerInvariant();

    /// <summary>
    /// Each Trendyol Go flag is true for exactly one status, compared after NormStatus. For
    /// example, "Created " becomes "created" and allows approve.
    /// </summary>
    private static bool TrendyolGoCanApprove(string? status) => NormStatus(status) == "created";
    private static bool TrendyolGoCanPrepared(string? status) => NormStatus(status) == "picking";
    private static bool TrendyolGoCanHandover(string? status) => NormStatus(status) == "invoiced";
    private static bool TrendyolGoCanDeliver(string? status) => NormStatus(status) == "shipped";
    /// <summary>
    /// Reject is allowed for any non-blank status except cancelled, unsupplied and delivered. A
    /// blank status allows nothing.
    /// </summary>
    private static bool TrendyolGoCanReject(string? status)
    {
        var s = NormStatus(status);
        return s.Length > 0 && s != "cancelled" && s != "unsupplied" && s != "delivered";
    }

    /// <summary>
    /// Getir status is numeric, so no string normalization applies. Approve is allowed for 325 or a
    /// missing status. The prepared, handover and deliver flags follow 350, 360 and 370, matching
    /// the labels in GetirStatusText.
    /// </summary>
    private static bool GetirCanApprove(int? s) => s is null or 325;
    private static bool GetirCanPrepared(int? s) => s == 350;
    private static bool GetirCanHandover(int? s) => s == 360;
    private static bool GetirCanDeliver(int? s) => s == 370;
    /// <summary>
    /// Reject is allowed for every value except 400 and 500, and that includes null and unknown
    /// codes.
    /// </summary>
    private static bool GetirCanReject(int? s) => s is not (400 or 500);

    /// <summary>
    /// Statuses treated as finished for Yemeksepeti. They are compared after NormStatus, so entries
    /// must stay lowercase.
    /// </summary>
    private static readonly string[] YsFinal = ["cancelled", "delivered", "picked_up", "rejected", "closed"];

    /// <summary>
    /// Prepared is allowed for a non-blank status that is not already ready_for_pickup or
    /// dispatched and not final. For example, "READY_FOR_PICKUP" normalizes to a blocked value and
    /// gives false.
    /// </summary>
    private static bool YemeksepetiCanPrepared(string? s)
    {
        var n = NormStatus(s);
        return n.Length > 0 && n is not ("ready_for_pickup" or "dispatched") && !YsFinal.Contains(n);
    }

    /// <summary>
    /// Handover is blocked only for dispatched, blank and final statuses, so a ready_for_pickup
    /// order can be handed over.
    /// </summary>
    private static bool YemeksepetiCanHandover(string? s)
    {
        var n = NormStatus(s);
        return n.Length > 0 && n != "dispatched" && !YsFinal.Contains(n);
    }
    /// <summary>
    /// Reject is allowed for any non-blank status that is not in YsFinal.
    /// </summary>
    private static bool YemeksepetiCanReject(string? s) => !YsFinal.Contains(NormStatus(s)) && NormStatus(s).Length > 0;

    /// <summary>
    /// Known codes get Turkish labels, null shows "-", and any other code is shown as "Durum"
    /// followed by the number, so new codes still display.
    /// </summary>
    private static string GetirStatusText(int? status) => status switch
    {
        325 => "Yeni",
        350 => "Onaylandi",
        360 => "Hazirlaniyor",
        370 => "Yola Cikti",
        400 => "Teslim Edildi",
        500 => "Iptal",
        null => "-",
        var s => $"Durum {s}",
    };

    /// <summary>
    /// Converts Unix milliseconds to a UTC DateTime. Null, zero and negative values return null
    /// without conversion. A value outside the range DateTimeOffset accepts throws inside the
    /// conversion and is caught as null.
    /// </summary>
    private static DateTime? EpochMsToUtc(long? epochMs)
    {
        if (epochMs is null or <= 0)
        {
            return null;
        }
        try
        {
            return DateTimeOffset.FromUnixTimeMilliseconds(epochMs.Value).UtcDateTime;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Reads the first non-blank string among the given top-level keys of a JSON object. Key order
    /// sets priority, and the matching is case-sensitive. Numbers and nested objects under a key
    /// are skipped. Blank input, invalid JSON and a non-object root all return null.
    /// </summary>
    private static string? ReadFirstString(string? json, params string[] keys)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return null;
        }
        try
        {
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.ValueKind != JsonValueKind.Object)
            {
                return null;
            }
            foreach (var key in keys)
            {
                if (doc.RootElement.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.String)
                {
                    var value = v.GetString();
                    if (!string.IsNullOrWhiteSpace(value))
                    {
                        return value;
                    }
                }
            }
        }
        catch
        {
            // sessiz birak
        }
        return null;
    }

    // Adres JSON'unda (ic ice nesne/dizi olabilir) adres benzeri anahtarlar (sokak, kapi no, vs.)
    // bulunur ve tek satira birlestirilir.
    private static readonly string[] AddressKeys =
    [
        "fullAddress", "address", "addressDescription", "addressText", "detail", "description",
        "neighborhood", "district", "street", "avenue", "doorNumber", "doorNo", "buildingNumber", "apartmentNumber", "floor",
        "city", "town", "province", "postalCode",
    ];

    /// <summary>
    /// Turns an address JSON payload into one comma-separated line. Strings under the address keys
    /// are collected in document order, trimmed, and de-duplicated case-insensitively, with the
    /// first spelling kept. For example, {"street":"S1","city":"C1","extra":{"city":"c1"}} gives
    /// "S1, C1". Blank input, invalid JSON and payloads with no matching keys return null.
    /// </summary>
    private static string? FlattenAddress(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return null;
        }
        try
        {
            using var doc = JsonDocument.Parse(json);
            var parts = new List<string>();
            CollectAddress(doc.RootElement, parts, depth: 0);
            if (parts.Count == 0)
            {
                return null;
            }
            // A string equal to an earlier one, ignoring case, is skipped so nested copies of the
            // same field print once.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var sb = new StringBuilder();
            foreach (var p in parts)
            {
                var t = p.Trim();
                if (t.Length == 0 || !seen.Add(t))
                {
                    continue;
                }
                if (sb.Length > 0)
                {
                    sb.Append(", ");
                }
                sb.Append(t);
            }
            return sb.Length == 0 ? null : sb.ToString();
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Walks objects and arrays recursively and appends string values whose property name is in
    /// AddressKeys. The root is depth 0, and anything nested deeper than 4 levels is ignored. A
    /// root that is a plain string or number adds nothing.
    /// </summary>
    private static void CollectAddress(JsonElement element, List<string> parts, int depth)
    {
        // Fazla derine inmeyelim; sadece adres benzeri string alanlarini topla.
        if (depth > 4)
        {
            return;
        }
        switch (element.ValueKind)
        {
            case JsonValueKind.Object:
                foreach (var prop in element.EnumerateObject())
                {
                    // Key names match case-insensitively here, unlike the lookup in
                    // ReadFirstString. A numeric value such as a door number under a listed key is
                    // not collected.
                    if (prop.Value.ValueKind == JsonValueKind.String
                        && AddressKeys.Contains(prop.Name, StringComparer.OrdinalIgnoreCase))
                    {
                        var s = prop.Value.GetString();
                        if (!string.IsNullOrWhiteSpace(s))
                        {
                            parts.Add(s);
                        }
                    }
                    else if (prop.Value.ValueKind is JsonValueKind.Object or JsonValueKind.Array)
                    {
                        // Nested objects and arrays are searched under any key, including listed
                        // keys whose value is not a string.
                        CollectAddress(prop.Value, parts, depth + 1);
                    }
                }
                break;
            case JsonValueKind.Array:
                // Each array element is searched one level deeper, so arrays also count toward the
                // depth limit.
                foreach (var item in element.EnumerateArray())
                {
                    CollectAddress(item, parts, depth + 1);
                }
                break;
        }
    }
}
