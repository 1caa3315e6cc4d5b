/*
 * Prepares startup state in two ways. EnsureDefaultAppSettingsFile writes an appsettings.json with
 * default sections next to the executable when none exists.
 * EnsureDatabaseDependentMaintenanceAsync runs a fixed sequence of database steps: it mirrors the
 * configured web user to a local root account, ensures the schema of each feature area, then seeds
 * localization data and removes legacy virtual-table data. Every step goes through
 * ExecuteBestEffortAsync, so a failing step is logged and the next one still runs.
 */
using System.IO;
using System.Text.Json;
using MySqlConnector;
using RenmeVia.Data;
using RenmeVia.Services;

internal partial class Program
{
    internal static void EnsureDefaultAppSettingsFile()
    {
        var settingsPath = Path.Combine(AppContext.BaseDirectory, "appsettings.json");
        // An existing file is never rewritten or merged, so edits survive restarts and sections
        // absent from it are not added later.
        if (File.Exists(settingsPath)) return;

        // Nested dictionaries become nested JSON objects, one per configuration section. Main
        // binds most of them to options types, reads SelfQrMenu:LocalApiPort for the API port and
        // SelfQrMenu:Host for the allowed origins. Numbers and booleans are boxed as object but
        // still serialize as JSON numbers and booleans, so they bind as such.
        var settings = new Dictionary<string, object?>
        {
            ["Logging"] = new Dictionary<string, object?>
            {
                ["LogLevel"] = new Dictionary<string, string?>
                {
                    ["Default"] = "Information",
                    ["Microsoft.AspNetCore"] = "Warning"
                }
            },
            ["DatabaseSettings"] = new Dictionary<string, object?>
            {
                ["Server"] = "127.0.0.1",
                ["Port"] = 3313,
                ["User"] = "root",
                ["Password"] = string.Empty,
                ["Database"] = "selmetra"
            },
            ["SelfQrMenu"] = new Dictionary<string, object?>
            {
                ["Host"] = "https://cloud-portal.example",
                ["Username"] = string.Empty,
                ["Password"] = string.Empty,
                ["ExportEndpoint"] = "admin.php?endpoint=selmetra_sync_export",
                ["PushEndpoint"] = "admin.php?endpoint=selmetra_sync_push",
                ["LocalApiScheme"] = "https",
                ["LocalApiHost"] = string.Empty,
                ["LocalApiPort"] = 5000,
                ["LocalApiBase"] = string.Empty,
                ["EnablePull"] = true,
                ["EnablePush"] = true,
                ["PullIntervalMinutes"] = 60,
                ["PushIntervalMinutes"] = 2,
                ["RequestTimeoutSeconds"] = 25
            },
            ["AutoUpdate"] = new Dictionary<string, object?>
            {
                ["Enabled"] = true,
                ["ManifestUrl"] = string.Empty,
                ["AndroidManifestUrl"] = string.Empty,
                ["RequestTimeoutSeconds"] = 8
            },
            ["Pavo"] = new Dictionary<string, object?>
            {
                ["Fingerprint"] = "00000000-0000-0000-0000-000000000000",
                ["RefererApp"] = "Brareto",
                ["RefererAppVersion"] = "1.0.0.1",
                ["RequestTimeoutSeconds"] = 180,
                ["IgnoreCertificateErrors"] = true,
                ["DefaultReceiptWidth"] = "58mm"
            },
            ["PayGo"] = new Dictionary<string, object?>
            {
                ["DefaultIntegrationMode"] = "AndroidUri",
                ["RequestTimeoutSeconds"] = 180
            },
            ["Ingenico"] = new Dictionary<string, object?>
            {
                ["DefaultIntegrationMode"] = "Gmp3Tcp",
                ["RequestTimeoutSeconds"] = 120
            },
            ["Yemeksepeti"] = new Dictionary<string, object?>
            {
                ["Enabled"] = false,
                ["ApiBaseUrl"] = "https://yemeksepeti.partner.deliveryhero.io",
                ["TokenEndpoint"] = "/v2/oauth/token",
                ["ClientId"] = string.Empty,
                ["ClientSecret"] = string.Empty,
                ["ChainId"] = string.Empty,
                ["WebhookAuthorizationToken"] = string.Empty,
                ["ProcessIntervalSeconds"] = 5,
                ["ProcessBatchSize"] = 10,
                ["RequestTimeoutSeconds"] = 25
            },
            ["TrendyolGo"] = new Dictionary<string, object?>
            {
                ["Enabled"] = false,
                ["PullMealOrdersEnabled"] = true,
                ["ApiBaseUrl"] = "https://api.tgoapis.com/integrator/",
                ["SupplierId"] = string.Empty,
                ["StoreId"] = string.Empty,
                ["ApiKey"] = string.Empty,
                ["ApiSecretKey"] = string.Empty,
                ["AuthorizationHeader"] = string.Empty,
                ["BasicAuthUsername"] = string.Empty,
                ["BasicAuthPassword"] = string.Empty,
                ["IntegratorName"] = "SelfIntegration",
                ["ExecutorUser"] = string.Empty,
                ["PollIntervalSeconds"] = 20,
                ["PageSize"] = 20,
                ["LookbackMinutes"] = 30,
                ["CursorOverlapSeconds"] = 120,
                ["RequestTimeoutSeconds"] = 25
            },
            ["Getir"] = new Dictionary<string, object?>
            {
                ["Enabled"] = false,
                ["PullOrdersEnabled"] = true,
                ["ApiBaseUrl"] = "https://food-external-api-gateway.getirapi.com",
                ["AppSecretKey"] = string.Empty,
                ["RestaurantSecretKey"] = string.Empty,
                ["PollIntervalSeconds"] = 15,
                ["RequestTimeoutSeconds"] = 25
            }
        };

        // For a full path this is the base directory, and creating an existing directory does
        // nothing.
        var directory = Path.GetDirectoryName(settingsPath);
        if (!string.IsNullOrWhiteSpace(directory)) Directory.CreateDirectory(directory);
        // Indented output keeps the generated file readable for hand editing.
        File.WriteAllText(settingsPath, JsonSerializer.Serialize(settings, new JsonSerializerOptions { WriteIndented = true }));
    }

