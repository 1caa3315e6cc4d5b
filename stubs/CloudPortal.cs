// Stands in for the cloud (SelfQR) portal, its setup part, as the installer 001_SetupBootstrapper calls it:
// account registration (POST api.php?endpoint=setup_kayit_olustur), the setup resolve call
// (GET admin.php?endpoint=selmetra_sync_setup_resolve), which a licence-server stand-in always refuses, and the
// installer's language texts (GET api.php?endpoint=setup_localization). The server's calls to the same portal
// are added in CloudPortal.Sync.cs through MapSync and the Endpoints table.
using System.Text.Json;

namespace Stubs;

public static partial class CloudPortal
{
    /// <summary>Handlers by the endpoint query value of api.php and admin.php. MapSync adds its own.</summary>
    public static readonly Dictionary<string, Func<HttpContext, Task>> Endpoints = new(StringComparer.OrdinalIgnoreCase);

    public sealed record Account(string AlanAdi, string RestoranAdi, string Eposta, string KullaniciAdi, string Parola, string Doviz, string VarsayilanDil);

    /// <summary>Registered accounts, in memory. Lock the list when using it.</summary>
    public static readonly List<Account> Accounts = new();

    public sealed record UiLanguage(string DilKodu, string DilAd);

    public static readonly List<UiLanguage> Languages = new() { new("tr", "Turkce"), new("en", "English") };

    /// <summary>The portal's label texts: label key, then language code, then text.</summary>
    public static readonly Dictionary<string, Dictionary<string, string>> Labels = SeedLabels();

    static partial void MapSync(WebApplication app);

    public static void Map(WebApplication app)
    {
        Endpoints["setup_kayit_olustur"] = RegisterAsync;
        Endpoints["selmetra_sync_setup_resolve"] = ResolveSetupAsync;
        Endpoints["setup_localization"] = SetupLocalizationAsync;
        MapSync(app);

        app.Map("/api.php", DispatchAsync);
        app.Map("/admin.php", DispatchAsync);
    }

    public static Task Reply(HttpContext context, int statusCode, object body)
    {
        context.Response.StatusCode = statusCode;
        return context.Response.WriteAsJsonAsync(body);
    }

    private static Task DispatchAsync(HttpContext context)
    {
        var endpoint = context.Request.Query["endpoint"].ToString();
        return Endpoints.TryGetValue(endpoint, out var handler)
            ? handler(context)
            : Reply(context, 404, new { success = false, error = $"Bilinmeyen endpoint: {endpoint}" });
    }

    private static async Task RegisterAsync(HttpContext context)
    {
        if (!HttpMethods.IsPost(context.Request.Method))
        {
            await Reply(context, 405, new { success = false, error = "POST bekleniyor." });
            return;
        }

        JsonElement body;
        try
        {
            body = await JsonSerializer.DeserializeAsync<JsonElement>(context.Request.Body);
        }
        catch (JsonException)
        {
            await Reply(context, 400, new { success = false, error = "Gecersiz JSON." });
            return;
        }

        string Field(string name) =>
            body.ValueKind == JsonValueKind.Object && body.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
                ? value.GetString()!.Trim()
                : string.Empty;

        var account = new Account(
            Field("Alan_Adi").ToLowerInvariant(), Field("Restoran_Adi"), Field("Eposta"),
            Field("Kullanici_Adi"), Field("Parola"), Field("Doviz"), Field("Varsayilan_Dil"));
        if (new[] { account.AlanAdi, account.RestoranAdi, account.Eposta, account.KullaniciAdi, account.Parola }.Any(string.IsNullOrEmpty))
        {
            await Reply(context, 400, new { success = false, error = "Alan_Adi, Restoran_Adi, Eposta, Kullanici_Adi ve Parola zorunludur." });
            return;
        }

        string? refusal = null;
        lock (Accounts)
        {
            if (Accounts.Any(item => string.Equals(item.AlanAdi, account.AlanAdi, StringComparison.OrdinalIgnoreCase)))
            {
                refusal = "Bu alan adi zaten kayitli.";
            }
            else if (Accounts.Any(item => string.Equals(item.KullaniciAdi, account.KullaniciAdi, StringComparison.OrdinalIgnoreCase)))
            {
                refusal = "Bu kullanici adi zaten kayitli.";
            }
            else
            {
                Accounts.Add(account);
            }
        }

        if (refusal != null)
        {
            await Reply(context, 409, new { success = false, error = refusal });
            return;
        }

        await Reply(context, 200, new
        {
            success = true,
            data = new { kullanici_adi = account.KullaniciAdi, parola = account.Parola, message = "Kayit olusturuldu." }
        });
    }

    // A licence-server stand-in never resolves a setup: always 404, which the installer reads as "no resolution".
    private static Task ResolveSetupAsync(HttpContext context)
    {
        return Reply(context, 404, new { success = false, error = "Kurulum cozumlemesi bulunamadi." });
    }

