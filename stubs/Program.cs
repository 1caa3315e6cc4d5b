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
// The AutoUpdate manifests (AutoUpdate:ManifestUrl) are plain files of the updates folder.
app.MapGet("/updates/{file}", (string file) =>
    Path.Combine(AppContext.BaseDirectory, "updates", Path.GetFileName(file)) is var path && File.Exists(path)
        ? Results.File(path, "application/json")
        : Results.NotFound());
await app.RunAsync();
