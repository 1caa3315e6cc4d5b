/*
 * Typed HTTP client for the remote SelfQR agent API. Each public method builds a path and query
 * string, then calls SendAsync with a factory that pulls the typed Payload out of the response
 * envelope. SendAsync gets the URL and auth headers from BuildRequest and sends the request. It
 * then requires a non-empty body, turns that body into an ApiEnvelope, and throws unless both the
 * HTTP status and the envelope's Success flag report success. The order-transfer methods post
 * their lists as a JSON body through PerformPostAsync.
 */
using System.Globalization;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using RenmeVia.Models;

namespace RenmeVia.Services;

public sealed partial class SelfQrMenuClient
{
    private readonly HttpClient _httpClient;
    private readonly LocalApiAddressResolver _localApiAddressResolver;

    public SelfQrMenuClient(HttpClient httpClient, LocalApiAddressResolver localApiAddressResolver)
    {
        _httpClient = httpClient;
        _localApiAddressResolver = localApiAddressResolver;
    }

    /// <summary>
    /// There are two query modes. When both afterUpdatedAtUnix and afterId are given, they form a
    /// paging cursor, with limit clamped to at least 1 and defaulting to 50. Otherwise since, if
    /// given, is sent as a time filter. With a full cursor, since is ignored; with only one half of
    /// the cursor, the cursor is dropped and since is used. With neither, the request carries no
    /// filter.
    /// </summary>
    public Task<RemoteSnapshotData> GetMenuSnapshotAsync(SelfQrRemoteSettings settings, string? deviceKey, long? afterUpdatedAtUnix, int? afterId, int? limit, DateTime? since)
    {
        var query = new List<string>();
        if (!string.IsNullOrWhiteSpace(deviceKey))
        {
            query.Add("device_key=" + Uri.EscapeDataString(deviceKey));
        }
        if (afterUpdatedAtUnix.HasValue && afterId.HasValue)
        {
            query.Add("after_updated_at_unix=" + afterUpdatedAtUnix.Value.ToString(CultureInfo.InvariantCulture));
            query.Add("after_id=" + afterId.Value.ToString(CultureInfo.InvariantCulture));
            query.Add("limit=" + ((limit.HasValue) ? Math.Max(1, limit.Value) : 50).ToString(CultureInfo.InvariantCulture));
        }
        else if (since.HasValue)
        {
            // The 's' format gives the sortable yyyy-MM-ddTHH:mm:ss form with no offset or Kind
            // marker, escaped for the query string.
            query.Add("since_at_time=" + Uri.EscapeDataString(since.Value.ToString("s", CultureInfo.InvariantCulture)));
        }

        var suffix = (query.Count > 0) ? "?" + string.Join("&", query) : string.Empty;
        // A missing payload becomes an empty RemoteSnapshotData instead of null.
        return SendAsync<RemoteSnapshotData>(
            settings,
            HttpMethod.Get,
            "/api/agentapi/selfqr/menu" + suffix,
            response => response.Payload ?? new RemoteSnapshotData()
        );
    }

    public Task<RemoteMenuCreateResult> CreateMenuAsync(SelfQrRemoteSettings settings, string? deviceKey, string? menuName)
    {
        var query = new List<string>();
        if (!string.IsNullOrWhiteSpace(deviceKey))
        {
            query.Add("device_key=" + Uri.EscapeDataString(deviceKey));
        }
        if (!string.IsNullOrWhiteSpace(menuName))
        {
            query.Add("menu_name=" + Uri.EscapeDataString(menuName));
        }

        var suffix = (query.Count > 0) ? "?" + string.Join("&", query) : string.Empty;
        // With isJson false, SendAsync never parses the body: success depends on the HTTP status
        // alone and Payload stays default. This call therefore returns an empty
        // RemoteMenuCreateResult, and on failure the raw text becomes the error message.
        return SendAsync<RemoteMenuCreateResult>(
            settings,
            HttpMethod.Post,
            "/api/agentapi/selfqr/menu/create" + suffix,
            response => response.Payload ?? new RemoteMenuCreateResult(),
            isJson: false
        );
    }

    public Task<RemoteInitializationResult> GetInitializationAsync(SelfQrRemoteSettings settings, string? deviceKey)
    {
        var query = new List<string>();
        if (!string.IsNullOrWhiteSpace(deviceKey))
        {
            query.Add("device_key=" + Uri.EscapeDataString(deviceKey));
        }
        var suffix = (query.Count > 0) ? "?" + string.Join("&", query) : string.Empty;

        return SendAsync<RemoteInitializationResult>(
            settings,
            HttpMethod.Get,
            "/api/agentapi/selfqr/initialize" + suffix,
            response => response.Payload ?? new RemoteInitializationResult()
        );
    }

