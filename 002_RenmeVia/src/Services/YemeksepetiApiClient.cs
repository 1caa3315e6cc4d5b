using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace RenmeVia.Services;

/// <summary>
/// Yemeksepeti (Delivery Hero partner) API istemcisi. Erisim anahtari client-credentials ile alinir.
/// </summary>
public sealed class YemeksepetiApiClient
{
    private readonly HttpClient _httpClient;

    public YemeksepetiApiClient(HttpClient httpClient)
    {
        _httpClient = httpClient;
    }

    public async Task<(string AccessToken, int ExpiresInSeconds)> LoginAsync(YemeksepetiOptions options, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, options.ResolvedTokenEndpoint)
        {
            Content = new FormUrlEncodedContent(new List<KeyValuePair<string, string>>
            {
                new("grant_type", "client_credentials"),
                new("client_id", options.ClientId),
                new("client_secret", options.ClientSecret)
            })
        };
        var payload = await MarketplaceHttp.SendAsync(_httpClient, request, options.RequestTimeoutSeconds, "Yemeksepeti", "token", ct);
        using var doc = JsonDocument.Parse(payload);
        var root = doc.RootElement;
        var token = root.TryGetProperty("access_token", out var tokenEl) && tokenEl.ValueKind == JsonValueKind.String ? tokenEl.GetString() : null;
        if (string.IsNullOrWhiteSpace(token))
        {
            throw new MarketplaceApiException(200, "Yemeksepeti token yaniti access_token icermiyor.");
        }
        var expiresIn = root.TryGetProperty("expires_in", out var expiresEl) && expiresEl.TryGetInt32(out var expires) ? expires : 3600;
        return (token, expiresIn);
    }

    public Task<string> GetOrderRawAsync(YemeksepetiOptions options, string token, string chainId, string orderId, CancellationToken ct)
        => SendJsonAsync(options, token, HttpMethod.Get, $"/v2/chains/{Esc(chainId)}/orders/{Esc(orderId)}", null, ct);

    /// <summary>
    /// Siparis guncelleme: durum (READY_FOR_PICKUP, DISPATCHED, CANCELLED) veya sepet (UPDATE_CART).
    /// </summary>
    public Task<string> UpdateOrderAsync(YemeksepetiOptions options, string token, string chainId, string orderId, string jsonBody, CancellationToken ct)
        => SendJsonAsync(options, token, HttpMethod.Put, $"/v2/chains/{Esc(chainId)}/orders/{Esc(orderId)}", jsonBody, ct);

    public Task<string> GetVendorOrdersRawAsync(YemeksepetiOptions options, string token, string chainId, string vendorId, CancellationToken ct)
        => SendJsonAsync(options, token, HttpMethod.Get, $"/v2/chains/{Esc(chainId)}/vendors/{Esc(vendorId)}/orders", null, ct);

    public Task<string> GetCatalogRawAsync(YemeksepetiOptions options, string token, string chainId, string vendorId, CancellationToken ct)
        => SendJsonAsync(options, token, HttpMethod.Get, $"/v2/chains/{Esc(chainId)}/vendors/{Esc(vendorId)}/catalog", null, ct);

    public Task<string> GetCategoriesRawAsync(YemeksepetiOptions options, string token, string chainId, CancellationToken ct)
        => SendJsonAsync(options, token, HttpMethod.Get, $"/v2/chains/{Esc(chainId)}/categories", null, ct);

    public Task<string> GetOutletStatusRawAsync(YemeksepetiOptions options, string token, string chainId, string vendorId, CancellationToken ct)
        => SendJsonAsync(options, token, HttpMethod.Get, $"/v2/chains/{Esc(chainId)}/vendors/{Esc(vendorId)}/availability", null, ct);

    public Task<string> SetOutletStatusAsync(YemeksepetiOptions options, string token, string chainId, string vendorId, string status, string? closedReason, string? closedUntil, CancellationToken ct)
    {
        var body = new Dictionary<string, object?> { ["status"] = status };
        if (!string.IsNullOrWhiteSpace(closedReason))
        {
            body["closed_reason"] = closedReason;
        }
        if (!string.IsNullOrWhiteSpace(closedUntil))
        {
            body["closed_until"] = closedUntil;
        }
        return SendJsonAsync(options, token, HttpMethod.Put, $"/v2/chains/{Esc(chainId)}/vendors/{Esc(vendorId)}/availability",
            JsonSerializer.Serialize(body), ct);
    }

    private static string Esc(string value) => Uri.EscapeDataString(value ?? string.Empty);

    private async Task<string> SendJsonAsync(YemeksepetiOptions options, string token, HttpMethod method, string path, string? jsonBody, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(method, options.ApiBaseUrl.TrimEnd('/') + path);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        if (jsonBody is not null)
        {
            request.Content = new StringContent(jsonBody, Encoding.UTF8, "application/json");
        }
        return await MarketplaceHttp.SendAsync(_httpClient, request, options.RequestTimeoutSeconds, "Yemeksepeti", $"{method} {path}", ct);
    }
}
