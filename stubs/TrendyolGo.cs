// Stands in for the Trendyol Go meal integrator API (api.tgoapis.com/integrator) as TrendyolGoApiClient calls it:
// meal packages (pull by modification time, picked, invoiced, shipped, delivered, unsupplied, test packages),
// claims, stores (status, average delivery time, working hours, delivery areas), menu and reviews. Every call
// needs an Authorization header, a User-Agent and x-executor-user. A test or a person feeds it:
//   POST /stub/trendyolgo/packages   add a package (id, status Created and times filled in when missing)
//   POST /stub/trendyolgo/claims     add a claim ({id, items:[{id, ...}]})
//   POST /stub/trendyolgo/reviews    add a review ({id, score, comment})
//   GET  /stub/trendyolgo/changes    every change the server sent, oldest first
// Listens on 127.0.0.1:STUB_TRENDYOLGO_PORT (default 18092); the API is under /integrator/. In memory only.
using System.Text.Json.Nodes;

using static Stubs.MarketplaceStubs;

namespace Stubs;

public static class TrendyolGo
{
    private static readonly object Gate = new();
    private static readonly Dictionary<string, JsonObject> Packages = new();
    private static readonly Dictionary<string, JsonObject> Stores = new();
    private static readonly List<JsonObject> Claims = new();
    private static readonly List<JsonObject> Reviews = new();
    private static readonly JsonArray Changes = new();

    // package action -> (status it needs, status it sets)
    private static readonly Dictionary<string, (string From, string To)> Steps = new()
    {
        ["picked"] = ("Created", "Picking"),
        ["invoiced"] = ("Picking", "Invoiced"),
        ["shipped"] = ("Invoiced", "Shipped"),
        ["delivered"] = ("Shipped", "Delivered"),
    };

