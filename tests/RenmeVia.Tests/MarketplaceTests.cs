/*
 * Runs marketplace orders and store actions against local stub services for four platforms. A
 * module initializer puts each platform's settings into the environment before the shared server
 * is built, pointing the platform at its stub URL. Each test then creates an order in a stub and
 * gets it into the server by a forced pull, a webhook, or a queue that the background worker
 * reads. From there the order is driven through the common marketplace order API. The stubs record
 * what the server sent them, and the tests read those records back filtered by order or package
 * id.
 */
using System.Net;
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;

namespace RenmeVia.Tests;

/// <summary>
/// Marketplace orders and stores against the Getir, Trendyol Go, Yemeksepeti and Uber Eats stand-ins of stubs/.
/// </summary>
[Collection("server")]
public sealed class MarketplaceTests(ServerFixture server)
{
    /// <summary>
    /// Builds a loopback URL, where STUB_&lt;HOST&gt;_PORT overrides the default port.
    /// </summary>
    private static string Stub(string host, string port) =>
        $"http://127.0.0.1:{Environment.GetEnvironmentVariable($"STUB_{host}_PORT") ?? port}";

    private static readonly string Getir = Stub("GETIR", "18091");
    private static readonly string TrendyolGo = Stub("TRENDYOLGO", "18092");
    private static readonly string Yemeksepeti = Stub("YEMEKSEPETI", "18093");
    private static readonly string UberEats = Stub("UBEREATS", "18094");
    private const string HookToken = "test-hook-token";
    /// <summary>
    /// A single HttpClient is shared by all stub calls for the whole process.
    /// </summary>
    private static readonly HttpClient Stubs = new();

    // The settings must be in the environment before the fixture builds the server. The pulls run
    // at start and then every 300 s, so the tests' own "pull now" calls are what count.
    [ModuleInitializer]
    internal static void PointSettingsAtStandIns()
    {
        // The Yemeksepeti and UberEats processing intervals of 1 s and 5 s keep the worker-driven
        // wait loops short. The TrendyolGo base URL ends with /integrator/.
        foreach (var (key, value) in new Dictionary<string, string>
        {
            ["Getir__Enabled"] = "true", ["Getir__ApiBaseUrl"] = Getir, ["Getir__AppSecretKey"] = "test-app",
            ["Getir__RestaurantSecretKey"] = "test-restaurant", ["Getir__PollIntervalSeconds"] = "300",
            ["TrendyolGo__Enabled"] = "true", ["TrendyolGo__ApiBaseUrl"] = TrendyolGo + "/integrator/", ["TrendyolGo__SupplierId"] = "9001",
            ["TrendyolGo__StoreId"] = "77", ["TrendyolGo__ApiKey"] = "key", ["TrendyolGo__ApiSecretKey"] = "secret",
            ["TrendyolGo__ExecutorUser"] = "test", ["TrendyolGo__PollIntervalSeconds"] = "300",
            ["Yemeksepeti__Enabled"] = "true", ["Yemeksepeti__ApiBaseUrl"] = Yemeksepeti, ["Yemeksepeti__ClientId"] = "client",
            ["Yemeksepeti__ClientSecret"] = "secret", ["Yemeksepeti__ChainId"] = "test-chain",
            ["Yemeksepeti__WebhookAuthorizationToken"] = HookToken, ["Yemeksepeti__ProcessIntervalSeconds"] = "1",
            ["UberEats__Enabled"] = "true", ["UberEats__ApiBaseUrl"] = UberEats, ["UberEats__TokenEndpoint"] = UberEats + "/oauth/v2/token",
            ["UberEats__ClientId"] = "client", ["UberEats__ClientSecret"] = "secret", ["UberEats__ProcessIntervalSeconds"] = "5",
        })
        {
            // A variable that is already set takes precedence, so these values only fill gaps.
            if (Environment.GetEnvironmentVariable(key) is null) Environment.SetEnvironmentVariable(key, value);
        }
    }

    /// <summary>
    /// Returns the stub's JSON answer, from which the tests read ids the stub assigned.
    /// </summary>
    private static async Task<JsonElement> PostStubAsync(string url, object body)
    {
        var response = await Stubs.PostAsJsonAsync(url, body);
        Assert.True(response.IsSuccessStatusCode, await response.Content.ReadAsStringAsync());
        return await response.Content.ReadFromJsonAsync<JsonElement>();
    }

