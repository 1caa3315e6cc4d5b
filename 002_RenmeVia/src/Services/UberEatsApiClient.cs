/*
 * Wraps the delivery platform's REST API for a point-of-sale flow. LoginAsync exchanges client
 * credentials for a bearer token and its lifetime, and every order or store call takes that token
 * back as an argument. Each public order or store method builds a relative path with the id
 * URL-escaped, adds an optional JSON body, and hands both to SendJsonAsync. SendJsonAsync joins
 * the path to the configured base URL, adds bearer and Accept headers and returns the raw response
 * text. Both login and SendJsonAsync send through SendAsync, which applies a per-request timeout,
 * and both turn a non-success status into UberEatsApiException. The class stores no token, so
 * callers must keep and renew it.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;

namespace RenmeVia.Services;

public sealed class UberEatsApiClient
{
    /// <summary>
    /// Injected client shared by every call; this class never disposes it.
    /// </summary>
    private readonly HttpClient _httpClient;

    public UberEatsApiClient(HttpClient httpClient)
    {
        _httpClient = httpClient;
    }

    public async Task<(string AccessToken, int ExpiresInSeconds)> LoginAsync(UberEatsOptions options, CancellationToken ct)
    {
        var form = new List<KeyValuePair<string, string>>
        {
            new("grant_type", "client_credentials"),
            new("client_id", options.ClientId),
            new("client_secret", options.ClientSecret),
            new("scope", options.Scopes)
        };

        // Credentials travel as a form-encoded body to the resolved token endpoint, not as an
        // Authorization header.
        using var request = new HttpRequestMessage(HttpMethod.Post, options.ResolvedTokenEndpoint)
        {
            Content = new FormUrlEncodedContent(form)
        };
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

        using var response = await SendAsync(request, options, ct);
        // The body is read before the status check so that the text of an error response can go
        // into the exception message.
        var payload = await response.Content.ReadAsStringAsync(ct);
        if (!response.IsSuccessStatusCode)
        {
            throw new UberEatsApiException(
                (int)response.StatusCode,
                $"Uber Eats token alinamadi ({(int)response.StatusCode}): {Truncate(payload)}");
        }

        using var doc = JsonDocument.Parse(payload);
        var root = doc.RootElement;
        // A missing or blank access_token, including a JSON null, is treated as an error even
        // though the status was a success, so the exception then carries a success status code.
        var token = root.TryGetProperty("access_token", out var tokenEl) ? tokenEl.GetString() : null;
        if (string.IsNullOrWhiteSpace(token))
        {
            throw new UberEatsApiException((int)response.StatusCode, "Uber Eats token yaniti access_token icermiyor.");
        }

        // expires_in is used only when it is present and fits a 32-bit integer; otherwise the
        // fixed fallback of 2592000 seconds is returned.
        var expiresIn = root.TryGetProperty("expires_in", out var expiresEl) && expiresEl.TryGetInt32(out var expires)
            ? expires
            : 2592000;

        return (token, expiresIn);
    }

    public Task<string> GetOrderRawAsync(UberEatsOptions options, string token, string orderId, CancellationToken ct)
    {
        return SendJsonAsync(
            options,
            token,
            HttpMethod.Get,
            $"/v1/eats/order/{Uri.EscapeDataString(orderId)}",
            jsonBody: null,
            ct);
    }

    public Task<string> AcceptOrderAsync(UberEatsOptions options, string token, string orderId, CancellationToken ct)
    {
        // Accept sends an empty JSON object rather than no body, so the request still carries a
        // JSON content type.
        return SendJsonAsync(
            options,
            token,
            HttpMethod.Post,
            $"/v1/eats/orders/{Uri.EscapeDataString(orderId)}/accept_pos_order",
            jsonBody: "{}",
            ct);
    }

    public Task<string> DenyOrderAsync(
        UberEatsOptions options,
        string token,
        string orderId,
        string reasonCode,
        string? explanation,
        IReadOnlyList<string>? outOfStockItems,
        IReadOnlyList<string>? invalidItems,
        CancellationToken ct)
    {
        // Optional fields are added only when they have content. A blank explanation or an empty
        // or null item list is left out rather than sent as null or []. For example, code "A" with
        // no explanation and two out-of-stock ids serializes as
        // {"reason":{"code":"A","out_of_stock_items":[...]}}.
        var reason = new Dictionary<string, object?>
        {
            ["code"] = reasonCode
        };
        if (!string.IsNullOrWhiteSpace(explanation))
        {
            reason["explanation"] = explanation;
        }
        if (outOfStockItems is { Count: > 0 })
        {
            reason["out_of_stock_items"] = outOfStockItems;
        }
        if (invalidItems is { Count: > 0 })
        {
            reason["invalid_items"] = invalidItems;
        }

        var payload = JsonSerializer.Serialize(new Dictionary<string, object?>
        {
            ["reason"] = reason
        });

        return SendJsonAsync(
            options,
            token,
            HttpMethod.Post,
            $"/v1/eats/orders/{Uri.EscapeDataString(orderId)}/deny_pos_order",
            jsonBody: payload,
            ct);
    }

    public Task<string> UpdateRestaurantDeliveryStatusAsync(
        UberEatsOptions options,
        string token,
        string orderId,
        string status,
        CancellationToken ct)
    {
        var payload = JsonSerializer.Serialize(new Dictionary<string, object?>
        {
            ["status"] = status
        });
        return SendJsonAsync(
            options,
            token,
            HttpMethod.Post,
            $"/v1/eats/orders/{Uri.EscapeDataString(orderId)}/restaurantdelivery/status",
            jsonBody: payload,
            ct);
    }

    public Task<string> PatchCartRemoveItemsAsync(
        UberEatsOptions options,
        string token,
        string orderId,
        IReadOnlyList<string> outOfStockInstanceIds,
        CancellationToken ct)
    {
        // Blank ids are dropped, and each remaining id becomes one remove-item issue keyed by its
        // instance id. If every id is blank, the body is {"fulfillment_issues":[]} and it is still
        // sent.
        var issues = outOfStockInstanceIds
            .Where(id => !string.IsNullOrWhiteSpace(id))
            .Select(id => new Dictionary<string, object?>
            {
                ["fulfillment_issue_type"] = "OUT_OF_ITEM",
                ["fulfillment_action_type"] = "REMOVE_ITEM",
                ["root_item"] = new Dictionary<string, object?>
                {
                    ["instance_id"] = id
                }
            })
            .ToList();

        var payload = JsonSerializer.Serialize(new Dictionary<string, object?>
        {
            ["fulfillment_issues"] = issues
        });

        // The PATCH method is built from its name, and this endpoint sits under v2 while the other
        // calls use v1.
        return SendJsonAsync(
            options,
            token,
            new HttpMethod("PATCH"),
            $"/v2/eats/orders/{Uri.EscapeDataString(orderId)}/cart",
            jsonBody: payload,
            ct);
    }

    public Task<string> CancelOrderAsync(
        UberEatsOptions options,
        string token,
        string orderId,
        string? reason,
        CancellationToken ct)
    {
        // A null or blank reason is replaced by fixed default text, so the body always contains a
        // reason.
        var payload = JsonSerializer.Serialize(new Dictionary<string, object?>
        {
            ["reason"] = string.IsNullOrWhiteSpace(reason) ? "POS cancellation" : reason
        });

        return SendJsonAsync(
            options,
            token,
            HttpMethod.Post,
            $"/v1/eats/orders/{Uri.EscapeDataString(orderId)}/cancel",
            jsonBody: payload,
            ct);
    }

    public Task<string> GetStoreStatusRawAsync(UberEatsOptions options, string token, string storeId, CancellationToken ct)
    {
        return SendJsonAsync(
            options,
            token,
            HttpMethod.Get,
            $"/v1/eats/store/{Uri.EscapeDataString(storeId)}/status",
            jsonBody: null,
            ct);
    }

    private async Task<string> SendJsonAsync(
        UberEatsOptions options,
        string token,
        HttpMethod method,
        string path,
        string? jsonBody,
        CancellationToken ct)
    {
        // Trimming trailing slashes from the base URL keeps exactly one slash at the join, because
        // every path starts with '/'.
        var url = options.ResolvedApiBaseUrl.TrimEnd('/') + path;
        using var request = new HttpRequestMessage(method, url);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        // GET calls pass null and send no content. Any non-null string, even an empty one, is sent
        // as UTF-8 JSON.
        if (jsonBody is not null)
        {
            request.Content = new StringContent(jsonBody, Encoding.UTF8, "application/json");
        }

        using var response = await SendAsync(request, options, ct);
        var payload = await response.Content.ReadAsStringAsync(ct);
        if (!response.IsSuccessStatusCode)
        {
            // The message carries the method, the path and a truncated body, but not the base URL
            // or the token.
            throw new UberEatsApiException(
                (int)response.StatusCode,
                $"Uber Eats istegi basarisiz ({(int)response.StatusCode}) {method} {path}: {Truncate(payload)}");
        }

        return payload;
    }

    private async Task<HttpResponseMessage> SendAsync(
        HttpRequestMessage request,
        UberEatsOptions options,
        CancellationToken ct)
    {
        // Linking to the caller's token lets either the caller's cancellation or the timeout stop
        // the send. A timeout surfaces as a cancellation exception, not as a status code.
        using var timeoutSource = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The timeout has a 5-second floor: a RequestTimeoutSeconds of 0 or 2 gives 5 seconds, and
        // 30 gives 30.
        timeoutSource.CancelAfter(TimeSpan.FromSeconds(Math.Max(5, options.RequestTimeoutSeconds)));
        // ResponseContentRead buffers the whole body before returning, so the timeout covers the
        // download too. Callers can still read the content after the linked source is disposed.
        return await _httpClient.SendAsync(
            request,
            HttpCompletionOption.ResponseContentRead,
            timeoutSource.Token);
    }

    /// <summary>
    /// Keeps exception messages short: null or empty input yields an empty string, and an
    /// 800-character body is cut to its first 500 characters.
    /// </summary>
    private static string Truncate(string? value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return string.Empty;
        }
        return value.Length <= 500 ? value : value[..500];
    }
}

/// <summary>
/// Carries the HTTP status code alongside the message so callers can branch on it.
/// </summary>
public sealed class UberEatsApiException : Exception
{
    public int StatusCode { get; }

    public UberEatsApiException(int statusCode, string message) : base(message)
    {
        StatusCode = statusCode;
    }
}