    public Task<RemoteAppProbeData> GetWindowsAppProbeAsync(SelfQrRemoteSettings settings)
    {
        // The None profile makes BuildRequest send no auth headers.
        return SendAsync<RemoteAppProbeData>(
            settings,
            HttpMethod.Get,
            "/api/agentapi/selfqr/windows-app-latest",
            response => response.Payload ?? new RemoteAppProbeData(),
            authProfile: RemoteApiAuthProfile.None
        );
    }

    private async Task<T> SendAsync<T>(
        SelfQrRemoteSettings settings,
        HttpMethod method,
        string path,
        Func<ApiEnvelope<T>, T> resultFactory,
        bool isJson = true,
        string? deviceKeyOverride = null,
        bool forcePasswordAuth = false
        , RemoteApiAuthProfile? authProfile = null
        , object? body = null
    )
    {
        // An explicit profile wins. Without one, forcePasswordAuth selects None, which
        // BuildRequest treats as sending no auth headers; the default is Auto.
        var resolvedAuthProfile = authProfile ?? ((forcePasswordAuth) ? RemoteApiAuthProfile.None : RemoteApiAuthProfile.Auto);
        using var request = BuildRequest(settings, method, path, deviceKeyOverride, forcePasswordAuth, resolvedAuthProfile);
        if (body is not null)
        {
            request.Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
        }
        using var response = await _httpClient.SendAsync(request);
        var raw = await response.Content.ReadAsStringAsync();

        // An empty body is an error even with a success status, and that includes non-JSON calls.
        if (string.IsNullOrWhiteSpace(raw))
        {
            throw new InvalidOperationException("Uzak servisten bos cevap dondu.");
        }

        ApiEnvelope<T>? payload;
        try
        {
            // Case-insensitive names let the server's property casing differ from these classes. A
            // JsonException from malformed text is rethrown as InvalidOperationException, with the
            // original as inner exception.
            payload = (isJson)
                ? JsonSerializer.Deserialize<ApiEnvelope<T>>(raw, new JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true
                })
                : new ApiEnvelope<T>
                {
                    Success = response.IsSuccessStatusCode,
                    Payload = default,
                    Message = raw
                };
        }
        catch (JsonException ex)
        {
            throw new InvalidOperationException("Uzak servis beklenen JSON formatinda cevap vermedi.", ex);
        }

        if (payload is null)
        {
            throw new InvalidOperationException("Uzak servis cevabi cozumlenemedi.");
        }

        // Either failure raises SelfQrMenuRequestException carrying the raw body, so callers can
        // match on status and body text. A blank message is replaced by a generic one.
        if (!response.IsSuccessStatusCode || !payload.Success)
        {
            throw new SelfQrMenuRequestException(
                string.IsNullOrWhiteSpace(payload.Message)
                    ? "Uzak servis istegi basarisiz oldu."
                    : payload.Message.Trim(),
                response.StatusCode,
                raw
            );
        }