    private static Task SetupLocalizationAsync(HttpContext context)
    {
        var labels = Labels
            .Where(label => label.Key.StartsWith("setup.", StringComparison.Ordinal))
            .Select(label => new
            {
                label_key = label.Key,
                ceviriler = label.Value.Select(item => new { dil_kodu = item.Key, metin = item.Value }).ToList()
            })
            .ToList();

        return Reply(context, 200, new
        {
            success = true,
            data = new
            {
                languages = Languages.Select(language => new { dil_kodu = language.DilKodu, dil_ad = language.DilAd }).ToList(),
                labels
            }
        });
    }

    // The English texts of the installer's screens; Turkish is the installer's own.
    private static Dictionary<string, Dictionary<string, string>> SeedLabels()
    {
        var english = new Dictionary<string, string>
        {
            ["setup.common.language"] = "Language:",
            ["setup.common.cancel"] = "Cancel",
            ["setup.common.show"] = "Show",
            ["setup.common.error_title"] = "Error",
            ["setup.window.title.service"] = "Adisyon Service Setup",
            ["setup.window.title.client"] = "Adisyon Client Setup",
            ["setup.install.tab.setup"] = "Install",
            ["setup.install.tab.register"] = "Sign up",
            ["setup.install.field.install_mode"] = "Install type:",
            ["setup.install.field.install_drive"] = "Install disk:",
            ["setup.install.field.db_port"] = "MariaDB port:",
            ["setup.install.field.api_port"] = "API port:",
            ["setup.install.field.web_port"] = "Web port:",
            ["setup.install.field.local_api_host"] = "Local API IP:",
            ["setup.install.field.server_host"] = "Main server IP/host:",
            ["setup.install.field.server_api_port"] = "Main server API port:",
            ["setup.install.field.db_password"] = "MariaDB root password:",
            ["setup.install.section.selfqr"] = "Web data sync settings (SelfQR)",
            ["setup.install.field.selfqr_host"] = "SelfQR host:",
            ["setup.install.field.selfqr_username"] = "Web user name:",
            ["setup.install.field.selfqr_password"] = "Web password:",
            ["setup.install.mode.full"] = "Full install (service + MariaDB + client)",
            ["setup.install.mode.client_only"] = "Client only",
            ["setup.install.mode_note.full"] = "A full install puts the service, MariaDB and the client on this computer.",
            ["setup.install.mode_note.client_only"] = "This mode installs only the Adisyon Client. Service, MariaDB and SelfQR sync are not set up.",
            ["setup.install.note.full"] = "Note: enter this computer's local IPv4 address as the local API IP so that phones on the same network can connect.",
            ["setup.install.note.client_only"] = "Note: this installs only the client and fills in the main server's IP/host and port. The licence stays on the main computer.",
            ["setup.install.action.start"] = "Install",
            ["setup.install.action.start_client"] = "Install client",
            ["setup.validation.port_in_use.title"] = "Port in use",
            ["setup.validation.port_in_use.db.suggested"] = "MariaDB port {port} is in use. The free port {suggestedPort} was written into the field.",
            ["setup.register.title"] = "Sign up",
            ["setup.register.field.selfqr_host"] = "SelfQR host:",
            ["setup.register.field.restaurant_name"] = "Restaurant name:",
            ["setup.register.field.domain"] = "Domain:",
            ["setup.register.field.email"] = "E-mail:",
            ["setup.register.field.username"] = "User name:",
            ["setup.register.field.password"] = "Password:",
            ["setup.register.field.password_again"] = "Password again:",
            ["setup.register.note"] = "Create a new SelfQR account here. On success the user name and password are copied to the install tab.",
            ["setup.register.action.submit"] = "Sign up",
            ["setup.manage.title.service"] = "Adisyon Service Management",
            ["setup.manage.title.client"] = "Adisyon Client Management",
            ["setup.manage.description.service"] = "An Adisyon installation was found on this computer. Update keeps the settings and applies the new package; Remove deletes the service, database and files.",
            ["setup.manage.description.client"] = "An Adisyon Client was found on this computer. Update keeps the connection settings and applies the new package; Remove deletes the client files and setup records.",
            ["setup.manage.action.update"] = "Update",
            ["setup.manage.action.uninstall"] = "Remove",
            ["setup.progress.steps_title"] = "Install steps",
            ["setup.progress.hint"] = "Do not close this window until the install has finished.",
            ["setup.progress.preparing"] = "Preparing...",
            ["setup.progress.server_settings"] = "Writing the server settings...",
            ["setup.progress.client_settings"] = "Writing the client connection settings...",
            ["setup.progress.saving_state"] = "Saving the setup record...",
            ["setup.progress.completed"] = "Install completed.",
            ["setup.progress.removing_settings"] = "Removing the settings files...",
            ["setup.progress.removing_state"] = "Removing the setup record...",
            ["setup.progress.uninstalled"] = "Removal completed.",
            ["setup.progress.done"] = "Done.",
            ["setup.common.log_path"] = "Details:"
        };

        return english.ToDictionary(item => item.Key, item => new Dictionary<string, string> { ["en"] = item.Value });
    }
}
