/*
 * Checks sync between the local database and the cloud service: a run must push local catalogue
 * rows into the cloud snapshot and pull cloud-side categories and deletions into local tables.
 * Each test seeds rows directly and posts the cloud side to the stub sync endpoints. It then
 * triggers api/Sync/run repeatedly until the effect shows, because a run can meet the background
 * sync loop and do nothing.
 */
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;

namespace RenmeVia.Tests;

[Collection("server")]
public sealed class SyncTests(ServerFixture server)
{
    // The stand-in keeps a snapshot per web account: the server's, ServerFixture's SelfQrMenu user.
    private static readonly HttpClient Cloud = new()
    {
        BaseAddress = new Uri(ServerFixture.CloudUrl),
        DefaultRequestHeaders = { Authorization = new("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes("testweb:testweb-parola"))) }
    };

    [Fact]
    public async Task Sync_run_pushes_the_local_catalogue_and_pulls_the_cloud_export()
    {
        var root = await server.ClientAsync();
        var productId = Guid.NewGuid().ToString();
        var categoryId = Guid.NewGuid().ToString();
        await ServerFixture.ExecAsync(
            "INSERT INTO urun (Urun_UUID, Urun_Kodu, Urun_Adi, Urun_Kategori_UUID, Birim_Fiyati) VALUES (@id, 'S1', 'Sync Corba', @kat, 42.5)",
            ("@id", productId), ("@kat", categoryId));
        (await Cloud.PostAsJsonAsync("stub/sync/kategoriler", new { urun_kategori_uuid = categoryId, kategori_adi = "Buluttan Kategori", sira = 4 })).EnsureSuccessStatusCode();

        // A run that meets the background loop holding the sync gate does nothing, so it is repeated.
        JsonElement pushed = default;
        // Up to 20 runs, 500 ms apart, stopping as soon as the product appears in the pushed
        // snapshot.
        for (var attempt = 0; attempt < 20; attempt++)
        {
            var run = await root.PostAsJsonAsync("api/Sync/run", new { });
            Assert.True(run.IsSuccessStatusCode, await run.Content.ReadAsStringAsync());
            pushed = (await Cloud.GetFromJsonAsync<JsonElement>("stub/sync/state")).GetProperty("snapshot").GetProperty("urunler");
            if (pushed.EnumerateArray().Any(p => p.GetProperty("urun_uuid").GetString() == productId)) break;
            await Task.Delay(500);
        }

        var product = pushed.EnumerateArray().Single(p => p.GetProperty("urun_uuid").GetString() == productId);
        // The price of 42.5 survives the push unchanged, and the category posted to the cloud
        // lands in urun_kategori under its id.
        Assert.Equal(42.5m, product.GetProperty("birim_fiyati").GetDecimal());
        Assert.Equal("Buluttan Kategori", await ServerFixture.ScalarAsync("SELECT Urun_Kategori FROM urun_kategori WHERE Urun_Kategori_UUID = @id", ("@id", categoryId)));

        // After a run, the status reports the cloud as configured and carries timestamps for a
        // successful pull and push.
        var status = await root.GetFromJsonAsync<JsonElement>("api/Sync/status");
        Assert.True(status.GetProperty("ExternalConfigured").GetBoolean());
        Assert.Equal(JsonValueKind.String, status.GetProperty("LastPullSuccessUtc").ValueKind);
        Assert.Equal(JsonValueKind.String, status.GetProperty("LastPushSuccessUtc").ValueKind);
    }

    [Fact]
    public async Task A_product_deleted_in_the_cloud_is_deleted_and_deactivated_locally()
    {
        var root = await server.ClientAsync();
        var productId = Guid.NewGuid().ToString();
        await ServerFixture.ExecAsync(
            "INSERT INTO urun (Urun_UUID, Urun_Kodu, Urun_Adi, Urun_Kategori_UUID, atTime) VALUES (@id, 'S2', 'Silinecek', @kat, '2020-01-01')",
            ("@id", productId), ("@kat", Guid.NewGuid().ToString()));
        (await Cloud.PostAsJsonAsync("stub/sync/silinen_urunler", new { urun_uuid = productId, silinme_tarihi = "2026-01-01 10:00:00" })).EnsureSuccessStatusCode();

        // Repeats runs until the pulled deletion sets isDeleted on the local row.
        for (var attempt = 0; attempt < 20; attempt++)
        {
            Assert.True((await root.PostAsJsonAsync("api/Sync/run", new { })).IsSuccessStatusCode);
            if (Convert.ToInt32(await ServerFixture.ScalarAsync("SELECT isDeleted FROM urun WHERE Urun_UUID = @id", ("@id", productId))) == 1) break;
            await Task.Delay(500);
        }

        // The deleted row is kept but flagged isDeleted = 1 and made inactive (Aktif = 0).
        Assert.Equal(0, Convert.ToInt32(await ServerFixture.ScalarAsync("SELECT Aktif FROM urun WHERE Urun_UUID = @id AND isDeleted = 1", ("@id", productId))));
    }
}
