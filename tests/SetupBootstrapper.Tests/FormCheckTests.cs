/*
 * Drives the setup form on a UI thread through the Ui helper, which fills fields by label and
 * presses buttons by caption. The tests check that bad input is stopped with a message before any
 * install, registration or cloud call happens. All of them sit in the "machine" collection and run
 * one at a time; the manage-screen test writes and deletes the saved state file itself.
 */
using System.Net;
using System.Net.Sockets;

namespace SetupBootstrapper.Tests;

/// <summary>The form's input checks that stop an action before it runs.</summary>
[Collection("machine")]
public sealed class FormCheckTests
{
    [Fact]
    public void InstallTab_RefusesClashingOrBusyPorts_WithAFreeSuggestion_AndNeedsTheCloudLogin()
    {
        // Port 0 lets the OS pick a free port, and the running listener keeps it occupied so the
        // form sees it as busy.
        var busy = new TcpListener(IPAddress.Loopback, 0);
        busy.Start();
        var busyPort = ((IPEndPoint)busy.LocalEndpoint).Port;
        // Three further free ports, for the database, API and web fields.
        var ports = Ui.FreePorts(3);
        try
        {
            Ui.Run(ui =>
            {
                using var form = Program.CreateForm(null);
                ui.ShowDialog(form, async () =>
                {
                    var setup = Ui.Tab(form, 0);
                    var db = Ui.Field<TextBox>(setup, "MariaDB Port:");
                    var api = Ui.Field<TextBox>(setup, "API Port:");
                    Ui.Type(setup, "Web Port:", ports[2]);
                    Ui.Type(setup, "Lokal API IP:", "127.0.0.1");

                    // API port 8080 is refused as reserved for the hosted web client, and the form
                    // puts a different port in the field.
                    db.Text = ports[0].ToString();
                    api.Text = "8080";
                    await ui.Press(form, "Kurulumu Baslat");
                    Assert.StartsWith("8080 portu host edilen web client icin ayrilmistir", ui.Messages.Last());
                    Assert.NotEqual("8080", api.Text);

                    // Giving the database and the API the same port is refused, and the API field
                    // is changed.
                    api.Text = db.Text;
                    await ui.Press(form, "Kurulumu Baslat");
                    Assert.StartsWith("MariaDB ve API ayni portu kullanamaz", ui.Messages.Last());
                    Assert.NotEqual(db.Text, api.Text);

                    // A busy database port is refused; the form writes a free suggested port above
                    // it into the field and names that port in the message.
                    db.Text = busyPort.ToString();
                    api.Text = ports[1].ToString();
                    await ui.Press(form, "Kurulumu Baslat");
                    Assert.StartsWith($"MariaDB portu {busyPort} su anda kullanimda. Onerilen bos port {db.Text} ", ui.Messages.Last());
                    Assert.True(int.Parse(db.Text) > busyPort);

                    // The ports are all valid now, so the next check to fail is the missing cloud
                    // login.
                    await ui.Press(form, "Kurulumu Baslat");
                    Assert.Equal("Lutfen kayit olun ya da kullanici adi ve sifrenizi girin.", ui.Messages.Last());

                    // Index 1 selects the client install, whose server host must be a valid IP or
                    // host name.
                    Ui.Field<ComboBox>(setup, "Kurulum Tipi:").SelectedIndex = 1;
                    Ui.Type(setup, "Ana Sunucu IP/Host:", "ana sunucu!");
                    await ui.Press(form, "Client Kurulumunu Baslat");
                    Assert.Equal("Baglanilacak ana sunucu icin gecerli bir IP veya host girin.", ui.Messages.Last());
                });
                // The form was never confirmed, so none of the presses started an install.
                Assert.False(form.Confirmed);
            });
        }
        finally
        {
            busy.Stop();
        }
    }

