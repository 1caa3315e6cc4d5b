/*
 * These tests drive the installer from its first window through to the installed files on this
 * machine. Each one builds the form with Program.CreateForm, fills fields by their labels, presses
 * a button on the UI thread, and then lets Program.RunRequestedAction carry out the chosen action.
 * Afterwards, the tests check the JSON files and the saved state that the action left behind. The
 * Manage helper reopens the form from the saved state, so one test can chain install, update and
 * uninstall against the same machine state.
 */
using System.Text.Json.Nodes;

namespace SetupBootstrapper.Tests;

/// <summary>Each installer action (register, install, update, uninstall, language) from the program's start: SetupForm,
/// then Main's steps as Main joins them.</summary>
[Collection("machine")]
public sealed class InstallerFlowTests
{
    [Fact]
    public void Register_CopiesTheReturnedCredentialsIntoTheInstallTab()
    {
        // Eight hex digits of a fresh Guid keep the restaurant name and user name unique on each
        // run, so a repeated registration against the stub cloud does not clash.
        var id = Guid.NewGuid().ToString("N").Substring(0, 8);
        Ui.Run(ui =>
        {
            using var form = Program.CreateForm(null);
            ui.ShowDialog(form, async () =>
            {
                var register = Ui.Tab(form, 1);
                Ui.Type(register, "SelfQR Host:", Ui.CloudHost);
                Ui.Type(register, "Restoran Adi:", "Kafe " + id);
                Ui.Type(register, "E-posta:", "kasa@kafe.example");
                Ui.Type(register, "Kullanici Adi:", "kasa" + id);
                Ui.Type(register, "Sifre:", "gizli123");
                Ui.Type(register, "Sifre Tekrar:", "gizli123");
                // The domain field is filled from the restaurant name as it is typed: "Kafe
                // 1a2b3c4d" becomes "kafe-1a2b3c4d".
                Assert.Equal("kafe-" + id, Ui.Field<TextBox>(register, "Alan Adi:").Text);
                // Press returns once a message box appears or the form hides, so the asserts below
                // only run after the registration reply has been handled.
                await ui.Press(form, "Kayit Ol");

                var setup = Ui.Tab(form, 0);
                Assert.Equal(Ui.CloudHost, Ui.Field<TextBox>(setup, "SelfQR Host:").Text);
                Assert.Equal("kasa" + id, Ui.Field<TextBox>(setup, "Web Kullanici Adi:").Text);
                Assert.Equal("gizli123", Ui.Field<TextBox>(setup, "Web Sifre:").Text);
            });
            // Messages holds the texts of the message boxes the timer answered, so the last one is
            // the registration result.
            Assert.StartsWith("Kayit basariyla olusturuldu", ui.Messages.Last());
        });
    }

    [Fact]
    public void FullInstall_ThenUpdateAndUninstallFromTheManageScreen()
    {
        // The listeners are stopped before the ports are returned, so each port was free when it
        // was picked but is not reserved for the installer.
        var ports = Ui.FreePorts(3);
        Ui.Run(ui =>
        {
            using var form = Program.CreateForm(Program.LoadState());
            ui.ShowDialog(form, async () =>
            {
                var setup = Ui.Tab(form, 0);
                Ui.Type(setup, "MariaDB Port:", ports[0]);
                Ui.Type(setup, "API Port:", ports[1]);
                Ui.Type(setup, "Web Port:", ports[2]);
                Ui.Type(setup, "Lokal API IP:", "127.0.0.1");
                Ui.Type(setup, "SelfQR Host:", Ui.CloudHost);
                Ui.Type(setup, "Web Kullanici Adi:", "kasa");
                Ui.Type(setup, "Web Sifre:", "gizli123");
                await ui.Press(form, "Kurulumu Baslat");
            });
            // RunRequestedAction performs the action chosen in the dialog. The joined message
            // texts become the failure text, so a failed install shows what the installer
            // reported.
            Assert.True(Program.RunRequestedAction(form), string.Join(" | ", ui.Messages));
        });

        var state = Program.LoadState()!;
        Assert.Equal("full", state.InstallMode);
        var settingsPath = Path.Combine(state.BackendInstallDir, "appsettings.json");
        var settings = JsonNode.Parse(File.ReadAllText(settingsPath))!;
        Assert.Equal(ports[0], (int)settings["DatabaseSettings"]!["Port"]!);
        // The database password was never typed into the form, so this value comes from the
        // installer itself.
        Assert.Equal("123456sps", (string?)settings["DatabaseSettings"]!["Password"]);
        Assert.Equal(Ui.CloudHost, (string?)settings["SelfQrMenu"]!["Host"]);
        Assert.Equal("kasa", (string?)settings["SelfQrMenu"]!["Username"]);
        Assert.Equal("gizli123", (string?)settings["SelfQrMenu"]!["Password"]);
        Assert.Equal("127.0.0.1", (string?)settings["SelfQrMenu"]!["LocalApiHost"]);
        Assert.Equal(ports[1], (int)settings["SelfQrMenu"]!["LocalApiPort"]!);
        Assert.Equal($"http://0.0.0.0:{ports[2]}", (string?)settings["WebClient"]!["Url"]);
        Assert.NotNull(settings["AutoUpdate"]!["ManifestUrl"]);

        File.Delete(settingsPath);
        var update = Manage("Guncelle");
        Assert.True(update.Ran);
        // With a saved state present, the form opens as the management screen rather than the
        // install wizard.
        Assert.Equal("Adisyon Service Yonetimi", update.Title);
        Assert.Equal(ports[1], (int)JsonNode.Parse(File.ReadAllText(settingsPath))!["SelfQrMenu"]!["LocalApiPort"]!);
        Assert.Contains("\"RecoveredFromState\": true", File.ReadAllText(Program.StatePath));

        Assert.True(Manage("Kaldir").Ran);
        Assert.False(File.Exists(settingsPath));
        Assert.Null(Program.LoadState());
    }

