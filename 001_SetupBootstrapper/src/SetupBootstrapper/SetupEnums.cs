namespace SetupBootstrapper;

/// <summary>
/// The values equal the indexes of the install mode combo (0 = full, 1 = client only).
/// </summary>
internal enum SetupInstallMode
{
    Full = 0,
    ClientOnly = 1
}

/// <summary>
/// What the form asks Main to do. None stays when the form is cancelled.
/// </summary>
internal enum SetupAction
{
    None = 0,
    Install,
    Update,
    Uninstall
}
