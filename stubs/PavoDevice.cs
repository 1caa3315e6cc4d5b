// Stands in for a Pavo payment/fiscal device: its HTTPS JSON interface (POST /{Method}) on loopback with a
// self-signed certificate (the server accepts it when Pavo:IgnoreCertificateErrors is set). It keeps each device's
// sales in memory, checks the transaction sequence of every request (a lower number than the device expects is refused
// with the number it expects), totals the sale lines and payments it is sent, and declines card payments above
// its card limit (STUB_PAVO_CARD_LIMIT, default 5000) with bank response code 51.
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json.Nodes;

namespace Stubs;

public static class PavoDevice
{
    private sealed class Sale
    {
        public int Id;
        public string Serial = "";
        public string OrderNo = "";
        public string SaleNumber = "";
        public string SaleUid = Guid.NewGuid().ToString();
        public int StatusId;
        public decimal GrossPrice;
        public JsonArray AddedPayments = new();
        public bool InEod;
    }

    private static readonly object Gate = new();
    private static readonly Dictionary<string, int> ExpectedSequence = new(StringComparer.OrdinalIgnoreCase);
    private static readonly List<Sale> Sales = new();
    private static decimal CardLimit => decimal.TryParse(Environment.GetEnvironmentVariable("STUB_PAVO_CARD_LIMIT"), out var limit) ? limit : 5000m;

    public static async Task StartAsync(string port)
    {
        var builder = WebApplication.CreateBuilder();
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        var certificate = CreateCertificate();
        builder.WebHost.ConfigureKestrel(kestrel =>
            kestrel.Listen(IPAddress.Loopback, int.Parse(port), listen => listen.UseHttps(certificate)));
        var app = builder.Build();
        app.MapPost("/{method}", async (string method, HttpContext context) =>
        {
            var request = await JsonNode.ParseAsync(context.Request.Body) as JsonObject ?? new JsonObject();
            lock (Gate)
                return Results.Json(Handle(method, request));
        });
        await app.StartAsync();
    }

    private static X509Certificate2 CreateCertificate()
    {
        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=127.0.0.1", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        using var certificate = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1));
        return X509CertificateLoader.LoadPkcs12(certificate.Export(X509ContentType.Pfx), null);
    }

    private static JsonObject Handle(string method, JsonObject request)
    {
        var handle = request["TransactionHandle"] as JsonObject;
        var serial = handle?["SerialNumber"]?.ToString() ?? "";
        var sequence = handle?["TransactionSequence"]?.GetValue<int>() ?? 0;
        var expected = ExpectedSequence.GetValueOrDefault(serial, 1);
        if (sequence < expected)
            return Error(1001, "Islem sira numarasi hatali.", expected);
        ExpectedSequence[serial] = sequence + 1;

        var sale = request["Sale"] as JsonObject;
        var sales = Sales.Where(s => s.Serial == serial).ToList();
        switch (method)
        {
            case "Pairing":
                return Ok(sequence, null, "Eslestirme tamamlandi.");
            case "GetDeviceInfo":
                return Ok(sequence, new JsonObject
                {
                    ["serialNumber"] = serial,
                    ["fingerPrint"] = "FP-" + serial,
                    ["networkStatus"] = true,
                    ["listTerminals"] = new JsonArray(new JsonObject { ["terminalId"] = serial + "-1" })
                });
            case "GetPaymentMediators":
                return Ok(sequence, new JsonObject
                {
                    ["PaymentMediators"] = new JsonArray(
                        new JsonObject { ["Id"] = 1, ["Name"] = "Nakit", ["PaymentTypeId"] = 1 },
                        new JsonObject { ["Id"] = 2, ["Name"] = "BKM TechPos Aktif", ["PaymentTypeId"] = 2, ["IsExternal"] = false, ["IsOffline"] = false })
                });
            case "CompleteSale":
                return CompleteSale(serial, sales, sale ?? new JsonObject(), sequence);
            case "GetSaleResult":
            case "GetCancellationResult":
            case "CompletedSale":
            case "CheckPendingSale":
                return Find(sales, sale) is { } found ? Ok(sequence, ToData(found)) : Error(404, "Satis bulunamadi.", null);
            case "LastProcessedSale":
                return sales.Count == 0 ? Ok(sequence, null, "Islenmis satis yok.") : Ok(sequence, ToData(sales[^1]));
            case "InitiateCancellation":
            case "AbandonSuspendedSale":
                if (Find(sales, sale) is not { } target)
                    return Error(404, "Satis bulunamadi.", null);
                target.StatusId = method == "InitiateCancellation" ? 11 : 7;
                return Ok(sequence, ToData(target));
            case "UpdateTerminalData":
                return Ok(sequence, null, "Terminal verileri guncellendi.");
            case "PerformBatchEod":
                var open = sales.Where(s => !s.InEod && s.StatusId == 6).ToList();
                open.ForEach(s => s.InEod = true);
                return Ok(sequence, new JsonObject { ["gunSonu"] = $"Gun sonu alindi: {open.Count} satis, toplam {open.Sum(s => s.GrossPrice):0.00} TL" });
            default:
                return Error(9, "Hatali model: " + method, null);
        }
    }