    /// <summary>
    /// Reads every change the stub recorded and keeps those whose idField equals id, in the stub's
    /// order. Changes for other orders in the same stub are ignored.
    /// </summary>
    private static async Task<List<JsonElement>> ChangesAsync(string url, string idField, string id) =>
        (await Stubs.GetFromJsonAsync<JsonElement>(url)).EnumerateArray().Where(c => c.GetProperty(idField).GetString() == id).ToList();

    /// <summary>A pull that meets the start-up pull answers Skipped; it is asked again.</summary>
    private static async Task PullAsync(HttpClient client, string platform)
    {
        // Tries up to 50 times, 200 ms apart (about 10 s), before throwing.
        for (var i = 0; i < 50; i++)
        {
            var run = await client.PostAsync($"api/{platform}/sync/run", null);
            var result = await run.Content.ReadFromJsonAsync<JsonElement>();
            Assert.True(run.IsSuccessStatusCode, result.ToString());
            if (!result.GetProperty("Skipped").GetBoolean()) return;
            await Task.Delay(200);
        }
        throw new TimeoutException($"{platform} cekme hep atlandi.");
    }

    /// <summary>
    /// Posts an empty JSON object when no body is given, and returns only the status code.
    /// </summary>
    private static async Task<HttpStatusCode> ActAsync(HttpClient client, string path, object? body = null) =>
        (await client.PostAsJsonAsync($"api/marketplace/orders/{path}", body ?? new { })).StatusCode;

    [Fact]
    public async Task Getir_orders_are_pulled_once_and_moved_through_their_statuses()
    {
        var client = await server.ClientAsync();
        var id = "g-" + Guid.NewGuid().ToString("N")[..10];
        await PostStubAsync(Getir + "/stub/getir/orders", new
        {
            id, confirmationId = "C1", client = new { name = "Ayse", deliveryAddress = new { address = "Moda Cd. 1", city = "Istanbul" } },
            totalPrice = 150, totalDiscountedPrice = 140,
            products = new[] { new { id = id + "-1", product = "kofte", name = new { tr = "Kofte" }, count = 1, price = 150, totalPrice = 150 } },
        });

        // Pulls twice so the second pull can be checked not to store the order again, which
        // Assert.Single confirms.
        await PullAsync(client, "getir");
        await PullAsync(client, "getir");
        var stored = await client.GetFromJsonAsync<JsonElement>("api/getir/orders?limit=200");
        Assert.Single(stored.EnumerateArray(), o => o.GetProperty("OrderId").GetString() == id);

        var orders = await client.GetFromJsonAsync<JsonElement>("api/marketplace/orders?limit=200");
        var summary = orders.EnumerateArray().Single(o => o.GetProperty("OrderRef").GetString() == id);
        Assert.True(summary.GetProperty("CanApprove").GetBoolean());
        var detail = await client.GetFromJsonAsync<JsonElement>($"api/marketplace/orders/getir/{id}");
        Assert.Equal("Kofte", detail.GetProperty("Items")[0].GetProperty("ProductName").GetString());

        // Each of the four actions must answer 200 before the recorded changes are read.
        foreach (var action in new[] { "approve", "prepared", "handover", "deliver" })
            Assert.Equal(HttpStatusCode.OK, await ActAsync(client, $"getir/{id}/{action}"));
        var sent = await ChangesAsync(Getir + "/stub/getir/changes", "orderId", id);
        // The server sends the actions under Getir's names in the same order: approve becomes
        // verify and prepared becomes prepare.
        Assert.Equal(new[] { "verify", "prepare", "handover", "deliver" }, sent.Select(c => c.GetProperty("action").GetString()));
        // After deliver, the stored Order_Status is 400.
        Assert.Equal(400, Convert.ToInt32(await ServerFixture.ScalarAsync("SELECT Order_Status FROM getir_yemek_siparis WHERE Order_Id = @id", ("@id", id))));

        // An action on an unknown platform or order is refused without reaching a marketplace.
        Assert.Equal(HttpStatusCode.BadRequest, await ActAsync(client, $"foodora/{id}/approve"));
        Assert.Equal(HttpStatusCode.BadRequest, await ActAsync(client, "getir/no-such-order/reject"));
        // The count is still four, so the refused foodora action sent no fifth change for this id.
        Assert.Equal(4, (await ChangesAsync(Getir + "/stub/getir/changes", "orderId", id)).Count);
    }