    /// <summary>
    /// Runs after startup on a thread-pool task, one awaited step at a time in the order listed.
    /// For error handling the steps are independent: an exception in one, for example an
    /// unreachable database, is logged and the sequence moves on, so every later step is still
    /// attempted.
    /// </summary>
    internal static async Task EnsureDatabaseDependentMaintenanceAsync(WebApplication app)
    {
        // Runs first. It returns without touching the database when the SelfQrMenu username or
        // password is blank. Otherwise it adds the IsRoot column if needed and upserts the root
        // row.
        await ExecuteBestEffortAsync(app, "Web kullanicisindan yerel root kullanici aynalama", () => MirrorWebUserToLocalRootAsync(app.Services, app.Configuration));
        await ExecuteBestEffortAsync(app, "Beko Token tablolari", () => app.Services.GetRequiredService<BekoTokenDeviceService>().EnsureTablesAsync());
        // The static schema methods are passed as method groups, which match Func<Task> directly.
        await ExecuteBestEffortAsync(app, "Siparis silme tombstone schema", DatabaseHelper.EnsureOrderTombstoneSchemaAsync);
        await ExecuteBestEffortAsync(app, "Print schema", DatabaseHelper.EnsurePrintSchemaAsync);
        await ExecuteBestEffortAsync(app, "Yetkilendirme schema", DatabaseHelper.EnsureAuthorizationSchemaAsync);
        await ExecuteBestEffortAsync(app, "SelfQR session schema", DatabaseHelper.EnsureSelfQrSessionSchemaAsync);
        await ExecuteBestEffortAsync(app, "Localization schema", DatabaseHelper.EnsureLocalizationSchemaAsync);
        await ExecuteBestEffortAsync(app, "Yemeksepeti schema", DatabaseHelper.EnsureYemeksepetiSchemaAsync);
        await ExecuteBestEffortAsync(app, "Trendyol GO schema", DatabaseHelper.EnsureTrendyolGoSchemaAsync);
        await ExecuteBestEffortAsync(app, "Getir schema", DatabaseHelper.EnsureGetirSchemaAsync);
        await ExecuteBestEffortAsync(app, "Lisans runtime schema", DatabaseHelper.EnsureLicenseRuntimeSchemaAsync);
        await ExecuteBestEffortAsync(app, "Kiosk schema", DatabaseHelper.EnsureKioskSchemaAsync);
        // The last step resolves its services from a fresh scope that is disposed when the lambda
        // ends. It passes ApplicationStopping so the legacy cleanup can observe host shutdown.
        await ExecuteBestEffortAsync(app, "Yerel dil ve eski Loca temizligi", async () =>
        {
            using var scope = app.Services.CreateScope();
            await scope.ServiceProvider.GetRequiredService<LocalizationService>().EnsureSeedDataAsync();
            var virtualTables = scope.ServiceProvider.GetRequiredService<VirtualHoldingTableService>();
            await virtualTables.RemoveLegacyDataAsync(app.Lifetime.ApplicationStopping);
        });
    }

    /// <summary>
    /// Catches every exception type, cancellation included, and logs it as a warning tagged with
    /// the description. Nothing is rethrown, so the caller never sees the failure.
    /// </summary>
    private static async Task ExecuteBestEffortAsync(WebApplication app, string description, Func<Task> action)
    {
        try { await action(); }
        catch (Exception ex) { app.Logger.LogWarning(ex, "Servis baslangic bakimi atlandi: {Description}", description); }
    }
}
