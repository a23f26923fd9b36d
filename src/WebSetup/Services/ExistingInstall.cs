namespace ElraTro.WebSetup.Services;

/// <summary>
/// The ElraTro desktop program already installed on this PC, as its Inno Setup uninstall entry
/// describes it (the entry OldInstall.StillInstalled looks for; SetupContext reads it at start).
/// </summary>
internal sealed class ExistingInstall
{
    public string Version { get; set; } = string.Empty;
    public string Folder { get; set; } = string.Empty;

    /// <summary>unins000.exe in the program folder, unquoted; null when the entry names none.</summary>
    public string? Uninstaller { get; set; }

    /// <summary>Installed for the current user only (the entry is under HKCU).</summary>
    public bool PerUser { get; set; }
}
