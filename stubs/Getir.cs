// Stands in for the Getir Yemek restaurant API (food-external-api-gateway) as GetirFoodApiClient calls it:
// POST /auth/login, GET /food-orders/active, POST /food-orders/{id}/{verify|prepare|handover|deliver|cancel}
// and POST /food-orders/{id}/products/{productId}/cancel. Orders come from a test or a person:
//   POST /stub/getir/orders     add an order in Getir's shape (id and status 325 are filled in when missing)
//   GET  /stub/getir/changes    every change the server sent, oldest first
// Listens on 127.0.0.1:STUB_GETIR_PORT (default 18091). In memory only.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

using static Stubs.MarketplaceStubs;

namespace Stubs;

public static class Getir
{
    private static readonly object Gate = new();
    private static readonly Dictionary<string, JsonObject> Orders = new();
    private static readonly JsonArray Changes = new();
    private static readonly HashSet<string> Tokens = new();

    // action -> (status it needs, status it sets); cancel is allowed from any open status.
    private static readonly Dictionary<string, (int From, int To)> Steps = new()
    {
        ["verify"] = (325, 350),
        ["prepare"] = (350, 360),
        ["handover"] = (360, 370),
        ["deliver"] = (370, 400),
    };

    public static async Task StartAsync()
    {
        var app = Create("STUB_GETIR_PORT", "18091");

        app.MapPost("/auth/login", async (HttpContext ctx) =>
        {
            var body = await ReadAsync(ctx);
            var appSecret = S(body?["appSecretKey"]);
            var restaurant = S(body?["restaurantSecretKey"]);
            // Any non-blank pair of keys gets a token in this stub, and the restaurant id is only
            // the first twelve hex characters of a hash of the restaurant key, whereas the real
            // Getir gateway refuses keys it does not know.
            if (string.IsNullOrWhiteSpace(appSecret) || string.IsNullOrWhiteSpace(restaurant))
            {
                return Results.Json(new { message = "appSecretKey ve restaurantSecretKey gerekli." }, statusCode: 401);
            }
            var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
            lock (Gate) Tokens.Add(token);
            var restaurantId = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(restaurant)))[..12].ToLowerInvariant();
            return Results.Json(new { token, restaurantId });
        });

        app.MapGet("/food-orders/active", (HttpContext ctx) =>
        {
            if (!Authorized(ctx)) return Unauthorized();
            lock (Gate)
            {
                var active = Orders.Values.Where(o => (int?)o["status"] is not (400 or 500)).Select(o => o.DeepClone()).ToArray();
                return Results.Text(new JsonArray(active).ToJsonString(), "application/json");
            }
        });

        app.MapPost("/food-orders/{id}/{action}", async (HttpContext ctx, string id, string action) =>
        {
            if (!Authorized(ctx)) return Unauthorized();
            var body = await ReadAsync(ctx);
            lock (Gate)
            {
                if (!Orders.TryGetValue(id, out var order)) return Results.Json(new { message = "Siparis bulunamadi." }, statusCode: 404);
                var status = (int?)order["status"] ?? 325;
                int next;
                if (action == "cancel")
                {
                    if (status is 400 or 500) return Results.Json(new { message = $"Siparis {status} durumunda iptal edilemez." }, statusCode: 409);
                    next = 500;
                    order["cancelNote"] = S(body?["cancelNote"]);
                }
                else if (Steps.TryGetValue(action, out var step))
                {
                    if (status != step.From) return Results.Json(new { message = $"{action} icin durum {step.From} olmali, siparis {status}." }, statusCode: 409);
                    next = step.To;
                }
                else
                {
                    return Results.Json(new { message = $"Bilinmeyen islem: {action}" }, statusCode: 404);
                }

                order["status"] = next;
                Record(id, action, status, next, body);
                return Results.Text(order.ToJsonString(), "application/json");
            }
        });

        app.MapPost("/food-orders/{id}/products/{productId}/cancel", (HttpContext ctx, string id, string productId) =>
        {
            if (!Authorized(ctx)) return Unauthorized();
            lock (Gate)
            {
                if (!Orders.TryGetValue(id, out var order)) return Results.Json(new { message = "Siparis bulunamadi." }, statusCode: 404);
                var product = (order["products"] as JsonArray)?.OfType<JsonObject>()
                    .FirstOrDefault(p => S(p["product"]) == productId || S(p["id"]) == productId);
                if (product is null) return Results.Json(new { message = "Urun sipariste yok." }, statusCode: 404);
                if ((bool?)product["cancelled"] == true) return Results.Json(new { message = "Urun zaten iptal." }, statusCode: 409);
                product["cancelled"] = true;
                var line = (decimal?)product["totalPrice"] ?? 0m;
                order["totalPrice"] = ((decimal?)order["totalPrice"] ?? 0m) - line;
                order["totalDiscountedPrice"] = Math.Max(0m, ((decimal?)order["totalDiscountedPrice"] ?? 0m) - line);
                var status = (int?)order["status"] ?? 325;
                Record(id, "product-cancel", status, status, new JsonObject { ["product"] = productId });
                return Results.Text(order.ToJsonString(), "application/json");
            }
        });

        app.MapPost("/stub/getir/orders", async (HttpContext ctx) =>
        {
            if (await ReadAsync(ctx) is not JsonObject order) return Results.BadRequest(new { message = "JSON nesnesi bekleniyor." });
            lock (Gate)
            {
                var id = S(order["id"]) ?? Guid.NewGuid().ToString("N")[..24];
                order["id"] = id;
                order["status"] ??= 325;
                order["checkoutDate"] ??= DateTime.UtcNow.ToString("o");
                Orders[id] = order;
                return Results.Text(order.ToJsonString(), "application/json", statusCode: 201);
            }
        });
        app.MapGet("/stub/getir/changes", () => { lock (Gate) return Results.Text(Changes.ToJsonString(), "application/json"); });

        await app.StartAsync();
    }

    private static bool Authorized(HttpContext ctx)
    {
        var token = ctx.Request.Headers["token"].ToString();
        lock (Gate) return Tokens.Contains(token);
    }

    private static IResult Unauthorized() => Results.Json(new { message = "Gecersiz token." }, statusCode: 401);

    private static void Record(string id, string action, int from, int to, JsonNode? body) =>
        Changes.Add(new JsonObject
        {
            ["orderId"] = id, ["action"] = action, ["from"] = from, ["to"] = to,
            ["body"] = body?.DeepClone(), ["at"] = DateTime.UtcNow.ToString("o"),
        });
}
