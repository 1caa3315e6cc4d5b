/// <summary>
/// ProgressSnapshot pairs a percent with a message, the same two values ProgressForm.UpdateStatus
/// takes. UpdateConfigModel is a mutable bag of install settings (mode, ports, database passwords,
/// install and data folders, hosts, credentials and client resolution details), and every property
/// starts from a default.
/// </summary>
internal sealed record ProgressSnapshot(
    int Percent,
    string Message);

internal sealed class UpdateConfigModel
{
    public string InstallMode { get; set; } = "full";
    public int Port { get; set; } = 3313;
    public int ApiPort { get; set; } = 5000;
    public int WebPort { get; set; } = 8080;
    public string DbPassword { get; set; } = string.Empty;
    public string DbAdminPassword { get; set; } = string.Empty;
    /// <summary>
    /// Defaults to false; nothing in this type sets it.
    /// </summary>
    public bool RecoveredFromState { get; set; }

    /// <summary>
    /// Evaluated when the object is created, so this folder and the next resolve against the
    /// Program Files folder of the machine running the code.
    /// </summary>
    public string BackendInstallDir { get; set; } = System.IO.Path.Combine(
        System.Environment.GetFolderPath(System.Environment.SpecialFolder.ProgramFiles),
        "RenmeVia");

    public string FrontendInstallDir { get; set; } = System.IO.Path.Combine(
        System.Environment.GetFolderPath(System.Environment.SpecialFolder.ProgramFiles),
        "AdisyonClient");

    public string MariaDbDataDir { get; set; } = @"C:\SelmeTraEmbeddedDb\data";
    /// <summary>
    /// These string settings start empty, and this type does not tell an unset value from one
    /// deliberately left empty.
    /// </summary>
    public string LocalApiHost { get; set; } = string.Empty;
    public string SelfQrHost { get; set; } = string.Empty;
    public string SelfQrUsername { get; set; } = string.Empty;
    public string SelfQrPassword { get; set; } = string.Empty;
    public string ClientServerHost { get; set; } = string.Empty;
    public int ClientServerApiPort { get; set; } = 5000;
    public string ClientResolveMode { get; set; } = string.Empty;
    public string ClientResolveEndpoint { get; set; } = string.Empty;
    public string ClientAccessKey { get; set; } = string.Empty;
    public string UpdateManifestUrl { get; set; } = string.Empty;
}
