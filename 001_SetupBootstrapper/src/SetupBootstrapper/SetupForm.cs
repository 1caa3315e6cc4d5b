/*
 * Runs the setup window, which either collects settings for a new install or, when an existing
 * install is detected, offers update or uninstall. The caller reads the result through the
 * Selected properties, RequestedAction and Confirmed once the form closes. On a fresh machine the
 * user picks full or client-only mode, a drive, ports, a local host and remote sync credentials.
 * The install click can ask the sync host how this machine may be installed; the answer may switch
 * the install to client-only and supply a server address and client key. Ports are checked for
 * range, mutual clashes and live TCP listeners, and a free alternative is written back into the
 * box. A second tab registers a remote account, and a shared localization service re-applies every
 * label whenever its Changed event fires.
 */
using System.Net;
using System.Net.Mail;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SetupBootstrapper;

/// <summary>
/// Kurulum yönetim penceresi.
/// Mevcut kurulum tespit edildiğinde Güncelle / Kaldır seçeneği sunar.
/// Temiz makinede kurulum formu gösterir; yerel IP ve lokal API portu ile port çakışması kontrolü yapar.
/// </summary>
internal sealed class SetupForm : Form
{
    /// <summary>
    /// Port kept for the hosted web client. It is the web port default, and the API port may not
    /// take it, but the web port itself may stay on it.
    /// </summary>
    private const int HostedWebPort = 8080;

    /// <summary>
    /// Values typed on the register tab. RegisterSetupAccountAsync maps them to its own JSON keys,
    /// so these property names never reach the wire.
    /// </summary>
    private sealed class SetupRegistrationRequest
    {
        public string AlanAdi { get; set; } = string.Empty;
        public string RestoranAdi { get; set; } = string.Empty;
        public string Eposta { get; set; } = string.Empty;
        public string KullaniciAdi { get; set; } = string.Empty;
        public string Parola { get; set; } = string.Empty;
    }

    /// <summary>
    /// Reply shape of the registration call. Success together with a non-null Data means the
    /// account was created; otherwise Error, then Data.Message, supplies the text shown to the
    /// user.
    /// </summary>
    private sealed class SetupRegistrationEnvelope
    {
        [JsonPropertyName("success")]
        public bool Success { get; set; }

        [JsonPropertyName("data")]
        public SetupRegistrationResult? Data { get; set; }

        [JsonPropertyName("error")]
        public string? Error { get; set; }
    }

    /// <summary>
    /// Reply shape of the install-mode lookup. Message is read before Error when the HTTP status
    /// fails, and Error before Message when the status is fine but success is false.
    /// </summary>
    private sealed class SetupInstallResolutionEnvelope
    {
        [JsonPropertyName("success")]
        public bool Success { get; set; }

        [JsonPropertyName("data")]
        public SetupInstallResolution? Data { get; set; }

        [JsonPropertyName("error")]
        public string? Error { get; set; }

        [JsonPropertyName("message")]
        public string? Message { get; set; }
    }

    /// <summary>
    /// The server's verdict on how this machine may be installed. InstallMode defaults to full when
    /// the key is absent, and only client_only, compared case-insensitively, changes the install
    /// flow.
    /// </summary>
    private sealed class SetupInstallResolution
    {
        [JsonPropertyName("install_mode")]
        public string InstallMode { get; set; } = "full";

        [JsonPropertyName("local_api_host")]
        public string? LocalApiHost { get; set; }

        [JsonPropertyName("local_api_port")]
        public int? LocalApiPort { get; set; }

        [JsonPropertyName("local_api_base")]
        public string? LocalApiBase { get; set; }

        [JsonPropertyName("client_key")]
        public string? ClientKey { get; set; }

        [JsonPropertyName("client_resolve_endpoint")]
        public string? ClientResolveEndpoint { get; set; }

        [JsonPropertyName("restoran_adi")]
        public string? RestaurantName { get; set; }

        [JsonPropertyName("alan_adi")]
        public string? DomainName { get; set; }

        [JsonPropertyName("plan_kodu")]
        public string? PlanKodu { get; set; }

        [JsonPropertyName("main_license_expires_at")]
        public string? LicenseExpiresAt { get; set; }

        /// <summary>
        /// Builds the server address that a client-only install will connect to. The explicit host
        /// and port fields win; when either is missing, an absolute LocalApiBase replaces both.
        /// Example: host empty, port 7000 and a base whose authority is name:5001 gives name and
        /// 5001. A base without a port gives the scheme default, 80 for http. The method returns
        /// false only when no host is found; an out-of-range port becomes 5000, so a host with port
        /// 0 and no usable base yields 5000.
        /// </summary>
        public bool TryResolveClientServer(out string host, out int port)
        {
            host = (LocalApiHost ?? string.Empty).Trim();
            port = LocalApiPort ?? 0;

            // Host and port are taken from the URI together, so a stored port is dropped whenever
            // the host was blank and a usable base exists.
            if ((string.IsNullOrWhiteSpace(host) || port <= 0)
                && !string.IsNullOrWhiteSpace(LocalApiBase)
                && Uri.TryCreate(LocalApiBase.Trim(), UriKind.Absolute, out var localApiUri)
                && !string.IsNullOrWhiteSpace(localApiUri.Host))
            {
                host = localApiUri.Host.Trim();
                port = localApiUri.Port;
            }

            if (string.IsNullOrWhiteSpace(host))
            {
                return false;
            }

            // Zero or negative ports reach here when no base was usable. They, and values above
            // 65535, fall back to the default API port.
            if (port is < 1 or > 65535)
            {
                port = 5000;
            }

            return true;
        }
    }

    /// <summary>
    /// Device description sent in the X-Device-Info header of the lookup request. The JSON keys are
    /// fixed by the attributes, not by the property names.
    /// </summary>
    private sealed class SetupInstallDeviceInfo
    {
        [JsonPropertyName("bilgisayar_adi")]
        public string? BilgisayarAdi { get; set; }

        [JsonPropertyName("mac_adresleri")]
        public List<string> MacAdresleri { get; set; } = new();
    }

    /// <summary>
    /// Credentials the server issues at registration. The setup tab is filled from these fields, so
    /// they replace what the user typed.
    /// </summary>
    private sealed class SetupRegistrationResult
    {
        [JsonPropertyName("kullanici_adi")]
        public string KullaniciAdi { get; set; } = string.Empty;

        [JsonPropertyName("parola")]
        public string Parola { get; set; } = string.Empty;

        [JsonPropertyName("message")]
        public string? Message { get; set; }
    }

    /// <summary>
    /// Computed once per process from the drives present when the type is initialized. Every
    /// instance starts on this drive until the drive combo changes it.
    /// </summary>
    private static readonly string DefaultInstallDriveRoot = DetectDefaultInstallDriveRoot();

    /// <summary>
    /// Decides whether BuildUi builds the manage view or the install view; it is set only in the
    /// constructor.
    /// </summary>
    private readonly bool _isInstalled;
    /// <summary>
    /// Selects client wording for the window title and the manage texts; it does not change which
    /// view is built.
    /// </summary>
    private readonly bool _isClientOnlyInstalled;
    /// <summary>
    /// Shared service obtained from SetupLocalizationService.Current rather than created here,
    /// which is why each Changed handler is detached when the form is disposed.
    /// </summary>
    private readonly SetupLocalizationService _localization = SetupLocalizationService.Current;
    /// <summary>
    /// Raised while ReloadLanguageCombo repopulates a language combo, so that the selection handler
    /// ignores changes made by code.
    /// </summary>
    private bool _languageComboUpdating;

    /// <summary>
    /// Result properties read by the caller once Confirmed is true. Their initializers are the
    /// defaults the install form starts from, and the install click overwrites the ones that apply
    /// to the chosen mode.
    /// </summary>
    public int      SelectedPort      { get; private set; } = 3313;
    public int      SelectedApiPort   { get; private set; } = 5000;
    public int      SelectedWebPort   { get; private set; } = HostedWebPort;
    /// <summary>
    /// The install click sets this to empty in both modes; the typed root password goes to
    /// SelectedDbAdminPassword instead.
    /// </summary>
    public string   SelectedDbPassword { get; private set; } = string.Empty;
    public string   SelectedDbAdminPassword { get; private set; } = "123456sps";
    /// <summary>
    /// Evaluated per instance, so the suggestion reflects the network interfaces present when the
    /// form is created.
    /// </summary>
    public string   SelectedLocalApiHost { get; private set; } = DetectSuggestedLocalApiHost();
    /// <summary>SelfQR senkronizasyon host adresi (örn. https://sync.example)</summary>
    public string   SelectedSelfQrHost { get; private set; } = "https://sync.example";
    /// <summary>Web kullanıcı adı (SelfQR)</summary>
    public string   SelectedSelfQrUsername { get; private set; } = string.Empty;
    /// <summary>Web parolası (SelfQR)</summary>
    public string   SelectedSelfQrPassword { get; private set; } = string.Empty;
    /// <summary>
    /// These three paths start from the default drive and are recomputed together by
    /// ApplyInstallDrive whenever the drive changes.
    /// </summary>
    public string   SelectedInstallDriveRoot { get; private set; } = DefaultInstallDriveRoot;
    public string   SelectedBackendInstallDir { get; private set; } = BuildBackendInstallDir(DefaultInstallDriveRoot);
    public string   SelectedFrontendInstallDir { get; private set; } = BuildFrontendInstallDir(DefaultInstallDriveRoot);
    public string   SelectedMariaDbDataDir { get; private set; } = BuildMariaDbDataDir(DefaultInstallDriveRoot);
    /// <summary>
    /// Client-only target. It is filled either by the remote lookup or from the host and API port
    /// boxes, and is reset to empty and 5000 on a full install.
    /// </summary>
    public string   SelectedClientServerHost { get; private set; } = string.Empty;
    public int      SelectedClientServerApiPort { get; private set; } = 5000;
    /// <summary>
    /// Set to selfqr_client_key only when the lookup returned a client key, otherwise empty; the
    /// endpoint and key travel with it.
    /// </summary>
    public string   SelectedClientResolveMode { get; private set; } = string.Empty;
    public string   SelectedClientResolveEndpoint { get; private set; } = string.Empty;
    public string   SelectedClientAccessKey { get; private set; } = string.Empty;
    /// <summary>
    /// Mirrors the mode combo during editing through ApplyInstallMode. It is set again to the final
    /// mode just before closing, which may be client-only after an automatic switch.
    /// </summary>
    public SetupInstallMode SelectedInstallMode { get; private set; } = SetupInstallMode.Full;
    /// <summary>
    /// Install, Update or Uninstall. It stays at its default unless one of the action buttons gets
    /// past its checks.
    /// </summary>
    public SetupAction RequestedAction  { get; private set; }
    public bool     Confirmed           { get; private set; }
    /// <summary>Kullanıcı, seçilen portta çalışan yönetilen MariaDB servisini silip yeniden kurmayı seçti mi</summary>
    public bool     SelectedOverwriteMariaDb { get; private set; }