    private static JsonObject CompleteSale(string serial, List<Sale> sales, JsonObject sale, int sequence)
    {
        var orderNo = sale["OrderNo"]?.ToString() ?? "";
        if (sales.Any(s => s.OrderNo == orderNo))
            return Error(129, "repeatedOrderNo: order no ayni olan satis var.", null);

        var gross = sale["GrossPrice"]?.GetValue<decimal>() ?? 0m;
        var itemsTotal = (sale["AddedSaleItems"] as JsonArray ?? new JsonArray()).Sum(item => item?["TotalPriceAmount"]?.GetValue<decimal>() ?? 0m);
        var payments = (sale["PaymentInformations"] as JsonArray ?? new JsonArray()).OfType<JsonObject>().ToList();
        var paymentsTotal = payments.Sum(p => p["Amount"]?.GetValue<decimal>() ?? 0m);
        if (itemsTotal != gross || paymentsTotal != gross)
            return Error(40, $"Tutar tutarsiz: kalemler {itemsTotal:0.00}, odemeler {paymentsTotal:0.00}, satis {gross:0.00}.", null);

        var added = new JsonArray();
        var paid = 0m;
        foreach (var payment in payments)
        {
            var mediator = payment["Mediator"]?.GetValue<int>() ?? 0;
            var amount = payment["Amount"]?.GetValue<decimal>() ?? 0m;
            var entry = new JsonObject { ["PaymentMediatorId"] = mediator, ["PaymentTypeId"] = mediator == 1 ? 1 : 2, ["PaymentAmount"] = amount };
            if (mediator != 1)
            {
                var declined = amount > CardLimit;
                entry["StatusId"] = declined ? 3 : 2;
                entry["OnlinePayment"] = declined
                    ? new JsonObject { ["ResponseCode"] = "51", ["ResponseDescription"] = "Yetersiz bakiye" }
                    : new JsonObject { ["ResponseCode"] = "00", ["ResponseDescription"] = "Onaylandi" };
                if (!declined) paid += amount;
            }
            else
            {
                entry["StatusId"] = 2;
                paid += amount;
            }
            added.Add(entry);
        }

        var created = new Sale
        {
            Id = Sales.Count + 1,
            Serial = serial,
            OrderNo = orderNo,
            SaleNumber = "S" + (Sales.Count + 1).ToString("D6"),
            GrossPrice = gross,
            // A declined card abandons the sale; otherwise the document is completed.
            StatusId = paid == gross ? 6 : 7,
            AddedPayments = added
        };
        Sales.Add(created);
        return Ok(sequence, ToData(created));
    }

    private static Sale? Find(List<Sale> sales, JsonObject? sale)
    {
        var orderNo = sale?["OrderNo"]?.ToString();
        var saleNumber = sale?["SaleNumber"]?.ToString();
        var id = sale?["Id"]?.GetValue<int>();
        return sales.LastOrDefault(s =>
            (orderNo is not null && s.OrderNo == orderNo) || (saleNumber is not null && s.SaleNumber == saleNumber) || (id is not null && s.Id == id));
    }

    private static JsonObject ToData(Sale sale) => new()
    {
        ["Id"] = sale.Id,
        ["OrderNo"] = sale.OrderNo,
        ["SaleNumber"] = sale.SaleNumber,
        ["SaleUid"] = sale.SaleUid,
        ["StatusId"] = sale.StatusId,
        ["TypeId"] = 1,
        ["IsOffline"] = false,
        ["IsInFlightSale"] = false,
        ["CancelRequested"] = sale.StatusId == 11,
        ["IsSuspendedSale"] = sale.StatusId == 2,
        ["GrossPrice"] = sale.GrossPrice,
        ["TotalPrice"] = sale.GrossPrice,
        ["RemainingPaymentAmount"] = sale.GrossPrice - sale.AddedPayments.Sum(p => (int?)p?["StatusId"] == 2 ? p!["PaymentAmount"]!.GetValue<decimal>() : 0m),
        ["AddedPayments"] = sale.AddedPayments.DeepClone()
    };

    private static JsonObject Ok(int sequence, JsonObject? data, string message = "") => new()
    {
        ["HasError"] = false,
        ["Message"] = message,
        ["TransactionHandle"] = new JsonObject { ["TransactionSequence"] = sequence },
        ["Data"] = data
    };

    private static JsonObject Error(int code, string message, int? expectedSequence) => new()
    {
        ["HasError"] = true,
        ["ErrorCode"] = code,
        ["Message"] = message,
        ["TransactionHandle"] = expectedSequence is null ? null : new JsonObject { ["TransactionSequence"] = expectedSequence }
    };
}
