using System.Text;
using System.Text.Json;

namespace RenmeVia.Services;

/// <summary>
/// Getir Yemek restoran entegrasyon API'si. Oturum anahtari /auth/login ile alinir ve her istekte
/// "token" basliginda gonderilir.
/// </summary>
public sealed class GetirFoodApiClient
{
    private readonly HttpClient _httpClient;

    public GetirFoodApiClient(HttpClient httpClient)
    {
        _httpClient = httpClient;
    }

    public async Task<string> LoginAsync(GetirFoodOptions options, CancellationToken ct)
    {
        var body = JsonSerializer.Serialize(new Dictionary<string, object?>
        {
            ["appSecretKey"] = options.AppSecretKey,
            ["restaurantSecretKey"] = options.RestaurantSecretKey
        });
        var payload = await SendJsonAsync(options, token: null, HttpMethod.Post, "/auth/login", body, ct);
        using var doc = JsonDocument.Parse(payload);
        var token = doc.RootElement.TryGetProperty("token", out var tokenEl) && tokenEl.ValueKind == JsonValueKind.String
            ? tokenEl.GetString()
            : null;
        if (string.IsNullOrWhiteSpace(token))
        {
            throw new MarketplaceApiException(200, "Getir oturum yaniti token icermiyor.");
        }
        return token;
    }

    /// <summary>
    /// Restoranin tamamlanmamis (aktif) siparisleri; ham JSON dizisi doner.
    /// </summary>
    public Task<string> GetActiveOrdersRawAsync(GetirFoodOptions options, string token, CancellationToken ct)
        => SendJsonAsync(options, token, HttpMethod.Get, "/food-orders/active", null, ct);

    /// <summary>
    /// verify, prepare, handover, deliver ve cancel gibi durum degisiklikleri.
    /// </summary>
    public Task<string> PostOrderActionAsync(GetirFoodOptions options, string token, string orderId, string action, string? jsonBody, CancellationToken ct)
        => SendJsonAsync(options, token, HttpMethod.Post,
            $"/food-orders/{Uri.EscapeDataString(orderId)}/{action}", jsonBody ?? "{}", ct);

    public Task<string> CancelProductAsync(GetirFoodOptions options, string token, string orderId, string productId, CancellationToken ct)
        => SendJsonAsync(options, token, HttpMethod.Post,
            $"/food-orders/{Uri.EscapeDataString(orderId)}/products/{Uri.EscapeDataString(productId)}/cancel", "{}", ct);

    private async Task<string> SendJsonAsync(
        GetirFoodOptions options,
        string? token,
        HttpMethod method,
        string path,
        string? jsonBody,
        CancellationToken ct)
    {
        using var request = new HttpRequestMessage(method, options.ApiBaseUrl.TrimEnd('/') + path);
        if (!string.IsNullOrWhiteSpace(token))
        {
            request.Headers.TryAddWithoutValidation("token", token);
        }
        if (jsonBody is not null)
        {
            request.Content = new StringContent(jsonBody, Encoding.UTF8, "application/json");
        }
        return await MarketplaceHttp.SendAsync(_httpClient, request, options.RequestTimeoutSeconds, "Getir", $"{method} {path}", ct);
    }
}
