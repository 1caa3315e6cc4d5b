/*
 * Integration tests that drive the running server over HTTP for sign-in sessions, the cloud
 * dashboard link, floor-plan areas and tables, and the product catalogue with options and printer
 * routing. Each test takes clients from the shared fixture: with no arguments for the privileged
 * caller, or with a user name, password and session id. Rows the API has no route for are seeded
 * or read back through ServerFixture.ExecAsync and ScalarAsync. Names and ids are built from fresh
 * GUIDs so repeated runs against the same database don't collide.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace RenmeVia.Tests;

/// <summary>
/// Tests in one xUnit collection share the single fixture instance and never run in parallel with
/// each other.
/// </summary>
[Collection("server")]
public sealed class AuthFloorCatalogTests(ServerFixture server)
{
    [Fact]
    public async Task Sign_in_keeps_one_session_per_user_until_forced_and_logout_ends_it()
    {
        // The six hex characters from a new GUID make the user name unique on every run, so the
        // create call never meets an existing user.
        var name = "kasiyer" + Guid.NewGuid().ToString("N")[..6];
        // The argument-less client creates the user and later lists the online sessions.
        var root = await server.ClientAsync();
        (await root.PostAsJsonAsync("api/Kullanici", new { Kullanici_Adi = name, Kullanici_Rol = "kasa", Yeni_Parola = "parola1", Permissions = new[] { new { ResourceKey = "users", CanRead = true } } })).EnsureSuccessStatusCode();

        // The session id is chosen here and reused later in the disconnect URL, so the prefix and
        // the name must stay in step.
        var first = await server.ClientAsync(name, "parola1", session: "s1-" + name);
        // While this session is alive the probe answers 200 OK for it.
        Assert.Equal(HttpStatusCode.OK, (await first.GetAsync("api/Auth/session-probe")).StatusCode);
        var me = await first.GetFromJsonAsync<JsonElement>("api/Auth/me");
        // The me endpoint reports the name under "username", lower case, while online-users uses
        // "Username".
        Assert.Equal(name, me.GetProperty("username").GetString());

        var second = await server.ClientAsync(name, "parola1", session: "s2-" + name);
        // A second sign-in for the same user under another session id is refused with 409 Conflict
        // while the first is still active.
        Assert.Equal(HttpStatusCode.Conflict, (await second.GetAsync("api/Auth/session-probe")).StatusCode);
        // Default headers go out on every later request from this client, so all of its remaining
        // calls ask to take over the session.
        second.DefaultRequestHeaders.Add("X-Force-Session", "true");
        Assert.Equal(HttpStatusCode.OK, (await second.GetAsync("api/Auth/session-probe")).StatusCode);

        // The first session was taken over: the probe says so and its calls are refused.
        Assert.Equal(HttpStatusCode.Gone, (await first.GetAsync("api/Auth/session-probe")).StatusCode);
        // Ordinary calls from the displaced session get 401, unlike the probe's 410 Gone.
        Assert.Equal(HttpStatusCode.Unauthorized, (await first.GetAsync("api/Auth/me")).StatusCode);
        // A wrong password gives 401 on the probe, which keeps bad credentials apart from the 409
        // and 410 session cases.
        Assert.Equal(HttpStatusCode.Unauthorized, (await (await server.ClientAsync(name, "yanlis")).GetAsync("api/Auth/session-probe")).StatusCode);

        // The surviving session of the new user must appear in the administrator's list.
        var online = await root.GetFromJsonAsync<JsonElement>("api/Auth/online-users");
        Assert.Contains(online.EnumerateArray(), s => s.GetProperty("Username").GetString() == name);
        // Reading users lists the sessions; ending one takes the right to update users.
        Assert.Equal(HttpStatusCode.OK, (await second.GetAsync("api/Auth/online-users")).StatusCode);
        // The user was created with only CanRead on "users", so disconnecting a session, even its
        // own, is answered 403.
        Assert.Equal(HttpStatusCode.Forbidden, (await second.PostAsync($"api/Auth/online-users/s2-{name}/disconnect", null)).StatusCode);
        // Logout answers 204 No Content, and the same client is unauthorised right after.
        Assert.Equal(HttpStatusCode.NoContent, (await second.PostAsync("api/Auth/logout", null)).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await second.GetAsync("api/Auth/me")).StatusCode);
    }

    [Fact]
    public async Task Dashboard_link_comes_from_the_cloud_portal()
    {
        var root = await server.ClientAsync();
        // The link is built by the server, and the fixture's CloudUrl must be its prefix.
        var link = await root.GetFromJsonAsync<JsonElement>("api/Auth/selfqr-dashboard-link");
        Assert.StartsWith(ServerFixture.CloudUrl, link.GetProperty("launchUrl").GetString());
    }

    [Fact]
    public async Task Floor_plan_areas_reorder_and_a_table_with_an_open_bill_is_not_deleted()
    {
        var root = await server.ClientAsync();
        var area1 = Guid.NewGuid().ToString();
        var area2 = Guid.NewGuid().ToString();
        (await root.PostAsJsonAsync("api/MasaMekan", new { Masa_Mekan_UUID = area1, Masa_Mekan = "Bahce", Sira = 1 })).EnsureSuccessStatusCode();
        (await root.PostAsJsonAsync("api/MasaMekan", new { Masa_Mekan_UUID = area2, Masa_Mekan = "Salon", Sira = 2 })).EnsureSuccessStatusCode();
        // One PUT swaps both Sira values: area1 goes from 1 to 2 and area2 from 2 to 1.
        var reorder = await root.PutAsJsonAsync("api/MasaMekan/reorder", new { Items = new[] { new { Masa_Mekan_UUID = area1, Sira = 2 }, new { Masa_Mekan_UUID = area2, Sira = 1 } } });
        // The response body is the assertion message, so a failure shows the server's own error
        // text.
        Assert.True(reorder.IsSuccessStatusCode, await reorder.Content.ReadAsStringAsync());
        // The new order is read straight from masa_mekan rather than through the API.
        Assert.Equal(2, Convert.ToInt32(await ServerFixture.ScalarAsync("SELECT Sira FROM masa_mekan WHERE Masa_Mekan_UUID = @id", ("@id", area1))));

        var table = Guid.NewGuid().ToString();
        // The table number is "B" plus the first four GUID characters, which keeps it distinct
        // across runs.
        var created = await root.PostAsJsonAsync("api/Masa", new { Masa_UUID = table, Masa_Mekan_UUID = area1, Masa_No = "B" + table[..4], Masa_Sira = 1 });
        Assert.True(created.IsSuccessStatusCode, await created.Content.ReadAsStringAsync());
        // Both flag endpoints answer 200 and then show up in the list as HesapYazdirildi and
        // Rezerve.
        Assert.Equal(HttpStatusCode.OK, (await root.PostAsync($"api/Masa/{table}/bill-printed", null)).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await root.PostAsync($"api/Masa/{table}/rezerve", null)).StatusCode);
        var tables = await root.GetFromJsonAsync<JsonElement>("api/Masa");
        var row = tables.EnumerateArray().Single(t => t.GetProperty("Masa_UUID").GetString() == table);
        Assert.True(row.GetProperty("HesapYazdirildi").GetBoolean() && row.GetProperty("Rezerve").GetBoolean());

        // An unpaid order (Odendi 0) is inserted directly so the table has an open bill without
        // going through the order API.
        await ServerFixture.ExecAsync("INSERT INTO siparis (Siparis_UUID, Masa_UUID, Siparis_Tarih, Odendi) VALUES (@id, @masa, NOW(), 0)",
            ("@id", Guid.NewGuid().ToString()), ("@masa", table));
        // With that open bill the delete is refused with 409 Conflict.
        Assert.Equal(HttpStatusCode.Conflict, (await root.DeleteAsync($"api/Masa/{table}")).StatusCode);
        // Once the order is marked paid, the same delete succeeds.
        await ServerFixture.ExecAsync("UPDATE siparis SET Odendi = 1 WHERE Masa_UUID = @masa", ("@masa", table));
        Assert.Equal(HttpStatusCode.OK, (await root.DeleteAsync($"api/Masa/{table}")).StatusCode);
    }

    [Fact]
    public async Task Catalogue_category_product_options_and_printer_routing()
    {
        var root = await server.ClientAsync();
        var category = Guid.NewGuid().ToString();
        var product = Guid.NewGuid().ToString();
        var group = Guid.NewGuid().ToString();
        var printer = Guid.NewGuid().ToString();
        (await root.PostAsJsonAsync("api/UrunKategori", new { Urun_Kategori_UUID = category, Urun_Kategori = "Corbalar " + category[..6], Local_Sira = Random.Shared.Next(1000, 1_000_000) })).EnsureSuccessStatusCode();
        var urun = await root.PostAsJsonAsync("api/Urun", new { Urun_UUID = product, Urun_Kodu = "C" + product[..6], Urun_Adi = "Mercimek " + product[..6], Birim_Fiyati = 120m, Kdv_Oran = 10m, Urun_Kategori_UUID = category, Aktif = true });
        Assert.True(urun.IsSuccessStatusCode, await urun.Content.ReadAsStringAsync());
        (await root.PostAsJsonAsync("api/UrunSecenekGrup", new { Urun_Secenek_Grup_UUID = group, Urun_UUID = product, Urun_Secenek_Grup = "Ekmek", Max_Secim = 1 })).EnsureSuccessStatusCode();
        (await root.PostAsJsonAsync("api/UrunSecenek", new { Urun_Secenek_UUID = Guid.NewGuid().ToString(), Urun_Secenek_Grup_UUID = group, Secenek_Adi = "Kepek", Fiyat_Farki = 5m, Aktif = true })).EnsureSuccessStatusCode();

        // The printer row is seeded directly as an IP printer on the loopback address.
        await ServerFixture.ExecAsync("INSERT INTO yazici (Yazici_UUID, Yazici_Adi, Yazici_Tipi, IP_Adresi, Aktif) VALUES (@id, 'Mutfak', 'IP', '127.0.0.1', 1)", ("@id", printer));
        var route = await root.PutAsJsonAsync($"api/UrunYazici/by-urun/{product}", new { Yazici_UUID = printer });
        Assert.True(route.IsSuccessStatusCode, await route.Content.ReadAsStringAsync());
        // The route is only checked by the printer id appearing somewhere in the returned text.
        Assert.Contains(printer, await root.GetStringAsync($"api/UrunYazici/by-urun/{product}"));

        // Deleting the product soft-deletes its options and removes its printer route.
        Assert.True((await root.DeleteAsync($"api/Urun/{product}")).IsSuccessStatusCode);
        Assert.Equal(1, Convert.ToInt32(await ServerFixture.ScalarAsync("SELECT isDeleted FROM urun_secenek_grup WHERE Urun_Secenek_Grup_UUID = @id", ("@id", group))));
        // No routing rows may remain for the deleted product.
        Assert.Equal(0, Convert.ToInt32(await ServerFixture.ScalarAsync("SELECT COUNT(*) FROM urun_yazici WHERE Urun_UUID = @id", ("@id", product))));
    }
}