    [Fact]
    public void RegisterTab_RejectsBadInputBeforeCallingTheCloud()
    {
        // Each case starts from a fully valid form and spoils a single field, so the message shown
        // comes from that field's check alone.
        var cases = new (string Field, string Value, string Message)[]
        {
            ("SelfQR Host:", " ", "Kayit icin gecerli bir SelfQR host girin."),
            ("Restoran Adi:", "", "Kayit olmak icin tum alanlari doldurun."),
            ("Alan Adi:", "-kafe", "Alan adi sadece kucuk harf, rakam ve tire icerebilir."),
            ("E-posta:", "kafe.example", "Gecerli bir e-posta adresi girin."),
            ("Kullanici Adi:", "kafe kasa", "Kullanici adi sadece harf, rakam, nokta ve @ karakterlerini icerebilir."),
            ("Sifre:", "12345", "Sifre en az 6 karakter olmalidir."),
            ("Sifre Tekrar:", "1234567", "Sifreler birbiriyle uyusmuyor.")
        };
        Ui.Run(ui =>
        {
            using var form = Program.CreateForm(null);
            ui.ShowDialog(form, async () =>
            {
                var register = Ui.Tab(form, 1);
                foreach (var (field, value, message) in cases)
                {
                    Ui.Type(register, "SelfQR Host:", Ui.CloudHost);
                    Ui.Type(register, "Restoran Adi:", "Kafe");
                    Ui.Type(register, "Alan Adi:", "kafe");
                    Ui.Type(register, "E-posta:", "kasa@kafe.example");
                    Ui.Type(register, "Kullanici Adi:", "kasa");
                    Ui.Type(register, "Sifre:", "123456");
                    Ui.Type(register, "Sifre Tekrar:", "123456");
                    Ui.Type(register, field, value);
                    await ui.Press(form, "Kayit Ol");
                    Assert.StartsWith(message, ui.Messages.Last());
                }
            });
            // Exactly one message per case shows that no further dialog, such as a cloud error,
            // appeared.
            Assert.Equal(cases.Length, ui.Messages.Count);
        });
    }

    [Fact]
    public void ManageScreen_KeyboardPress_DoesNothing_AndAFailure_ShowsTheLogPath()
    {
        // A unique temporary folder serves as both install directories.
        var backend = Path.Combine(Path.GetTempPath(), "renmevia-test-" + Guid.NewGuid().ToString("N"));
        Program.SaveState(new UpdateConfigModel { BackendInstallDir = backend, FrontendInstallDir = backend });
        try
        {
            // Pressed by keyboard (mouse: false), uninstall does not run: the saved state remains
            // and no folder is created.
            Assert.False(InstallerFlowTests.Manage("Kaldir", mouse: false).Ran);
            Assert.NotNull(Program.LoadState());
            Assert.False(Directory.Exists(backend));

            // A folder where appsettings.json goes, so writing it fails.
            Directory.CreateDirectory(Path.Combine(backend, "appsettings.json"));
            // Writing appsettings.json fails on the folder, and the message shown names the setup
            // log path.
            var update = InstallerFlowTests.Manage("Guncelle");
            Assert.False(update.Ran);
            Assert.Contains(SetupDiagnostics.LogPath, update.Messages.Last());
        }
        finally
        {
            // Removes the state file and folder even when an assertion fails.
            File.Delete(Program.StatePath);
            Directory.Delete(backend, true);
        }
    }

    [Fact]
    public async Task Localization_WithoutAnAnsweringHost_KeepsTheBuiltInTurkishTexts()
    {
        var localization = new SetupLocalizationService();
        // None of these hosts answers: the first is empty, the second is not a valid host, and the
        // third is an unused local port. After forced refreshes, only the built-in Turkish texts
        // remain.
        foreach (var host in new[] { "", "bad host!", "http://127.0.0.1:" + Ui.FreePorts(1)[0] })
        {
            await localization.RefreshAsync(host, force: true);
        }

        Assert.Equal("tr", Assert.Single(localization.Languages).Code);
        Assert.Equal("Iptal", localization.Text("setup.common.cancel", "Iptal"));
    }
}