    public static async Task StartAsync()
    {
        var app = Create("STUB_TRENDYOLGO_PORT", "18092");

        var api = app.MapGroup("/integrator");
        api.AddEndpointFilter(async (context, next) =>
        {
            var headers = context.HttpContext.Request.Headers;
            // Only the presence of the three headers is checked here, so any non-blank
            // Authorization value passes. The real API also verifies the credentials that the
            // header carries and refuses ones it does not recognise.
            if (string.IsNullOrWhiteSpace(headers.Authorization) || string.IsNullOrWhiteSpace(headers.UserAgent) || string.IsNullOrWhiteSpace(headers["x-executor-user"]))
            {
                return Results.Json(new { message = "Authorization, User-Agent ve x-executor-user gerekli." }, statusCode: 401);
            }
            return await next(context);
        });

        api.MapGet("/order/meal/suppliers/{supplierId}/packages", (string supplierId, string? storeId, long? packageModificationStartDate, long? packageModificationEndDate, int? page, int? size) =>
        {
            lock (Gate)
            {
                var list = Packages.Values
                    .Where(p => S(p["supplierId"]) is null || S(p["supplierId"]) == supplierId)
                    .Where(p => storeId is null || S(p["storeId"]) is null || S(p["storeId"]) == storeId)
                    .Where(p => (long?)p["packageModificationDate"] >= (packageModificationStartDate ?? long.MinValue)
                             && (long?)p["packageModificationDate"] <= (packageModificationEndDate ?? long.MaxValue))
                    .OrderBy(p => (long?)p["packageModificationDate"])
                    .ToList();
                var pageSize = Math.Max(1, size ?? 20);
                var pageNo = Math.Max(0, page ?? 0);
                return Json(new JsonObject
                {
                    ["content"] = new JsonArray(list.Skip(pageNo * pageSize).Take(pageSize).Select(p => p.DeepClone()).ToArray()),
                    ["page"] = pageNo,
                    ["size"] = pageSize,
                    ["totalElements"] = list.Count,
                    ["totalPages"] = (list.Count + pageSize - 1) / pageSize,
                });
            }
        });

        api.MapPut("/order/meal/suppliers/{supplierId}/packages/{action}", async (HttpContext ctx, string supplierId, string action) =>
        {
            var body = await ReadAsync(ctx) as JsonObject;
            var packageId = S(body?["packageId"]);
            lock (Gate)
            {
                if (packageId is null || !Packages.TryGetValue(packageId, out var package)) return Error(404, "Paket bulunamadi.");
                var status = S(package["packageStatus"]) ?? "Created";
                string next;
                if (action == "unsupplied")
                {
                    var ids = (body!["itemIdList"] as JsonArray)?.Select(n => (string?)n).ToList() ?? new List<string?>();
                    var items = Lines(package).SelectMany(l => (l["items"] as JsonArray)?.OfType<JsonObject>() ?? Enumerable.Empty<JsonObject>()).ToList();
                    if (ids.Count == 0 || ids.Any(id => items.All(i => S(i["packageItemId"]) != id))) return Error(400, "itemIdList pakette olmayan kalem iceriyor veya bos.");
                    if (status is "Cancelled" or "UnSupplied" or "Delivered" or "Shipped") return Error(409, $"Paket {status} durumunda.");
                    foreach (var item in items.Where(i => ids.Contains(S(i["packageItemId"])))) item["isCancelled"] = true;
                    next = items.All(i => (bool?)i["isCancelled"] == true) ? "UnSupplied" : status;
                    package["totalPrice"] = Lines(package).Sum(l => ((decimal?)l["price"] ?? 0m) * ((l["items"] as JsonArray)?.OfType<JsonObject>().Count(i => (bool?)i["isCancelled"] != true) ?? 1));
                }
                else if (Steps.TryGetValue(action, out var step))
                {
                    if (status != step.From) return Error(409, $"{action} icin durum {step.From} olmali, paket {status}.");
                    next = step.To;
                    if (body!["preparationTime"] is JsonNode prep) package["preparationTime"] = prep.DeepClone();
                }
                else
                {
                    return Error(404, $"Bilinmeyen islem: {action}");
                }

                package["packageStatus"] = next;
                package["packageModificationDate"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                Record("package", packageId, action, body);
                return Json(package);
            }
        });

        api.MapPost("/order/meal/suppliers/{supplierId}/test-packages", async (HttpContext ctx, string supplierId) =>
        {
            if (await ReadAsync(ctx) is not JsonObject body) return Error(400, "JSON nesnesi bekleniyor.");
            body["supplierId"] = supplierId;
            lock (Gate)
            {
                var package = AddPackage(body);
                Record("package", (string)package["id"]!, "test-package", body);
                return Json(package);
            }
        });

        api.MapGet("/order/meal/suppliers/{supplierId}/claims", (int? page, int? size) =>
        {
            lock (Gate)
            {
                var pageSize = Math.Max(1, size ?? 30);
                return Json(new JsonObject
                {
                    ["content"] = new JsonArray(Claims.Skip(Math.Max(0, page ?? 0) * pageSize).Take(pageSize).Select(c => c.DeepClone()).ToArray()),
                    ["totalElements"] = Claims.Count,
                });
            }
        });

        api.MapPut("/order/meal/suppliers/{supplierId}/claims/{claimId}/{action}", async (HttpContext ctx, string claimId, string action) =>
        {
            var body = await ReadAsync(ctx) as JsonObject;
            if (action is not ("accept" or "reject")) return Error(404, $"Bilinmeyen islem: {action}");
            lock (Gate)
            {
                var claim = Claims.FirstOrDefault(c => S(c["id"]) == claimId);
                if (claim is null) return Error(404, "Iade bulunamadi.");
                var ids = (body?["claimLineItemIdList"] as JsonArray)?.Select(n => (string?)n).ToList() ?? new List<string?>();
                var items = (claim["items"] as JsonArray)?.OfType<JsonObject>().ToList() ?? new List<JsonObject>();
                if (ids.Count == 0 || ids.Any(id => items.All(i => S(i["id"]) != id))) return Error(400, "claimLineItemIdList iadede olmayan kalem iceriyor veya bos.");
                foreach (var item in items.Where(i => ids.Contains(S(i["id"])))) item["status"] = action == "accept" ? "Accepted" : "Rejected";
                Record("claim", claimId, action, body);
                return Json(claim);
            }
        });

        api.MapGet("/restaurant/meal/suppliers/{supplierId}/stores", () =>
        {
            lock (Gate)
            {
                foreach (var storeId in Packages.Values.Select(p => S(p["storeId"])).Where(s => s is not null).Distinct()) Store(storeId!);
                return Json(new JsonArray(Stores.Values.Select(s => s.DeepClone()).ToArray()));
            }
        });

        api.MapGet("/restaurant/meal/suppliers/{supplierId}/stores/{storeId}/delivery-areas", (string storeId) =>
        {
            lock (Gate) return Json(Store(storeId)["deliveryAreas"]?.DeepClone() ?? new JsonArray());
        });

        api.MapPut("/restaurant/meal/suppliers/{supplierId}/stores/{storeId}/{part}", async (HttpContext ctx, string storeId, string part) =>
        {
            var body = await ReadAsync(ctx);
            lock (Gate)
            {
                var store = Store(storeId);
                switch (part)
                {
                    case "status":
                        var status = S(body?["status"]);
                        if (status is not ("OPEN" or "CLOSED")) return Error(400, "status OPEN veya CLOSED olmali.");
                        store["status"] = status;
                        break;
                    case "average-delivery-time":
                        var min = (int?)body?["min"] ?? 0;
                        var max = (int?)body?["max"] ?? 0;
                        if (min <= 0 || max < min) return Error(400, "0 < min <= max olmali.");
                        store["averageDeliveryTime"] = new JsonObject { ["min"] = min, ["max"] = max };
                        break;
                    case "working-hours":
                        store["workingHours"] = body?.DeepClone();
                        break;
                    case "delivery-areas":
                        store["deliveryAreas"] = body?.DeepClone();
                        break;
                    default:
                        return Error(404, $"Bilinmeyen alan: {part}");
                }
                Record("store", storeId, part, body);
                return Json(store);
            }
        });

        api.MapGet("/product/meal/suppliers/{supplierId}/stores/{storeId}/products", (string storeId) =>
        {
            lock (Gate)
            {
                var products = Packages.Values
                    .Where(p => S(p["storeId"]) == storeId)
                    .SelectMany(Lines)
                    .GroupBy(l => S(l["productId"]) ?? S(l["name"]))
                    .Select(g => (JsonNode)new JsonObject { ["productId"] = g.Key, ["name"] = (string?)g.First()["name"], ["price"] = g.First()["price"]?.DeepClone() })
                    .ToArray();
                return Json(new JsonObject { ["storeId"] = storeId, ["products"] = new JsonArray(products) });
            }
        });

        api.MapGet("/review/meal/suppliers/{supplierId}/scores", () =>
        {
            lock (Gate)
            {
                var scores = Reviews.Select(r => (decimal?)r["score"] ?? 0m).ToList();
                return Json(new JsonObject { ["count"] = scores.Count, ["average"] = scores.Count == 0 ? 0m : Math.Round(scores.Average(), 2) });
            }
        });

        api.MapGet("/review/meal/suppliers/{supplierId}/comments", (int? page, int? size) =>
        {
            lock (Gate)
            {
                var pageSize = Math.Max(1, size ?? 30);
                return Json(new JsonObject
                {
                    ["content"] = new JsonArray(Reviews.Skip(Math.Max(0, page ?? 0) * pageSize).Take(pageSize).Select(r => r.DeepClone()).ToArray()),
                    ["totalElements"] = Reviews.Count,
                });
            }
        });

        api.MapPost("/review/meal/suppliers/{supplierId}/comments/{reviewId}/reply", async (HttpContext ctx, string reviewId) =>
        {
            var body = await ReadAsync(ctx);
            var reply = S(body?["reply"]);
            lock (Gate)
            {
                var review = Reviews.FirstOrDefault(r => S(r["id"]) == reviewId);
                if (review is null) return Error(404, "Yorum bulunamadi.");
                if (string.IsNullOrWhiteSpace(reply)) return Error(400, "Cevap bos olamaz.");
                review["reply"] = reply;
                Record("review", reviewId, "reply", body);
                return Json(review);
            }
        });

        app.MapPost("/stub/trendyolgo/packages", async (HttpContext ctx) =>
        {
            if (await ReadAsync(ctx) is not JsonObject body) return Error(400, "JSON nesnesi bekleniyor.");
            lock (Gate) return Results.Text(AddPackage(body).ToJsonString(), "application/json", statusCode: 201);
        });
        app.MapPost("/stub/trendyolgo/claims", async (HttpContext ctx) =>
        {
            if (await ReadAsync(ctx) is not JsonObject body) return Error(400, "JSON nesnesi bekleniyor.");
            body["id"] ??= Guid.NewGuid().ToString("N")[..12];
            lock (Gate) Claims.Add(body);
            return Json(body);
        });
        app.MapPost("/stub/trendyolgo/reviews", async (HttpContext ctx) =>
        {
            if (await ReadAsync(ctx) is not JsonObject body) return Error(400, "JSON nesnesi bekleniyor.");
            body["id"] ??= Guid.NewGuid().ToString("N")[..12];
            lock (Gate) Reviews.Add(body);
            return Json(body);
        });
        app.MapGet("/stub/trendyolgo/changes", () => { lock (Gate) return Json(Changes.DeepClone()); });

        await app.StartAsync();
    }

    // Fills what the platform would: package id, status Created, creation/modification times and
    // the package item ids of each line.
    private static JsonObject AddPackage(JsonObject package)
    {
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var id = S(package["id"]) ?? Guid.NewGuid().ToString("N")[..16];
        package["id"] = id;
        package["packageStatus"] ??= "Created";
        package["packageCreationDate"] ??= now;
        package["packageModificationDate"] = now;
        var n = 0;
        foreach (var line in Lines(package))
        {
            if (line["items"] is not JsonArray items)
            {
                items = new JsonArray(Enumerable.Range(0, Math.Max(1, (int?)line["quantity"] ?? 1)).Select(_ => (JsonNode)new JsonObject()).ToArray());
                line["items"] = items;
            }
            foreach (var item in items.OfType<JsonObject>())
            {
                item["packageItemId"] ??= $"{id}-{++n}";
                item["isCancelled"] ??= false;
            }
        }
        package["totalPrice"] ??= Lines(package).Sum(l => ((decimal?)l["price"] ?? 0m) * ((l["items"] as JsonArray)?.Count ?? 1));
        Packages[id] = package;
        return package;
    }

    private static IEnumerable<JsonObject> Lines(JsonObject package) =>
        (package["lines"] as JsonArray)?.OfType<JsonObject>() ?? Enumerable.Empty<JsonObject>();

    private static JsonObject Store(string storeId)
    {
        if (!Stores.TryGetValue(storeId, out var store))
        {
            store = new JsonObject { ["id"] = storeId, ["status"] = "OPEN" };
            Stores[storeId] = store;
        }
        return store;
    }

    private static void Record(string kind, string id, string action, JsonNode? body) =>
        Changes.Add(new JsonObject { ["kind"] = kind, ["id"] = id, ["action"] = action, ["body"] = body?.DeepClone(), ["at"] = DateTime.UtcNow.ToString("o") });
}
