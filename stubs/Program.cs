// Stand-ins for the outside hosts that the installer and the server call (README, "Stand-ins").
// Every host listens on loopback only; its port comes from an environment variable.
using Stubs;

var cloudPort = Environment.GetEnvironmentVariable("STUB_CLOUD_PORT") ?? "18080";

var builder = WebApplication.CreateBuilder(args);
builder.Logging.SetMinimumLevel(LogLevel.Warning);
var app = builder.Build();
app.Urls.Add($"http://127.0.0.1:{cloudPort}");
CloudPortal.Map(app);
await Getir.StartAsync();
await TrendyolGo.StartAsync();
await Yemeksepeti.StartAsync();
await UberEats.StartAsync();
ReceiptPrinter.Start(app);
// The AutoUpdate manifests (AutoUpdate:ManifestUrl) are plain files of the updates folder.
app.MapGet("/updates/{file}", (string file) =>
    Path.Combine(AppContext.BaseDirectory, "updates", Path.GetFileName(file)) is var path && File.Exists(path)
        ? Results.File(path, "application/json")
        : Results.NotFound());
await PavoDevice.StartAsync(Environment.GetEnvironmentVariable("STUB_PAVO_PORT") ?? "18443");
IngenicoTerminal.Start(Environment.GetEnvironmentVariable("STUB_INGENICO_PORT") ?? "18450");
HuginS1.Start(Environment.GetEnvironmentVariable("STUB_HUGIN_PORT") ?? "18451");
EltradeA3.Start(Environment.GetEnvironmentVariable("STUB_ELTRADE_LINK") ?? "/tmp/renmevia-eltrade-a3");
await BekoTokenCloud.StartAsync(Environment.GetEnvironmentVariable("STUB_BEKO_PORT") ?? "18452");
await app.RunAsync();
