using System.Globalization;
using System.Text;
using System.Text.Json;

namespace RenmeVia.Services;

/// <summary>
/// Trendyol Go (yemek) entegrator API istemcisi. Her cagri Authorization, User-Agent ve
/// x-agentname / x-executor-user basliklariyla gider; yanit JsonDocument olarak doner (bos govde "{}").
/// </summary>
public sealed class TrendyolGoApiClient
{
    private readonly HttpClient _httpClient;

    public TrendyolGoApiClient(HttpClient httpClient)
    {
        _httpClient = httpClient;
    }

    // ---------- Siparis paketleri ----------

    public Task<JsonDocument> GetPackagesAsync(TrendyolGoOptions options, long startMs, long endMs, int page, int size, CancellationToken cancellationToken)
    {
        var query = new List<string>
        {
            $"packageModificationStartDate={startMs.ToString(CultureInfo.InvariantCulture)}",
            $"packageModificationEndDate={endMs.ToString(CultureInfo.InvariantCulture)}",
            $"page={page.ToString(CultureInfo.InvariantCulture)}",
            $"size={size.ToString(CultureInfo.InvariantCulture)}",
        };
        if (!string.IsNullOrWhiteSpace(options.StoreId))
        {
            query.Insert(0, $"storeId={Uri.EscapeDataString(options.StoreId.Trim())}");
        }
        return SendAsync(options, HttpMethod.Get, $"{Order(options)}/packages?{string.Join("&", query)}", null, cancellationToken);
    }

    public Task<JsonDocument> PickPackageAsync(TrendyolGoOptions options, string packageId, int preparationTime, CancellationToken cancellationToken)
        => SendAsync(options, HttpMethod.Put, $"{Order(options)}/packages/picked",
            Json(new Dictionary<string, object?> { ["packageId"] = packageId, ["preparationTime"] = preparationTime }), cancellationToken);

    public Task<JsonDocument> InvoicePackageAsync(TrendyolGoOptions options, string packageId, CancellationToken cancellationToken)
        => SendAsync(options, HttpMethod.Put, $"{Order(options)}/packages/invoiced",
            Json(new Dictionary<string, object?> { ["packageId"] = packageId }), cancellationToken);

    public Task<JsonDocument> ShipPackageAsync(TrendyolGoOptions options, string packageId, CancellationToken cancellationToken)
        => SendAsync(options, HttpMethod.Put, $"{Order(options)}/packages/shipped",
            Json(new Dictionary<string, object?> { ["packageId"] = packageId }), cancellationToken);

    public Task<JsonDocument> DeliverPackageAsync(TrendyolGoOptions options, string packageId, CancellationToken cancellationToken)
        => SendAsync(options, HttpMethod.Put, $"{Order(options)}/packages/delivered",
            Json(new Dictionary<string, object?> { ["packageId"] = packageId }), cancellationToken);

    public Task<JsonDocument> UnsupplyPackageItemsAsync(TrendyolGoOptions options, string packageId, IReadOnlyList<string> itemIds, int reasonId, CancellationToken cancellationToken)
        => SendAsync(options, HttpMethod.Put, $"{Order(options)}/packages/unsupplied",
            Json(new Dictionary<string, object?> { ["packageId"] = packageId, ["itemIdList"] = itemIds, ["reasonId"] = reasonId }), cancellationToken);

    public Task<JsonDocument> CreateTestOrderAsync(TrendyolGoOptions options, string requestJson, CancellationToken cancellationToken)
        => SendAsync(options, HttpMethod.Post, $"{Order(options)}/test-packages",
            string.IsNullOrWhiteSpace(requestJson) ? "{}" : requestJson, cancellationToken);

    // ---------- Iadeler ----------

    public Task<JsonDocument> GetClaimsAsync(TrendyolGoOptions options, long? startDate, long? endDate, int page, int size, CancellationToken cancellationToken)
    {
        var query = new List<string>();
        if (startDate.HasValue)
        {
            query.Add($"claimDateStart={startDate.Value.ToString(CultureInfo.InvariantCulture)}");
        }
        if (endDate.HasValue)
        {
            query.Add($"claimDateEnd={endDate.Value.ToString(CultureInfo.InvariantCulture)}");
        }
        query.Add($"page={page.ToString(CultureInfo.InvariantCulture)}");
        query.Add($"size={size.ToString(CultureInfo.InvariantCulture)}");
        return SendAsync(options, HttpMethod.Get, $"{Order(options)}/claims?{string.Join("&", query)}", null, cancellationToken);
    }

    public Task<JsonDocument> AcceptClaimAsync(TrendyolGoOptions options, string claimId, IReadOnlyList<string> claimLineItemIds, CancellationToken cancellationToken)
        => SendAsync(options, HttpMethod.Put, $"{Order(options)}/claims/{Esc(claimId)}/accept",
            Json(new Dictionary<string, object?> { ["claimLineItemIdList"] = claimLineItemIds }), cancellationToken);

    public Task<JsonDocument> RejectClaimAsync(TrendyolGoOptions options, string claimId, IReadOnlyList<string> claimLineItemIds, int reasonId, string description, CancellationToken cancellationToken)
        => SendAsync(options, HttpMethod.Put, $"{Order(options)}/claims/{Esc(claimId)}/reject",
            Json(new Dictionary<string, object?> { ["claimLineItemIdList"] = claimLineItemIds, ["reasonId"] = reasonId, ["description"] = description }), cancellationToken);