        return resultFactory(payload);
    }

    /// <summary>
    /// Normalizes the base URL, adds a trailing slash if needed and strips the path's leading
    /// slash, so the two join with exactly one slash. Auth headers are added only when
    /// ShouldSendProxyHeaders allows it for this base URL. The None profile adds none. Auto with a
    /// device-key Authorization value sends that header alone. Every other case sends the license
    /// key and password hash headers, plus a lowercased device-key header when an override key is
    /// given.
    /// </summary>
    private static HttpRequestMessage BuildRequest(SelfQrRemoteSettings settings, HttpMethod method, string path, string? deviceKeyOverride, bool forcePasswordAuth, RemoteApiAuthProfile authProfile)
    {
        var baseUrl = RemoteApiUrlHelper.NormalizeBaseUrl(settings.BaseUrl);
        if (string.IsNullOrWhiteSpace(baseUrl))
        {
            throw new InvalidOperationException("Merkez API adresi tanimli degil.");
        }

        if (!baseUrl.EndsWith("/"))
        {
            baseUrl += "/";
        }

        var request = new HttpRequestMessage(method, baseUrl + path.TrimStart('/'));
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

        if (!RemoteApiUrlHelper.ShouldSendProxyHeaders(baseUrl))
        {
            return request;
        }

        // The override takes precedence over the settings key for the Authorization value; the
        // separate device-key header below uses the override only.
        var effectiveDeviceKey = deviceKeyOverride ?? settings.DeviceKey;
        var passwordHash = RemoteApiUrlHelper.NormalizePasswordHash(settings.PasswordHash);
        var licenseKeyValue = RemoteApiUrlHelper.Trim(settings.LicenseKey);
        string? deviceAuthorizationHeader = null;
        // forcePasswordAuth blocks device auth even when a usable key exists, so an explicit Auto
        // profile then falls through to the license and password headers.
        var useDeviceAuth = !forcePasswordAuth && RemoteApiUrlHelper.TryCreateDeviceKeyAuthorizationHeader(effectiveDeviceKey, out deviceAuthorizationHeader);

        if (authProfile == RemoteApiAuthProfile.None)
        {
            return request;
        }

        if (authProfile == RemoteApiAuthProfile.Auto && useDeviceAuth)
        {
            if (!string.IsNullOrWhiteSpace(deviceAuthorizationHeader))
            {
                request.Headers.TryAddWithoutValidation("Authorization", deviceAuthorizationHeader);
            }
            return request;
        }

        if (!string.IsNullOrWhiteSpace(licenseKeyValue))
        {
            request.Headers.TryAddWithoutValidation(RemoteApiAuthConstants.LicenseHeader, licenseKeyValue);
        }

        if (!string.IsNullOrWhiteSpace(passwordHash))
        {
            request.Headers.TryAddWithoutValidation(RemoteApiAuthConstants.PasswordHeader, passwordHash);
        }

        if (!string.IsNullOrWhiteSpace(deviceKeyOverride))
        {
            request.Headers.TryAddWithoutValidation(RemoteApiAuthConstants.DeviceKeyHeader, deviceKeyOverride.Trim().ToLowerInvariant());
        }

        return request;
    }

    /// <summary>
    /// Order UUIDs are sent as the JSON request body, and the device key is used for the auth
    /// headers.
    /// </summary>
    public async Task MarkOrdersTransferredAsync(SelfQrRemoteSettings settings, string? deviceKey, IReadOnlyList<string> orderUuids)
    {
        // A string list binds to the IReadOnlyList<object> overload through interface covariance.
        // Covariance does not apply to value types, so the long lists in the by-order-number
        // methods bind to the long overload instead.
        await PerformPostAsync<object>(settings, "/api/agentapi/selfqr/transferred-orders", deviceKey, orderUuids);
    }

    public async Task MarkStationOrdersTransferredAsync(SelfQrRemoteSettings settings, string? deviceKey, IReadOnlyList<string> orderUuids)
    {
        await PerformPostAsync<object>(settings, "/api/agentapi/selfqr/transferred-station-orders", deviceKey, orderUuids);
    }

    /// <summary>
    /// The device key goes both in the query string and, through the override, into the auth
    /// headers.
    /// </summary>
    public async Task MarkOrdersTransferredByOrderNoAsync(SelfQrRemoteSettings settings, string? deviceKey, IReadOnlyList<long> orderNos)
    {
        var query = new List<string>();
        if (!string.IsNullOrWhiteSpace(deviceKey))
        {
            query.Add("device_key=" + Uri.EscapeDataString(deviceKey));
        }
        var path = "/api/agentapi/selfqr/transferred-orders-by-orderno" + ((query.Count > 0) ? "?" + string.Join("&", query) : string.Empty);
        await PerformPostAsync<object>(settings, path, deviceKey, orderNos);
    }

    public async Task MarkStationOrdersTransferredByOrderNoAsync(SelfQrRemoteSettings settings, string? deviceKey, IReadOnlyList<long> orderNos)
    {
        var query = new List<string>();
        if (!string.IsNullOrWhiteSpace(deviceKey))
        {
            query.Add("device_key=" + Uri.EscapeDataString(deviceKey));
        }
        var path = "/api/agentapi/selfqr/transferred-station-orders-by-orderno" + ((query.Count > 0) ? "?" + string.Join("&", query) : string.Empty);
        await PerformPostAsync<object>(settings, path, deviceKey, orderNos);
    }

    /// <summary>
    /// Send a POST whose payload is ignored by callers. The data list is sent as the JSON
    /// request body.
    /// </summary>
    private async Task PerformPostAsync<T>(SelfQrRemoteSettings settings, string path, string? deviceKeyOverride, IReadOnlyList<object> data)
    {
        // With T as object the payload is returned and then discarded. The call matters only for
        // its side effect, and any failure SendAsync throws propagates to the caller.
        await SendAsync<T?>(
            settings,
            HttpMethod.Post,
            path,
            response => response.Payload,
            isJson: true,
            deviceKeyOverride: deviceKeyOverride,
            body: data
        );
    }

    /// <summary>
    /// This overload matches long order numbers and behaves like the object overload: JSON body,
    /// auth headers.
    /// </summary>
    private async Task PerformPostAsync<T>(SelfQrRemoteSettings settings, string path, string? deviceKeyOverride, IReadOnlyList<long> orderNos)
    {
        await SendAsync<T?>(
            settings,
            HttpMethod.Post,
            path,
            response => response.Payload,
            isJson: true,
            deviceKeyOverride: deviceKeyOverride,
            body: orderNos
        );
    }
}
