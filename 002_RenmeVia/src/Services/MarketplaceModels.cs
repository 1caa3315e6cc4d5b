using System.Globalization;
using System.Net.Http.Headers;
using System.Text.Json;

namespace RenmeVia.Services;

/// <summary>
/// Outcome of a marketplace action; controllers answer 200 or 400 with this same object.
/// </summary>
public sealed class MarketplaceActionResult
{
    public bool Succeeded { get; init; }
    public string Message { get; init; } = string.Empty;

    public static MarketplaceActionResult Ok(string message) => new() { Succeeded = true, Message = message };

    public static MarketplaceActionResult Fail(string message) => new() { Succeeded = false, Message = message };
}

public sealed class MarketplaceStatusResponse
{
    public bool AnyConfigured { get; init; }
    public List<MarketplacePlatformStatus> Platforms { get; init; } = new();
}

public sealed class MarketplacePlatformStatus
{
    public string Platform { get; init; } = string.Empty;
    public string DisplayName { get; init; } = string.Empty;
    public bool Enabled { get; init; }
    public bool Configured { get; init; }
    public int StoredOrderCount { get; init; }
    public int PendingImportCount { get; init; }
    public string? LastError { get; init; }
    public DateTime? LastActivityUtc { get; init; }
    public bool SupportsActions { get; init; }
}

public sealed class MarketplaceOrderSummary
{
    public string Platform { get; init; } = string.Empty;
    public string DisplayName { get; init; } = string.Empty;
    public string OrderRef { get; init; } = string.Empty;
    public string DisplayCode { get; init; } = string.Empty;
    public string? CustomerName { get; init; }
    public string? CustomerPhone { get; init; }
    public string? AddressText { get; init; }
    public decimal Total { get; init; }
    public string StatusText { get; init; } = string.Empty;
    public int ItemCount { get; init; }
    public DateTime? CheckoutAtUtc { get; init; }
    public DateTime? AcceptDeadlineUtc { get; init; }
    public string? DeliveryKind { get; init; }
    public string? ImportStatus { get; init; }
    public bool CanApprove { get; init; }
    public bool CanPrepared { get; init; }
    public bool CanHandover { get; init; }
    public bool CanDeliver { get; init; }
    public bool CanReject { get; init; }
}

public sealed class MarketplaceOrderDetail
{
    public string Platform { get; init; } = string.Empty;
    public string DisplayName { get; init; } = string.Empty;
    public string OrderRef { get; init; } = string.Empty;
    public string DisplayCode { get; init; } = string.Empty;
    public string? CustomerName { get; init; }
    public string? CustomerPhone { get; init; }
    public string? AddressText { get; init; }
    public string? Note { get; init; }
    public string? PaymentText { get; init; }
    public string? DeliveryText { get; init; }
    public decimal Total { get; init; }
    public string StatusText { get; init; } = string.Empty;
    public DateTime? CheckoutAtUtc { get; init; }
    public string? ImportStatus { get; init; }
    public bool CanApprove { get; init; }
    public bool CanPrepared { get; init; }
    public bool CanHandover { get; init; }
    public bool CanDeliver { get; init; }
    public bool CanReject { get; init; }
    public List<MarketplaceOrderItem> Items { get; init; } = new();
}

public sealed class MarketplaceOrderItem
{
    public string? LineId { get; init; }
    public string? ProductName { get; init; }
    public decimal Quantity { get; init; }
    public decimal UnitPrice { get; init; }
    public decimal Total { get; init; }
    public string? Note { get; init; }
}

/// <summary>
/// Failed call to a marketplace API (Getir, Trendyol Go, Yemeksepeti); StatusCode is the HTTP status
/// of the answer.
/// </summary>
public sealed class MarketplaceApiException : Exception
{
    public int StatusCode { get; }

    public MarketplaceApiException(int statusCode, string message) : base(message)
    {
        StatusCode = statusCode;
    }
}

