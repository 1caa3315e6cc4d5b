using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace RenmeVia.Tests;

[Collection("server")]
public sealed class CoreTests(ServerFixture server)
{
    [Fact]
    public async Task Users_root_creates_a_waiter_whose_rights_the_filter_enforces()
    {
        var root = await server.ClientAsync();
        var name = "garson" + Guid.NewGuid().ToString("N")[..6];
        var created = await root.PostAsJsonAsync("api/Kullanici", new { Kullanici_Adi = name, Kullanici_Rol = "garson", Yeni_Parola = "parola1" });
        // Creation must answer 201 Created specifically, not just any success code.
        Assert.Equal(HttpStatusCode.Created, created.StatusCode);

        var list = await root.GetFromJsonAsync<JsonElement>("api/Kullanici");
        Assert.Contains(list.EnumerateArray(), u => u.GetProperty("Username").GetString() == name);

        // The waiter signs in but lacks the "users" right; root always passes.
        var waiter = await server.ClientAsync(name, "parola1");
        // A signed-in user without the right gets 403. A wrong password or no credentials gets
        // 401, as the next two lines check.
        Assert.Equal(HttpStatusCode.Forbidden, (await waiter.GetAsync("api/Kullanici")).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await (await server.ClientAsync(name, "yanlis")).GetAsync("api/Kullanici")).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await (await server.ClientAsync(null)).GetAsync("api/Kullanici")).StatusCode);
    }

    [Fact]
    public async Task Business_and_print_settings_are_saved_and_read_back()
    {
        var root = await server.ClientAsync();
        var put = await root.PutAsJsonAsync("api/Program", new { Firma_Adi = "Test Lokanta", Doviz = "TRY" });
        Assert.True(put.IsSuccessStatusCode, await put.Content.ReadAsStringAsync());
        var programs = await root.GetFromJsonAsync<JsonElement>("api/Program");
        // Only the first row is read, so this check relies on the program settings being a single
        // row.
        Assert.Equal("Test Lokanta", programs[0].GetProperty("Firma_Adi").GetString());

        var printer = Guid.NewGuid().ToString();
        await ServerFixture.ExecAsync("INSERT INTO yazici (Yazici_UUID, Yazici_Adi, Yazici_Tipi, IP_Adresi, Baglanti_Port, Aktif) VALUES (@id, 'Kasa', 'IP', '127.0.0.1', 19100, 1)", ("@id", printer));
        var settings = await root.GetFromJsonAsync<JsonElement>("api/PrintSettings");
        // The PUT must carry the existing Print_Settings_UUID from the GET, so it updates that
        // row.
        var saved = await root.PutAsJsonAsync("api/PrintSettings", new { Print_Settings_UUID = settings.GetProperty("Print_Settings_UUID").GetString(), Hesap_Yazici_UUID = printer });
        Assert.True(saved.IsSuccessStatusCode, await saved.Content.ReadAsStringAsync());
        Assert.Equal(printer, (await root.GetFromJsonAsync<JsonElement>("api/PrintSettings")).GetProperty("Hesap_Yazici_UUID").GetString());
    }

    [Fact]
    public async Task Invoice_customers_are_saved_found_and_deleted()
    {
        var root = await server.ClientAsync();
        // A corporate customer with a two-digit tax number is refused with 400. The accepted
        // request below uses ten digits.
        var bad = await root.PostAsJsonAsync("api/FaturaMusteri", new { CustomerType = "Kurumsal", CompanyName = "Firma", TaxNumber = "12" });
        Assert.Equal(HttpStatusCode.BadRequest, bad.StatusCode);

        var ok = await root.PostAsJsonAsync("api/FaturaMusteri", new { CustomerType = "Kurumsal", CompanyName = "Deneme Gida Ltd", TaxOffice = "Kadikoy", TaxNumber = "1234567890", District = "Kadikoy", City = "Istanbul", Country = "Turkiye" });
        Assert.True(ok.IsSuccessStatusCode, await ok.Content.ReadAsStringAsync());
        // The Id from the create response is the one used for both the search and the delete.
        var id = (await ok.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("Id").GetString();

        var found = await root.GetFromJsonAsync<JsonElement>("api/FaturaMusteri?query=Deneme");
        Assert.Contains(found.EnumerateArray(), c => c.GetProperty("Id").GetString() == id);
        Assert.True((await root.DeleteAsync($"api/FaturaMusteri/{id}")).IsSuccessStatusCode);
    }

    [Fact]
    public async Task Languages_currencies_and_update_check_are_open_to_clients()
    {
        // This client sends no credentials, so these endpoints must answer without sign-in.
        var anonymous = await server.ClientAsync(null);
        var currencies = await anonymous.GetFromJsonAsync<JsonElement>("api/WDoviz");
        Assert.Contains(currencies.EnumerateArray(), c => c.GetProperty("Doviz").GetString() == "TRY");
        Assert.Equal(HttpStatusCode.OK, (await anonymous.GetAsync("api/WDil")).StatusCode);

        // The client reports 1.0.0, which is lower than the offered 2.0.0, so an update must be
        // flagged.
        anonymous.DefaultRequestHeaders.Add("X-Adisyon-Client-Version", "1.0.0");
        var status = await anonymous.GetFromJsonAsync<JsonElement>("api/update/status");
        Assert.True(status.GetProperty("UpdateAvailable").GetBoolean(), status.ToString());
        Assert.Equal("2.0.0", status.GetProperty("AvailableVersion").GetString());
    }
}