    // ---------- Magaza ----------

    public Task<JsonDocument> GetStoresAsync(TrendyolGoOptions options, CancellationToken cancellationToken)
        => SendAsync(options, HttpMethod.Get, $"{Restaurant(options)}/stores", null, cancellationToken);

    public Task<JsonDocument> GetDeliveryAreasAsync(TrendyolGoOptions options, string storeId, CancellationToken cancellationToken)
        => SendAsync(options, HttpMethod.Get, $"{Restaurant(options)}/stores/{Esc(storeId)}/delivery-areas", null, cancellationToken);

    public Task<JsonDocument> UpdateDeliveryAreasAsync(TrendyolGoOptions options, string storeId, string json, CancellationToken cancellationToken)
        => SendAsync(options, HttpMethod.Put, $"{Restaurant(options)}/stores/{Esc(storeId)}/delivery-areas",
            string.IsNullOrWhiteSpace(json) ? "{}" : json, cancellationToken);

    public Task<JsonDocument> UpdateStoreStatusAsync(TrendyolGoOptions options, string storeId, string status, CancellationToken cancellationToken)
        => SendAsync(options, HttpMethod.Put, $"{Restaurant(options)}/stores/{Esc(storeId)}/status",
            Json(new Dictionary<string, object?> { ["status"] = status }), cancellationToken);

    public Task<JsonDocument> UpdateAverageDeliveryTimeAsync(TrendyolGoOptions options, string storeId, int min, int max, CancellationToken cancellationToken)
        => SendAsync(options, HttpMethod.Put, $"{Restaurant(options)}/stores/{Esc(storeId)}/average-delivery-time",
            Json(new Dictionary<string, object?> { ["min"] = min, ["max"] = max }), cancellationToken);

    public Task<JsonDocument> UpdateWorkingHoursAsync(TrendyolGoOptions options, string storeId, string json, CancellationToken cancellationToken)
        => SendAsync(options, HttpMethod.Put, $"{Restaurant(options)}/stores/{Esc(storeId)}/working-hours",
            string.IsNullOrWhiteSpace(json) ? "{}" : json, cancellationToken);

    public Task<JsonDocument> GetMenuAsync(TrendyolGoOptions options, string storeId, CancellationToken cancellationToken)
        => SendAsync(options, HttpMethod.Get, $"product/meal/suppliers/{Esc(options.SupplierId.Trim())}/stores/{Esc(storeId)}/products", null, cancellationToken);

    // ---------- Degerlendirmeler ----------

    public Task<JsonDocument> GetReviewScoresAsync(TrendyolGoOptions options, CancellationToken cancellationToken)
        => SendAsync(options, HttpMethod.Get, $"{Review(options)}/scores", null, cancellationToken);

    public Task<JsonDocument> GetReviewCommentsAsync(TrendyolGoOptions options, int page, int size, CancellationToken cancellationToken)
        => SendAsync(options, HttpMethod.Get,
            $"{Review(options)}/comments?page={page.ToString(CultureInfo.InvariantCulture)}&size={size.ToString(CultureInfo.InvariantCulture)}", null, cancellationToken);

    public Task<JsonDocument> ReplyReviewAsync(TrendyolGoOptions options, string reviewId, string reply, CancellationToken cancellationToken)
        => SendAsync(options, HttpMethod.Post, $"{Review(options)}/comments/{Esc(reviewId)}/reply",
            Json(new Dictionary<string, object?> { ["reply"] = reply }), cancellationToken);

    // ---------- Ortak ----------

    private static string Order(TrendyolGoOptions options) => $"order/meal/suppliers/{Esc(options.SupplierId.Trim())}";

    private static string Restaurant(TrendyolGoOptions options) => $"restaurant/meal/suppliers/{Esc(options.SupplierId.Trim())}";

    private static string Review(TrendyolGoOptions options) => $"review/meal/suppliers/{Esc(options.SupplierId.Trim())}";

    private static string Esc(string value) => Uri.EscapeDataString(value ?? string.Empty);

    private static string Json(Dictionary<string, object?> body) => JsonSerializer.Serialize(body);

    private async Task<JsonDocument> SendAsync(TrendyolGoOptions options, HttpMethod method, string relativePath, string? jsonBody, CancellationToken cancellationToken)
    {
        var url = options.ApiBaseUrl.TrimEnd('/') + "/" + relativePath;
        using var request = new HttpRequestMessage(method, url);
        request.Headers.TryAddWithoutValidation("Authorization", options.ResolveAuthorizationHeader());
        request.Headers.TryAddWithoutValidation("User-Agent", options.BuildUserAgent());
        request.Headers.TryAddWithoutValidation("x-agentname", options.GetAgentName());
        request.Headers.TryAddWithoutValidation("x-executor-user", options.ExecutorUser.Trim());
        if (jsonBody is not null)
        {
            request.Content = new StringContent(jsonBody, Encoding.UTF8, "application/json");
        }

        var payload = await MarketplaceHttp.SendAsync(_httpClient, request, options.RequestTimeoutSeconds, "Trendyol Go", $"{method} {relativePath}", cancellationToken);
        return JsonDocument.Parse(string.IsNullOrWhiteSpace(payload) ? "{}" : payload);
    }
}
