/*
 * Runs setup as one pass: it reads the saved install state, shows SetupForm (the install screen,
 * or the manage screen when state exists), turns the chosen action into an UpdateConfigModel and
 * hands it to Execute on a worker thread behind ProgressForm. Install takes every value from the
 * form, while Update and Uninstall reload the saved state instead. Execute writes either the
 * server's appsettings.json or the client's settings file, then the state file that the next run
 * reads back; uninstall deletes those files and any folder they leave empty. Every visible text
 * goes through the shared SetupLocalizationService with a Turkish fallback.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace SetupBootstrapper;

/// <summary>
/// Kurulum programinin girisi. Kayitli kurulum durumunu bulur, SetupForm'u gosterir ve secilen
/// islemi (kurulum, guncelleme, kaldirma) ProgressForm ile calistirir. Yazilanlar: sunucunun
/// appsettings.json dosyasi, istemcinin baglanti ayarlari ve kurulum durumu. Windows servis kaydi,
/// gomulu MariaDB'nin hazirlanmasi ve program dosyalarinin kopyalanmasi bu surumde yoktur.
/// </summary>
internal static class Program
{
    /// <summary>
    /// These are the InstallMode values stored in the state file; Execute treats any value other
    /// than ClientOnlyMode as a full install and writes the server settings.
    /// </summary>
    internal const string FullMode = "full";
    internal const string ClientOnlyMode = "client_only";
    internal const string ServerSettingsFileName = "appsettings.json";
    internal const string ClientSettingsFileName = "client-settings.json";

    /// <summary>Machine-wide (ProgramData on Windows, /usr/share under Mono), beside the server's device key.</summary>
    internal static string StatePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "RenmeVia",
        "setup-state.json");

    /// <summary>
    /// WinForms dialogs need a single-threaded apartment on the main thread.
    /// </summary>
    [STAThread]
    private static int Main()
    {
        // Both calls have to run before the first window is created, which is why they come before
        // CreateForm.
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        SetupDiagnostics.Log("Kurulum programi basladi.");

        // The using declaration lasts to the end of Main, so the form is disposed only after
        // RunRequestedAction has read its results.
        using var form = CreateForm(LoadState());
        form.ShowDialog();
        // Exit code 0 means an action ran to completion; 1 covers a cancelled form, a missing
        // state for Update or Uninstall, and an action that threw.
        return RunRequestedAction(form) ? 0 : 1;
    }

    /// <summary>A saved state means an existing install: the form then shows its manage screen.</summary>
    internal static SetupForm CreateForm(UpdateConfigModel? savedState)
    {
        // With no saved state both flags are false and the host is null, which gives the install
        // screen; the second flag tells the manage screen that the recorded install was
        // client-only.
        var form = new SetupForm(
            savedState != null,
            savedState?.InstallMode == ClientOnlyMode,
            savedState?.SelfQrHost);

        // The manage screen has no host box, so its languages come from the saved cloud host.
        var savedHost = savedState?.SelfQrHost;
        if (!string.IsNullOrWhiteSpace(savedHost))
        {
            // The refresh starts only once the window is visible, so a slow or failing host does
            // not hold the window back; until it answers, Text returns the built-in fallbacks.
            form.Shown += async (_, _) => await SetupLocalizationService.Current.RefreshAsync(savedHost!);
        }

        return form;
    }

    /// <summary>
    /// Acts on what the form returned. Confirmed is checked, not DialogResult: the manage buttons
    /// close the dialog with OK even when a key, not the mouse, pressed them.
    /// </summary>
    internal static bool RunRequestedAction(SetupForm form)
    {
        // Either check alone ends the run before any file is touched.
        if (!form.Confirmed || form.RequestedAction == SetupAction.None)
        {
            SetupDiagnostics.Log($"Islem secilmedi. DialogResult={form.DialogResult}; Confirmed={form.Confirmed}; RequestedAction={form.RequestedAction}");
            return false;
        }

        // Update and Uninstall act on the recorded install rather than the form's fields, so they
        // reach the folders that were written last time; a deleted or unreadable state file makes
        // LoadState return null.
        var config = form.RequestedAction == SetupAction.Install ? BuildConfig(form) : LoadState();
        if (config == null)
        {
            SetupDiagnostics.Log($"{form.RequestedAction} icin kurulum durumu bulunamadi: {StatePath}");
            return false;
        }

        // The form's title is reused for the progress window and for the closing message box.
        return RunWithProgress(form.Text, form.RequestedAction, config, form.SelectedOverwriteMariaDb);
    }

    internal static UpdateConfigModel BuildConfig(SetupForm form)
    {
        return new UpdateConfigModel
        {
            InstallMode = form.SelectedInstallMode == SetupInstallMode.ClientOnly ? ClientOnlyMode : FullMode,
            Port = form.SelectedPort,
            ApiPort = form.SelectedApiPort,
            WebPort = form.SelectedWebPort,
            DbPassword = form.SelectedDbPassword,
            DbAdminPassword = form.SelectedDbAdminPassword,
            BackendInstallDir = form.SelectedBackendInstallDir,
            FrontendInstallDir = form.SelectedFrontendInstallDir,
            MariaDbDataDir = form.SelectedMariaDbDataDir,
            LocalApiHost = form.SelectedLocalApiHost,
            SelfQrHost = form.SelectedSelfQrHost,
            SelfQrUsername = form.SelectedSelfQrUsername,
            SelfQrPassword = form.SelectedSelfQrPassword,
            ClientServerHost = form.SelectedClientServerHost,
            ClientServerApiPort = form.SelectedClientServerApiPort,
            ClientResolveMode = form.SelectedClientResolveMode,
            ClientResolveEndpoint = form.SelectedClientResolveEndpoint,
            ClientAccessKey = form.SelectedClientAccessKey
        };
    }

    private static bool RunWithProgress(string title, SetupAction action, UpdateConfigModel config, bool overwriteMariaDb)
    {
        var localization = SetupLocalizationService.Current;
        Exception? failure = null;
        // ShowDialog below blocks until the Shown handler closes the window, so failure is settled
        // by the time it is read after this block.
        using (var progressForm = new ProgressForm(title, localization.Text("setup.progress.preparing", "Hazirlaniyor...")))
        {
            // Created on the UI thread, so the reports of the worker reach the form on that thread.
            var progress = new Progress<ProgressSnapshot>(snapshot =>
            {
                if (!progressForm.IsDisposed)
                {
                    progressForm.UpdateStatus(snapshot.Percent, snapshot.Message);
                }
            });
            progressForm.Shown += async (_, _) =>
            {
                try
                {
                    // Execute runs off the UI thread so the progress window keeps painting; an
                    // exception thrown there resurfaces at this await and is stored in failure.
                    await Task.Run(() => Execute(action, config, overwriteMariaDb, progress));
                }
                catch (Exception ex)
                {
                    failure = ex;
                }

                // The window has no close box, so it is closed here.
                progressForm.Close();
            };
            progressForm.ShowDialog();
        }

        // Files written before the failing step stay in place; the message gives the exception
        // text and the diagnostics log path.
        if (failure != null)
        {
            SetupDiagnostics.Log($"{action} basarisiz: {failure}");
            MessageBox.Show(
                failure.Message + "\n\n" + localization.Text("setup.common.log_path", "Ayrintilar:") + " " + SetupDiagnostics.LogPath,
                localization.Text("setup.common.error_title", "Hata"),
                MessageBoxButtons.OK,
                MessageBoxIcon.Error);
            return false;
        }

        SetupDiagnostics.Log($"{action} tamamlandi. Mod={config.InstallMode}");
        MessageBox.Show(
            localization.Text("setup.progress.done", "Islem tamamlandi."),
            title,
            MessageBoxButtons.OK,
            MessageBoxIcon.Information);
        return true;
    }

    /// <summary>
    /// Install and Update write the settings of the chosen mode and the state; Uninstall removes
    /// them. Runs on a worker thread.
    /// </summary>
    internal static void Execute(SetupAction action, UpdateConfigModel config, bool overwriteMariaDb, IProgress<ProgressSnapshot> progress)
    {
        var localization = SetupLocalizationService.Current;
        SetupDiagnostics.Log(
            $"{action} basliyor. Mod={config.InstallMode}; Backend={config.BackendInstallDir}; Client={config.FrontendInstallDir}; " +
            $"DurumdanYuklendi={config.RecoveredFromState}; MariaDbUzerineYaz={overwriteMariaDb}");

        // Uninstall tries both settings files whatever the recorded mode, so a client-only state
        // still removes an appsettings.json found under BackendInstallDir.
        if (action == SetupAction.Uninstall)
        {
            // Progress uses fixed steps for every action: 30 before the settings, 80 before the
            // state, 100 at the end.
            progress.Report(new ProgressSnapshot(30, localization.Text("setup.progress.removing_settings", "Ayar dosyalari siliniyor...")));
            DeleteFileAndEmptyFolder(Path.Combine(config.BackendInstallDir, ServerSettingsFileName));
            DeleteFileAndEmptyFolder(Path.Combine(config.FrontendInstallDir, ClientSettingsFileName));
            progress.Report(new ProgressSnapshot(80, localization.Text("setup.progress.removing_state", "Kurulum kaydi siliniyor...")));
            DeleteFileAndEmptyFolder(StatePath);
            progress.Report(new ProgressSnapshot(100, localization.Text("setup.progress.uninstalled", "Kaldirma tamamlandi.")));
            return;
        }

        // Only ClientOnlyMode writes the client file; every other mode writes only the server
        // file.
        if (config.InstallMode == ClientOnlyMode)
        {
            progress.Report(new ProgressSnapshot(30, localization.Text("setup.progress.client_settings", "Istemci baglanti ayarlari yaziliyor...")));
            WriteClientSettings(config);
        }
        else
        {
            progress.Report(new ProgressSnapshot(30, localization.Text("setup.progress.server_settings", "Sunucu ayarlari yaziliyor...")));
            WriteServerSettings(config);
        }

        progress.Report(new ProgressSnapshot(80, localization.Text("setup.progress.saving_state", "Kurulum kaydi yaziliyor...")));
        // The state is saved after the settings, so an exception while writing settings leaves the
        // previous state file, or none, on disk.
        SaveState(config);
        progress.Report(new ProgressSnapshot(100, localization.Text("setup.progress.completed", "Kurulum tamamlandi.")));
    }

    /// <summary>
    /// Writes the sections the server reads into appsettings.json beside its exe. Other sections of
    /// a file that is already there are kept.
    /// </summary>
    internal static void WriteServerSettings(UpdateConfigModel config)
    {
        var path = Path.Combine(config.BackendInstallDir, ServerSettingsFileName);
        // A file holding JSON null or a non-object value starts over from an empty object; text
        // that is not valid JSON makes Parse throw, which ends the action with the error box of
        // RunWithProgress.
        var root = File.Exists(path)
            ? JsonNode.Parse(File.ReadAllText(path)) as JsonObject ?? new JsonObject()
            : new JsonObject();

        var database = Section(root, "DatabaseSettings");
        // The database connection is fixed to the local machine as root, and it takes the admin
        // password, not DbPassword.
        database["Server"] = "127.0.0.1";
        database["Port"] = config.Port;
        database["User"] = "root";
        database["Password"] = config.DbAdminPassword;
        database["Database"] = "selmetra";

        var selfQr = Section(root, "SelfQrMenu");
        selfQr["Host"] = config.SelfQrHost;
        selfQr["Username"] = config.SelfQrUsername;
        selfQr["Password"] = config.SelfQrPassword;
        selfQr["LocalApiHost"] = config.LocalApiHost;
        selfQr["LocalApiPort"] = config.ApiPort;

        Section(root, "WebClient")["Url"] = $"http://0.0.0.0:{config.WebPort}";
        Section(root, "AutoUpdate")["ManifestUrl"] = config.UpdateManifestUrl;

        // A first install may name a folder that does not exist yet, and WriteAllText needs it to
        // be there.
        Directory.CreateDirectory(config.BackendInstallDir);
        File.WriteAllText(path, root.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
    }

    /// <summary>The client's connection to the main server, written into the client folder.</summary>
    internal static void WriteClientSettings(UpdateConfigModel config)
    {
        // Unlike the server file, the client file is rebuilt from these six keys alone, so any
        // other key in an older file is dropped.
        var settings = new JsonObject
        {
            ["server_host"] = config.ClientServerHost,
            ["server_api_port"] = config.ClientServerApiPort,
            ["resolve_mode"] = config.ClientResolveMode,
            ["resolve_endpoint"] = config.ClientResolveEndpoint,
            ["access_key"] = config.ClientAccessKey,
            ["selfqr_host"] = config.SelfQrHost
        };

        Directory.CreateDirectory(config.FrontendInstallDir);
        File.WriteAllText(
            Path.Combine(config.FrontendInstallDir, ClientSettingsFileName),
            settings.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
    }

    internal static void SaveState(UpdateConfigModel config)
    {
        // StatePath always has a parent folder, so the null-forgiving operator holds; the folder
        // is created on the first save.
        Directory.CreateDirectory(Path.GetDirectoryName(StatePath)!);
        // The whole config is serialized, and LoadState reads this same shape back for Update and
        // Uninstall.
        File.WriteAllText(StatePath, JsonSerializer.Serialize(config, new JsonSerializerOptions { WriteIndented = true }));
    }

    /// <summary>Null when nothing is installed or the state cannot be read.</summary>
    internal static UpdateConfigModel? LoadState()
    {
        if (!File.Exists(StatePath))
        {
            return null;
        }

        try
        {
            // Deserialize returns null for a file holding the JSON literal null; that result is
            // passed on like a missing file.
            var config = JsonSerializer.Deserialize<UpdateConfigModel>(File.ReadAllText(StatePath));
            if (config != null)
            {
                // The flag marks a config that was read from disk, and Execute prints it in its
                // start log line.
                config.RecoveredFromState = true;
            }

            return config;
        }
        catch (Exception ex)
        {
            // A broken state file is logged and treated as no install, so the form shows the
            // install screen again.
            SetupDiagnostics.Log($"Kurulum durumu okunamadi: {StatePath}; Hata={ex.Message}");
            return null;
        }
    }

    private static JsonObject Section(JsonObject root, string name)
    {
        // A missing key, or a value that is not an object such as a string, is replaced by a new
        // empty object attached to root, so the caller's writes always end up in the saved file.
        if (root[name] is not JsonObject section)
        {
            section = new JsonObject();
            root[name] = section;
        }

        return section;
    }

    private static void DeleteFileAndEmptyFolder(string path)
    {
        if (File.Exists(path))
        {
            File.Delete(path);
        }

        // Only the file's own folder is checked, and it is deleted only when nothing at all is
        // left in it; parent folders are never touched. The state folder therefore stays while any
        // other file remains in it.
        var folder = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(folder) && Directory.Exists(folder) && !Directory.EnumerateFileSystemEntries(folder).Any())
        {
            Directory.Delete(folder);
        }
    }
}
