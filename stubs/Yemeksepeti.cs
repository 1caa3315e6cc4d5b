// Stands in for the Yemeksepeti (Delivery Hero) partner API as YemeksepetiApiClient calls it: the
// client-credentials token (POST /v2/oauth/token), order read and update (GET/PUT /v2/chains/{chain}/orders/{id}:
// UPDATE_CART, READY_FOR_PICKUP, DISPATCHED, CANCELLED), the vendor's orders, catalogue and availability, and the
// chain's categories. Orders reach the server as webhooks; a test or a person feeds them:
//   POST /stub/yemeksepeti/orders    add an order (order_id, order_code, status RECEIVED and sys.updated_at filled in
//                                    when missing); when STUB_YEMEKSEPETI_WEBHOOK_URL is set it is also sent there
//                                    with "Authorization: Bearer STUB_YEMEKSEPETI_WEBHOOK_TOKEN"
//   GET  /stub/yemeksepeti/changes   every change the server sent, oldest first
// Listens on 127.0.0.1:STUB_YEMEKSEPETI_PORT (default 18093). In memory only.
using System.Text;
using System.Text.Json.Nodes;

using static Stubs.MarketplaceStubs;

namespace Stubs;

public static class Yemeksepeti
{
    private static readonly object Gate = new();
    private static readonly Dictionary<string, JsonObject> Orders = new();
    private static readonly Dictionary<string, JsonObject> Availability = new();
    private static readonly HashSet<string> Tokens = new();
    private static readonly JsonArray Changes = new();
    private static readonly HttpClient Webhook = new();

    private static readonly string[] Closed = ["CANCELLED", "DISPATCHED", "DELIVERED"];