    /// <summary>
    /// Stores the detected install state, seeds the sync host and derives the drive-based paths,
    /// then builds the view. ApplyInstallDrive runs before BuildUi so the drive combo can match
    /// SelectedInstallDriveRoot. A blank initial host keeps the default sync host. The three
    /// handlers only log visibility, the close reason and the chosen action.
    /// </summary>
    public SetupForm(bool isInstalled, bool isClientOnlyInstalled = false, string? initialLocalizationHost = null)
    {
        _isInstalled = isInstalled;
        _isClientOnlyInstalled = isClientOnlyInstalled;
        if (!string.IsNullOrWhiteSpace(initialLocalizationHost))
        {
            SelectedSelfQrHost = initialLocalizationHost.Trim();
        }
        ApplyInstallDrive(SelectedInstallDriveRoot);
        BuildUi();
        Shown += (_, _) =>
        {
            SetupDiagnostics.Log(
                $"SetupForm shown. Visible={Visible}; IsInstalled={_isInstalled}; IsClientOnlyInstalled={_isClientOnlyInstalled}; SelectedHost={SelectedSelfQrHost}");
        };
        FormClosing += (_, args) =>
        {
            SetupDiagnostics.Log(
                $"SetupForm closing. Reason={args.CloseReason}; DialogResult={DialogResult}; Confirmed={Confirmed}; RequestedAction={RequestedAction}");
        };
        FormClosed += (_, _) =>
        {
            SetupDiagnostics.Log(
                $"SetupForm closed. DialogResult={DialogResult}; Confirmed={Confirmed}; RequestedAction={RequestedAction}");
        };
    }

    /// <summary>
    /// Passes the key and the default text to the shared localization service.
    /// </summary>
    private string L(string key, string fallback)
    {
        return _localization.Text(key, fallback);
    }

    /// <summary>
    /// Turns the token and value pairs into a dictionary for the service's Format. A token given
    /// twice makes ToDictionary throw ArgumentException. Tokens match the braces in the fallback
    /// text, such as statusCode in the HTTP failure messages.
    /// </summary>
    private string LF(string key, string fallback, params (string Token, string Value)[] values)
    {
        var replacements = values.ToDictionary(item => item.Token, item => item.Value);
        return _localization.Format(key, fallback, replacements);
    }

    /// <summary>
    /// Forwards the host and the force flag to the localization service. Callers await it before
    /// setting a language, so the service has the host before the language changes.
    /// </summary>
    private async Task RefreshLocalizationAsync(string host, bool force = false)
    {
        await _localization.RefreshAsync(host, force);
    }

    /// <summary>
    /// Creates the language label and combo used by both views and ties them to the localization
    /// service. Picking a language refreshes for the host returned by resolveHost and then sets the
    /// language. Each Changed event repopulates the combo and calls applyLocalizedTexts, which
    /// rewrites every label of the calling view. The caller places and adds the returned controls,
    /// and applyLocalizedTexts sets the label's text.
    /// </summary>
    private (Label label, ComboBox combo) CreateLanguageSelector(
        Point labelLocation,
        Point comboLocation,
        int comboWidth,
        Func<string> resolveHost,
        Action applyLocalizedTexts)
    {
        var label = new Label
        {
            Location = labelLocation,
            AutoSize = true
        };

        var combo = new ComboBox
        {
            DropDownStyle = ComboBoxStyle.DropDownList,
            Location = comboLocation,
            Width = comboWidth
        };

        // Async handler: the refresh completes before SetLanguage, so the new language is applied
        // against the current host.
        combo.SelectionChangeCommitted += async (_, _) =>
        {
            if (_languageComboUpdating)
            {
                return;
            }

            if (combo.SelectedItem is not SetupLocalizationService.SetupLanguage language)
            {
                return;
            }

            await RefreshLocalizationAsync(resolveHost());
            _localization.SetLanguage(language.Code);
        };

        // Rebuilds the item list from the service and reselects the current code
        // case-insensitively, falling back to the first entry when that code is not listed. The
        // flag brackets the whole rebuild.
        void ReloadLanguageCombo()
        {
            _languageComboUpdating = true;
            var selectedCode = _localization.SelectedLanguageCode;
            combo.BeginUpdate();
            combo.Items.Clear();
            foreach (var language in _localization.Languages)
            {
                combo.Items.Add(language);
            }

            var selectedIndex = _localization.Languages
                .ToList()
                .FindIndex(language => string.Equals(language.Code, selectedCode, StringComparison.OrdinalIgnoreCase));
            combo.SelectedIndex = selectedIndex >= 0 ? selectedIndex : 0;
            combo.EndUpdate();
            _languageComboUpdating = false;
        }

        EventHandler localizationChanged = (_, _) =>
        {
            ReloadLanguageCombo();
            applyLocalizedTexts();
        };

        _localization.Changed += localizationChanged;

        // The form does not own the service, so the handler is removed on dispose; otherwise later
        // language changes would reach disposed controls.
        Disposed += (_, _) =>
        {
            _localization.Changed -= localizationChanged;
        };

        // Fills the combo once now. applyLocalizedTexts is not called here; each caller applies
        // its texts after adding its controls.
        ReloadLanguageCombo();
        return (label, combo);
    }

    private void BuildUi()
    {
        // The title uses client wording only when a client-only install was detected. On the
        // install view, ApplyInstallMode later rewrites it to match the chosen mode.
        Text            = _isClientOnlyInstalled ? L("setup.window.title.client", "Adisyon Client Kurulumu") : L("setup.window.title.service", "Adisyon Service Kurulumu");
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox     = false;
        MinimizeBox     = false;
        StartPosition   = FormStartPosition.CenterScreen;
        Font            = new Font("Segoe UI", 9f);
        BackColor       = Color.White;

        // Builds exactly one of the two layouts, depending on whether an installation was
        // detected.
        if (_isInstalled)
            BuildManageUi();
        else
            BuildInstallUi();
    }

