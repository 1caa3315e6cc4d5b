/*
 * Integration tests for the order API that open bills on tables, add and edit lines, take and
 * cancel payments, close lines partly or fully, move lines between tables and delete bills. The
 * helpers stack on each other. TableAsync seeds an area and a table straight into the database,
 * SendAsync sends through a client created on first use and always returns a JsonElement, and
 * OkAsync adds a 200 assertion. OrderAsync, LineAsync and PayAsync wrap the create endpoints and
 * return the new ids. Open balances are checked through the server's own formatted text via
 * RemainingAsync, and database columns are compared as the strings the query returns.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using RenmeVia.Services;

namespace RenmeVia.Tests;

[Collection("server")]
public sealed class OrdersTests(ServerFixture server)
{
    /// <summary>
    /// Filled on the first SendAsync call. xUnit builds a new instance of the class for each test,
    /// so every test gets its own client.
    /// </summary>
    private HttpClient _client = null!;

    private async Task<string> TableAsync()
    {
        var id = Guid.NewGuid().ToString();
        // The same GUID serves as the area id and the table id; the table number is its first
        // eight characters.
        await ServerFixture.ExecAsync("INSERT INTO masa_mekan (Masa_Mekan_UUID, Masa_Mekan) VALUES (@id, 'Test')", ("@id", id));
        await ServerFixture.ExecAsync("INSERT INTO masa (Masa_UUID, Masa_Mekan_UUID, Masa_No) VALUES (@id, @id, @no)", ("@id", id), ("@no", id[..8]));
        return id;
    }

    private async Task<(HttpStatusCode Status, JsonElement Body)> SendAsync(HttpMethod method, string url, object? body = null)
    {
        // Creates the client only once per test instance, so the later calls reuse it.
        _client ??= await server.ClientAsync();
        var response = await _client.SendAsync(new HttpRequestMessage(method, url) { Content = body is null ? null : JsonContent.Create(body) });
        var text = await response.Content.ReadAsStringAsync();
        // A body starting with { or [ is parsed and cloned so the element no longer depends on its
        // JsonDocument. Any other body, empty included, is wrapped as a JSON string, so callers
        // can always print or inspect it.
        return (response.StatusCode, text.Length > 0 && (text[0] is '{' or '[') ? JsonDocument.Parse(text).RootElement.Clone() : JsonSerializer.SerializeToElement(text));
    }

    private async Task<JsonElement> OkAsync(HttpMethod method, string url, object? body = null)
    {
        var (status, json) = await SendAsync(method, url, body);
        // The message carries the method, the URL, the numeric status and the body, so a failure
        // shows the server's answer.
        Assert.True(status == HttpStatusCode.OK, $"{method} {url}: {(int)status} {json}");
        return json;
    }

    private async Task<string> OrderAsync(string table)
        => (await OkAsync(HttpMethod.Post, "api/Siparis/siparisolustur", new { Siparis_UUID = "", Masa_UUID = table, Siparis_Tarih = DateTime.Now })).GetProperty("Siparis_UUID").GetString()!;

    private async Task<string> LineAsync(string order, string product, decimal qty, decimal price, string? unit = null)
        => (await OkAsync(HttpMethod.Post, "api/SiparisDetay", new { Siparis_UUID = order, Urun_UUID = product, Urun_Adi = product, Birim = unit, Miktar = qty, Birim_Fiyat = price, Tutar = qty * price, Kdv_Oran = 10 })).GetProperty("Siparis_Detay_UUID").GetString()!;

    private async Task<string> PayAsync(string order, decimal amount, string? line = null, decimal qty = 0)
        => (await OkAsync(HttpMethod.Post, "api/SiparisOdeme", new { Siparis_UUID = order, Odeme_Tipi = "Nakit", Tutar = amount, Kalemler = line is null ? null : new[] { new { Siparis_Detay_UUID = line, Miktar = qty } } })).GetProperty("Siparis_Odeme_UUID").GetString()!;

    // The payment check reports what is still open on the bill ("Kalan: 20.00").
    private async Task<string> RemainingAsync(string order)
    {
        // 100000 is far above any bill these tests build, so the call always fails with 400 and
        // carries the balance in its error text.
        var (status, json) = await SendAsync(HttpMethod.Post, "api/SiparisOdeme", new { Siparis_UUID = order, Odeme_Tipi = "Nakit", Tutar = 100000 });
        Assert.Equal(HttpStatusCode.BadRequest, status);
        var error = json.GetProperty("error").GetString()!;
        Assert.Contains("Kalan: ", error);
        // Returns everything after the first "Kalan: ", for example "40.00".
        return error.Split("Kalan: ")[1];
    }

    /// <summary>
    /// Returns null when the query yields no value, otherwise the value's string form.
    /// </summary>
    private static async Task<string?> ColumnAsync(string sql, string id) => (await ServerFixture.ScalarAsync(sql, ("@id", id)))?.ToString();

    [Fact]
    public async Task Bills_open_list_update_and_reopen_only_onto_a_free_table()
    {
        var (tableA, tableB) = (await TableAsync(), await TableAsync());
        var order = await OrderAsync(tableA);
        // Opening a bill again on a table that already has an open one returns the same id.
        Assert.Equal(order, await OrderAsync(tableA));
        Assert.Contains((await OkAsync(HttpMethod.Get, "api/Siparis")).EnumerateArray(), o => o.GetProperty("Siparis_UUID").GetString() == order);

        var cay = await LineAsync(order, "cay", 2, 12.5m);
        var tost = await LineAsync(order, "tost", 1, 15m);
        await OkAsync(HttpMethod.Put, "api/Siparis", new { Siparis_UUID = order, Masa_UUID = tableA, Siparis_Tarih = DateTime.Now, Aciklama = "pencere" });
        var (status, unpaid) = await SendAsync(HttpMethod.Put, "api/Siparis", new { Siparis_UUID = order, Masa_UUID = tableA, Siparis_Tarih = DateTime.Now, Odendi = true });
        Assert.Equal(HttpStatusCode.BadRequest, status);
        // Marking the bill paid is refused while 2 × 12.5 + 1 × 15 = 40 is still unpaid, and the
        // refusal reports that 40.
        Assert.Equal(40m, unpaid.GetProperty("kalan_tutar").GetDecimal());

        // The whole bill closes once every line is closed and its payments cover it.
        var payments = new[] { await PayAsync(order, 25m), await PayAsync(order, 15m) };
        // Both lines are closed in full and both payments are attached (25 + 15 = 40), which
        // closes the whole bill.
        var closed = await OkAsync(HttpMethod.Post, $"api/Siparis/{order}/detay-kapat", new { Detaylar = new[] { new { Siparis_Detay_UUID = cay, Miktar = 2 }, new { Siparis_Detay_UUID = tost, Miktar = 1 } }, Siparis_Odeme_UUIDleri = payments });
        Assert.True(closed.GetProperty("Siparis_Kapandi").GetBoolean());
        // Closing sets Odendi to 1 and keeps the note stored by the earlier PUT.
        Assert.Equal("1|pencere", await ColumnAsync("SELECT CONCAT(Odendi, '|', Aciklama) FROM siparis WHERE Siparis_UUID = @id", order));

        await OrderAsync(tableB);
        // tableB now has an open bill, so reopening onto it is refused with 400; an unknown bill
        // gives 404 instead.
        Assert.Equal(HttpStatusCode.BadRequest, (await SendAsync(HttpMethod.Post, $"api/Siparis/{order}/reopen", new { Masa_UUID = tableB })).Status);
        Assert.Equal(HttpStatusCode.NotFound, (await SendAsync(HttpMethod.Post, $"api/Siparis/{Guid.NewGuid()}/reopen", new { Masa_UUID = tableA })).Status);
        // tableA was freed when the bill closed, so reopening onto it succeeds.
        await OkAsync(HttpMethod.Post, $"api/Siparis/{order}/reopen", new { Masa_UUID = tableA });
        // Adding 0 makes the flag read back as a number, here 0 after the reopen.
        Assert.Equal("0", await ColumnAsync("SELECT Odendi + 0 FROM siparis WHERE Siparis_UUID = @id", order));
    }

    [Fact]
    public async Task A_partial_close_then_a_transfer_leave_the_right_amounts_on_both_bills()
    {
        var (source, target) = (await TableAsync(), await TableAsync());
        var order = await OrderAsync(source);
        var cay = await LineAsync(order, "cay", 3, 10m);
        var tost = await LineAsync(order, "tost", 1, 20m);
        // The bill totals 3 × 10 + 20 = 50, and this payment of 10 covers one cay.
        var payment = await PayAsync(order, 10m, cay, 1);

        Assert.Equal(HttpStatusCode.NotFound, (await SendAsync(HttpMethod.Post, $"api/Siparis/{Guid.NewGuid()}/detay-kapat", new { Detaylar = new[] { new { Siparis_Detay_UUID = cay, Miktar = 1 } } })).Status);
        // Closing the one paid cay leaves the bill open, and 50 − 10 = 40 remains.
        var closed = await OkAsync(HttpMethod.Post, $"api/Siparis/{order}/detay-kapat", new { Detaylar = new[] { new { Siparis_Detay_UUID = cay, Miktar = 1 } }, Siparis_Odeme_UUIDleri = new[] { payment } });
        Assert.False(closed.GetProperty("Siparis_Kapandi").GetBoolean());
        Assert.Equal("40.00", await RemainingAsync(order));

        // The fixture's root user is looked up to act as the waiter on the transfers.
        var waiter = await ColumnAsync("SELECT Local_Kullanici_UUID FROM local_kullanici WHERE Kullanici_Adi = @id", ServerFixture.RootUser);
        // Every transfer built by this helper takes lines from the first bill.
        object Move(string line, decimal qty, string table) => new { Siparis_UUID = order, Garson_UUID = waiter, Masa_UUID = table, Kalemler = new[] { new { Siparis_Detay_UUID = line, Miktar = qty } } };
        // Two of the three are still open; a line of another bill is refused.
        Assert.Equal(HttpStatusCode.BadRequest, (await SendAsync(HttpMethod.Post, "api/Siparis/transfer", Move(cay, 3, target))).Status);
        // The refused line belongs to a bill just opened on a new table.
        Assert.Equal(HttpStatusCode.BadRequest, (await SendAsync(HttpMethod.Post, "api/Siparis/transfer", Move(await LineAsync(await OrderAsync(await TableAsync()), "su", 1, 5m), 1, target))).Status);

        // target had no open bill, so moving the two open cay creates a new one there.
        var moved = await OkAsync(HttpMethod.Post, "api/Siparis/transfer", Move(cay, 2, target));
        Assert.True(moved.GetProperty("Created_New_Order").GetBoolean());
        var newOrder = moved.GetProperty("Hedef_Siparis_UUID").GetString()!;
        // The source keeps only the tost (20.00), and the new bill holds 2 × 10 = 20.00.
        Assert.Equal("20.00", await RemainingAsync(order));
        Assert.Equal("20.00", await RemainingAsync(newOrder));
        // The source cay line drops from 3 to 1 unit.
        Assert.Equal("1.000000", await ColumnAsync("SELECT Miktar FROM siparis_detay WHERE Siparis_Detay_UUID = @id", cay));
        // Cancelling one moved unit cancels its price and leaves the other's on the line.
        var movedLine = (await ColumnAsync("SELECT Siparis_Detay_UUID FROM siparis_detay WHERE Siparis_UUID = @id", newOrder))!;
        await OkAsync(HttpMethod.Post, "api/SiparisDetay/cancel", new { Siparis_UUID = newOrder, Siparis_Detay_UUID = movedLine, Miktar = 1 });
        // The moved line was 2 × 10 = 20.00; cancelling one unit records 10.00 as cancelled, and
        // 10.00 stays on the line.
        Assert.Equal("10.00|10.00", await ColumnAsync("SELECT CONCAT(ROUND(k.Iptal_Tutar, 2), '|', ROUND(d.Tutar, 2)) FROM siparis_detay_kapanis k JOIN siparis_detay d ON d.Siparis_Detay_UUID = k.Siparis_Detay_UUID WHERE k.Siparis_Detay_UUID = @id", movedLine));

        // A bill whose every line moves is deleted, its basket discount going along; the target, still
        // open, gets no payment time.
        var other = await OrderAsync(await TableAsync());
        var su = await LineAsync(other, "su", 1, 5m);
        // The basket-discount row is inserted directly with Miktar −2 on the bill whose only line
        // is about to move.
        await ServerFixture.ExecAsync("INSERT INTO siparis_detay_kapanis (Siparis_UUID, Siparis_Detay_UUID, Miktar, Kaynak_Tipi, Garson_UUID) VALUES (@o, UUID(), -2, 'INDIRIM_SEPETTEN_UYGULAMA', @w)", ("@o", other), ("@w", waiter));
        // target already holds the open bill created above, so the water joins that bill instead
        // of starting a new one.
        await OkAsync(HttpMethod.Post, "api/Siparis/transfer", new { Siparis_UUID = other, Garson_UUID = waiter, Masa_UUID = target, Kalemler = new[] { new { Siparis_Detay_UUID = su, Miktar = 1 } } });
        // The source count 0 shows its bill was deleted, and the −2 discount row now belongs to
        // the target bill.
        Assert.Equal("0|-2.000000", (await ServerFixture.ScalarAsync("SELECT CONCAT((SELECT COUNT(*) FROM siparis WHERE Siparis_UUID = @o), '|', Miktar) FROM siparis_detay_kapanis WHERE Siparis_UUID = @id AND Kaynak_Tipi = 'INDIRIM_SEPETTEN_UYGULAMA'", ("@o", other), ("@id", newOrder)))?.ToString());
        Assert.Equal("1", await ColumnAsync("SELECT Odeme_Zamani IS NULL FROM siparis WHERE Siparis_UUID = @id", newOrder));

        // A bill that already took a payment receives nothing.
        await PayAsync(newOrder, 5m);
        // After the 5.00 payment on the target bill, moving the tost onto it is refused with 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await SendAsync(HttpMethod.Post, "api/Siparis/transfer", Move(tost, 1, target))).Status);
    }

    [Fact]
    public async Task Bills_move_table_get_a_cash_desk_number_and_are_deleted()
    {
        var (tableA, tableB) = (await TableAsync(), await TableAsync());
        var order = await OrderAsync(tableA);
        var line = await LineAsync(order, "kola", 3, 8m);
        await OkAsync(HttpMethod.Post, "api/SiparisDetaySecenek", new { Siparis_Detay_UUID = line, Urun_Secenek_UUID = "buz", Secenek_Adi = "Buzlu" });

        // A Kaynak_Siparis_UUID that names no bill is answered 404 even though the route's bill
        // exists.
        Assert.Equal(HttpStatusCode.NotFound, (await SendAsync(HttpMethod.Post, $"api/Siparis/{order}/masa-degistir", new { Kaynak_Siparis_UUID = Guid.NewGuid().ToString(), Hedef_Masa_UUID = tableB, Detay_UUIDler = new[] { line } })).Status);
        // Each time a line is named moves one unit, with its options.
        var moved = await OkAsync(HttpMethod.Post, $"api/Siparis/{order}/masa-degistir", new { Kaynak_Siparis_UUID = order, Hedef_Masa_UUID = tableB, Detay_UUIDler = new[] { line, line } });
        var target = moved.GetProperty("Hedef_Siparis_UUID").GetString()!;
        Assert.False(moved.GetProperty("Kaynak_Siparis_Silindi").GetBoolean());
        // The source keeps 1 × 8 = 8.00, and the target gets 2 × 8 = 16.00.
        Assert.Equal("8.00", await RemainingAsync(order));
        Assert.Equal("16.00", await RemainingAsync(target));
        // The target's lines carry exactly one option row, the "Buzlu" copied from the source
        // line.
        Assert.Equal("1", await ColumnAsync("SELECT COUNT(*) FROM siparis_detay_secenek s JOIN siparis_detay d ON d.Siparis_Detay_UUID = s.Siparis_Detay_UUID WHERE d.Siparis_UUID = @id", target));

        // The kasa call succeeds for the moved bill, and its faturaNo must equal the Adisyon_No
        // stored on the bill.
        var kasa = await OkAsync(HttpMethod.Post, "api/Siparis/kasa", new { sipNo = target, kullanici = "root" });
        Assert.True(kasa.GetProperty("success").GetBoolean(), kasa.ToString());
        Assert.Equal(await ColumnAsync("SELECT Adisyon_No FROM siparis WHERE Siparis_UUID = @id", target), kasa.GetProperty("faturaNo").GetString());
        // An unknown bill still answers 200 OK, with status SIPARIS_BULUNAMADI in the body.
        Assert.Equal("SIPARIS_BULUNAMADI", (await OkAsync(HttpMethod.Post, "api/Siparis/kasa", new { sipNo = "yok" })).GetProperty("status").GetString());

        // Deleting the bill removes its lines and leaves one record of it in silinen_siparis.
        await OkAsync(HttpMethod.Delete, $"api/Siparis/{order}");
        Assert.Equal("0", await ColumnAsync("SELECT COUNT(*) FROM siparis_detay WHERE Siparis_UUID = @id", order));
        Assert.Equal("1", await ColumnAsync("SELECT COUNT(*) FROM silinen_siparis WHERE Siparis_UUID = @id", order));
    }

    [Fact]
    public async Task Lines_are_added_edited_approved_printed_cancelled_and_deleted()
    {
        var order = await OrderAsync(await TableAsync());
        var line = await LineAsync(order, "corba", 4, 30m);
        // The PUT renames the line to Mercimek with Onaylandi false, so the approval call below
        // has something to change.
        await OkAsync(HttpMethod.Put, "api/SiparisDetay", new { Siparis_Detay_UUID = line, Siparis_UUID = order, Urun_UUID = "corba", Urun_Adi = "Mercimek", Miktar = 4, Birim_Fiyat = 30, Tutar = 120, Kdv_Oran = 10, Onaylandi = false });
        // Exactly one row is reported as updated for the one id sent.
        Assert.Equal(1, (await OkAsync(HttpMethod.Post, "api/SiparisDetay/mark-approved", new { DetailIds = new[] { line } })).GetProperty("updated").GetInt32());
        await OkAsync(HttpMethod.Post, "api/SiparisDetay/mark-printed", new { DetailIds = new[] { line } });
        // The new name and both flags, approved and printed, are read back as 1.
        Assert.Equal("Mercimek|1|1", await ColumnAsync("SELECT CONCAT(Urun_Adi, '|', Onaylandi, '|', Yazdirildi) FROM siparis_detay WHERE Siparis_Detay_UUID = @id", line));

        Assert.Equal(HttpStatusCode.NotFound, (await SendAsync(HttpMethod.Post, "api/SiparisDetay/cancel", new { Siparis_UUID = order, Siparis_Detay_UUID = Guid.NewGuid().ToString(), Miktar = 1 })).Status);
        // Cancelling 1 of the 4 units leaves Kalan_Miktar at 3, and the bill drops to 3 × 30 =
        // 90.00.
        var cancelled = await OkAsync(HttpMethod.Post, "api/SiparisDetay/cancel", new { Siparis_UUID = order, Siparis_Detay_UUID = line, Miktar = 1, Aciklama = "soguk" });
        Assert.Equal(3m, cancelled.GetProperty("Kalan_Miktar").GetDecimal());
        Assert.Equal("90.00", await RemainingAsync(order));

        await OkAsync(HttpMethod.Delete, $"api/SiparisDetay/{line}");
        // Deleting the line leaves one record of it in silinen_siparis_detay.
        Assert.Equal("1", await ColumnAsync("SELECT COUNT(*) FROM silinen_siparis_detay WHERE Siparis_Detay_UUID = @id", line));
    }

    [Fact]
    public async Task A_timed_line_is_priced_per_minute_and_frozen_when_paid()
    {
        var order = await OrderAsync(await TableAsync());
        // With unit "Dakika", the entered price of 120 is stored as 2.000000 per unit (120 / 60),
        // with Miktar 1.
        var line = await LineAsync(order, "bilardo", 1, 120m, "Dakika");
        Assert.Equal("2.000000|1.000000", await ColumnAsync("SELECT CONCAT(Birim_Fiyat, '|', Miktar) FROM siparis_detay WHERE Siparis_Detay_UUID = @id", line));

        // Started 9.5 minutes ago: 10 started minutes at 2.00.
        await ServerFixture.ExecAsync("UPDATE siparis_detay SET Baslangic_Zamani = NOW() - INTERVAL 570 SECOND WHERE Siparis_Detay_UUID = @id", ("@id", line));
        // Ten minutes at 2.00 gives a balance of 20.00.
        Assert.Equal("20.00", await RemainingAsync(order));
        await PayAsync(order, 20m, line, 10);
        // Paying for all 10 units fixes Miktar at 10 and Tutar at 20, and sets Bitis_Zamani.
        Assert.Equal("10.000000|20.000000|1", await ColumnAsync("SELECT CONCAT(Miktar, '|', Tutar, '|', Bitis_Zamani IS NOT NULL) FROM siparis_detay WHERE Siparis_Detay_UUID = @id", line));
    }

    [Fact]
    public async Task Line_options_are_added_edited_and_removed()
    {
        var line = await LineAsync(await OrderAsync(await TableAsync()), "kahve", 1, 40m);
        // The option is added with a price difference of 5, and its new id is taken from the
        // response.
        var option = (await OkAsync(HttpMethod.Post, "api/SiparisDetaySecenek", new { Siparis_Detay_UUID = line, Urun_Secenek_UUID = "sut", Secenek_Adi = "Sutlu", Fiyat_Farki = 5 })).GetProperty("Siparis_Detay_Secenek_UUID").GetString()!;
        await OkAsync(HttpMethod.Put, "api/SiparisDetaySecenek", new { Siparis_Detay_Secenek_UUID = option, Siparis_Detay_UUID = line, Urun_Secenek_UUID = "sut", Secenek_Adi = "Yulaf sutlu", Fiyat_Farki = 8 });
        // The edit must show in the full list with the new name and a difference of 8.
        Assert.Contains((await OkAsync(HttpMethod.Get, "api/SiparisDetaySecenek")).EnumerateArray(), o => o.GetProperty("Secenek_Adi").GetString() == "Yulaf sutlu" && o.GetProperty("Fiyat_Farki").GetDecimal() == 8m);
        await OkAsync(HttpMethod.Delete, $"api/SiparisDetaySecenek/{option}");
        // After the delete, the line has no options left.
        Assert.Equal("0", await ColumnAsync("SELECT COUNT(*) FROM siparis_detay_secenek WHERE Siparis_Detay_UUID = @id", line));
    }

    [Fact]
    public async Task Payments_are_taken_edited_cancelled_and_stale_pending_ones_cleaned()
    {
        var order = await OrderAsync(await TableAsync());
        var line = await LineAsync(order, "pide", 2, 50m);
        // A payment for a bill that does not exist is refused with 400, not 404.
        Assert.Equal(HttpStatusCode.BadRequest, (await SendAsync(HttpMethod.Post, "api/SiparisOdeme", new { Siparis_UUID = Guid.NewGuid().ToString(), Odeme_Tipi = "Nakit", Tutar = 1 })).Status);

        var payment = await PayAsync(order, 50m, line, 1);
        var items = await OkAsync(HttpMethod.Get, $"api/SiparisOdeme/{payment}/detay");
        // The payment's item list shows one pide, 50.
        Assert.Equal(50m, items[0].GetProperty("Tutar").GetDecimal());
        await OkAsync(HttpMethod.Put, "api/SiparisOdeme", new { Siparis_Odeme_UUID = payment, Siparis_UUID = order, Odeme_Tipi = "Nakit", Tutar = 60m });
        // Raising the payment to 60 leaves 100 − 60 = 40 to pay.
        Assert.Equal("40.00", await RemainingAsync(order));

        var cancelled = await OkAsync(HttpMethod.Delete, $"api/SiparisOdeme/{payment}");
        // Deleting the payment reports one cancelled payment and restores the full 100.00.
        Assert.Equal(1, cancelled.GetProperty("CancelledPaymentCount").GetInt32());
        Assert.Equal("100.00", await RemainingAsync(order));

        // A pending payment left on a Pavo terminal without a sale is stale; pending cash stays.
        var pos = Guid.NewGuid().ToString();
        await ServerFixture.ExecAsync("INSERT INTO pos (Pos_UUID, Pos_Marka) VALUES (@id, 'Pavo')", ("@id", pos));
        // The card payment is seeded with Odeme_Kontrol 1 on the Pavo terminal and no sale linked
        // to it.
        await ServerFixture.ExecAsync("INSERT INTO siparis_odeme (Siparis_Odeme_UUID, Siparis_UUID, Odeme_Tarih, Odeme_Tipi, Tutar, Pos_UUID, Odeme_Kontrol) VALUES (UUID(), @o, NOW(), 'Kart', 30, @p, 1)", ("@o", order), ("@p", pos));
        await PayAsync(order, 10m);
        var cleanup = await OkAsync(HttpMethod.Post, $"api/SiparisOdeme/cleanup-stale-pending/{order}");
        // Only the seeded card payment is removed, so one payment, the 10.00 cash, is left.
        Assert.Equal(1, cleanup.GetProperty("deletedPaymentCount").GetInt32());
        Assert.Equal("1", await ColumnAsync("SELECT COUNT(*) FROM siparis_odeme WHERE Siparis_UUID = @id", order));
    }

    [Fact]
    public async Task Cancelling_a_device_payment_cancels_its_sale_and_leaves_the_bill_to_reopen()
    {
        var order = await OrderAsync(await TableAsync());
        await LineAsync(order, "kebap", 1, 100m);
        var payment = await PayAsync(order, 100m);
        var pos = Guid.NewGuid().ToString();
        await ServerFixture.ExecAsync("INSERT INTO pos (Pos_UUID, Pos_Marka) VALUES (@id, 'FisYazici')", ("@id", pos));
        // The service is resolved from a DI scope and called directly, without going through HTTP,
        // to run a receipt for the payment on a FisYazici-brand device.
        using (var scope = server.Services.CreateScope())
            await scope.ServiceProvider.GetRequiredService<PaymentReceiptDeviceRouterService>().StartReceiptOnlyAsync(order, null, CancellationToken.None, [payment], null, null, pos, null);
        var sale = await ColumnAsync("SELECT Pavo_Satis_UUID FROM siparis_odeme WHERE Siparis_Odeme_UUID = @id", payment);
        // After the receipt run the payment carries a sale id and the bill reads as paid.
        Assert.Equal("1", await ColumnAsync("SELECT Odendi + 0 FROM siparis WHERE Siparis_UUID = @id", order));

        var cancelled = await OkAsync(HttpMethod.Delete, $"api/SiparisOdeme/{payment}");
        // Deleting the payment reports both that the linked sale was cancelled and that a reopen
        // of the bill is pending.
        Assert.True(cancelled.GetProperty("CancelledPavoSale").GetBoolean() && cancelled.GetProperty("ReopenPending").GetBoolean(), cancelled.ToString());
        // The linked sale's status id becomes 11, and the bill has no payments left.
        Assert.Equal("11", await ColumnAsync("SELECT Pavo_StatusId FROM pavo_satis WHERE Pavo_Satis_UUID = @id", sale!));
        Assert.Equal("0", await ColumnAsync("SELECT COUNT(*) FROM siparis_odeme WHERE Siparis_UUID = @id", order));
    }
}
