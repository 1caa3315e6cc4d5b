/*
 * Drives the SelfQR guest flow. Guest requests go straight into the in-process TestServer so that
 * the remote address and Origin header can be set, while the cloud service at CloudUrl records
 * binds, acknowledgements and posted events. Each test makes its own table and product, imports a
 * basket through GuestAsync, then checks the database, the cloud state or both. Covered are basket
 * import, waiter calls and their acknowledgement, network and origin limits on guest endpoints,
 * refusals for a foreign licence domain or a closed table, and duplicate-safe handling of cloud
 * events pulled by the background worker.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;

namespace RenmeVia.Tests;

[Collection("server")]
public sealed class SelfQrTests(ServerFixture server)
{
    /// <summary>
    /// One client shared by all tests for the cloud's stub endpoints, sent without credentials.
    /// </summary>
    private static readonly HttpClient Cloud = new() { BaseAddress = new Uri(ServerFixture.CloudUrl) };

    [Fact]
    public async Task A_guest_basket_lands_on_the_table_bill_bound_to_the_cloud_and_a_waiter_call_is_acknowledged()
    {
        var (table, product) = await TableAndProductAsync();
        var (status, import) = await GuestAsync("POST", "api/basket-import", Basket(table, product, "demo.example"));
        Assert.Equal(200, status);
        var sessionUuid = import.GetProperty("SessionUuid").GetString()!;
        var orderId = import.GetProperty("SessionOrderId").GetString();
        // The product costs 12.5 and the basket orders 2, so the order totals 25.
        Assert.Equal(25m, Convert.ToDecimal(await ServerFixture.ScalarAsync("SELECT SUM(Tutar) FROM siparis_detay WHERE Siparis_UUID = @o", ("@o", orderId))));
        // The cloud must have received a bind of the guest session to the local order id.
        var binds = (await Cloud.GetFromJsonAsync<JsonElement>("stub/sync/state")).GetProperty("basket_binds");
        Assert.Contains(binds.EnumerateArray(), b => b.GetProperty("session_uuid").GetString() == sessionUuid && b.GetProperty("siparis_uuid").GetString() == orderId);

        var (callStatus, call) = await GuestAsync("POST", $"api/selfqr/session/{sessionUuid}/waiter-call", new { Reason = "hesap" });
        Assert.Equal(200, callStatus);
        Assert.True(call.GetProperty("WaiterCallActive").GetBoolean());
        var root = await server.ClientAsync();
        (await root.PostAsync($"api/selfqr/waiter-call/{call.GetProperty("WaiterCallId").GetString()}/ack", null)).EnsureSuccessStatusCode();
        // After the acknowledgement the session stays open but no longer has an active waiter
        // call.
        var (_, session) = await GuestAsync("GET", $"api/selfqr/session/{sessionUuid}", null);
        Assert.True(session.GetProperty("SessionActive").GetBoolean());
        Assert.False(session.GetProperty("WaiterCallActive").GetBoolean());
    }

    [Fact]
    public async Task Guest_endpoints_answer_this_machine_and_the_selfqr_page_on_the_local_network_only()
    {
        var (table, product) = await TableAndProductAsync();
        // The cloud URL also serves as the SelfQR page Origin that the final request shows being
        // accepted.
        var selfQrPage = ServerFixture.CloudUrl;
        // A public address is refused even with the accepted Origin.
        Assert.Equal(403, (await GuestAsync("POST", "api/basket-import", Basket(table, product, null), "203.0.113.7", selfQrPage)).Status);
        // A local-network address with a foreign Origin is refused.
        Assert.Equal(403, (await GuestAsync("POST", "api/basket-import", Basket(table, product, null), "192.168.1.40", "http://other.example")).Status);
        Assert.Equal(403, (await GuestAsync("GET", $"api/selfqr/session/{Guid.NewGuid()}", null, "203.0.113.7")).Status);
        // None of the refused imports may have created an order for the table.
        Assert.Equal(0L, await ServerFixture.ScalarAsync("SELECT COUNT(*) FROM siparis s JOIN masa m ON m.Masa_UUID = s.Masa_UUID WHERE m.Masa_No = @t", ("@t", table)));

        // A local-network address with the SelfQR page Origin succeeds. The other tests use
        // GuestAsync's default loopback address, which needs no Origin at all.
        Assert.Equal(200, (await GuestAsync("POST", "api/basket-import", Basket(table, product, null), "192.168.1.40", selfQrPage)).Status);
    }

    [Fact]
    public async Task A_basket_for_another_licence_domain_or_a_table_closed_to_guest_orders_is_refused()
    {
        var (table, product) = await TableAndProductAsync();
        var (_, first) = await GuestAsync("POST", "api/basket-import", Basket(table, product, "a.example"));
        var orderId = first.GetProperty("SessionOrderId").GetString();
        // Reuses the same session with a different licence domain (AlanAdi). The import is refused
        // with a "lisans" error and the existing order keeps its single line.
        var other = new { SessionUuid = first.GetProperty("SessionUuid").GetString(), AlanAdi = "b.example", Groups = new[] { new { TableNo = table, Items = new[] { new { ProductUuid = product, Quantity = 1m } } } } };
        var (status, refused) = await GuestAsync("POST", "api/basket-import", other);
        Assert.Equal(400, status);
        Assert.Contains("lisans", refused.GetProperty("error").GetString());
        Assert.Equal(1L, await ServerFixture.ScalarAsync("SELECT COUNT(*) FROM siparis_detay WHERE Siparis_UUID = @o", ("@o", orderId)));

        var (closedTable, _) = await TableAndProductAsync();
        // Turns off guest ordering for a second table, so its import fails with a "kapali" error
        // and no order is created.
        await ServerFixture.ExecAsync("UPDATE masa SET SelfQr_Menu_Siparis_Aktif = 0 WHERE Masa_No = @t", ("@t", closedTable));
        var (closedStatus, closed) = await GuestAsync("POST", "api/basket-import", Basket(closedTable, product, "a.example"));
        Assert.Equal(400, closedStatus);
        Assert.Contains("kapali", closed.GetProperty("error").GetString());
        Assert.Equal(0L, await ServerFixture.ScalarAsync("SELECT COUNT(*) FROM siparis s JOIN masa m ON m.Masa_UUID = s.Masa_UUID WHERE m.Masa_No = @t", ("@t", closedTable)));
    }

    [Fact]
    public async Task Cloud_events_add_lines_and_record_a_waiter_call_once_even_when_an_order_is_pulled_twice()
    {
        var (table, product) = await TableAndProductAsync();
        var (_, import) = await GuestAsync("POST", "api/basket-import", Basket(table, product, "demo.example"));
        var sessionUuid = import.GetProperty("SessionUuid").GetString();
        var orderId = import.GetProperty("SessionOrderId").GetString();
        var orderEvent = new
        {
            cloud_event_uuid = Guid.NewGuid().ToString(),
            event_type = "order",
            session_uuid = sessionUuid,
            payload = new { groups = new[] { new { items = new[] { new { productUuid = product, quantity = 3 } } } } },
        };
        var callEvent = new { cloud_event_uuid = Guid.NewGuid().ToString(), event_type = "waiter_call", session_uuid = sessionUuid, payload = new { reason = "siparis" } };
        // The same order event, with one cloud_event_uuid, is posted twice, followed by a waiter
        // call event. The server must apply the order only once.
        foreach (var evt in new object[] { orderEvent, orderEvent, callEvent })
            (await Cloud.PostAsJsonAsync("stub/selfqr/events", evt)).EnsureSuccessStatusCode();

        // The Worker pulls at its poll delay and acknowledges each copy it handles.
        for (var i = 0; i < 100 && (await AcksAsync(orderEvent.cloud_event_uuid) < 2 || await AcksAsync(callEvent.cloud_event_uuid) < 1); i++)
            await Task.Delay(200);

        // The loop above waited up to 100 × 200 ms for two applied acknowledgements of the order
        // event and one of the call. Two lines result: the imported one and the event's line (Sira
        // 2, quantity 3). The duplicate adds nothing.
        Assert.Equal(2L, await ServerFixture.ScalarAsync("SELECT COUNT(*) FROM siparis_detay WHERE Siparis_UUID = @o", ("@o", orderId)));
        Assert.Equal(3m, Convert.ToDecimal(await ServerFixture.ScalarAsync("SELECT Miktar FROM siparis_detay WHERE Siparis_UUID = @o AND Sira = 2", ("@o", orderId))));
        Assert.Equal("applied", await ServerFixture.ScalarAsync("SELECT Durum FROM selfqr_cloud_event WHERE SelfQr_Cloud_Event_UUID = @e", ("@e", orderEvent.cloud_event_uuid)));
        // The call is stored once, as an open call (no Kapanis_Zamani) carrying the event's
        // reason.
        Assert.Equal("siparis", await ServerFixture.ScalarAsync("SELECT Cagri_Nedeni FROM selfqr_garson_cagri WHERE SelfQr_Masa_Oturum_UUID = @s AND Kapanis_Zamani IS NULL", ("@s", sessionUuid)));
    }

    /// <summary>
    /// Counts the "applied" acknowledgements the cloud recorded for one event id. Each pulled copy
    /// is acknowledged, hence the wait for two on the order event.
    /// </summary>
    private static async Task<int> AcksAsync(string eventId) =>
        (await Cloud.GetFromJsonAsync<JsonElement>("stub/sync/state")).GetProperty("cloud_event_acks").EnumerateArray()
            .Count(a => a.GetProperty("cloud_event_uuid").GetString() == eventId && a.GetProperty("status").GetString() == "applied");

    /// <summary>
    /// BasketId is derived from the table, so repeated imports for one table share it. Each basket
    /// orders 2 of the product, and a null alanAdi sends AlanAdi as null.
    /// </summary>
    private static object Basket(string table, string product, string? alanAdi) => new
    {
        AlanAdi = alanAdi,
        BasketId = "sepet-" + table,
        Source = "test",
        Groups = new[] { new { TableNo = table, Items = new[] { new { ProductUuid = product, Quantity = 2m } } } },
    };

    /// <summary>
    /// Creates a table in a new area and a product priced 12.5 with Kdv_Oran 10, under a fresh
    /// category id for which no urun_kategori row is inserted here.
    /// </summary>
    private static async Task<(string Table, string Product)> TableAndProductAsync()
    {
        var table = "QR-" + Guid.NewGuid().ToString("N")[..6];
        var product = Guid.NewGuid().ToString();
        await ServerFixture.ExecAsync("INSERT INTO masa (Masa_UUID, Masa_Mekan_UUID, Masa_No) VALUES (@id, @area, @no)",
            ("@id", Guid.NewGuid().ToString()), ("@area", Guid.NewGuid().ToString()), ("@no", table));
        await ServerFixture.ExecAsync("INSERT INTO urun (Urun_UUID, Urun_Adi, Urun_Kategori_UUID, Birim_Fiyati, Kdv_Oran) VALUES (@id, 'QR Cay', @cat, 12.5, 10)",
            ("@id", product), ("@cat", Guid.NewGuid().ToString()));
        return (table, product);
    }

    /// <summary>A guest request as the network delivers it: from a given address, with the page's Origin.</summary>
    private async Task<(int Status, JsonElement Body)> GuestAsync(string method, string path, object? body, string ip = "127.0.0.1", string? origin = null)
    {
        // Awaits startup so that a guest request never reaches the server before its tables exist.
        await server.ReadyAsync();
        var testServer = (TestServer)server.Services.GetRequiredService<IServer>();
        var context = await testServer.SendAsync(c =>
        {
            c.Request.Method = method;
            c.Request.Path = "/" + path;
            c.Connection.RemoteIpAddress = IPAddress.Parse(ip);
            if (origin is not null) c.Request.Headers.Origin = origin;
            if (body is null) return;
            c.Request.ContentType = "application/json";
            c.Request.Body = new MemoryStream(JsonSerializer.SerializeToUtf8Bytes(body));
        });
        var text = await new StreamReader(context.Response.Body).ReadToEndAsync();
        // An empty body yields a default JsonElement, and Clone detaches the result from the
        // parsed document.
        return (context.Response.StatusCode, text.Length > 0 ? JsonDocument.Parse(text).RootElement.Clone() : default);
    }
}
