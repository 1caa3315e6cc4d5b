// Stands in for the Uber Eats API and its OAuth token endpoint as UberEatsApiClient calls them: POST /oauth/v2/token,
// GET /v1/eats/order/{id}, POST /v1/eats/orders/{id}/{accept_pos_order|deny_pos_order|cancel|restaurantdelivery/status},
// PATCH /v2/eats/orders/{id}/cart and GET /v1/eats/store/{id}/status. Uber's order events reach the server through the
// cloud portal's queue, so a test or a person feeds orders here:
//   POST /stub/ubereats/orders    add an order (id, display_id, current_state CREATED, placed_at filled in when missing)
//                                 and queue its "orders.notification" event at the cloud portal stand-in
//                                 (http://127.0.0.1:STUB_CLOUD_PORT/stub/ubereats/events)
//   GET  /stub/ubereats/changes   every change the server sent, oldest first
// Listens on 127.0.0.1:STUB_UBEREATS_PORT (default 18094). In memory only.
using System.Net.Http.Json;
using System.Text.Json.Nodes;

using static Stubs.MarketplaceStubs;

namespace Stubs;

public static class UberEats
{
    private static readonly object Gate = new();
    private static readonly Dictionary<string, JsonObject> Orders = new();
    private static readonly HashSet<string> Tokens = new();
    private static readonly JsonArray Changes = new();
    private static readonly HttpClient Cloud = new();

    public static async Task StartAsync()
    {
        var app = Create("STUB_UBEREATS_PORT", "18094");

        app.MapPost("/oauth/v2/token", async (HttpContext ctx) =>
            await IssueTokenAsync(ctx, Gate, Tokens) is { } grant
                ? Results.Json(new { access_token = grant.Token, token_type = "Bearer", expires_in = 2592000, scope = grant.Scope })
                : Results.Json(new { error = "invalid_client" }, statusCode: 401));

        app.MapGet("/v1/eats/order/{orderId}", (HttpContext ctx, string orderId) =>
        {
            if (!Authorized(ctx)) return Unauthorized();
            lock (Gate) return Orders.TryGetValue(orderId, out var order) ? Json(order) : Error(404, "order not found");
        });

        app.MapGet("/v1/eats/store/{storeId}/status", (HttpContext ctx, string storeId) =>
        {
            if (!Authorized(ctx)) return Unauthorized();
            lock (Gate)
            {
                var open = Orders.Values.Count(o => S(o["store"]?["id"]) == storeId && S(o["current_state"]) is "CREATED" or "ACCEPTED");
                return Json(new JsonObject { ["status"] = "ONLINE", ["open_orders"] = open });
            }
        });

        app.MapPost("/v1/eats/orders/{orderId}/{**action}", async (HttpContext ctx, string orderId, string action) =>
        {
            if (!Authorized(ctx)) return Unauthorized();
            var body = await ReadAsync(ctx);
            lock (Gate)
            {
                if (!Orders.TryGetValue(orderId, out var order)) return Error(404, "order not found");
                var state = S(order["current_state"]) ?? "CREATED";
                switch (action)
                {
                    case "accept_pos_order":
                    case "deny_pos_order":
                        if (state != "CREATED") return Error(409, $"order is {state}");
                        order["current_state"] = action == "accept_pos_order" ? "ACCEPTED" : "DENIED";
                        if (action == "deny_pos_order") order["deny_reason"] = body?["reason"]?.DeepClone();
                        break;
                    case "cancel":
                        if (state is "DENIED" or "CANCELED" or "DELIVERED") return Error(409, $"order is {state}");
                        order["current_state"] = "CANCELED";
                        break;
                    case "restaurantdelivery/status":
                        var status = S(body?["status"]);
                        if (state != "ACCEPTED" || status is not ("started" or "arriving" or "delivered")) return Error(409, $"order is {state}, status {status}");
                        order["delivery_status"] = status;
                        if (status == "delivered") order["current_state"] = "DELIVERED";
                        break;
                    default:
                        return Error(404, $"unknown action {action}");
                }
                Record(orderId, action, body);
                return Results.NoContent();
            }
        });

        app.MapMethods("/v2/eats/orders/{orderId}/cart", ["PATCH"], async (HttpContext ctx, string orderId) =>
        {
            if (!Authorized(ctx)) return Unauthorized();
            var body = await ReadAsync(ctx);
            lock (Gate)
            {
                if (!Orders.TryGetValue(orderId, out var order)) return Error(404, "order not found");
                var removed = (body?["fulfillment_issues"] as JsonArray)?.OfType<JsonObject>()
                    .Where(i => S(i["fulfillment_action_type"]) == "REMOVE_ITEM")
                    .Select(i => S(i["root_item"]?["instance_id"])).ToHashSet() ?? new HashSet<string?>();
                var items = order["cart"]?["items"] as JsonArray;
                var toRemove = items?.OfType<JsonObject>().Where(i => removed.Contains(S(i["instance_id"]))).ToList() ?? new List<JsonObject>();
                if (toRemove.Count != removed.Count) return Error(400, "unknown instance_id");
                foreach (var item in toRemove) items!.Remove(item);
                Record(orderId, "cart", body);
                return Json(order);
            }
        });

        app.MapPost("/stub/ubereats/orders", async (HttpContext ctx) =>
        {
            if (await ReadAsync(ctx) is not JsonObject order) return Error(400, "JSON object expected");
            var id = S(order["id"]) ?? Guid.NewGuid().ToString();
            order["id"] = id;
            order["display_id"] ??= id[..Math.Min(5, id.Length)].ToUpperInvariant();
            order["current_state"] ??= "CREATED";
            order["placed_at"] ??= DateTime.UtcNow.ToString("o");
            lock (Gate) Orders[id] = order;

            var cloud = $"http://127.0.0.1:{Environment.GetEnvironmentVariable("STUB_CLOUD_PORT") ?? "18080"}/stub/ubereats/events";
            var evt = new JsonObject { ["event_type"] = "orders.notification", ["resource_id"] = id, ["store_id"] = S(order["store"]?["id"]) };
            try
            {
                using var response = await Cloud.PostAsJsonAsync(cloud, evt);
                order["event_queued"] = response.IsSuccessStatusCode;
            }
            catch (HttpRequestException)
            {
                order["event_queued"] = false;
            }
            return Results.Text(order.ToJsonString(), "application/json", statusCode: 201);
        });
        app.MapGet("/stub/ubereats/changes", () => { lock (Gate) return Json(Changes.DeepClone()); });

        await app.StartAsync();
    }

    private static bool Authorized(HttpContext ctx) => BearerKnown(ctx, Gate, Tokens);

    private static IResult Unauthorized() => Results.Json(new { message = "invalid token" }, statusCode: 401);

    private static void Record(string id, string action, JsonNode? body) =>
        Changes.Add(new JsonObject { ["id"] = id, ["action"] = action, ["body"] = body?.DeepClone(), ["at"] = DateTime.UtcNow.ToString("o") });
}