    // ------------------------------------------------------------------
    // Kurulum formu — mevcut kurulum yok
    // ------------------------------------------------------------------
    private void BuildInstallUi()
    {
        // Builds the two-tab install form: the setup tab collects mode, drive, ports, host and
        // sync credentials, and the register tab creates a remote account. All state lives in
        // local variables captured by the nested functions and handlers below, so these controls
        // and flags are reachable only through those closures. Every handler is wired before
        // ApplyLocalizedInstallTexts runs at the end.
        ClientSize = new Size(620, 524);

        var tabs = new TabControl
        {
            Location = new Point(16, 48),
            Size = new Size(588, 384),
        };
        var setupTab = new TabPage
        {
            BackColor = Color.White,
            Padding = new Padding(0)
        };
        var registerTab = new TabPage
        {
            BackColor = Color.White,
            Padding = new Padding(0)
        };
        tabs.TabPages.Add(setupTab);
        tabs.TabPages.Add(registerTab);

        var lblInstallMode = new Label
        {
            Location = new Point(18, 20),
            AutoSize = true,
        };
        var cmbInstallMode = new ComboBox
        {
            DropDownStyle = ComboBoxStyle.DropDownList,
            Location = new Point(185, 16),
            Width = 370,
        };

        var lblInstallDrive = new Label
        {
            Location = new Point(355, 78),
            AutoSize = true,
        };
        var cmbInstallDrive = new ComboBox
        {
            DropDownStyle = ComboBoxStyle.DropDownList,
            Location = new Point(454, 75),
            Width = 110,
        };
        // The list always holds at least one entry, because GetEligibleInstallDriveRoots returns
        // the system drive root when no fixed drive is ready.
        var eligibleInstallDrives = GetEligibleInstallDriveRoots();
        foreach (var drive in eligibleInstallDrives)
        {
            cmbInstallDrive.Items.Add(drive);
        }
        // Preselects the drive matching the current default. If that drive is not listed, index 0
        // is used, and ApplyInstallDrive below moves the paths to that first drive.
        var selectedDriveIndex = 0;
        for (var index = 0; index < eligibleInstallDrives.Count; index++)
        {
            if (string.Equals(eligibleInstallDrives[index], SelectedInstallDriveRoot, StringComparison.OrdinalIgnoreCase))
            {
                selectedDriveIndex = index;
                break;
            }
        }
        cmbInstallDrive.SelectedIndex = selectedDriveIndex;
        if (cmbInstallDrive.SelectedItem is string selectedDriveRoot)
        {
            ApplyInstallDrive(selectedDriveRoot);
        }
        // Every drive change immediately recomputes the backend, client and data directories.
        cmbInstallDrive.SelectedIndexChanged += (_, _) =>
        {
            if (cmbInstallDrive.SelectedItem is string selectedRoot)
            {
                ApplyInstallDrive(selectedRoot);
            }
        };

        var lblModeNote = new Label
        {
            ForeColor = Color.FromArgb(120, 120, 120),
            Location = new Point(18, 46),
            Size = new Size(555, 28),
            Font = new Font("Segoe UI", 8f),
        };

        var lblPort = new Label
        {
            Location = new Point(18, 78),
            AutoSize = true,
        };
        // MaxLength 5 only limits the length; digits and the 1024-65535 range are checked on the
        // install click.
        var txtPort = new TextBox
        {
            Text = "3313",
            Location = new Point(185, 75),
            Width = 80,
            MaxLength = 5,
        };

        var lblApiPort = new Label
        {
            Location = new Point(18, 106),
            AutoSize = true,
        };
        var txtApiPort = new TextBox
        {
            Text = "5000",
            Location = new Point(185, 103),
            Width = 80,
            MaxLength = 5,
        };

        var lblWebPort = new Label
        {
            Location = new Point(355, 106),
            AutoSize = true,
        };
        var txtWebPort = new TextBox
        {
            Text = HostedWebPort.ToString(),
            Location = new Point(460, 103),
            Width = 100,
            MaxLength = 5,
        };

        var lblLocalApiHost = new Label
        {
            Location = new Point(18, 134),
            AutoSize = true,
        };
        // Starts with the address detected at construction. In client-only mode the same box holds
        // the main server host.
        var txtLocalApiHost = new TextBox
        {
            Text = SelectedLocalApiHost,
            Location = new Point(185, 131),
            Width = 230,
        };

        var lblDbPass = new Label
        {
            Location = new Point(18, 162),
            AutoSize = true,
        };
        // Prefilled root password. The install click rejects a blank value and copies the text to
        // SelectedDbAdminPassword.
        var txtDbPass = new TextBox
        {
            Text = "123456sps",
            Location = new Point(185, 159),
            Width = 220,
            PasswordChar = '●',
        };
        var chkShowDbPass = new CheckBox
        {
            Location = new Point(420, 161),
            AutoSize = true,
        };
        // A null character turns masking off; every show-password box uses the same pattern.
        chkShowDbPass.CheckedChanged += (_, _) => txtDbPass.PasswordChar = chkShowDbPass.Checked ? '\0' : '●';

        var syncSep = new Panel
        {
            BackColor = Color.FromArgb(225, 225, 225),
            Location = new Point(18, 186),
            Size = new Size(555, 1)
        };

        var lblSyncTitle = new Label
        {
            Font = new Font("Segoe UI", 10f, FontStyle.Bold),
            ForeColor = Color.FromArgb(30, 90, 160),
            Location = new Point(18, 198),
            AutoSize = true,
        };

        var lblSyncHost = new Label
        {
            Location = new Point(18, 222),
            AutoSize = true,
        };
        var txtSyncHost = new TextBox
        {
            Text = SelectedSelfQrHost,
            Location = new Point(185, 219),
            Width = 368,
        };

        var lblSyncUser = new Label
        {
            Location = new Point(18, 250),
            AutoSize = true,
        };
        var txtSyncUser = new TextBox
        {
            Text = string.Empty,
            Location = new Point(185, 247),
            Width = 368,
        };

        var lblSyncPass = new Label
        {
            Location = new Point(18, 278),
            AutoSize = true,
        };
        var txtSyncPass = new TextBox
        {
            Text     = string.Empty,
            Location = new Point(185, 275),
            Width    = 318,
            PasswordChar = '●',
        };
        var chkShowSyncPass = new CheckBox
        {
            Location = new Point(508, 277),
            AutoSize = true,
        };
        chkShowSyncPass.CheckedChanged += (_, _) => txtSyncPass.PasswordChar = chkShowSyncPass.Checked ? '\0' : '●';

        // Not
        var lblNote = new Label
        {
            ForeColor = Color.FromArgb(120, 120, 120),
            Location  = new Point(18, 310),
            Size      = new Size(555, 56),
            Font      = new Font("Segoe UI", 8f),
        };

        // Butonlar
        var btnInstall = new Button
        {
            Location  = new Point(385, 456),
            Size      = new Size(120, 28),
            FlatStyle = FlatStyle.Flat,
            BackColor = Color.FromArgb(30, 90, 160),
            ForeColor = Color.White,
        };
        btnInstall.FlatAppearance.BorderSize = 0;
        // Set by MouseDown on the button, or by Enter in the sync password box. The Click handler
        // ignores clicks without this flag and then clears it, so activating the focused button
        // from the keyboard does nothing.
        bool installMouseTriggered = false;
        btnInstall.MouseDown += (_, _) => installMouseTriggered = true;

        var btnCancel = new Button
        {
            DialogResult = DialogResult.Cancel,
            Location     = new Point(519, 456),
            Size         = new Size(74, 28),
        };
        btnCancel.Click += (_, _) =>
        {
            SetupDiagnostics.Log("Install dialog cancel clicked.");
            Close();
        };

        var lblRegisterHost = new Label
        {
            Location = new Point(18, 22),
            AutoSize = true,
        };
        // Copies the sync host at build time. The two host boxes are not linked afterwards except
        // when a registration succeeds.
        var txtRegisterHost = new TextBox
        {
            Text = txtSyncHost.Text,
            Location = new Point(185, 19),
            Width = 318,
        };

        var lblRegisterRestaurant = new Label
        {
            Location = new Point(18, 58),
            AutoSize = true,
        };
        var txtRegisterRestaurant = new TextBox
        {
            Location = new Point(185, 55),
            Width = 318,
        };

        var lblRegisterDomain = new Label
        {
            Location = new Point(18, 94),
            AutoSize = true,
        };
        var txtRegisterDomain = new TextBox
        {
            Location = new Point(185, 91),
            Width = 318,
        };

        var lblRegisterEmail = new Label
        {
            Location = new Point(18, 130),
            AutoSize = true,
        };
        var txtRegisterEmail = new TextBox
        {
            Location = new Point(185, 127),
            Width = 318,
        };

        var lblRegisterUser = new Label
        {
            Location = new Point(18, 166),
            AutoSize = true,
        };
        var txtRegisterUser = new TextBox
        {
            Location = new Point(185, 163),
            Width = 318,
        };

        var lblRegisterPassword = new Label
        {
            Location = new Point(18, 202),
            AutoSize = true,
        };
        var txtRegisterPassword = new TextBox
        {
            Location = new Point(185, 199),
            Width = 270,
            PasswordChar = '●',
        };
        var chkRegisterShowPassword = new CheckBox
        {
            Location = new Point(460, 201),
            AutoSize = true,
        };
        chkRegisterShowPassword.CheckedChanged += (_, _) => txtRegisterPassword.PasswordChar = chkRegisterShowPassword.Checked ? '\0' : '●';

        var lblRegisterPasswordAgain = new Label
        {
            Location = new Point(18, 238),
            AutoSize = true,
        };
        var txtRegisterPasswordAgain = new TextBox
        {
            Location = new Point(185, 235),
            Width = 270,
            PasswordChar = '●',
        };
        var chkRegisterShowPasswordAgain = new CheckBox
        {
            Location = new Point(460, 237),
            AutoSize = true,
        };
        chkRegisterShowPasswordAgain.CheckedChanged += (_, _) => txtRegisterPasswordAgain.PasswordChar = chkRegisterShowPasswordAgain.Checked ? '\0' : '●';

        var registerNote = new Label
        {
            ForeColor = Color.FromArgb(120, 120, 120),
            Location = new Point(18, 274),
            Size = new Size(502, 44),
            Font = new Font("Segoe UI", 8f),
        };

        var btnRegister = new Button
        {
            Location = new Point(402, 330),
            Size = new Size(112, 28),
            FlatStyle = FlatStyle.Flat,
            BackColor = Color.FromArgb(30, 90, 160),
            ForeColor = Color.White,
        };
        btnRegister.FlatAppearance.BorderSize = 0;
        // Last domain produced from the restaurant name. While the domain box still equals it,
        // edits to the name keep replacing it; once the user types a different domain, it is left
        // alone.
        string autoGeneratedDomain = string.Empty;
        // True while a registration request is in flight, so a language change during the request
        // keeps the saving text on the button.
        bool registerBusy = false;

        // These stay null until CreateLanguageSelector returns. The text routines check for null
        // because they are local functions that capture these variables.
        Label? lblLanguage = null;
        ComboBox? cmbLanguage = null;
        (lblLanguage, cmbLanguage) = CreateLanguageSelector(
            new Point(18, 18),
            new Point(432, 14),
            160,
            GetCurrentLocalizationHost,
            ApplyLocalizedInstallTexts);

        // Switches the setup tab between full and client-only. It records the mode, disables the
        // register tab (moving off it if it is selected), hides the database, web port and sync
        // fields, and relabels host and API port as the main server's. It then reloads the host
        // and API port boxes from the stored Selected values for that mode, so a mode or language
        // change replaces what was typed there. A blank stored local host is detected again.
        void ApplyInstallMode(SetupInstallMode mode)
        {
            var isClientOnly = mode == SetupInstallMode.ClientOnly;
            SelectedInstallMode = mode;
            registerTab.Enabled = !isClientOnly;
            if (isClientOnly && tabs.SelectedTab == registerTab)
            {
                tabs.SelectedTab = setupTab;
            }

            lblPort.Visible = !isClientOnly;
            txtPort.Visible = !isClientOnly;
            lblWebPort.Visible = !isClientOnly;
            txtWebPort.Visible = !isClientOnly;
            lblDbPass.Visible = !isClientOnly;
            txtDbPass.Visible = !isClientOnly;
            chkShowDbPass.Visible = !isClientOnly;
            syncSep.Visible = !isClientOnly;
            lblSyncTitle.Visible = !isClientOnly;
            lblSyncHost.Visible = !isClientOnly;
            txtSyncHost.Visible = !isClientOnly;
            lblSyncUser.Visible = !isClientOnly;
            txtSyncUser.Visible = !isClientOnly;
            lblSyncPass.Visible = !isClientOnly;
            txtSyncPass.Visible = !isClientOnly;
            chkShowSyncPass.Visible = !isClientOnly;

            lblApiPort.Text = isClientOnly
                ? L("setup.install.field.server_api_port", "Ana Sunucu API Port:")
                : L("setup.install.field.api_port", "API Port:");
            lblLocalApiHost.Text = isClientOnly ? L("setup.install.field.server_host", "Ana Sunucu IP/Host:") : L("setup.install.field.local_api_host", "Lokal API IP:");
            lblModeNote.Text = isClientOnly
                ? L("setup.install.mode_note.client_only", "Bu mod sadece Adisyon Client kurar. Servis, MariaDB ve SelfQR senkron ayarlari kurulmaz.")
                : L("setup.install.mode_note.full", "Tam kurulumda bu bilgisayara servis, MariaDB ve istemci birlikte kurulur.");
            lblNote.Text = isClientOnly
                ? L("setup.install.note.client_only", "Not: Bu kurulum yalnizca istemciyi yukler ve baglanacagi ana sunucu IP/host ile port bilgisini giris ekranina hazir getirir. Lisans kilidi ana makinede kalir.")
                : L("setup.install.note.full", "Not: Telefonun ayni agdan baglanabilmesi icin lokal API IP alanina bu bilgisayarin yerel IPv4 adresini girin. Servis secilen API portunda dis arayuze acilir ve bu adres webe kaydedilir.");
            btnInstall.Text = isClientOnly ? L("setup.install.action.start_client", "Client Kurulumunu Baslat") : L("setup.install.action.start", "Kurulumu Baslat");
            Text = isClientOnly ? L("setup.window.title.client", "Adisyon Client Kurulumu") : L("setup.window.title.service", "Adisyon Service Kurulumu");
            // Client-only shows the stored server target; full shows the stored local host and API
            // port.
            if (isClientOnly)
            {
                txtLocalApiHost.Text = SelectedClientServerHost;
                txtApiPort.Text = SelectedClientServerApiPort.ToString();
            }
            else
            {
                txtLocalApiHost.Text = string.IsNullOrWhiteSpace(SelectedLocalApiHost)
                    ? DetectSuggestedLocalApiHost()
                    : SelectedLocalApiHost;
                txtApiPort.Text = SelectedApiPort.ToString();
            }
        }

        // Rewrites every label in the current language and rebuilds the mode combo items. Setting
        // SelectedIndex fires the combo's change handler, which calls ApplyInstallMode;
        // ApplyInstallMode is then called again explicitly. Casting the mode to an index relies on
        // the combo order, full then client-only, matching the numeric values of SetupInstallMode.
        void ApplyLocalizedInstallTexts()
        {
            // Read before the items are cleared and re-added, so the mode in effect is restored by
            // index afterwards.
            var mode = SelectedInstallMode;

            if (lblLanguage != null)
            {
                lblLanguage.Text = L("setup.common.language", "Dil:");
            }
            setupTab.Text = L("setup.install.tab.setup", "Kurulum Yap");
            registerTab.Text = L("setup.install.tab.register", "Kayit Ol");

            lblInstallMode.Text = L("setup.install.field.install_mode", "Kurulum Tipi:");
            lblInstallDrive.Text = L("setup.install.field.install_drive", "Kurulum Diski:");
            lblPort.Text = L("setup.install.field.db_port", "MariaDB Port:");
            lblWebPort.Text = L("setup.install.field.web_port", "Web Port:");
            lblDbPass.Text = L("setup.install.field.db_password", "MariaDB Root Parolasi:");
            chkShowDbPass.Text = L("setup.common.show", "Goster");
            lblSyncTitle.Text = L("setup.install.section.selfqr", "Web Veri Senkron Ayarlari (SelfQR)");
            lblSyncHost.Text = L("setup.install.field.selfqr_host", "SelfQR Host:");
            lblSyncUser.Text = L("setup.install.field.selfqr_username", "Web Kullanici Adi:");
            lblSyncPass.Text = L("setup.install.field.selfqr_password", "Web Sifre:");
            btnCancel.Text = L("setup.common.cancel", "Iptal");

            lblRegisterHost.Text = L("setup.register.field.selfqr_host", "SelfQR Host:");
            lblRegisterRestaurant.Text = L("setup.register.field.restaurant_name", "Restoran Adi:");
            lblRegisterDomain.Text = L("setup.register.field.domain", "Alan Adi:");
            lblRegisterEmail.Text = L("setup.register.field.email", "E-posta:");
            lblRegisterUser.Text = L("setup.register.field.username", "Kullanici Adi:");
            lblRegisterPassword.Text = L("setup.register.field.password", "Sifre:");
            lblRegisterPasswordAgain.Text = L("setup.register.field.password_again", "Sifre Tekrar:");
            chkRegisterShowPassword.Text = L("setup.common.show", "Goster");
            chkRegisterShowPasswordAgain.Text = L("setup.common.show", "Goster");
            registerNote.Text = L("setup.register.note", "Bu sekmeden yeni bir SelfQR hesabi olusturabilirsiniz. Kayit basarili olursa kullanici adi ve sifre kurulum sekmesine otomatik aktarilir.");
            btnRegister.Text = registerBusy ? L("setup.register.action.saving", "Kaydediliyor...") : L("setup.register.action.submit", "Kayit Ol");

            cmbInstallMode.Items.Clear();
            cmbInstallMode.Items.Add(L("setup.install.mode.full", "Tam kurulum (servis + MariaDB + client)"));
            cmbInstallMode.Items.Add(L("setup.install.mode.client_only", "Sadece client kurulumu"));
            cmbInstallMode.SelectedIndex = (int)mode;

            ApplyInstallMode(mode);
        }

        // Host used for localization lookups: the sync host box first, then the register host box,
        // then the stored sync host.
        string GetCurrentLocalizationHost()
        {
            var syncHost = txtSyncHost.Text.Trim();
            if (!string.IsNullOrWhiteSpace(syncHost))
            {
                return syncHost;
            }

            var registerHost = txtRegisterHost.Text.Trim();
            return string.IsNullOrWhiteSpace(registerHost)
                ? SelectedSelfQrHost
                : registerHost;
        }

        // Leaving either host box refreshes translations for the host just typed. The register box
        // passes its raw text without normalizing it.
        txtSyncHost.Leave += async (_, _) =>
        {
            await RefreshLocalizationAsync(GetCurrentLocalizationHost());
        };
        txtRegisterHost.Leave += async (_, _) =>
        {
            await RefreshLocalizationAsync(txtRegisterHost.Text);
        };

        // Enter in the username box moves focus to the password box; the key press itself is
        // suppressed.
        txtSyncUser.KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Enter)
            {
                e.SuppressKeyPress = true;
                txtSyncPass.Focus();
            }
        };

        // Enter in the password box counts as a deliberate install request. It sets the mouse flag
        // before PerformClick, which the Click handler would otherwise ignore.
        txtSyncPass.KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Enter)
            {
                e.SuppressKeyPress = true;
                installMouseTriggered = true;
                btnInstall.PerformClick();
            }
        };

        // Posts the registration as JSON using the server's key names, adding a fixed TRY currency
        // and the selected language code, with a 30-second timeout. Success is judged only by the
        // envelope, not by the HTTP status. On failure the thrown message is the envelope's Error,
        // else Data.Message, else a text carrying the numeric status, such as 500. A body that is
        // not JSON makes JsonSerializer throw, and the register click shows that as an error as
        // well.
        async Task<SetupRegistrationResult> RegisterSetupAccountAsync(string host, SetupRegistrationRequest request)
        {
            using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
            var payload = JsonSerializer.Serialize(new Dictionary<string, object?>
            {
                ["Alan_Adi"] = request.AlanAdi,
                ["Restoran_Adi"] = request.RestoranAdi,
                ["Eposta"] = request.Eposta,
                ["Kullanici_Adi"] = request.KullaniciAdi,
                ["Parola"] = request.Parola,
                ["Doviz"] = "TRY",
                ["Varsayilan_Dil"] = _localization.SelectedLanguageCode
            });

            using var response = await client.PostAsync(
                host.TrimEnd('/') + "/api.php?endpoint=setup_kayit_olustur",
                new StringContent(payload, Encoding.UTF8, "application/json"));

            var rawContent = await response.Content.ReadAsStringAsync();
            var envelope = JsonSerializer.Deserialize<SetupRegistrationEnvelope>(
                rawContent,
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });

            if (envelope?.Success == true && envelope.Data != null)
            {
                return envelope.Data;
            }

            var message = envelope?.Error;
            if (string.IsNullOrWhiteSpace(message))
            {
                message = envelope?.Data?.Message;
            }
            if (string.IsNullOrWhiteSpace(message))
            {
                message = LF("setup.register.failure.http", "Kayit islemi basarisiz oldu. HTTP {statusCode}", ("statusCode", ((int)response.StatusCode).ToString()));
            }

            throw new InvalidOperationException(message);
        }

        // Asks the sync host, using HTTP Basic credentials and a device header, how this machine
        // may be installed. A 404, an empty body or a null Data yields null, and the install
        // continues as entered. A failing status throws with Message, Error or the status code, in
        // that order. A success status with success set to false throws with Error, Message or a
        // default. A client_only answer without a client key is rejected, so a returned
        // client_only resolution always carries a key.
        async Task<SetupInstallResolution?> ResolveInstallModeFromSelfQrAsync(string host, string username, string password)
        {
            if (!TryNormalizeHost(host, out var normalizedHost))
            {
                throw new InvalidOperationException(L("setup.validation.selfqr_host_required", "Webten veri cekebilmek icin SelfQR host alani zorunludur."));
            }

            using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
            using var request = new HttpRequestMessage(
                HttpMethod.Get,
                normalizedHost.TrimEnd('/') + "/admin.php?endpoint=selmetra_sync_setup_resolve");

            // Basic scheme: base64 of the username, a colon and the password, encoded as UTF-8.
            var credential = Convert.ToBase64String(Encoding.UTF8.GetBytes(username + ":" + password));
            request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Basic", credential);
            request.Headers.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
            // The header is left out when neither a machine name nor any MAC address was found.
            var deviceInfoHeaderValue = BuildSetupDeviceInfoHeaderValue();
            if (!string.IsNullOrWhiteSpace(deviceInfoHeaderValue))
            {
                request.Headers.TryAddWithoutValidation("X-Device-Info", deviceInfoHeaderValue);
            }

            using var response = await client.SendAsync(request);
            if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
            {
                return null;
            }

            var responseBody = await response.Content.ReadAsStringAsync();
            // An empty body leaves the envelope null, so a success status with no body returns
            // null below.
            var envelope = string.IsNullOrWhiteSpace(responseBody)
                ? null
                : JsonSerializer.Deserialize<SetupInstallResolutionEnvelope>(
                    responseBody,
                    new JsonSerializerOptions { PropertyNameCaseInsensitive = true });

            if (!response.IsSuccessStatusCode)
            {
                var message = envelope?.Message;
                if (string.IsNullOrWhiteSpace(message))
                {
                    message = envelope?.Error;
                }

                throw new InvalidOperationException(
                    string.IsNullOrWhiteSpace(message)
                        ? LF("setup.install.resolve.failure.http", "Kurulum modu otomatik cozulurken HTTP {statusCode} hatasi alindi.", ("statusCode", ((int)response.StatusCode).ToString()))
                        : message);
            }

            // Only an explicit false counts here. A missing success flag with a success status
            // falls through to the Data check.
            if (envelope?.Success == false)
            {
                throw new InvalidOperationException(string.IsNullOrWhiteSpace(envelope.Error)
                    ? envelope.Message ?? L("setup.install.resolve.failure.default", "Kurulum modu otomatik cozulamadi.")
                    : envelope.Error);
            }

            var resolution = envelope?.Data;
            if (resolution == null)
            {
                return null;
            }

            if (string.Equals(resolution.InstallMode, "client_only", StringComparison.OrdinalIgnoreCase)
                && string.IsNullOrWhiteSpace(resolution.ClientKey))
            {
                throw new InvalidOperationException("SelfQR kurulum kontrolu client-only modu dondurdu ancak client key olusturulamadi.");
            }

            return resolution;
        }

        // Serializes the machine name and up to 12 MAC addresses to JSON and encodes the result as
        // unpadded base64url. Padding is removed, plus becomes minus and slash becomes underscore,
        // so the value fits in a header without escaping. Returns empty when both parts are
        // missing.
        static string BuildSetupDeviceInfoHeaderValue()
        {
            var deviceInfo = new SetupInstallDeviceInfo
            {
                BilgisayarAdi = string.IsNullOrWhiteSpace(Environment.MachineName) ? null : Environment.MachineName.Trim(),
                MacAdresleri = LoadSetupMacAddresses()
            };

            if (string.IsNullOrWhiteSpace(deviceInfo.BilgisayarAdi) && deviceInfo.MacAdresleri.Count == 0)
            {
                return string.Empty;
            }

            var json = JsonSerializer.Serialize(deviceInfo);
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(json))
                .TrimEnd('=')
                .Replace('+', '-')
                .Replace('/', '_');
        }

        // Collects distinct MACs from non-loopback, non-tunnel interfaces of any status, in
        // enumeration order and capped at 12. A failure while enumerating gives an empty list, so
        // the lookup still proceeds.
        static List<string> LoadSetupMacAddresses()
        {
            try
            {
                return NetworkInterface.GetAllNetworkInterfaces()
                    .Where(item => item.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                    .Where(item => item.NetworkInterfaceType != NetworkInterfaceType.Tunnel)
                    .Select(item => FormatSetupMacAddress(item.GetPhysicalAddress()))
                    .Where(item => !string.IsNullOrWhiteSpace(item))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .Take(12)
                    .Cast<string>()
                    .ToList();
            }
            catch
            {
                return new List<string>();
            }
        }

        // Accepts only 6-byte addresses. PhysicalAddress.ToString yields bare hex, so 12
        // characters such as 001A2B3C4D5E become 00:1A:2B:3C:4D:5E; empty or longer addresses
        // return null and are filtered out.
        static string? FormatSetupMacAddress(PhysicalAddress address)
        {
            var raw = address.ToString().Trim();
            if (raw.Length != 12)
            {
                return null;
            }

            return string.Join(":", Enumerable.Range(0, 6).Select(index => raw.Substring(index * 2, 2))).ToUpperInvariant();
        }

        // Validates and commits the install form, in this order. First the mouse guard. Then an
        // optional remote lookup, run in full mode only when host, username and password are all
        // filled; it may switch to client-only and asks for confirmation whenever a resolution
        // comes back. Then range, drive and host checks, and in full mode the port clashes,
        // live-port checks and required fields. Each failure shows a message and returns with the
        // form still open. Only the end stores the Selected values, sets Install and Confirmed,
        // and closes with OK.
        btnInstall.Click += async (_, _) =>
        {
            if (!installMouseTriggered)
            {
                SetupDiagnostics.Log("Install click ignored because it was not triggered by mouse input.");
                return;
            }
            installMouseTriggered = false;

            // Any index other than client-only, including -1, means a full install.
            var installMode = cmbInstallMode.SelectedIndex == (int)SetupInstallMode.ClientOnly
                ? SetupInstallMode.ClientOnly
                : SetupInstallMode.Full;
            SetupDiagnostics.Log(
                $"Install button clicked. Mode={installMode}; SyncHost={txtSyncHost.Text.Trim()}; LocalApiHost={txtLocalApiHost.Text.Trim()}");

            SetupInstallResolution? installResolution = null;
            var syncHost = txtSyncHost.Text.Trim();
            var syncUsername = txtSyncUser.Text.Trim();
            var syncPassword = txtSyncPass.Text;
            if (installMode == SetupInstallMode.Full &&
                !string.IsNullOrWhiteSpace(syncHost) &&
                !string.IsNullOrWhiteSpace(syncUsername) &&
                !string.IsNullOrWhiteSpace(syncPassword))
            {
                try
                {
                    // The button is disabled during the request so a second click cannot start
                    // another lookup. The finally block re-enables it on success, on failure and
                    // on the early return.
                    btnInstall.Enabled = false;
                    installResolution = await ResolveInstallModeFromSelfQrAsync(syncHost, syncUsername, syncPassword);
                }
                catch (Exception ex)
                {
                    // Lookup failures, including a timeout after 20 seconds or rejected
                    // credentials, stop the install here with the server's or the exception's
                    // message.
                    MessageBox.Show(ex.Message, L("setup.common.error_title", "Hata"),
                        MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }
                finally
                {
                    btnInstall.Enabled = true;
                }

                // The server can force client-only on a full install. The client target then comes
                // from the resolution, not from the host box.
                if (installResolution != null && string.Equals(installResolution.InstallMode, "client_only", StringComparison.OrdinalIgnoreCase))
                {
                    if (!installResolution.TryResolveClientServer(out var clientHost, out var clientPort))
                    {
                        MessageBox.Show(
                            L("setup.validation.server_host.client", "Baglanilacak ana sunucu icin gecerli bir IP veya host girin."),
                            L("setup.common.error_title", "Hata"),
                            MessageBoxButtons.OK,
                            MessageBoxIcon.Error);
                        return;
                    }

                    // The Selected client values must be set before ApplyInstallMode, because it
                    // copies SelectedClientServerHost and SelectedClientServerApiPort into the
                    // host and port boxes. Setting the combo index also fires its handler; the
                    // explicit calls repeat the same result.
                    installMode = SetupInstallMode.ClientOnly;
                    SelectedClientServerHost = clientHost;
                    SelectedClientServerApiPort = clientPort;
                    SelectedClientResolveMode = string.IsNullOrWhiteSpace(installResolution.ClientKey) ? string.Empty : "selfqr_client_key";
                    SelectedClientResolveEndpoint = installResolution.ClientResolveEndpoint?.Trim() ?? string.Empty;
                    SelectedClientAccessKey = installResolution.ClientKey?.Trim() ?? string.Empty;
                    SelectedSelfQrHost = syncHost;

                    cmbInstallMode.SelectedIndex = (int)SetupInstallMode.ClientOnly;
                    ApplyInstallMode(installMode);
                    txtLocalApiHost.Text = clientHost;
                    txtApiPort.Text = clientPort.ToString();

                    MessageBox.Show(
                        LF("setup.install.auto_client_only", "Bu lisans ana cihaza kilitli oldugu icin kurulum otomatik olarak sadece client moduna alindi. Ana sunucu: {host}:{port}", ("host", clientHost), ("port", clientPort.ToString())),
                        L("setup.window.title.client", "Adisyon Client Kurulumu"),
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Information);
                }

                // Shown for full and automatically switched installs alike. Blank fields read as
                // the localized no-info text, and No is the default button, so Enter declines.
                if (installResolution != null)
                {
                    var unknownValue = L("setup.install.confirm.no_info", "(bilgi yok)");
                    var restaurantName = string.IsNullOrWhiteSpace(installResolution.RestaurantName)
                        ? unknownValue
                        : installResolution.RestaurantName.Trim();
                    var domainName = string.IsNullOrWhiteSpace(installResolution.DomainName)
                        ? unknownValue
                        : installResolution.DomainName.Trim();
                    var planName = string.IsNullOrWhiteSpace(installResolution.PlanKodu)
                        ? unknownValue
                        : installResolution.PlanKodu.Trim();
                    var licenseExpiresAt = string.IsNullOrWhiteSpace(installResolution.LicenseExpiresAt)
                        ? unknownValue
                        : installResolution.LicenseExpiresAt.Trim();

                    var confirmResult = MessageBox.Show(
                        $"{L("setup.install.confirm.restaurant_label", "Restoran Adi:")} {restaurantName}\n" +
                        $"{L("setup.install.confirm.domain_label", "Alan Adi:")} {domainName}\n" +
                        $"{L("setup.install.confirm.plan_label", "Plan:")} {planName}\n" +
                        $"{L("setup.install.confirm.expires_label", "Lisans Bitis:")} {licenseExpiresAt}\n\n" +
                        L("setup.install.confirm.question", "Bu alan adi icin kurulum yapmak istediginize emin misiniz?"),
                        L("setup.install.confirm.title", "Kurulum Onayi"),
                        MessageBoxButtons.YesNo,
                        MessageBoxIcon.Question,
                        MessageBoxDefaultButton.Button2);

                    // Declining returns with the form open; an automatic switch to client-only
                    // made above stays applied to the form.
                    if (confirmResult != DialogResult.Yes)
                    {
                        SetupDiagnostics.Log("Install confirm dialog: user declined.");
                        return;
                    }

                    SetupDiagnostics.Log("Install confirm dialog: user confirmed.");
                }
            }

            // In client-only mode the database port is not read and keeps its stored value. In
            // full mode a failed parse or a value outside 1024-65535 stops the install.
            int port = SelectedPort;
            if (installMode == SetupInstallMode.Full &&
                (!int.TryParse(txtPort.Text.Trim(), out port) || port < 1024 || port > 65535))
            {
                MessageBox.Show(L("setup.validation.db_port", "Gecerli bir MariaDB port numarasi girin (1024-65535)."), L("setup.common.error_title", "Hata"),
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            // The API port is checked in both modes; in client-only mode it is the main server's
            // port.
            if (!int.TryParse(txtApiPort.Text.Trim(), out var apiPort) || apiPort < 1024 || apiPort > 65535)
            {
                MessageBox.Show(L("setup.validation.api_port", "Gecerli bir API port numarasi girin (1024-65535)."), L("setup.common.error_title", "Hata"),
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            // Like the database port, the web port is read only in full mode and otherwise keeps
            // its stored value.
            int webPort = SelectedWebPort;
            if (installMode == SetupInstallMode.Full &&
                (!int.TryParse(txtWebPort.Text.Trim(), out webPort) || webPort < 1024 || webPort > 65535))
            {
                MessageBox.Show(L("setup.validation.web_port", "Gecerli bir Web port numarasi girin (1024-65535)."), L("setup.common.error_title", "Hata"),
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                txtWebPort.Focus();
                return;
            }

            // The drive is re-applied from the combo, so the stored paths match the final choice
            // even if the combo never raised a change.
            if (cmbInstallDrive.SelectedItem is not string selectedRootValue || string.IsNullOrWhiteSpace(selectedRootValue))
            {
                MessageBox.Show(L("setup.validation.install_drive_required", "Kurulum icin bir disk secin."), L("setup.common.error_title", "Hata"),
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            ApplyInstallDrive(selectedRootValue);

            var localApiHost = txtLocalApiHost.Text.Trim();
            // Uri.CheckHostName accepts DNS names and IPv4 or IPv6 literals; text with spaces or
            // other invalid characters yields Unknown.
            if (string.IsNullOrWhiteSpace(localApiHost) || Uri.CheckHostName(localApiHost) == UriHostNameType.Unknown)
            {
                MessageBox.Show(
                    installMode == SetupInstallMode.ClientOnly
                        ? L("setup.validation.server_host.client", "Baglanilacak ana sunucu icin gecerli bir IP veya host girin.")
                        : L("setup.validation.local_api_host.full", "Telefonlarin erisecegi gecerli bir lokal IP veya host girin."),
                    L("setup.common.error_title", "Hata"),
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
                return;
            }

            // Full-mode port rules, checked in this order so each message names one clash: the API
            // port against the reserved web port, the database against the API, the web port
            // against either, then whether each port already has a TCP listener. A suggested
            // replacement is written into the offending box and selected, but the user must click
            // install again.
            if (installMode == SetupInstallMode.Full)
            {
                // Example: API 8080 with database 3313 asks FindNextAvailableTcpPort for the first
                // free port above 8080 that is neither 3313 nor 8080, typically 8081.
                if (apiPort == HostedWebPort)
                {
                    var suggestedApiPort = FindNextAvailableTcpPort(apiPort, reservedPorts: new[] { port, HostedWebPort });
                    if (suggestedApiPort.HasValue)
                    {
                        txtApiPort.Text = suggestedApiPort.Value.ToString();
                        txtApiPort.SelectAll();
                    }
                    txtApiPort.Focus();
                    MessageBox.Show(
                        suggestedApiPort.HasValue
                            ? LF("setup.validation.port_conflict.web_reserved.suggested", "8080 portu host edilen web client icin ayrilmistir. API portu icin onerilen bos deger {port} olarak yazildi. Isterseniz degistirip tekrar deneyin.", ("port", suggestedApiPort.Value.ToString()))
                            : L("setup.validation.port_conflict.web_reserved.default", "8080 portu host edilen web client icin ayrilmistir. Lutfen API icin farkli bir port girin."),
                        L("setup.validation.port_conflict.title", "Port Cakismasi"),
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Error);
                    return;
                }

                if (port == apiPort)
                {
                    var suggestedApiPort = FindNextAvailableTcpPort(apiPort, reservedPorts: new[] { port });
                    if (suggestedApiPort.HasValue)
                    {
                        txtApiPort.Text = suggestedApiPort.Value.ToString();
                        txtApiPort.SelectAll();
                    }
                    txtApiPort.Focus();
                    MessageBox.Show(
                        suggestedApiPort.HasValue
                            ? LF("setup.validation.port_conflict.same_port.suggested", "MariaDB ve API ayni portu kullanamaz. API portu icin onerilen bos deger {port} olarak yazildi. Isterseniz degistirip tekrar deneyin.", ("port", suggestedApiPort.Value.ToString()))
                            : L("setup.validation.port_conflict.same_port.default", "MariaDB ve API ayni portu kullanamaz. Lutfen API icin farkli bir port girin."),
                        L("setup.validation.port_conflict.title", "Port Cakismasi"),
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Error);
                    return;
                }

                // The web port may equal HostedWebPort; it only has to differ from the API and
                // database ports.
                if (webPort == apiPort || webPort == port)
                {
                    var suggestedWebPort = FindNextAvailableTcpPort(webPort, reservedPorts: new[] { apiPort, port });
                    if (suggestedWebPort.HasValue)
                    {
                        txtWebPort.Text = suggestedWebPort.Value.ToString();
                        txtWebPort.SelectAll();
                    }
                    txtWebPort.Focus();
                    MessageBox.Show(
                        suggestedWebPort.HasValue
                            ? LF("setup.validation.port_conflict.web_same.suggested", "Web portu API veya MariaDB ile ayni olamaz. Web portu icin onerilen bos deger {port} olarak yazildi.", ("port", suggestedWebPort.Value.ToString()))
                            : L("setup.validation.port_conflict.web_same.default", "Web portu API veya MariaDB portu ile ayni olamaz. Lutfen farkli bir port girin."),
                        L("setup.validation.port_conflict.title", "Port Cakismasi"),
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Error);
                    return;
                }

                // A busy database port is accepted only if the registry has a service key named
                // for this port. Answering Yes sets SelectedOverwriteMariaDb and lets validation
                // continue; answering No suggests another port and stops.
                if (!IsTcpPortAvailable(port))
                {
                    // Bu porta bağlı yönetilen bir MariaDB servisi varsa
                    // kullanıcıya silip yeniden kurma seçeneği sun.
                    if (!_isInstalled && IsManagedMariaDbOnPort(port, out var existingServiceName))
                    {
                        var overwriteAns = MessageBox.Show(
                            LF("setup.validation.port_in_use.db.managed.overwrite", "Port {port} uzerinde mevcut bir MariaDB servisi bulundu ({service}). Bu servisi silip yeniden kurmak ister misiniz?\n\nEvet: Mevcut servis silinip bu porta yeniden kurulum yapilir.\nHayir: Bir sonraki bos port onerisi yazilir.", ("port", port.ToString()), ("service", existingServiceName)),
                            L("setup.validation.port_in_use.title", "Port Kullanimda"),
                            MessageBoxButtons.YesNo,
                            MessageBoxIcon.Warning,
                            MessageBoxDefaultButton.Button2);

                        if (overwriteAns == DialogResult.Yes)
                        {
                            SelectedOverwriteMariaDb = true;
                        }
                        else
                        {
                            SelectedOverwriteMariaDb = false;
                            // The suggestion skips the API port, so accepting it cannot create the
                            // same-port clash checked above.
                            var suggestedPort = FindNextAvailableTcpPort(port, reservedPorts: new[] { apiPort });
                            if (suggestedPort.HasValue)
                            {
                                txtPort.Text = suggestedPort.Value.ToString();
                                txtPort.SelectAll();
                            }
                            txtPort.Focus();
                            MessageBox.Show(
                                suggestedPort.HasValue
                                    ? LF("setup.validation.port_in_use.db.suggested", "MariaDB portu {port} su anda kullanimda. Onerilen bos port {suggestedPort} alanina yazildi. Isterseniz bu degeri kullanip tekrar kurulum baslatabilirsiniz.", ("port", port.ToString()), ("suggestedPort", suggestedPort.Value.ToString()))
                                    : LF("setup.validation.port_in_use.db.default", "MariaDB portu {port} su anda kullanimda. Lutfen farkli bir port girin.", ("port", port.ToString())),
                                L("setup.validation.port_in_use.title", "Port Kullanimda"),
                                MessageBoxButtons.OK,
                                MessageBoxIcon.Error);
                            return;
                        }
                    }
                    else
                    {
                        // Busy port with no matching service key: the suggestion also skips the
                        // API port.
                        var suggestedPort = FindNextAvailableTcpPort(port, reservedPorts: new[] { apiPort });
                        if (suggestedPort.HasValue)
                        {
                            txtPort.Text = suggestedPort.Value.ToString();
                            txtPort.SelectAll();
                        }
                        txtPort.Focus();
                        MessageBox.Show(
                            suggestedPort.HasValue
                                ? LF("setup.validation.port_in_use.db.suggested", "MariaDB portu {port} su anda kullanimda. Onerilen bos port {suggestedPort} alanina yazildi. Isterseniz bu degeri kullanip tekrar kurulum baslatabilirsiniz.", ("port", port.ToString()), ("suggestedPort", suggestedPort.Value.ToString()))
                                : LF("setup.validation.port_in_use.db.default", "MariaDB portu {port} su anda kullanimda. Lutfen farkli bir port girin.", ("port", port.ToString())),
                            L("setup.validation.port_in_use.title", "Port Kullanimda"),
                            MessageBoxButtons.OK,
                            MessageBoxIcon.Error);
                        return;
                    }
                }

                // Listener checks come after the equality checks, so a port taken by another
                // program is reported only once the typed values agree with each other.
                if (!IsTcpPortAvailable(apiPort))
                {
                    var suggestedPort = FindNextAvailableTcpPort(apiPort, reservedPorts: new[] { port });
                    if (suggestedPort.HasValue)
                    {
                        txtApiPort.Text = suggestedPort.Value.ToString();
                        txtApiPort.SelectAll();
                    }
                    txtApiPort.Focus();
                    MessageBox.Show(
                        suggestedPort.HasValue
                            ? LF("setup.validation.port_in_use.api.suggested", "API portu {port} su anda kullanimda. Onerilen bos port {suggestedPort} alanina yazildi. Isterseniz bu degeri kullanip tekrar kurulum baslatabilirsiniz.", ("port", apiPort.ToString()), ("suggestedPort", suggestedPort.Value.ToString()))
                            : LF("setup.validation.port_in_use.api.default", "API portu {port} su anda kullanimda. Lutfen farkli bir port girin.", ("port", apiPort.ToString())),
                        L("setup.validation.port_in_use.title", "Port Kullanimda"),
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Error);
                    return;
                }

                // The web port suggestion skips both the API and the database ports.
                if (!IsTcpPortAvailable(webPort))
                {
                    var suggestedPort = FindNextAvailableTcpPort(webPort, reservedPorts: new[] { apiPort, port });
                    if (suggestedPort.HasValue)
                    {
                        txtWebPort.Text = suggestedPort.Value.ToString();
                        txtWebPort.SelectAll();
                    }
                    txtWebPort.Focus();
                    MessageBox.Show(
                        suggestedPort.HasValue
                            ? LF("setup.validation.port_in_use.web.suggested", "Web portu {port} su anda kullanimda. Onerilen bos port {suggestedPort} alanina yazildi.", ("port", webPort.ToString()), ("suggestedPort", suggestedPort.Value.ToString()))
                            : LF("setup.validation.port_in_use.web.default", "Web portu {port} su anda kullanimda. Lutfen farkli bir port girin.", ("port", webPort.ToString())),
                        L("setup.validation.port_in_use.title", "Port Kullanimda"),
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Error);
                    return;
                }

                // Required fields come after the port checks. In full mode the sync host, username
                // and password are mandatory; these checks catch the case where one was blank and
                // the lookup was skipped.
                if (string.IsNullOrWhiteSpace(txtDbPass.Text))
                {
                    MessageBox.Show(L("setup.validation.db_admin_password_required", "Admin parolasi bos birakilamaz."), L("setup.common.error_title", "Hata"),
                        MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }

                if (string.IsNullOrWhiteSpace(syncHost))
                {
                    MessageBox.Show(L("setup.validation.selfqr_host_required", "Webten veri cekebilmek icin SelfQR host alani zorunludur."), L("setup.common.error_title", "Hata"),
                        MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }

                if (string.IsNullOrWhiteSpace(syncUsername) || string.IsNullOrWhiteSpace(syncPassword))
                {
                    MessageBox.Show(L("setup.validation.selfqr_credentials_required", "Lutfen kayit olun ya da kullanici adi ve sifrenizi girin."), L("setup.validation.missing_info_title", "Eksik Bilgi"),
                        MessageBoxButtons.OK, MessageBoxIcon.Error);
                    txtSyncUser.Focus();
                    return;
                }

                // Full install: stores every value, keeps the database root password only in
                // SelectedDbAdminPassword, and clears the client-only fields, so values left by an
                // earlier automatic switch do not survive.
                SelectedPort = port;
                SelectedApiPort = apiPort;
                SelectedWebPort = webPort;
                SelectedDbPassword = string.Empty;
                SelectedDbAdminPassword = txtDbPass.Text;
                SelectedLocalApiHost = localApiHost;
                SelectedSelfQrHost = syncHost;
                SelectedSelfQrUsername = syncUsername;
                SelectedSelfQrPassword = syncPassword;
                SelectedClientServerHost = string.Empty;
                SelectedClientServerApiPort = 5000;
                SelectedClientResolveMode = string.Empty;
                SelectedClientResolveEndpoint = string.Empty;
                SelectedClientAccessKey = string.Empty;
            }
            else
            {
                // Client-only: the host box and API port become the main server target, and the
                // local and sync credentials are cleared. The sync host, resolve mode, endpoint
                // and key are kept only when this click's lookup switched the install to
                // client-only, which is the one way installResolution is non-null here.
                SelectedApiPort = apiPort;
                SelectedDbPassword = string.Empty;
                SelectedLocalApiHost = string.Empty;
                SelectedSelfQrHost = installResolution == null ? string.Empty : syncHost;
                SelectedSelfQrUsername = string.Empty;
                SelectedSelfQrPassword = string.Empty;
                SelectedClientServerHost = localApiHost;
                SelectedClientServerApiPort = apiPort;
                SelectedClientResolveMode = installResolution == null
                    ? string.Empty
                    : (string.IsNullOrWhiteSpace(installResolution.ClientKey) ? string.Empty : "selfqr_client_key");
                SelectedClientResolveEndpoint = installResolution?.ClientResolveEndpoint?.Trim() ?? string.Empty;
                SelectedClientAccessKey = installResolution?.ClientKey?.Trim() ?? string.Empty;
            }

            SelectedInstallMode = installMode;
            RequestedAction = SetupAction.Install;
            Confirmed       = true;
            // Setting DialogResult closes a modal form, and Close also ends a form shown without a
            // modal loop.
            DialogResult    = DialogResult.OK;
            Close();
        };

        // Example: Çay Köşesi produces cay-kosesi. That slug replaces the domain only while the
        // domain box is empty or still holds the previous automatic value.
        txtRegisterRestaurant.TextChanged += (_, _) =>
        {
            // An empty slug, from a blank name or one made only of symbols, leaves the domain
            // untouched.
            var slug = GenerateSlug(txtRegisterRestaurant.Text);
            if (slug.Length == 0)
            {
                return;
            }

            if (string.IsNullOrWhiteSpace(txtRegisterDomain.Text) || txtRegisterDomain.Text == autoGeneratedDomain)
            {
                autoGeneratedDomain = slug;
                txtRegisterDomain.Text = slug;
            }
        };

        // Validates the register tab in field order, stopping at the first failure with focus on
        // that field, then posts the account. On success, the normalized host and the credentials
        // returned by the server, not the typed ones, fill both the setup tab and the stored sync
        // values. Translations are then force-refreshed for that host and the setup tab is shown.
        // The button stays disabled during the request, and the text it had before is restored in
        // finally.
        btnRegister.Click += async (_, _) =>
        {
            var host = txtRegisterHost.Text.Trim();
            var restaurantName = txtRegisterRestaurant.Text.Trim();
            // Lowercased before validation, so the slug check sees only lowercase letters from the
            // input.
            var domain = txtRegisterDomain.Text.Trim().ToLowerInvariant();
            var email = txtRegisterEmail.Text.Trim();
            var username = txtRegisterUser.Text.Trim();
            var password = txtRegisterPassword.Text;
            var passwordAgain = txtRegisterPasswordAgain.Text;

            // A bare name gains the https scheme and any path or query is dropped, so only scheme,
            // host and port go to the server.
            if (!TryNormalizeHost(host, out var normalizedRegisterHost))
            {
                MessageBox.Show(L("setup.register.validation.host", "Kayit icin gecerli bir SelfQR host girin. Ornek: https://sync.example"), L("setup.register.title", "Kayit Ol"), MessageBoxButtons.OK, MessageBoxIcon.Error);
                txtRegisterHost.Focus();
                return;
            }

            if (string.IsNullOrWhiteSpace(restaurantName) ||
                string.IsNullOrWhiteSpace(domain) ||
                string.IsNullOrWhiteSpace(email) ||
                string.IsNullOrWhiteSpace(username) ||
                string.IsNullOrWhiteSpace(password) ||
                string.IsNullOrWhiteSpace(passwordAgain))
            {
                MessageBox.Show(L("setup.register.validation.all_fields", "Kayit olmak icin tum alanlari doldurun."), L("setup.register.title", "Kayit Ol"), MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            if (!IsValidDomainSlug(domain))
            {
                MessageBox.Show(L("setup.register.validation.domain", "Alan adi sadece kucuk harf, rakam ve tire icerebilir."), L("setup.register.title", "Kayit Ol"), MessageBoxButtons.OK, MessageBoxIcon.Error);
                txtRegisterDomain.Focus();
                return;
            }

            if (!LooksLikeEmail(email))
            {
                MessageBox.Show(L("setup.register.validation.email", "Gecerli bir e-posta adresi girin."), L("setup.register.title", "Kayit Ol"), MessageBoxButtons.OK, MessageBoxIcon.Error);
                txtRegisterEmail.Focus();
                return;
            }

            if (!IsValidUsername(username))
            {
                MessageBox.Show(L("setup.register.validation.username", "Kullanici adi sadece harf, rakam, nokta ve @ karakterlerini icerebilir."), L("setup.register.title", "Kayit Ol"), MessageBoxButtons.OK, MessageBoxIcon.Error);
                txtRegisterUser.Focus();
                return;
            }

            // Length counts UTF-16 characters, and spaces count too, since the password is not
            // trimmed.
            if (password.Length < 6)
            {
                MessageBox.Show(L("setup.register.validation.password_length", "Sifre en az 6 karakter olmalidir."), L("setup.register.title", "Kayit Ol"), MessageBoxButtons.OK, MessageBoxIcon.Error);
                txtRegisterPassword.Focus();
                return;
            }

            if (password != passwordAgain)
            {
                MessageBox.Show(L("setup.register.validation.password_match", "Sifreler birbiriyle uyusmuyor."), L("setup.register.title", "Kayit Ol"), MessageBoxButtons.OK, MessageBoxIcon.Error);
                txtRegisterPasswordAgain.Focus();
                return;
            }

            var originalButtonText = btnRegister.Text;
            registerBusy = true;
            btnRegister.Enabled = false;
            btnRegister.Text = L("setup.register.action.saving", "Kaydediliyor...");

            try
            {
                var registration = await RegisterSetupAccountAsync(normalizedRegisterHost, new SetupRegistrationRequest
                {
                    AlanAdi = domain,
                    RestoranAdi = restaurantName,
                    Eposta = email,
                    KullaniciAdi = username,
                    Parola = password
                });

                // The normalized host replaces both host boxes, so later localization lookups and
                // the install use the same host string.
                txtSyncHost.Text = normalizedRegisterHost;
                txtSyncUser.Text = registration.KullaniciAdi;
                txtSyncPass.Text = registration.Parola;
                txtRegisterHost.Text = normalizedRegisterHost;
                SelectedSelfQrHost = normalizedRegisterHost;
                SelectedSelfQrUsername = registration.KullaniciAdi;
                SelectedSelfQrPassword = registration.Parola;
                // Forced refresh for the host the account was created on, run after the values are
                // stored.
                await RefreshLocalizationAsync(normalizedRegisterHost, true);

                tabs.SelectedTab = setupTab;
                txtSyncUser.Focus();
                txtSyncUser.SelectAll();

                MessageBox.Show(
                    L("setup.register.success.message", "Kayit basariyla olusturuldu. Kullanici adi ve sifreniz kurulum sekmesine aktarildi. Kuruluma devam edebilirsiniz."),
                    L("setup.register.success.title", "Kayit Tamamlandi"),
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, L("setup.register.title", "Kayit Ol"), MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                registerBusy = false;
                btnRegister.Enabled = true;
                btnRegister.Text = originalButtonText;
            }
        };

        // Mod değişince görünürlük güncelle
        cmbInstallMode.SelectedIndexChanged += (_, _) =>
        {
            // Wired before ApplyLocalizedInstallTexts runs, so setting the index there already
            // drives ApplyInstallMode.
            var mode = cmbInstallMode.SelectedIndex == (int)SetupInstallMode.ClientOnly
                ? SetupInstallMode.ClientOnly
                : SetupInstallMode.Full;
            ApplyInstallMode(mode);
        };

        var setupControls = new Control[]
        {
            lblInstallMode, cmbInstallMode, lblModeNote,
            lblPort, txtPort, lblInstallDrive, cmbInstallDrive,
            lblApiPort, txtApiPort, lblWebPort, txtWebPort,
            lblLocalApiHost, txtLocalApiHost,
            lblDbPass, txtDbPass, chkShowDbPass,
            syncSep, lblSyncTitle,
            lblSyncHost, txtSyncHost,
            lblSyncUser, txtSyncUser,
            lblSyncPass, txtSyncPass, chkShowSyncPass,
            lblNote
        };

        var registerControls = new Control[]
        {
            lblRegisterHost, txtRegisterHost,
            lblRegisterRestaurant, txtRegisterRestaurant,
            lblRegisterDomain, txtRegisterDomain,
            lblRegisterEmail, txtRegisterEmail,
            lblRegisterUser, txtRegisterUser,
            lblRegisterPassword, txtRegisterPassword, chkRegisterShowPassword,
            lblRegisterPasswordAgain, txtRegisterPasswordAgain, chkRegisterShowPasswordAgain,
            registerNote,
            btnRegister
        };

        setupTab.Controls.AddRange(setupControls);
        registerTab.Controls.AddRange(registerControls);
        // Controls are placed on their tabs before texts are applied. ApplyLocalizedInstallTexts
        // then sets the mode, which hides the fields that client-only mode does not use.
        ApplyLocalizedInstallTexts();

        // Escape triggers the cancel button. No AcceptButton is set, so Enter reaches install only
        // through the sync password box.
        CancelButton = btnCancel;
        Controls.AddRange(new Control[]
        {
            lblLanguage!,
            cmbLanguage!,
            tabs, btnInstall, btnCancel
        });

        // Initial focus goes to the language combo, so no text box or button holds focus when the
        // form appears.
        Shown += (_, _) =>
        {
            if (cmbLanguage!.CanFocus)
            {
                cmbLanguage.Focus();
            }
        };
    }

    // ------------------------------------------------------------------
    // Yönetim formu — mevcut kurulum var
    // ------------------------------------------------------------------
    private void BuildManageUi()
    {
        // Builds the manage view for an existing install: update, uninstall and cancel buttons
        // under a title and description whose wording depends on whether only the client is
        // installed. The language combo refreshes against the stored sync host, which is either
        // the constructor's initial host or the default.
        ClientSize = new Size(560, 228);

        Label? lblLanguage = null;
        ComboBox? cmbLanguage = null;

        var lblTitle = new Label
        {
            Font = new Font("Segoe UI", 12f, FontStyle.Bold),
            ForeColor = Color.FromArgb(30, 90, 160),
            Location = new Point(16, 58),
            AutoSize = true,
        };

        var separator = new Panel
        {
            BackColor = Color.FromArgb(200, 200, 200),
            Location = new Point(16, 86),
            Size = new Size(528, 1)
        };

        var lblMsg = new Label
        {
            Location = new Point(16, 98),
            Size = new Size(528, 56),
            ForeColor = Color.FromArgb(60, 60, 60),
        };

        var btnUpdate = new Button
        {
            DialogResult = DialogResult.OK,
            Location = new Point(250, 170),
            Size = new Size(98, 30),
            FlatStyle = FlatStyle.Flat,
            BackColor = Color.FromArgb(30, 90, 160),
            ForeColor = Color.White,
        };
        btnUpdate.FlatAppearance.BorderSize = 0;
        bool updateMouseTriggered = false;
        // Same mouse guard as the install button. The button's DialogResult.OK is applied to the
        // form on every click, so RequestedAction and Confirmed, not DialogResult, show which
        // action was chosen.
        btnUpdate.MouseDown += (_, _) => updateMouseTriggered = true;
        btnUpdate.Click += (_, _) =>
        {
            if (!updateMouseTriggered)
            {
                SetupDiagnostics.Log("Update click ignored because it was not triggered by mouse input.");
                return;
            }
            updateMouseTriggered = false;
            SetupDiagnostics.Log("Update button clicked.");
            RequestedAction = SetupAction.Update;
            Confirmed = true;
            Close();
        };

        var btnUninstall = new Button
        {
            DialogResult = DialogResult.OK,
            Location = new Point(362, 170),
            Size = new Size(80, 30),
            FlatStyle = FlatStyle.Flat,
            BackColor = Color.FromArgb(160, 40, 30),
            ForeColor = Color.White,
        };
        btnUninstall.FlatAppearance.BorderSize = 0;
        bool uninstallMouseTriggered = false;
        btnUninstall.MouseDown += (_, _) => uninstallMouseTriggered = true;
        // Same guard; a mouse click here leads to Uninstall.
        btnUninstall.Click += (_, _) =>
        {
            if (!uninstallMouseTriggered)
            {
                SetupDiagnostics.Log("Uninstall click ignored because it was not triggered by mouse input.");
                return;
            }
            uninstallMouseTriggered = false;
            SetupDiagnostics.Log("Uninstall button clicked.");
            RequestedAction = SetupAction.Uninstall;
            Confirmed = true;
            Close();
        };

        var btnCancel = new Button
        {
            DialogResult = DialogResult.Cancel,
            Location = new Point(466, 170),
            Size = new Size(72, 30),
        };
        btnCancel.Click += (_, _) =>
        {
            SetupDiagnostics.Log("Manage dialog cancel clicked.");
            Close();
        };

        // Rewrites the title, description and button texts. It runs once at build time and again
        // on each language change.
        void ApplyLocalizedManageTexts()
        {
            var title = _isClientOnlyInstalled
                ? L("setup.manage.title.client", "Adisyon Client Yonetimi")
                : L("setup.manage.title.service", "Adisyon Service Yonetimi");
            Text = title;
            lblTitle.Text = title;
            lblMsg.Text = _isClientOnlyInstalled
                ? L("setup.manage.description.client", "Bu bilgisayarda kurulu bir Adisyon Client bulundu. Guncelle secenegi mevcut baglanti ayarlarini koruyarak yeni paketi uygular; kaldir secenegi istemci dosyalarini ve kurulum kayitlarini siler.")
                : L("setup.manage.description.service", "Bu bilgisayarda kurulu bir Adisyon surumu bulundu. Guncelle secenegi mevcut ayarlari koruyarak yeni paketi uygular; kaldir secenegi servis, veritabani ve dosyalari siler.");
            btnUpdate.Text = L("setup.manage.action.update", "Guncelle");
            btnUninstall.Text = L("setup.manage.action.uninstall", "Kaldir");
            btnCancel.Text = L("setup.common.cancel", "Iptal");
            if (lblLanguage != null)
            {
                lblLanguage.Text = L("setup.common.language", "Dil:");
            }
        }

        (lblLanguage, cmbLanguage) = CreateLanguageSelector(
            new Point(16, 18),
            new Point(376, 14),
            160,
            () => SelectedSelfQrHost,
            ApplyLocalizedManageTexts);

        // Escape maps to cancel, which closes the form without setting Confirmed.
        CancelButton = btnCancel;

        Shown += (_, _) =>
        {
            if (cmbLanguage!.CanFocus)
            {
                cmbLanguage.Focus();
            }
        };

        Controls.AddRange(new Control[]
        {
            lblLanguage!,
            cmbLanguage!,
            lblTitle, separator, lblMsg, btnUpdate, btnUninstall, btnCancel
        });

        // Applied after the controls exist, because CreateLanguageSelector does not call it when
        // it creates the selector.
        ApplyLocalizedManageTexts();
    }

    /// <summary>
    /// Normalizes the root and derives the backend, client and database data paths from it, keeping
    /// all four properties consistent. A null or blank root falls back to the system drive root.
    /// </summary>
    private void ApplyInstallDrive(string? driveRoot)
    {
        var normalizedDriveRoot = NormalizeDriveRoot(driveRoot);
        SelectedInstallDriveRoot = normalizedDriveRoot;
        SelectedBackendInstallDir = BuildBackendInstallDir(normalizedDriveRoot);
        SelectedFrontendInstallDir = BuildFrontendInstallDir(normalizedDriveRoot);
        SelectedMariaDbDataDir = BuildMariaDbDataDir(normalizedDriveRoot);
    }

    /// <summary>
    /// Returns the first private IPv4 address on an up, non-loopback, non-tunnel interface. If
    /// there is none, it returns the first other IPv4 address seen; if there is none at all, or
    /// enumeration throws, an empty string. Interfaces and addresses are taken in the order the
    /// system reports them.
    /// </summary>
    private static string DetectSuggestedLocalApiHost()
    {
        try
        {
            var fallback = string.Empty;
            foreach (var network in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (network.OperationalStatus != OperationalStatus.Up)
                {
                    continue;
                }

                if (network.NetworkInterfaceType == NetworkInterfaceType.Loopback ||
                    network.NetworkInterfaceType == NetworkInterfaceType.Tunnel)
                {
                    continue;
                }

                foreach (var unicast in network.GetIPProperties().UnicastAddresses)
                {
                    if (unicast.Address.AddressFamily != AddressFamily.InterNetwork)
                    {
                        continue;
                    }

                    var address = unicast.Address.ToString();
                    if (string.IsNullOrWhiteSpace(address) || IPAddress.IsLoopback(unicast.Address))
                    {
                        continue;
                    }

                    if (IsPrivateIpv4(unicast.Address))
                    {
                        return address;
                    }

                    if (fallback.Length == 0)
                    {
                        fallback = address;
                    }
                }
            }

            return fallback;
        }
        catch
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Lists ready fixed drives as normalized, distinct roots sorted case-insensitively; removable,
    /// network and not-ready drives are excluded. An empty result or an exception falls back to the
    /// root of the system directory, or C: when that is blank.
    /// </summary>
    private static IReadOnlyList<string> GetEligibleInstallDriveRoots()
    {
        try
        {
            var roots = DriveInfo.GetDrives()
                .Where(drive => drive.IsReady && drive.DriveType == DriveType.Fixed)
                .Select(drive => NormalizeDriveRoot(drive.RootDirectory.FullName))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(root => root, StringComparer.OrdinalIgnoreCase)
                .ToArray();

            if (roots.Length > 0)
            {
                return roots;
            }
        }
        catch
        {
        }

        return new[] { NormalizeDriveRoot(SafePathRoot(Environment.SystemDirectory) ?? "C:\\") };
    }

    /// <summary>
    /// Prefers the Program Files drive when it is eligible, then the first eligible drive, then the
    /// Program Files root itself.
    /// </summary>
    private static string DetectDefaultInstallDriveRoot()
    {
        var programFilesRoot = NormalizeDriveRoot(SafePathRoot(
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles)));
        var eligibleRoots = GetEligibleInstallDriveRoots();

        return eligibleRoots.FirstOrDefault(root =>
                   string.Equals(root, programFilesRoot, StringComparison.OrdinalIgnoreCase))
               ?? eligibleRoots.FirstOrDefault()
               ?? programFilesRoot;
    }

    /// <summary>
    /// Reduces any path to its root with a trailing separator: D: becomes D:\ and a full path on D:
    /// also becomes D:\. Blank input falls back to the system directory's root, or C:\ when that is
    /// empty.
    /// </summary>
    private static string NormalizeDriveRoot(string? driveRoot)
    {
        var normalized = string.IsNullOrWhiteSpace(driveRoot)
            ? SafePathRoot(Environment.SystemDirectory) ?? "C:\\"
            : Path.GetPathRoot(driveRoot) ?? driveRoot.Trim();

        if (!normalized.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal))
        {
            return normalized + Path.DirectorySeparatorChar;
        }

        return normalized;
    }

    // Mono on Linux gives "" for ProgramFiles and SystemDirectory, and Path.GetPathRoot("") throws.
    private static string? SafePathRoot(string path)
    {
        return string.IsNullOrWhiteSpace(path) ? null : Path.GetPathRoot(path);
    }

    private static string BuildBackendInstallDir(string driveRoot)
    {
        return BuildInstallDir(driveRoot, "RenmeVia");
    }

    private static string BuildFrontendInstallDir(string driveRoot)
    {
        return BuildInstallDir(driveRoot, "AdisyonClient");
    }

    /// <summary>
    /// Places the folder under Program Files when the chosen drive is the Program Files drive,
    /// otherwise directly at the drive root. Example: with Program Files on C:, choosing C: gives
    /// the Program Files folder plus the name, while choosing D: gives D:\ plus the name.
    /// </summary>
    private static string BuildInstallDir(string driveRoot, string folderName)
    {
        var normalizedDriveRoot = NormalizeDriveRoot(driveRoot);
        var defaultProgramFilesRoot = NormalizeDriveRoot(SafePathRoot(
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles)));

        if (string.Equals(normalizedDriveRoot, defaultProgramFilesRoot, StringComparison.OrdinalIgnoreCase))
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), folderName);
        }

        return Path.Combine(normalizedDriveRoot, folderName);
    }

    /// <summary>
    /// Unlike the two install folders, the data directory always sits at the drive root, even on
    /// the Program Files drive.
    /// </summary>
    private static string BuildMariaDbDataDir(string driveRoot)
    {
        return Path.Combine(NormalizeDriveRoot(driveRoot), "SelmeTraEmbeddedDb", "data");
    }

    /// <summary>
    /// True when the first byte is 10, when it is 172 and the second byte is 16 to 31, or when the
    /// first two bytes are 192 and 168. For example, 172.31 is private and 172.32 is not. IPv6
    /// addresses have 16 bytes and return false.
    /// </summary>
    private static bool IsPrivateIpv4(IPAddress address)
    {
        var bytes = address.GetAddressBytes();
        if (bytes.Length != 4)
        {
            return false;
        }

        return bytes[0] == 10 ||
            (bytes[0] == 172 && bytes[1] >= 16 && bytes[1] <= 31) ||
            (bytes[0] == 192 && bytes[1] == 168);
    }

    /// <summary>
    /// Folds the Turkish dotted and cedilla letters to plain ASCII and lowercases invariantly. It
    /// then keeps letters and digits, turns each run of spaces or hyphens into one hyphen, drops
    /// every other character and trims hyphens at both ends. Example: A &amp; B Cafe gives
    /// a-b-cafe, because the ampersand is dropped and the spaces around it collapse into one
    /// hyphen. Other non-ASCII letters, such as é, stay as they are.
    /// </summary>
    private static string GenerateSlug(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        var transliterated = new StringBuilder(value.Length);
        foreach (var ch in value.Trim())
        {
            switch (ch)
            {
                case 'Ç':
                case 'ç':
                    transliterated.Append('c');
                    break;
                case 'Ğ':
                case 'ğ':
                    transliterated.Append('g');
                    break;
                case 'I':
                case 'İ':
                case 'ı':
                    transliterated.Append('i');
                    break;
                case 'Ö':
                case 'ö':
                    transliterated.Append('o');
                    break;
                case 'Ş':
                case 'ş':
                    transliterated.Append('s');
                    break;
                case 'Ü':
                case 'ü':
                    transliterated.Append('u');
                    break;
                default:
                    transliterated.Append(ch);
                    break;
            }
        }

        var lowered = transliterated.ToString().ToLowerInvariant();
        var slug = new StringBuilder(lowered.Length);
        var lastWasDash = false;

        foreach (var ch in lowered)
        {
            if (char.IsLetterOrDigit(ch))
            {
                slug.Append(ch);
                lastWasDash = false;
                continue;
            }

            if (char.IsWhiteSpace(ch) || ch == '-')
            {
                if (!lastWasDash)
                {
                    slug.Append('-');
                    lastWasDash = true;
                }
            }
        }

        return slug.ToString().Trim('-');
    }

    /// <summary>
    /// Any value the MailAddress constructor can parse counts as valid; the parsed object is
    /// discarded.
    /// </summary>
    private static bool LooksLikeEmail(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        try
        {
            _ = new MailAddress(value);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// char.IsLower admits lowercase letters of any alphabet, and consecutive hyphens are allowed;
    /// only leading and trailing hyphens are rejected.
    /// </summary>
    private static bool IsValidDomainSlug(string value)
    {
        return !string.IsNullOrWhiteSpace(value)
            && value.All(ch => char.IsLower(ch) || char.IsDigit(ch) || ch == '-')
            && !value.StartsWith("-", StringComparison.Ordinal)
            && !value.EndsWith("-", StringComparison.Ordinal);
    }

    /// <summary>
    /// Letters of any alphabet, digits, the dot and @ are allowed; hyphen, underscore and spaces
    /// are not.
    /// </summary>
    private static bool IsValidUsername(string value)
    {
        return !string.IsNullOrWhiteSpace(value)
            && value.All(ch => char.IsLetterOrDigit(ch) || ch == '.' || ch == '@');
    }

    /// <summary>
    /// Adds https when the value has no scheme separator, parses it as an absolute URI and keeps
    /// only scheme, host and port, with no trailing slash. A bare name followed by a port and a
    /// path gains https and loses the path. Blank input, or a URI without a host, returns false
    /// with an empty result.
    /// </summary>
    private static bool TryNormalizeHost(string value, out string normalizedHost)
    {
        normalizedHost = string.Empty;
        var trimmed = value.Trim();
        if (trimmed.Length == 0)
        {
            return false;
        }

        if (trimmed.IndexOf("://", StringComparison.Ordinal) < 0)
        {
            trimmed = "https://" + trimmed;
        }

        if (!Uri.TryCreate(trimmed, UriKind.Absolute, out var uri) || string.IsNullOrWhiteSpace(uri.Host))
        {
            return false;
        }

        normalizedHost = uri.GetLeftPart(UriPartial.Authority).TrimEnd('/');
        return true;
    }

    // ------------------------------------------------------------------
    // Port / IP kontrol yardımcıları
    // ------------------------------------------------------------------

    private static bool IsManagedMariaDbOnPort(int port, out string serviceName)
    {
        // Reports a managed database service when the registry has a service key under either of
        // the two port-suffixed names, checked in order; the first match is returned. A registry
        // error for one name is ignored and the next name is tried.
        serviceName = string.Empty;

        foreach (var candidateServiceName in new[]
        {
            $"SelmeTraEmbeddedDb-{port}",
            $"SelmeTraMariaDB-{port}"
        })
        {
            try
            {
                using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
                    @"SYSTEM\CurrentControlSet\Services\" + candidateServiceName);
                if (key is not null)
                {
                    serviceName = candidateServiceName;
                    return true;
                }
            }
            catch { }
        }

        return false;
    }

    /// <summary>
    /// A port counts as free when no active TCP listener on any local address uses it. If the
    /// listener table cannot be read, the method briefly binds a listener on loopback instead, and
    /// a failed bind means busy. Established connections are not considered.
    /// </summary>
    private static bool IsTcpPortAvailable(int port)
    {
        try
        {
            var activeListeners = IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners();
            return activeListeners.All(endpoint => endpoint.Port != port);
        }
        catch
        {
            try
            {
                var listener = new TcpListener(IPAddress.Loopback, port);
                listener.Start();
                listener.Stop();
                return true;
            }
            catch
            {
                return false;
            }
        }
    }

    /// <summary>
    /// Scans upward from the port after startingPort, never below 1024, skipping reserved ports,
    /// and returns the first one IsTcpPortAvailable accepts, or null when no port up to 65535 is
    /// free. Non-positive reserved values are ignored. Example: starting at 3313 with 3314
    /// reserved, the next port tried is 3315. Each candidate reads the listener table again.
    /// </summary>
    private static int? FindNextAvailableTcpPort(int startingPort, params int[] reservedPorts)
    {
        var reserved = new HashSet<int>(reservedPorts.Where(port => port > 0));
        for (var candidate = Math.Max(1024, startingPort + 1); candidate <= 65535; candidate++)
        {
            if (reserved.Contains(candidate))
            {
                continue;
            }

            if (IsTcpPortAvailable(candidate))
            {
                return candidate;
            }
        }

        return null;
    }
}
