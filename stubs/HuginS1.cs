// Stands in for a Hugin S1 fiscal cash register on TCP (PcLink, HuginS1DeviceService, default port 4443): one JSON
// command per line, one JSON answer per line. Pairing needs a licence reference and answers the register's
// identity; a sale totals the lines it is sent (quantity x unit price, less the discount), refuses payments that do
// not match that total, and prints the receipt under a running receipt number.
using System.Net.Sockets;
using System.Text.Json.Nodes;

namespace Stubs;

public static class HuginS1
{
    private const string SerialNo = "HGN-S1-000417";
    private static int _receiptNo;

    public static void Start(string port) => IngenicoTerminal.Listen(port, ServeAsync);

    private static async Task ServeAsync(TcpClient client)
    {
        using (client)
        {
            var stream = client.GetStream();
            using var reader = new StreamReader(stream);
            await using var writer = new StreamWriter(stream) { AutoFlush = true };
            var line = await reader.ReadLineAsync();
            var command = line is null ? null : JsonNode.Parse(line) as JsonObject;
            await writer.WriteLineAsync(Handle(command ?? new JsonObject()).ToJsonString());
        }
    }

    private static JsonObject Handle(JsonObject command)
    {
        switch (command["Command"]?.ToString())
        {
            case "Pair":
                var licence = command["LicenseReference"]?.ToString() ?? "";
                if (licence.Length == 0)
                    return Fail("Lisans referansi gerekli.");
                return new JsonObject
                {
                    ["Success"] = true,
                    ["SerialNo"] = SerialNo,
                    ["HardwareId"] = "HW-" + licence.ToUpperInvariant(),
                    ["SoftwareId"] = command["SoftwareId"]?.ToString() ?? "",
                    ["LicenceExpirationDate"] = DateTime.Today.AddYears(1).ToString("yyyy-MM-dd"),
                    ["MerchantTaxId"] = "1234567890",
                    ["Departments"] = new JsonArray("KDV %10", "KDV %20")
                };
            case "Sale":
                var items = command["Items"] as JsonArray ?? new JsonArray();
                var total = items.Sum(item => Math.Round(item!["Quantity"]!.GetValue<decimal>() * item["UnitPrice"]!.GetValue<decimal>(), 2))
                    - (command["Discount"]?.GetValue<decimal>() ?? 0m);
                var paid = (command["Payments"] as JsonArray ?? new JsonArray()).Sum(p => p!["Amount"]!.GetValue<decimal>());
                if (items.Count == 0 || Math.Abs(total - paid) > 0.01m)
                    return Fail($"Odeme toplami ({paid:0.00}) fis toplamina ({total:0.00}) esit degil.");
                return new JsonObject { ["Success"] = true, ["ReceiptNo"] = Interlocked.Increment(ref _receiptNo) };
            default:
                return Fail("Bilinmeyen komut.");
        }
    }

    private static JsonObject Fail(string message) => new() { ["Success"] = false, ["Message"] = message };
}