    public static async Task StartAsync()
    {
        var app = Create("STUB_YEMEKSEPETI_PORT", "18093");

        app.MapPost("/v2/oauth/token", async (HttpContext ctx) =>
            await IssueTokenAsync(ctx, Gate, Tokens) is { } grant
                ? Results.Json(new { access_token = grant.Token, token_type = "bearer", expires_in = 3600 })
                : Results.Json(new { error = "invalid_client" }, statusCode: 401));

        var api = app.MapGroup("/v2/chains/{chainId}");
        api.AddEndpointFilter(async (context, next) =>
        {
            return BearerKnown(context.HttpContext, Gate, Tokens) ? await next(context) : Error(401, "Gecersiz token.");
        });

        api.MapGet("/orders/{orderId}", (string chainId, string orderId) =>
        {
            lock (Gate) return Find(chainId, orderId) is { } order ? Json(order) : Error(404, "Siparis bulunamadi.");
        });

        api.MapPut("/orders/{orderId}", async (HttpContext ctx, string chainId, string orderId) =>
        {
            var body = await ReadAsync(ctx) as JsonObject;
            var status = S(body?["status"]);
            lock (Gate)
            {
                if (Find(chainId, orderId) is not { } order) return Error(404, "Siparis bulunamadi.");
                var current = S(order["status"]) ?? "RECEIVED";
                if (Closed.Contains(current)) return Error(409, $"Siparis {current} durumunda.");
                switch (status)
                {
                    case "UPDATE_CART":
                        // The items sent are the new cart; an item left out is not found.
                        var kept = (body!["items"] as JsonArray)?.OfType<JsonObject>().Select(i => S(i["id"])).ToHashSet() ?? new HashSet<string?>();
                        var items = (order["items"] as JsonArray)?.OfType<JsonObject>().ToList() ?? new List<JsonObject>();
                        if (kept.Count == 0 || kept.Any(id => items.All(i => S(i["id"]) != id))) return Error(400, "items siparisteki kalemlerden en az birini icermeli.");
                        foreach (var item in items) item["status"] = kept.Contains(S(item["id"])) ? "IN_CART" : "NOT_FOUND";
                        order["order_total"] = items.Where(i => S(i["status"]) == "IN_CART").Sum(ItemTotal);
                        break;
                    case "READY_FOR_PICKUP":
                    case "DISPATCHED":
                        order["status"] = status;
                        break;
                    case "CANCELLED":
                        order["status"] = status;
                        order["cancellation"] = body!["cancellation"]?.DeepClone();
                        break;
                    default:
                        return Error(400, "status UPDATE_CART, READY_FOR_PICKUP, DISPATCHED veya CANCELLED olmali.");
                }
                order["sys"] = new JsonObject { ["updated_at"] = DateTime.UtcNow.ToString("o") };
                Record(orderId, status, body);
                return Json(order);
            }
        });

        api.MapGet("/vendors/{vendorId}/orders", (string chainId, string vendorId) =>
        {
            lock (Gate) return Json(new JsonObject { ["orders"] = new JsonArray(OfVendor(chainId, vendorId).Select(o => o.DeepClone()).ToArray()) });
        });

        api.MapGet("/vendors/{vendorId}/catalog", (string chainId, string vendorId) =>
        {
            lock (Gate)
            {
                var products = OfVendor(chainId, vendorId)
                    .SelectMany(o => (o["items"] as JsonArray)?.OfType<JsonObject>() ?? Enumerable.Empty<JsonObject>())
                    .GroupBy(i => S(i["sku"]) ?? S(i["name"]))
                    .Select(g => (JsonNode)new JsonObject { ["sku"] = g.Key, ["name"] = S(g.First()["name"]), ["category"] = S(g.First()["category"]), ["price"] = UnitPrice(g.First()) })
                    .ToArray();
                return Json(new JsonObject { ["vendor_id"] = vendorId, ["products"] = new JsonArray(products) });
            }
        });

        api.MapGet("/categories", (string chainId) =>
        {
            lock (Gate)
            {
                var categories = Orders.Values.Where(o => ChainOf(o) == chainId)
                    .SelectMany(o => (o["items"] as JsonArray)?.OfType<JsonObject>() ?? Enumerable.Empty<JsonObject>())
                    .Select(i => S(i["category"])).Where(c => c is not null).Distinct()
                    .Select(c => (JsonNode)new JsonObject { ["name"] = c }).ToArray();
                return Json(new JsonObject { ["categories"] = new JsonArray(categories) });
            }
        });

        api.MapGet("/vendors/{vendorId}/availability", (string chainId, string vendorId) =>
        {
            lock (Gate) return Json(AvailabilityOf(chainId, vendorId));
        });

        api.MapPut("/vendors/{vendorId}/availability", async (HttpContext ctx, string chainId, string vendorId) =>
        {
            var body = await ReadAsync(ctx);
            var status = S(body?["status"]);
            if (status is not ("OPEN" or "CLOSED")) return Error(400, "status OPEN veya CLOSED olmali.");
            lock (Gate)
            {
                var availability = AvailabilityOf(chainId, vendorId);
                availability["status"] = status;
                availability["closed_reason"] = status == "CLOSED" ? S(body!["closed_reason"]) : null;
                availability["closed_until"] = status == "CLOSED" ? S(body!["closed_until"]) : null;
                Record(vendorId, "availability", body);
                return Json(availability);
            }
        });

        app.MapPost("/stub/yemeksepeti/orders", async (HttpContext ctx) =>
        {
            if (await ReadAsync(ctx) is not JsonObject order) return Error(400, "JSON nesnesi bekleniyor.");
            var id = S(order["order_id"]) ?? Guid.NewGuid().ToString("N")[..16];
            order["order_id"] = id;
            order["order_code"] ??= id[..Math.Min(8, id.Length)].ToUpperInvariant();
            order["status"] ??= "RECEIVED";
            order["sys"] ??= new JsonObject { ["updated_at"] = DateTime.UtcNow.ToString("o") };
            var payload = order.ToJsonString();
            lock (Gate) Orders[id] = order;

            var url = Environment.GetEnvironmentVariable("STUB_YEMEKSEPETI_WEBHOOK_URL");
            if (!string.IsNullOrWhiteSpace(url))
            {
                using var request = new HttpRequestMessage(HttpMethod.Post, url) { Content = new StringContent(payload, Encoding.UTF8, "application/json") };
                request.Headers.TryAddWithoutValidation("Authorization", "Bearer " + Environment.GetEnvironmentVariable("STUB_YEMEKSEPETI_WEBHOOK_TOKEN"));
                try
                {
                    using var response = await Webhook.SendAsync(request);
                    order["webhook_answer"] = (int)response.StatusCode;
                }
                catch (HttpRequestException ex)
                {
                    order["webhook_answer"] = ex.Message;
                }
            }
            return Results.Text(payload, "application/json", statusCode: 201);
        });
        app.MapGet("/stub/yemeksepeti/changes", () => { lock (Gate) return Json(Changes.DeepClone()); });

        await app.StartAsync();
    }

    private static string? ChainOf(JsonObject order) => S(order["client"]?["chain_id"]);

    private static JsonObject? Find(string chainId, string orderId) =>
        Orders.TryGetValue(orderId, out var order) && (ChainOf(order) is null || ChainOf(order) == chainId) ? order : null;

    private static IEnumerable<JsonObject> OfVendor(string chainId, string vendorId) =>
        Orders.Values.Where(o => (ChainOf(o) is null || ChainOf(o) == chainId) && S(o["client"]?["vendor_id"]) == vendorId);

    private static JsonObject AvailabilityOf(string chainId, string vendorId)
    {
        var key = chainId + "/" + vendorId;
        if (!Availability.TryGetValue(key, out var availability))
        {
            availability = new JsonObject { ["vendor_id"] = vendorId, ["status"] = "OPEN" };
            Availability[key] = availability;
        }
        return availability;
    }

    private static decimal UnitPrice(JsonObject item) =>
        (decimal?)item["pricing"]?["unit_price"] ?? (decimal?)item["unit_price"] ?? (decimal?)item["price"] ?? 0m;

    private static decimal ItemTotal(JsonObject item) =>
        (decimal?)item["pricing"]?["total_price"] ?? UnitPrice(item) * ((decimal?)item["quantity"] ?? 1m);

    private static void Record(string id, string? action, JsonNode? body) =>
        Changes.Add(new JsonObject { ["id"] = id, ["action"] = action, ["body"] = body?.DeepClone(), ["at"] = DateTime.UtcNow.ToString("o") });
}