    [Fact]
    public async Task Yemeksepeti_webhook_is_queued_once_and_partial_approve_sends_only_the_available_items()
    {
        var client = await server.ClientAsync();
        // The webhook goes through a client created with no user, so only the bearer token set in
        // HookAsync goes with it.
        var anonymous = await server.ClientAsync(null);
        var id = "ys-" + Guid.NewGuid().ToString("N")[..10];
        // The stub's answer is the exact body later posted raw to the webhook.
        var order = await PostStubAsync(Yemeksepeti + "/stub/yemeksepeti/orders", new
        {
            order_id = id, client = new { chain_id = "test-chain", vendor_id = "vendor-1" }, order_total = 90,
            items = new[]
            {
                new { id = "i1", sku = "PIDE", name = "Pide", quantity = 1, pricing = new { unit_price = 60, total_price = 60 } },
                new { id = "i2", sku = "AYRAN", name = "Ayran", quantity = 2, pricing = new { unit_price = 15, total_price = 30 } },
            },
        });

        async Task<HttpStatusCode> HookAsync(string token)
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, "api/yemeksepeti/webhook")
            {
                Content = new StringContent(order.GetRawText(), Encoding.UTF8, "application/json"),
            };
            request.Headers.TryAddWithoutValidation("Authorization", "Bearer " + token);
            return (await anonymous.SendAsync(request)).StatusCode;
        }

        // The wrong token gets 401. The first accepted delivery answers 202, and repeating the
        // same order answers 200 instead.
        Assert.Equal(HttpStatusCode.Unauthorized, await HookAsync("wrong-token"));
        Assert.Equal(HttpStatusCode.Accepted, await HookAsync(HookToken));
        Assert.Equal(HttpStatusCode.OK, await HookAsync(HookToken));

        // The Worker moves the queued webhook into the order tables.
        HttpResponseMessage stored = null!;
        // Polls up to 100 times, 200 ms apart (about 20 s), while the order still returns 404.
        // After the loop, stored holds the last answer.
        for (var i = 0; i < 100 && (stored = await client.GetAsync($"api/yemeksepeti/orders/{id}")).StatusCode == HttpStatusCode.NotFound; i++)
            await Task.Delay(200);
        Assert.Equal(2, (await stored.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("Items").GetArrayLength());

        // With i2 unavailable, the stub must receive exactly one change: an UPDATE_CART listing
        // only i1.
        Assert.Equal(HttpStatusCode.OK, await ActAsync(client, $"yemeksepeti/{id}/partial-approve", new { UnavailableItemIds = new[] { "i2" } }));
        var cart = (await ChangesAsync(Yemeksepeti + "/stub/yemeksepeti/changes", "id", id)).Single().GetProperty("body");
        Assert.Equal("UPDATE_CART", cart.GetProperty("status").GetString());
        Assert.Equal(new[] { "i1" }, cart.GetProperty("items").EnumerateArray().Select(i => i.GetProperty("id").GetString()));
        Assert.Equal(HttpStatusCode.OK, await ActAsync(client, $"yemeksepeti/{id}/prepared"));

        // Store management works on the vendor the webhook named.
        var closed = await client.PostAsJsonAsync("api/marketplace/yemeksepeti/outlet-status", new { Status = "CLOSED", ClosedReason = "TOO_BUSY" });
        Assert.Equal(HttpStatusCode.OK, closed.StatusCode);
        var outlet = await client.GetFromJsonAsync<JsonElement>("api/marketplace/yemeksepeti/outlet-status");
        Assert.Equal("CLOSED", outlet.GetProperty("status").GetString());
        Assert.Equal(HttpStatusCode.OK, (await client.PostAsJsonAsync("api/marketplace/yemeksepeti/outlet-status", new { Status = "OPEN" })).StatusCode);
        var catalog = await client.GetFromJsonAsync<JsonElement>("api/marketplace/yemeksepeti/catalog");
        // The catalog must contain the PIDE sku used in this test's order.
        Assert.Contains(catalog.GetProperty("products").EnumerateArray(), p => p.GetProperty("sku").GetString() == "PIDE");
    }

    [Fact]
    public async Task TrendyolGo_packages_are_pulled_accepted_and_the_store_is_managed()
    {
        var client = await server.ClientAsync();
        var package = await PostStubAsync(TrendyolGo + "/stub/trendyolgo/packages", new
        {
            supplierId = "9001", storeId = "77", orderNumber = "TY-" + Guid.NewGuid().ToString("N")[..6],
            lines = new[] { new { productId = "lahmacun", name = "Lahmacun", price = 60, quantity = 2 } },
        });
        var packageId = package.GetProperty("id").GetString()!;
        // The stub lists items under each line, and quantity 2 gives two of them. The id of the
        // second item is the one marked unavailable.
        var itemId = package.GetProperty("lines")[0].GetProperty("items")[1].GetProperty("packageItemId").GetString();

        await PullAsync(client, "trendyolgo");
        var stored = await client.GetFromJsonAsync<JsonElement>($"api/trendyolgo/orders/{packageId}");
        Assert.Equal(2, stored.GetProperty("Items").GetArrayLength());

        Assert.Equal(HttpStatusCode.OK, await ActAsync(client, $"trendyolgo/{packageId}/partial-approve", new { UnavailableItemIds = new[] { itemId } }));
        var sent = await ChangesAsync(TrendyolGo + "/stub/trendyolgo/changes", "id", packageId);
        // Partial approve sends two changes in order: picked, then unsupplied carrying the missing
        // item id.
        Assert.Equal(new[] { "picked", "unsupplied" }, sent.Select(c => c.GetProperty("action").GetString()));
        Assert.Equal(itemId, sent[1].GetProperty("body").GetProperty("itemIdList")[0].GetString());

        var status = await client.PostAsJsonAsync("api/marketplace/trendyolgo/stores/77/status", new { Status = "CLOSED" });
        Assert.Equal(HttpStatusCode.OK, status.StatusCode);
        var stores = await client.GetFromJsonAsync<JsonElement>("api/marketplace/trendyolgo/stores");
        Assert.Contains(stores.EnumerateArray(), s => s.GetProperty("id").GetString() == "77" && s.GetProperty("status").GetString() == "CLOSED");
        // A Min above Max is refused with 400, and the pair in the right order is then accepted.
        var badTime = await client.PostAsJsonAsync("api/marketplace/trendyolgo/stores/77/delivery-time", new { Min = 40, Max = 20 });
        Assert.Equal(HttpStatusCode.BadRequest, badTime.StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await client.PostAsJsonAsync("api/marketplace/trendyolgo/stores/77/delivery-time", new { Min = 20, Max = 40 })).StatusCode);
    }

    [Fact]
    public async Task UberEats_orders_arrive_through_the_cloud_queue_and_are_accepted()
    {
        var client = await server.ClientAsync();
        var id = Guid.NewGuid().ToString();
        var order = await PostStubAsync(UberEats + "/stub/ubereats/orders", new
        {
            id, type = "DELIVERY_BY_UBER", eater = new { first_name = "Can" },
            cart = new { items = new[] { new { instance_id = "x1", title = "Burger", quantity = 1 } } },
            payment = new { charges = new { total = new { amount = 850, currency_code = "TRY" } } },
        });
        // The stub puts an event on the queue the worker reads, and the test never posts the order
        // to the server itself.
        Assert.True(order.GetProperty("event_queued").GetBoolean());

        // The Worker pulls the event from the cloud queue and fetches the order from Uber Eats.
        HttpResponseMessage detail = null!;
        // Uses the same 100 x 200 ms polling as the webhook test until the order stops returning
        // 404.
        for (var i = 0; i < 100 && (detail = await client.GetAsync($"api/marketplace/orders/ubereats/{id}")).StatusCode == HttpStatusCode.NotFound; i++)
            await Task.Delay(200);
        var body = await detail.Content.ReadFromJsonAsync<JsonElement>();
        Assert.Equal("Can", body.GetProperty("CustomerName").GetString());
        // The total comes in minor units: 850 is 8.50.
        Assert.Equal(8.50m, body.GetProperty("Total").GetDecimal());

        Assert.Equal(HttpStatusCode.OK, await ActAsync(client, $"ubereats/{id}/approve"));
        // Approve reaches the stub as accept_pos_order, and Single confirms it was sent only once.
        Assert.Equal("accept_pos_order", (await ChangesAsync(UberEats + "/stub/ubereats/changes", "id", id)).Single().GetProperty("action").GetString());
    }
}