    [Fact]
    public void ClientOnlyInstall_WritesTheClientConnection()
    {
        Ui.Run(ui =>
        {
            using var form = Program.CreateForm(Program.LoadState());
            ui.ShowDialog(form, async () =>
            {
                var setup = Ui.Tab(form, 0);
                // Index 1 switches the form to a client-only install, which asks for the main
                // server's address instead of local ports.
                Ui.Field<ComboBox>(setup, "Kurulum Tipi:").SelectedIndex = 1;
                Ui.Type(setup, "Ana Sunucu IP/Host:", "127.0.0.1");
                Ui.Type(setup, "Ana Sunucu API Port:", 5050);
                await ui.Press(form, "Client Kurulumunu Baslat");
            });
            Assert.True(Program.RunRequestedAction(form), string.Join(" | ", ui.Messages));
        });

        var state = Program.LoadState()!;
        Assert.Equal("client_only", state.InstallMode);
        var clientPath = Path.Combine(state.FrontendInstallDir, "client-settings.json");
        var client = JsonNode.Parse(File.ReadAllText(clientPath))!;
        Assert.Equal("127.0.0.1", (string?)client["server_host"]);
        Assert.Equal(5050, (int)client["server_api_port"]!);
        Assert.Equal(string.Empty, (string?)client["resolve_mode"]);
        // A client-only install writes only the client connection file and no backend settings.
        Assert.False(File.Exists(Path.Combine(state.BackendInstallDir, "appsettings.json")));

        var uninstall = Manage("Kaldir");
        Assert.True(uninstall.Ran);
        // For a client-only install, the management title differs from the full install's title.
        Assert.Equal("Adisyon Client Yonetimi", uninstall.Title);
        Assert.False(File.Exists(clientPath));
        Assert.Null(Program.LoadState());
    }

    [Fact]
    public void ChangeLanguage_LoadsTheHostTextsIntoTheOpenForm()
    {
        var localization = SetupLocalizationService.Current;
        Ui.Run(ui =>
        {
            var changedOn = new List<int>();
            // Records the managed thread of each Changed event, so the test can later check where
            // the language change was raised.
            EventHandler record = (_, _) => changedOn.Add(Thread.CurrentThread.ManagedThreadId);
            localization.Changed += record;
            try
            {
                using var form = Program.CreateForm(null);
                ui.ShowDialog(form, async () =>
                {
                    var host = Ui.Field<TextBox>(Ui.Tab(form, 0), "SelfQR Host:");
                    host.Text = Ui.CloudHost;
                    // Setting Text directly gives the box no focus, so OnLeave is called to run
                    // whatever leaving the host field triggers.
                    Ui.Invoke(host, "OnLeave", EventArgs.Empty);
                    var languages = Ui.Find<ComboBox>(form, combo => combo.Items.OfType<SetupLocalizationService.SetupLanguage>().Any());
                    // Waits until the language list holds more than one entry before one is picked
                    // from it.
                    await Ui.Until(() => languages.Items.Count > 1);

                    languages.SelectedIndex = languages.Items.Cast<SetupLocalizationService.SetupLanguage>().ToList().FindIndex(item => item.Code == "en");
                    // WinForms raises SelectionChangeCommitted only for user choices, so it is
                    // invoked by hand after SelectedIndex is set.
                    Ui.Invoke(languages, "OnSelectionChangeCommitted", EventArgs.Empty);
                    await Ui.Until(() => localization.SelectedLanguageCode == "en");

                    Assert.Equal("Sign up", Ui.Tab(form, 1).Text);
                    Assert.Equal("Cancel", ((Button)form.CancelButton).Text);
                });
                Assert.NotEmpty(changedOn);
                // The handler runs inside Ui.Run on the UI thread, so every Changed event must
                // have come on that same thread.
                Assert.All(changedOn, id => Assert.Equal(Thread.CurrentThread.ManagedThreadId, id));
                Assert.Equal(
                    "MariaDB port 3313 is in use. The free port 3314 was written into the field.",
                    localization.Format("setup.validation.port_in_use.db.suggested", "-", new Dictionary<string, string> { ["port"] = "3313", ["suggestedPort"] = "3314" }));
            }
            finally
            {
                // The localization service is shared, so the handler is removed and Turkish
                // restored; otherwise later tests would see English texts and a stale handler.
                localization.Changed -= record;
                localization.SetLanguage("tr");
            }
        });
    }

    /// <summary>
    /// Opens the form from the saved state, presses the button (with a mouse-down first unless
    /// mouse is false), and returns the RunRequestedAction result, the window title and the message
    /// texts.
    /// </summary>
    internal static (bool Ran, string Title, List<string> Messages) Manage(string button, bool mouse = true)
    {
        (bool, string, List<string>) result = default;
        Ui.Run(ui =>
        {
            using var form = Program.CreateForm(Program.LoadState());
            ui.ShowDialog(form, () => ui.Press(form, button, mouse));
            // The title is read after the dialog closes but before RunRequestedAction runs the
            // action.
            var title = form.Text;
            result = (Program.RunRequestedAction(form), title, ui.Messages);
        });
        return result;
    }
}
