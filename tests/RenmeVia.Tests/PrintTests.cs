using System.Net;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;

namespace RenmeVia.Tests;

/// <summary>
/// Slips, kitchen screens and day-end reports. Printers are yazici rows pointing at the receipt
/// printer stand-in (stubs/ReceiptPrinter.cs); what it received is read back from /printer/jobs.
/// </summary>
[Collection("server")]
public sealed class PrintTests(ServerFixture server)
{
    private static readonly int[] PrinterPorts = (Environment.GetEnvironmentVariable("STUB_PRINTER_PORT") ?? "19100,19101")
        .Split(',').Select(int.Parse).ToArray();

    private static string NewId() => Guid.NewGuid().ToString();

    /// <summary>A table, a category routed to the kitchen printer, and an order on the table.</summary>
    private static async Task<(string Table, string Order, string Kitchen, string Bar, string Category)> SetUpAsync()
    {
        var table = "T" + Guid.NewGuid().ToString("N")[..5];
        string kitchen = NewId(), bar = NewId(), bill = NewId(), category = NewId(), masa = NewId(), order = NewId();
        foreach (var (id, name, port) in new[] { (kitchen, "Mutfak", PrinterPorts[0]), (bar, "Bar", PrinterPorts[1]), (bill, "Kasa", PrinterPorts[0]) })
            await ServerFixture.ExecAsync("INSERT INTO yazici (Yazici_UUID, Yazici_Adi, Yazici_Tipi, IP_Adresi, Baglanti_Port, Aktif) VALUES (@id, @n, 'IP', '127.0.0.1', @p, 1)",
                ("@id", id), ("@n", name), ("@p", port));
        await ServerFixture.ExecAsync("UPDATE print_settings SET Hesap_Yazici_UUID = @b, Adisyon_Yazici_UUID = NULL", ("@b", bill));
        await ServerFixture.ExecAsync("INSERT INTO urun_kategori (Urun_Kategori_UUID, Urun_Kategori) VALUES (@id, 'Yemek')", ("@id", category));
        await ServerFixture.ExecAsync("INSERT INTO urun_yazici (Urun_Yazici_UUID, Yazici_UUID, Urun_Kategori_UUID) VALUES (UUID(), @y, @k)", ("@y", kitchen), ("@k", category));
        await ServerFixture.ExecAsync("INSERT INTO masa (Masa_UUID, Masa_Mekan_UUID, Masa_No) VALUES (@id, UUID(), @no)", ("@id", masa), ("@no", table));
        await ServerFixture.ExecAsync("INSERT INTO siparis (Siparis_UUID, Masa_UUID, Siparis_Tarih, Kullanici_Adi) VALUES (@id, @m, NOW(), 'ali')", ("@id", order), ("@m", masa));
        return (table, order, kitchen, bar, category);
    }

    private static async Task<string> AddLineAsync(string order, string category, string name, decimal qty, decimal price, bool printed, string? routeTo = null)
    {
        string product = NewId(), line = NewId();
        await ServerFixture.ExecAsync("INSERT INTO urun (Urun_UUID, Urun_Adi, Urun_Kategori_UUID, Birim_Fiyati) VALUES (@id, @n, @k, @p)",
            ("@id", product), ("@n", name), ("@k", category), ("@p", price));
        if (routeTo != null)
            await ServerFixture.ExecAsync("INSERT INTO urun_yazici (Urun_Yazici_UUID, Yazici_UUID, Urun_UUID) VALUES (UUID(), @y, @u)", ("@y", routeTo), ("@u", product));
        await ServerFixture.ExecAsync(@"INSERT INTO siparis_detay (Siparis_Detay_UUID, Siparis_UUID, Urun_UUID, Urun_Adi, Miktar, Birim_Fiyat, Tutar, Onaylandi, Yazdirildi)
            VALUES (@id, @s, @u, @n, @q, @p, @t, 1, @y)",
            ("@id", line), ("@s", order), ("@u", product), ("@n", name), ("@q", qty), ("@p", price), ("@t", qty * price), ("@y", printed));
        return line;
    }

    /// <summary>Texts of the jobs the stand-in printer got on a port that mention the table.</summary>
    private async Task<List<string>> JobsAsync(int port, string table, int expected)
    {
        using var http = new HttpClient();
        var texts = new List<string>();
        for (var i = 0; i < 30 && texts.Count < expected; i++)
        {
            if (i > 0) await Task.Delay(100);
            var jobs = await http.GetFromJsonAsync<JsonElement>($"{ServerFixture.CloudUrl}/printer/jobs?port={port}");
            texts = jobs.EnumerateArray().Select(j => j.GetProperty("text").GetString()!).Where(t => t.Contains(table)).ToList();
        }
        return texts;
    }

    [Fact]
    public async Task Kitchen_screen_lists_its_routed_lines_marks_them_done_and_refuses_a_wrong_password()
    {
        var (_, order, kitchen, _, category) = await SetUpAsync();
        var line = await AddLineAsync(order, category, "Lahmacun", 3, 60m, printed: false);
        await ServerFixture.ExecAsync("UPDATE yazici SET Local_Kullanici_UUID = (SELECT Local_Kullanici_UUID FROM local_kullanici WHERE Kullanici_Adi = 'root') WHERE Yazici_UUID = @y", ("@y", kitchen));

        var screen = await server.ClientAsync();
        var orders = await screen.GetFromJsonAsync<JsonElement>("api/KitchenDisplay/orders");
        Assert.Contains(orders.EnumerateArray(), o => o.GetProperty("siparis_detay_uuid").GetString() == line);

        var done = await screen.PostAsJsonAsync("api/KitchenDisplay/complete", new { SiparisDetayUuid = line, YaziciUuid = kitchen });
        Assert.True(done.IsSuccessStatusCode, await done.Content.ReadAsStringAsync());
        orders = await screen.GetFromJsonAsync<JsonElement>("api/KitchenDisplay/orders");
        Assert.DoesNotContain(orders.EnumerateArray(), o => o.GetProperty("siparis_detay_uuid").GetString() == line);

        var wrong = await server.ClientAsync(ServerFixture.RootUser, "yanlis");
        Assert.Equal(HttpStatusCode.Unauthorized, (await wrong.GetAsync("api/KitchenDisplay/orders")).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await wrong.PostAsJsonAsync("api/KitchenDisplay/complete", new { SiparisDetayUuid = line, YaziciUuid = kitchen })).StatusCode);
    }
}
