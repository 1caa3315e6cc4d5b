/*
 * Exercises the printing endpoints end to end, against a live server and a printer service that
 * records each job it receives per port. Each test seeds its own printers, category, table and
 * order directly into the database, then calls the API with the root client. It then polls
 * /printer/jobs and keeps only the texts that carry its table number, so jobs left by other tests
 * on the same ports are ignored. Kitchen routing, bill layout, the kitchen display, Z-report
 * closing and archive-backed reports are each covered by one test.
 */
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
    /// <summary>
    /// Reads the ports from STUB_PRINTER_PORT as a comma list, defaulting to two. Index 0 serves
    /// the kitchen and bill printers and index 1 the bar printer, so the list needs at least two
    /// entries or SetUpAsync throws. A non-numeric entry makes int.Parse throw when the type is
    /// initialised, which fails every test in the class.
    /// </summary>
    private static readonly int[] PrinterPorts = (Environment.GetEnvironmentVariable("STUB_PRINTER_PORT") ?? "19100,19101")
        .Split(',').Select(int.Parse).ToArray();

    /// <summary>
    /// Fresh ids keep the rows of different tests and runs apart in the shared test database.
    /// </summary>
    private static string NewId() => Guid.NewGuid().ToString();

    /// <summary>A table, a category routed to the kitchen printer, and an order on the table.</summary>
    private static async Task<(string Table, string Order, string Kitchen, string Bar, string Category)> SetUpAsync()
    {
        // A table number such as T3f9a1, built from five hex digits, lets JobsAsync pick this
        // test's jobs out of everything printed on a port.
        var table = "T" + Guid.NewGuid().ToString("N")[..5];
        string kitchen = NewId(), bar = NewId(), bill = NewId(), category = NewId(), masa = NewId(), order = NewId();
        // The kitchen and bill (Kasa) printers share the first port, so kitchen tickets and bills
        // land in one job list and are told apart only by their text.
        foreach (var (id, name, port) in new[] { (kitchen, "Mutfak", PrinterPorts[0]), (bar, "Bar", PrinterPorts[1]), (bill, "Kasa", PrinterPorts[0]) })
            await ServerFixture.ExecAsync("INSERT INTO yazici (Yazici_UUID, Yazici_Adi, Yazici_Tipi, IP_Adresi, Baglanti_Port, Aktif) VALUES (@id, @n, 'IP', '127.0.0.1', @p, 1)",
                ("@id", id), ("@n", name), ("@p", port));
        // Has no WHERE clause, so every print_settings row gets the new Kasa printer as its bill
        // printer and the Adisyon printer is cleared. The latest SetUpAsync call therefore decides
        // where every bill goes.
        await ServerFixture.ExecAsync("UPDATE print_settings SET Hesap_Yazici_UUID = @b, Adisyon_Yazici_UUID = NULL", ("@b", bill));
        await ServerFixture.ExecAsync("INSERT INTO urun_kategori (Urun_Kategori_UUID, Urun_Kategori) VALUES (@id, 'Yemek')", ("@id", category));
        // Routes the category, not a product, to the kitchen printer. A product-level route added
        // by AddLineAsync sends that product elsewhere, as the kitchen test checks with the ayran.
        await ServerFixture.ExecAsync("INSERT INTO urun_yazici (Urun_Yazici_UUID, Yazici_UUID, Urun_Kategori_UUID) VALUES (UUID(), @y, @k)", ("@y", kitchen), ("@k", category));
        await ServerFixture.ExecAsync("INSERT INTO masa (Masa_UUID, Masa_Mekan_UUID, Masa_No) VALUES (@id, UUID(), @no)", ("@id", masa), ("@no", table));
        await ServerFixture.ExecAsync("INSERT INTO siparis (Siparis_UUID, Masa_UUID, Siparis_Tarih, Kullanici_Adi) VALUES (@id, @m, NOW(), 'ali')", ("@id", order), ("@m", masa));
        return (table, order, kitchen, bar, category);
    }

    /// <summary>
    /// Adds a product in the category and a confirmed order line (Onaylandi = 1) whose Tutar is qty
    /// × price, for example 2 × 250 = 500. printed sets Yazdirildi, so a line can start as already
    /// sent to the kitchen.
    /// </summary>
    private static async Task<string> AddLineAsync(string order, string category, string name, decimal qty, decimal price, bool printed, string? routeTo = null)
    {
        string product = NewId(), line = NewId();
        await ServerFixture.ExecAsync("INSERT INTO urun (Urun_UUID, Urun_Adi, Urun_Kategori_UUID, Birim_Fiyati) VALUES (@id, @n, @k, @p)",
            ("@id", product), ("@n", name), ("@k", category), ("@p", price));
        // With routeTo set, the product gets its own urun_yazici row pointing at that printer.
        if (routeTo != null)
            await ServerFixture.ExecAsync("INSERT INTO urun_yazici (Urun_Yazici_UUID, Yazici_UUID, Urun_UUID) VALUES (UUID(), @y, @u)", ("@y", routeTo), ("@u", product));
        await ServerFixture.ExecAsync(@"INSERT INTO siparis_detay (Siparis_Detay_UUID, Siparis_UUID, Urun_UUID, Urun_Adi, Miktar, Birim_Fiyat, Tutar, Onaylandi, Yazdirildi)
            VALUES (@id, @s, @u, @n, @q, @p, @t, 1, @y)",
            ("@id", line), ("@s", order), ("@u", product), ("@n", name), ("@q", qty), ("@p", price), ("@t", qty * price), ("@y", printed));
        return line;
    }

    /// <summary>Texts of the jobs the stand-in printer got on a port that mention the table.</summary>
    private async Task<List<string>> JobsAsync(int port, string table, int expected, Func<string, bool>? match = null)
    {
        using var http = new HttpClient();
        var texts = new List<string>();
        // Polls up to 30 times, 100 ms apart (about three seconds), until at least expected
        // matching jobs are seen. The list is rebuilt on every poll, so it returns the latest
        // snapshot even when that is short. The caller's Assert.Single or count check then reports
        // the shortfall.
        for (var i = 0; i < 30 && texts.Count < expected; i++)
        {
            if (i > 0) await Task.Delay(100);
            var jobs = await http.GetFromJsonAsync<JsonElement>($"{ServerFixture.CloudUrl}/printer/jobs?port={port}");
            // Keeps only jobs whose text contains the table marker and passes the optional extra
            // filter. Other tests' jobs on the same port are dropped here.
            texts = jobs.EnumerateArray().Select(j => j.GetProperty("text").GetString()!).Where(t => t.Contains(table) && (match == null || match(t))).ToList();
        }
        return texts;
    }

    [Fact]
    public async Task Kitchen_tickets_follow_urun_yazici_and_a_printed_line_is_not_printed_again()
    {
        var root = await server.ClientAsync();
        var (table, order, kitchen, bar, category) = await SetUpAsync();
        var kebab = await AddLineAsync(order, category, "Adana Kebap", 2, 250m, printed: false);
        var ayran = await AddLineAsync(order, category, "Ayran", 1, 30m, printed: false, routeTo: bar);
        // This line is already printed, so it must stay off every ticket.
        await AddLineAsync(order, category, "Mercimek", 1, 90m, printed: true);

        var first = await root.PostAsJsonAsync("api/Print/kitchen/order", new { OrderId = order });
        var result = await first.Content.ReadFromJsonAsync<JsonElement>();
        Assert.True(first.IsSuccessStatusCode, result.ToString());
        // Expects two tickets, one for the kitchen and one for the bar; the printed Mercimek line
        // adds none.
        Assert.Equal(2, result.GetProperty("PrintedTicketCount").GetInt32());

        // The category sends the kebab to the kitchen; the product's own route sends the ayran to the bar.
        var kitchenTicket = Assert.Single(await JobsAsync(PrinterPorts[0], table, 1));
        Assert.Contains("2 x Adana Kebap", kitchenTicket);
        Assert.DoesNotContain("Ayran", kitchenTicket);
        Assert.DoesNotContain("Mercimek", kitchenTicket);
        var barTicket = Assert.Single(await JobsAsync(PrinterPorts[1], table, 1));
        Assert.Contains("1 x Ayran", barTicket);
        Assert.DoesNotContain("Adana", barTicket);

        // Both lines are flagged Yazdirildi = 1 once printed, which is what keeps the second call
        // from sending them again.
        Assert.Equal(2L, Convert.ToInt64(await ServerFixture.ScalarAsync(
            "SELECT COUNT(*) FROM siparis_detay WHERE Siparis_Detay_UUID IN (@a, @b) AND Yazdirildi = 1", ("@a", kebab), ("@b", ayran))));
        var again = await (await root.PostAsJsonAsync("api/Print/kitchen/order", new { OrderId = order })).Content.ReadFromJsonAsync<JsonElement>();
        Assert.Equal(0, again.GetProperty("PrintedTicketCount").GetInt32());
        // Polling for two kitchen jobs still finds exactly one, so no duplicate ticket reached the
        // port during the wait.
        Assert.Single(await JobsAsync(PrinterPorts[0], table, 2));
    }

    [Fact]
    public async Task Bill_prints_every_line_the_payments_and_what_remains()
    {
        var root = await server.ClientAsync();
        var (table, order, _, _, category) = await SetUpAsync();
        // Already printed in the kitchen, yet it must still appear on the bill.
        await AddLineAsync(order, category, "Adana Kebap", 2, 250m, printed: true);
        await AddLineAsync(order, category, "Ayran", 1, 30m, printed: false);
        // A cash payment of 100 is recorded so that the bill shows a remaining balance.
        await ServerFixture.ExecAsync("INSERT INTO siparis_odeme (Siparis_Odeme_UUID, Siparis_UUID, Odeme_Tarih, Odeme_Tipi, Tutar) VALUES (UUID(), @s, NOW(), 'Nakit', 100)", ("@s", order));

        var response = await root.PostAsJsonAsync("api/Print/bill", new { OrderId = order });
        Assert.True(response.IsSuccessStatusCode, await response.Content.ReadAsStringAsync());

        // The bill goes to the Kasa printer on port 0. Lines are checked only by their start and
        // end, so the spacing between columns is not pinned.
        var bill = Assert.Single(await JobsAsync(PrinterPorts[0], table, 1)).Split('\n');
        Assert.Contains(bill, l => l.StartsWith("2    Adana Kebap") && l.EndsWith("500,00"));
        Assert.Contains(bill, l => l.StartsWith("1    Ayran") && l.EndsWith("30,00"));
        // The total is 2 × 250 + 1 × 30 = 530, and 530 − 100 paid leaves 430. Both are printed
        // with a comma as the decimal separator.
        Assert.Contains(bill, l => l.StartsWith("TOPLAM TUTAR") && l.EndsWith("530,00"));
        Assert.Contains(bill, l => l.StartsWith("KALAN") && l.EndsWith("430,00"));
    }

    [Fact]
    public async Task Kitchen_screen_lists_its_routed_lines_marks_them_done_and_refuses_a_wrong_password()
    {
        var (_, order, kitchen, _, category) = await SetUpAsync();
        var line = await AddLineAsync(order, category, "Lahmacun", 3, 60m, printed: false);
        // Ties the kitchen printer to the root local user; the root client needs this link to see
        // the Lahmacun line on the screen.
        await ServerFixture.ExecAsync("UPDATE yazici SET Local_Kullanici_UUID = (SELECT Local_Kullanici_UUID FROM local_kullanici WHERE Kullanici_Adi = 'root') WHERE Yazici_UUID = @y", ("@y", kitchen));

        var screen = await server.ClientAsync();
        var orders = await screen.GetFromJsonAsync<JsonElement>("api/KitchenDisplay/orders");
        Assert.Contains(orders.EnumerateArray(), o => o.GetProperty("siparis_detay_uuid").GetString() == line);

        // Marking the line done for the kitchen printer removes it from the next list.
        var done = await screen.PostAsJsonAsync("api/KitchenDisplay/complete", new { SiparisDetayUuid = line, YaziciUuid = kitchen });
        Assert.True(done.IsSuccessStatusCode, await done.Content.ReadAsStringAsync());
        orders = await screen.GetFromJsonAsync<JsonElement>("api/KitchenDisplay/orders");
        Assert.DoesNotContain(orders.EnumerateArray(), o => o.GetProperty("siparis_detay_uuid").GetString() == line);

        // Root with a wrong password gets 401 on both the list and the complete call.
        var wrong = await server.ClientAsync(ServerFixture.RootUser, "yanlis");
        Assert.Equal(HttpStatusCode.Unauthorized, (await wrong.GetAsync("api/KitchenDisplay/orders")).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await wrong.PostAsJsonAsync("api/KitchenDisplay/complete", new { SiparisDetayUuid = line, YaziciUuid = kitchen })).StatusCode);
    }

    [Fact]
    public async Task Z_close_stores_and_prints_the_day_and_is_refused_to_a_user_who_sees_only_their_own_data()
    {
        var root = await server.ClientAsync();
        var (_, order, _, _, category) = await SetUpAsync();
        await AddLineAsync(order, category, "Iskender", 1, 400m, printed: true);

        // A random suffix lets the user be created again on every run without clashing.
        var name = "rapor" + Guid.NewGuid().ToString("N")[..6];
        // Creates a waiter with read, create and update rights on reports. The test expects this
        // user to read the overview but to get 403 when closing the day.
        var created = await root.PostAsJsonAsync("api/Kullanici", new
        {
            Kullanici_Adi = name, Kullanici_Rol = "garson", Yeni_Parola = "parola1",
            Permissions = new[] { new { ResourceKey = "reports", CanRead = true, CanCreate = true, CanUpdate = true } },
        });
        Assert.Equal(HttpStatusCode.Created, created.StatusCode);
        var own = await server.ClientAsync(name, "parola1");
        Assert.Equal(HttpStatusCode.OK, (await own.GetAsync($"api/Reports/overview?from={DateTime.Today:yyyy-MM-dd}")).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await own.PostAsJsonAsync("api/Reports/z/close", new { From = DateTime.Today })).StatusCode);

        // Clears the recorded printer jobs so that only the Z report printed next is searched.
        using (var printer = new HttpClient()) await printer.DeleteAsync($"{ServerFixture.CloudUrl}/printer/jobs");
        // Starts the window one day back, so it covers the order seeded today.
        var close = await root.PostAsJsonAsync("api/Reports/z/close", new { From = DateTime.Today.AddDays(-1) });
        var z = await close.Content.ReadFromJsonAsync<JsonElement>();
        Assert.True(close.IsSuccessStatusCode && z.GetProperty("Printed").GetBoolean(), z.ToString());
        var history = await root.GetFromJsonAsync<JsonElement>("api/Reports/z/history");
        // The new report must be the first entry of the history, so the history is newest first.
        Assert.Equal(z.GetProperty("ReportId").GetString(), history[0].GetProperty("ReportId").GetString());

        // Formats the total the way the slip prints it, with a dot for thousands and a comma for
        // decimals; for example 1234.5 becomes 1.234,50.
        var sales = z.GetProperty("Summary").GetProperty("TotalSales").GetDecimal().ToString("#,0.00", new System.Globalization.NumberFormatInfo { NumberDecimalSeparator = ",", NumberGroupSeparator = "." });
        // The sequence number with a leading space, matched at the end of the "No " line, selects
        // this run's Z report.
        var sequence = " " + z.GetProperty("SequenceNo").GetInt32();
        // Z reports carry no table number, so "Z RAPORU" is passed as the marker in its place.
        var printed = Assert.Single(await JobsAsync(PrinterPorts[0], "Z RAPORU", 1,
            t => t.Split('\n').Any(l => l.StartsWith("No ") && l.EndsWith(sequence)))).Split('\n');
        Assert.Contains(printed, l => l.StartsWith("Toplam Ciro") && l.EndsWith(" " + sales));
    }

    [Fact]
    public async Task Reports_before_the_retention_window_come_from_the_cloud_archive()
    {
        using var cloud = new HttpClient();
        // Primes the cloud service with canned overview and waiter answers for the archive path.
        await cloud.PostAsJsonAsync($"{ServerFixture.CloudUrl}/stub/reports/overview", new { Kpi = new { TotalSales = 1234.5m, OrderCount = 7 } });
        await cloud.PostAsJsonAsync($"{ServerFixture.CloudUrl}/stub/reports/waiters", new { users = new[] { new { user_id = "u1", username = "arsiv", order_count = 3, total_sales = 99m } } });

        var root = await server.ClientAsync();
        // Uses a range from 30 to 20 days back, which the test name places before the local
        // retention window. The server must therefore answer from the archive (Source.Mode =
        // "archive") with the primed figures.
        var range = $"from={DateTime.Today.AddDays(-30):yyyy-MM-dd}&to={DateTime.Today.AddDays(-20):yyyy-MM-dd}";
        var overview = await root.GetFromJsonAsync<JsonElement>("api/Reports/overview?" + range);
        Assert.Equal("archive", overview.GetProperty("Source").GetProperty("Mode").GetString());
        Assert.Equal(1234.5m, overview.GetProperty("Kpi").GetProperty("TotalSales").GetDecimal());
        var waiters = await root.GetFromJsonAsync<JsonElement>("api/Reports/waiters?" + range);
        Assert.Contains(waiters.EnumerateArray(), w => w.ToString().Contains("arsiv"));
    }
}
