// Stands in for the Beko/Arcelik Token cloud (auth.tokeninc.com and xci.tokeninc.com, BekoTokenApiClient) on one
// loopback HTTP port: it issues access tokens for a client id and secret, keeps the webhook URL and token that
// SetClientSettings registers, opens baskets, and, as the device collecting a basket, calls that webhook back with
// the basket's amount as paid.
using System.Collections.Concurrent;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json.Nodes;

namespace Stubs;

public static class BekoTokenCloud
{
    private static readonly ConcurrentDictionary<string, string> Tokens = new();
    private static readonly ConcurrentDictionary<string, (string Url, string Token)> Webhooks = new();

    public static async Task StartAsync(string port)
    {
        var builder = WebApplication.CreateBuilder();
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        var app = builder.Build();
        app.Urls.Add($"http://127.0.0.1:{port}");

        app.MapPost("/app-store/external/v1/auth/token", async (HttpContext context) =>
        {
            var body = await JsonNode.ParseAsync(context.Request.Body);
            var clientId = body?["clientId"]?.ToString();
            // Any non-blank client id and secret get a token here, unlike the real token service,
            // which checks them. Tokens also never expire here, despite the expiresIn of 3600.
            if (string.IsNullOrWhiteSpace(clientId) || string.IsNullOrWhiteSpace(body?["clientSecret"]?.ToString()))
                return Results.Unauthorized();
            var token = Guid.NewGuid().ToString("N");
            Tokens[token] = clientId;
            return Results.Json(new { accessToken = token, expiresIn = 3600 });
        });

        app.MapPost("/dtokc/integration/v1/{method}", async (string method, HttpContext context) =>
        {
            var bearer = context.Request.Headers.Authorization.ToString().Replace("Bearer ", "");
            if (!Tokens.TryGetValue(bearer, out var clientId))
                return Results.Unauthorized();
            var body = await JsonNode.ParseAsync(context.Request.Body) as JsonObject ?? new JsonObject();
            switch (method)
            {
                case "SetClientSettings":
                    Webhooks[clientId] = (body["WebhookUrl"]?.ToString() ?? "", body["WebhookAuthorizationToken"]?.ToString() ?? "");
                    return Results.Json(new { success = true });
                case "CreateBasket":
                    var basketId = "BT" + Guid.NewGuid().ToString("N")[..12].ToUpperInvariant();
                    var amount = body["Amount"]?.GetValue<decimal>() ?? 0m;
                    if (Webhooks.TryGetValue(clientId, out var webhook))
                        _ = Task.Run(() => CallBackAsync(webhook.Url, webhook.Token, basketId, amount));
                    return Results.Json(new JsonObject { ["BasketID"] = basketId });
                default:
                    return Results.NotFound();
            }
        });

        await app.StartAsync();
    }

    private static async Task CallBackAsync(string url, string token, string basketId, decimal amount)
    {
        await Task.Delay(1000);
        using var client = new HttpClient();
        if (!string.IsNullOrEmpty(token))
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        try
        {
            await client.PostAsJsonAsync(url, new { BasketID = basketId, Status = 1, PaidAmount = amount });
        }
        catch (HttpRequestException)
        {
        }
    }
}
