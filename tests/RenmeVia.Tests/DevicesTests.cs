/*
 * Runs the server's payment and fiscal device paths end to end. Each test registers a pos through
 * the API, writes an order with one pending payment straight into the database, then posts a
 * payment receipt and checks both the HTTP answer and the rows the server wrote. CreatePosAsync,
 * CreateOrderAsync and ReceiptAsync are called in that order, because the receipt request needs
 * the order, payment and pos ids the first two produce. Two device ports come from environment
 * variables with fixed defaults, and one router case runs its own one-shot TCP listener at the
 * same time as the request. All tests share the server collection's fixture and database.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json;
using RenmeVia.Models;

namespace RenmeVia.Tests;

/// <summary>
/// Payment and fiscal devices against the Pavo, Hugin S1 and Beko Token stand-ins of stubs/ and an Ingenico
/// terminal of the test's own.
/// </summary>
[Collection("server")]
public sealed class DevicesTests(ServerFixture server)
{
    /// <summary>
    /// The port is read once per process. int.Parse throws if the variable is set but not numeric,
    /// and that fails type initialisation for every test in the class.
    /// </summary>
    private static readonly int PavoPort = int.Parse(Environment.GetEnvironmentVariable("STUB_PAVO_PORT") ?? "18443");

    /// <summary>
    /// Follows the same rule as PavoPort. Only the HuginS1 case passes this port to CreatePosAsync.
    /// </summary>
    private static readonly int HuginPort = int.Parse(Environment.GetEnvironmentVariable("STUB_HUGIN_PORT") ?? "18451");

    private async Task<string> CreatePosAsync(HttpClient root, string brand, string serial, int? port = null)
    {
        var response = await root.PostAsJsonAsync("api/Pos", new { Gorunen_Adi = brand + " " + serial, Makine_No = serial, Pos_Marka = brand, Pos_IP = "127.0.0.1", Baglanti_Port = port ?? PavoPort, PavoSequence = 1 });
        // The response body is used as the assertion message, so a refused create shows the
        // server's reason.
        Assert.True(response.IsSuccessStatusCode, await response.Content.ReadAsStringAsync());
        // GetProperty throws KeyNotFoundException if the answer has no Pos_UUID.
        return (await response.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("Pos_UUID").GetString()!;
    }

    /// <summary>An order of two lines (2 x 40 + 20) with one pending payment of the given type.</summary>
    private static async Task<(string OrderId, string PaymentId)> CreateOrderAsync(string paymentType, decimal amount)
    {
        var orderId = Guid.NewGuid().ToString();
        var paymentId = Guid.NewGuid().ToString();
        // The rows are written with SQL rather than through the API. Masa_UUID is a fresh GUID,
        // and no matching row is inserted for it here.
        await ServerFixture.ExecAsync("INSERT INTO siparis (Siparis_UUID, Masa_UUID, Siparis_Tarih) VALUES (@o, @m, NOW())", ("@o", orderId), ("@m", Guid.NewGuid().ToString()));
        // The lines total 2 x 40 = 80 plus 1 x 20 = 20, which is 100. The payment amount is not
        // tied to this sum, so the card-limit test can ask for 6000 against a 100 order.
        await ServerFixture.ExecAsync("INSERT INTO siparis_detay (Siparis_Detay_UUID, Siparis_UUID, Urun_Adi, Miktar, Birim_Fiyat, Tutar, Kdv_Oran) VALUES (UUID(), @o, 'Kebap', 2, 40, 80, 10), (UUID(), @o, 'Ayran', 1, 20, 20, 10)", ("@o", orderId));
        // Odeme_Kontrol = 1 is the pending state. The tests read 0 after a settled sale and 1
        // after a refused one.
        await ServerFixture.ExecAsync("INSERT INTO siparis_odeme (Siparis_Odeme_UUID, Siparis_UUID, Odeme_Tarih, Odeme_Tipi, Tutar, Odeme_Kontrol) VALUES (@p, @o, NOW(), @t, @a, 1)", ("@p", paymentId), ("@o", orderId), ("@t", paymentType), ("@a", amount));
        return (orderId, paymentId);
    }

    /// <summary>POST api/Print/payment-receipt as the till sends it; a refusal comes back as its problem detail.</summary>
    private static async Task<PrintOperationResponse> ReceiptAsync(HttpClient root, string orderId, string paymentId, string posId)
    {
        // PaymentIds carries exactly one payment id.
        var response = await root.PostAsJsonAsync("api/Print/payment-receipt", new { OrderId = orderId, PaymentIds = new[] { paymentId }, PosId = posId });
        // A failure status becomes an InvalidOperationException holding the problem detail's
        // detail field, which the refusal tests match on. A body without a detail field throws
        // from GetProperty instead.
        if (!response.IsSuccessStatusCode)
            throw new InvalidOperationException((await response.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("detail").GetString());
        return (await response.Content.ReadFromJsonAsync<PrintOperationResponse>())!;
    }

    [Fact]
    public async Task Pavo_pairs_sells_after_a_sequence_resync_cancels_and_ends_the_day()
    {
        var root = await server.ClientAsync();
        // Eight hex characters of a GUID keep the serial unique across runs against the same
        // database.
        var serial = "PV" + Guid.NewGuid().ToString("N")[..8];
        // Pairing uses sequences 1 and 2 on the device; the pos row then still says 1.
        var pair = await root.PostAsJsonAsync("api/Pos/pavo/pair", new { Pos_IP = "127.0.0.1", Baglanti_Port = PavoPort, Makine_No = serial, PavoSequence = 1 });
        Assert.True(pair.IsSuccessStatusCode, await pair.Content.ReadAsStringAsync());
        // The pairing answer's fingerprint is the serial with an FP- prefix.
        Assert.Equal("FP-" + serial, (await pair.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("fingerprint").GetString());
        var posId = await CreatePosAsync(root, "Pavo", serial);
        var (orderId, paymentId) = await CreateOrderAsync("Nakit", 100m);

        var result = await ReceiptAsync(root, orderId, paymentId, posId);

        // StatusId 6 is what every completed sale in this file reports. RemainingAmount 0 means
        // the 100 order is fully covered.
        Assert.Equal(6, result.StatusId);
        Assert.Equal(0m, result.RemainingAmount);
        Assert.Equal(1, Convert.ToInt32(await ServerFixture.ScalarAsync("SELECT Odendi FROM siparis WHERE Siparis_UUID = @o", ("@o", orderId))));
        // The row is looked up only with Odeme_Kontrol = 0, so finding it also confirms the
        // payment left the pending state.
        var saleId = (string)(await ServerFixture.ScalarAsync("SELECT Pavo_Satis_UUID FROM siparis_odeme WHERE Siparis_Odeme_UUID = @p AND Odeme_Kontrol = 0", ("@p", paymentId)))!;
        // The device refused sequence 1, named 3, and the sale went through with it.
        Assert.Equal(4, Convert.ToInt32(await ServerFixture.ScalarAsync("SELECT PavoSequence FROM pos WHERE Pos_UUID = @p", ("@p", posId))));

        // Deleting the payment cancels its sale on the device.
        var cancelled = await (await root.DeleteAsync($"api/SiparisOdeme/{paymentId}")).Content.ReadFromJsonAsync<JsonElement>();
        // Status 11 appears both in the delete answer and on the stored sale row, and both are
        // checked.
        Assert.Equal(11, cancelled.GetProperty("PavoStatusId").GetInt32());
        Assert.Equal(11, Convert.ToInt32(await ServerFixture.ScalarAsync("SELECT Pavo_StatusId FROM pavo_satis WHERE Pavo_Satis_UUID = @s", ("@s", saleId))));

        // End of day wants the typed confirmation.
        Assert.Equal(HttpStatusCode.BadRequest, (await root.PostAsJsonAsync("api/Print/pavo-device/perform-eod", new { PosId = posId })).StatusCode);
        var eod = await root.PostAsJsonAsync("api/Print/pavo-device/perform-eod", new { PosId = posId, Confirmation = "GUNSONU" });
        Assert.True(eod.IsSuccessStatusCode, await eod.Content.ReadAsStringAsync());
        // Message is matched as a substring, so extra wording around it still passes.
        Assert.Contains("Gun sonu alindi", (await eod.Content.ReadFromJsonAsync<PavoDeviceMaintenanceResponse>())!.Message);
    }

    [Fact]
    public async Task A_declined_card_fails_the_receipt_and_leaves_the_payment_pending()
    {
        var root = await server.ClientAsync();
        var serial = "PV" + Guid.NewGuid().ToString("N")[..8];
        // No pairing call is made here. The pos row alone is enough for the receipt to be
        // declined.
        var posId = await CreatePosAsync(root, "Pavo", serial);
        // The stand-in declines card amounts above its card limit (5000).
        var (orderId, paymentId) = await CreateOrderAsync("Kart", 6000m);

        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => ReceiptAsync(root, orderId, paymentId, posId));

        // The device's response code shows up in the problem detail text.
        Assert.Contains("ResponseCode=51", error.Message);
        // After a decline the payment stays pending, the sale row keeps an error in
        // Son_Hata_Mesaji, and the order stays unpaid.
        Assert.Equal(1, Convert.ToInt32(await ServerFixture.ScalarAsync("SELECT Odeme_Kontrol FROM siparis_odeme WHERE Siparis_Odeme_UUID = @p", ("@p", paymentId))));
        Assert.NotNull(await ServerFixture.ScalarAsync("SELECT ps.Son_Hata_Mesaji FROM pavo_satis ps JOIN siparis_odeme o ON o.Pavo_Satis_UUID = ps.Pavo_Satis_UUID WHERE o.Siparis_Odeme_UUID = @p", ("@p", paymentId)));
        Assert.Equal(0, Convert.ToInt32(await ServerFixture.ScalarAsync("SELECT Odendi FROM siparis WHERE Siparis_UUID = @o", ("@o", orderId))));
    }

    /// <summary>Approves one GMP3 sale (result tag 09 = 00) and sends the answer frame in two parts.</summary>
    private static async Task ApproveInTwoSegmentsAsync(TcpListener terminal)
    {
        // Accepts one connection and stops listening straight away, so any further connection
        // attempt is refused.
        using var client = await terminal.AcceptTcpClientAsync();
        terminal.Stop();
        var stream = client.GetStream();
        var request = new byte[4096];
        // A single read is treated as the whole request. Only the bytes at index 1 and 2 are used,
        // and they are echoed back in the answer.
        await stream.ReadAsync(request);
        // The last byte is the checksum slot. It starts at 0 and is filled by the loop below.
        byte[] answer = [0x02, request[1], request[2], 0, 3, 0x09, 1, 0x00, 0x03, 0];
        // XORs every byte from index 1 up to, but not including, the checksum slot into that slot.
        // Index 0 is left out.
        for (var i = 1; i < answer.Length - 1; i++) answer[^1] ^= answer[i];
        // The first four bytes go out alone, and the other six follow after a 300 ms pause. A
        // reader that takes one read as the whole frame would see a short answer.
        await stream.WriteAsync(answer.AsMemory(0, 4));
        await Task.Delay(300);
        await stream.WriteAsync(answer.AsMemory(4));
    }

    [Fact]
    public async Task The_router_picks_the_device_by_the_pos_brand()
    {
        var root = await server.ClientAsync();

        // Test receipt printer: the sale is simulated and reported completed.
        var (orderId, paymentId) = await CreateOrderAsync("Nakit", 100m);
        var test = await ReceiptAsync(root, orderId, paymentId, await CreatePosAsync(root, "FisYazici", "T1" + Guid.NewGuid().ToString("N")[..6]));
        Assert.Equal(6, test.StatusId);
        // The sale row is found by order id because this order has only one sale.
        Assert.StartsWith("TESTSIM-", (string?)await ServerFixture.ScalarAsync("SELECT Pavo_SaleNumber FROM pavo_satis WHERE Siparis_UUID = @o", ("@o", orderId)));

        // PayGo hands back the Android URI payload for the open balance.
        (orderId, paymentId) = await CreateOrderAsync("Kart", 100m);
        var payGo = await ReceiptAsync(root, orderId, paymentId, await CreatePosAsync(root, "PayGo", "PG1" + Guid.NewGuid().ToString("N")[..6]));
        // AmountCents is the open 100 balance in minor units: 100 x 100 = 10000.
        Assert.Equal(10000, payGo.PayGoAndroidUri!.AmountCents);

        // The Hugin S1 register prints the receipt and the payment is settled.
        (orderId, paymentId) = await CreateOrderAsync("Nakit", 100m);
        var hugin = await ReceiptAsync(root, orderId, paymentId, await CreatePosAsync(root, "HuginS1", "HG" + Guid.NewGuid().ToString("N")[..6], HuginPort));
        Assert.Equal(6, hugin.StatusId);
        Assert.Equal(0m, hugin.RemainingAmount);

        // An Ingenico terminal whose approval arrives in two TCP segments: the answer is read whole.
        var terminal = new TcpListener(IPAddress.Loopback, 0);
        terminal.Start();
        // Started before the receipt request and awaited after it, so the listener is already
        // accepting when the server connects, and any exception in it surfaces at the await.
        var answered = ApproveInTwoSegmentsAsync(terminal);
        (orderId, paymentId) = await CreateOrderAsync("Kart", 100m);
        var ingenico = await ReceiptAsync(root, orderId, paymentId, await CreatePosAsync(root, "Ingenico", "IN" + Guid.NewGuid().ToString("N")[..6], ((IPEndPoint)terminal.LocalEndpoint).Port));
        await answered;
        Assert.Equal(6, ingenico.StatusId);

        // Odeal ends in its own refusal.
        var odeal = await Assert.ThrowsAsync<InvalidOperationException>(async () => await ReceiptAsync(root, orderId, paymentId, await CreatePosAsync(root, "Odeal", "OD1" + Guid.NewGuid().ToString("N")[..6])));
        Assert.Contains("Odeal", odeal.Message, StringComparison.OrdinalIgnoreCase);
    }

    [Fact]
    public async Task Beko_basket_is_settled_by_the_webhook_and_a_wrong_token_is_refused()
    {
        var root = await server.ClientAsync();
        var (orderId, paymentId) = await CreateOrderAsync("Kart", 100m);
        // For BekoToken the receipt answer carries a pending basket rather than a completed sale.
        // A null basket fails at the next line.
        var basket = (await ReceiptAsync(root, orderId, paymentId, await CreatePosAsync(root, "BekoToken", "BK" + Guid.NewGuid().ToString("N")[..6]))).BekoTokenPending!;
        Assert.Equal(100m, basket.Amount);

        // A separate client carries the webhook's bearer token, so root's headers stay untouched.
        var cloud = server.CreateClient();
        var body = new { BasketID = basket.BasketId, Status = 1, PaidAmount = 100m };
        cloud.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", "yanlis");
        // The wrong token gets 401, and the basket still reads Bekliyor, so the refused call
        // changed nothing.
        Assert.Equal(HttpStatusCode.Unauthorized, (await cloud.PostAsJsonAsync("api/beko-token/webhook", body)).StatusCode);
        Assert.Equal("Bekliyor", (await root.GetFromJsonAsync<JsonElement>($"api/beko-token/basket/{basket.SepetUuid}/status")).GetProperty("Durum").GetString());

        // The same body sent with the fixture's webhook token completes the basket and marks the
        // order paid.
        cloud.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", ServerFixture.BekoWebhookToken);
        Assert.Equal(HttpStatusCode.OK, (await cloud.PostAsJsonAsync("api/beko-token/webhook", body)).StatusCode);
        Assert.Equal("Tamamlandi", (await root.GetFromJsonAsync<JsonElement>($"api/beko-token/basket/{basket.SepetUuid}/status")).GetProperty("Durum").GetString());
        Assert.Equal(1, Convert.ToInt32(await ServerFixture.ScalarAsync("SELECT Odendi FROM siparis WHERE Siparis_UUID = @o", ("@o", orderId))));
    }
}