/// <summary>
/// The HTTP send of the marketplace API clients: JSON accepted, the per-request timeout floored at
/// 5 s, and a non-2xx answer thrown as MarketplaceApiException with the first 500 characters of the body.
/// </summary>
internal static class MarketplaceHttp
{
    public static async Task<string> SendAsync(HttpClient httpClient, HttpRequestMessage request, int timeoutSeconds, string platform, string what, CancellationToken ct)
    {
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        using var timeoutSource = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeoutSource.CancelAfter(TimeSpan.FromSeconds(Math.Max(5, timeoutSeconds)));
        using var response = await httpClient.SendAsync(request, HttpCompletionOption.ResponseContentRead, timeoutSource.Token);
        var payload = await response.Content.ReadAsStringAsync(ct);
        if (!response.IsSuccessStatusCode)
        {
            throw new MarketplaceApiException(
                (int)response.StatusCode,
                $"{platform} istegi basarisiz ({(int)response.StatusCode}) {what}: {(payload.Length <= 500 ? payload : payload[..500])}");
        }
        return payload;
    }
}

/// <summary>
/// A marketplace session token: fetched once under a lock, kept until it expires, and fetched again
/// once when a call answers 401.
/// </summary>
internal sealed class MarketplaceSession
{
    private readonly SemaphoreSlim _gate = new(1, 1);
    private string? _token;
    private DateTime _expiresAtUtc = DateTime.MinValue;

    public async Task<string> CallAsync(Func<Task<(string Token, DateTime ExpiresAtUtc)>> login, Func<string, Task<string>> action, CancellationToken ct)
    {
        var token = await GetTokenAsync(login, ct);
        try
        {
            return await action(token);
        }
        catch (MarketplaceApiException ex) when (ex.StatusCode == 401)
        {
            _token = null;
            _expiresAtUtc = DateTime.MinValue;
            return await action(await GetTokenAsync(login, ct));
        }
    }

    private async Task<string> GetTokenAsync(Func<Task<(string Token, DateTime ExpiresAtUtc)>> login, CancellationToken ct)
    {
        if (!string.IsNullOrWhiteSpace(_token) && DateTime.UtcNow < _expiresAtUtc)
        {
            return _token;
        }

        await _gate.WaitAsync(ct);
        try
        {
            if (string.IsNullOrWhiteSpace(_token) || DateTime.UtcNow >= _expiresAtUtc)
            {
                (_token, _expiresAtUtc) = await login();
            }
            return _token;
        }
        finally
        {
            _gate.Release();
        }
    }
}

/// <summary>
/// JSON readers of the marketplace order payloads. A property is looked up by its name and, for a
/// snake_case name (order_id), also in camelCase (orderId); a non-object element has no properties.
/// </summary>
internal static class MarketplaceJson
{
    private static bool TryProp(JsonElement element, string snakeName, out JsonElement value)
    {
        value = default;
        if (element.ValueKind != JsonValueKind.Object)
        {
            return false;
        }
        if (element.TryGetProperty(snakeName, out value))
        {
            return true;
        }
        var parts = snakeName.Split('_');
        var camel = parts[0] + string.Concat(parts.Skip(1).Select(p => p.Length == 0 ? p : char.ToUpperInvariant(p[0]) + p[1..]));
        return element.TryGetProperty(camel, out value);
    }

    public static bool TryObj(JsonElement element, string name, out JsonElement value)
    {
        if (TryProp(element, name, out value) && value.ValueKind == JsonValueKind.Object)
        {
            return true;
        }
        value = default;
        return false;
    }

    /// <summary>
    /// Strings are returned as given and numbers as their raw text; blank or anything else gives null.
    /// </summary>
    public static string? Str(JsonElement element, string name)
    {
        if (!TryProp(element, name, out var value))
        {
            return null;
        }
        return value.ValueKind switch
        {
            JsonValueKind.String => string.IsNullOrWhiteSpace(value.GetString()) ? null : value.GetString(),
            JsonValueKind.Number => value.GetRawText(),
            _ => null,
        };
    }

    public static decimal? Dec(JsonElement element, string name)
    {
        if (!TryProp(element, name, out var value))
        {
            return null;
        }
        if (value.ValueKind == JsonValueKind.Number && value.TryGetDecimal(out var number))
        {
            return number;
        }
        return value.ValueKind == JsonValueKind.String && decimal.TryParse(value.GetString(), NumberStyles.Number, CultureInfo.InvariantCulture, out var parsed)
            ? parsed
            : null;
    }

    public static bool Bool(JsonElement element, string name)
        => TryProp(element, name, out var value) && value.ValueKind == JsonValueKind.True;

    public static object Raw(JsonElement element, string name)
        => TryProp(element, name, out var value) && value.ValueKind is not (JsonValueKind.Null or JsonValueKind.Undefined)
            ? value.GetRawText()
            : DBNull.Value;
}
