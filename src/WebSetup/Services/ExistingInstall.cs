namespace ElraTro.WebSetup.Services;

using Microsoft.Win32;

/// <summary>
/// The ElraTro desktop program already installed on this PC, as its Inno Setup uninstall entry
/// describes it (the same entry OldInstall.StillInstalled looks for).
/// </summary>
internal sealed class ExistingInstall
{
    /// <summary>The uninstall entry Inno Setup writes for ElraTro's AppId.</summary>
    const string UninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{E6805D97-4B52-474F-A162-8E303B718131}_is1";

    public string Version { get; set; } = string.Empty;
    public string Folder { get; set; } = string.Empty;

    /// <summary>unins000.exe in the program folder, unquoted; null when the entry names none.</summary>
    public string? Uninstaller { get; set; }

    /// <summary>Installed for the current user only (the entry is under HKCU).</summary>
    public bool PerUser { get; set; }

    /// <summary>
    /// The installed ElraTro, or null when there is none. A machine install is looked for in the
    /// 64- and 32-bit registry views, then a per-user install in HKCU. An entry without a folder
    /// counts as none; a registry error is logged and counts as none.
    /// </summary>
    public static ExistingInstall? Find()
    {
        try
        {
            return Read(RegistryHive.LocalMachine, RegistryView.Registry64, false)
                ?? Read(RegistryHive.LocalMachine, RegistryView.Registry32, false)
                ?? Read(RegistryHive.CurrentUser, RegistryView.Default, true);
        }
        catch (Exception ex)
        {
            SetupLog.Warn($"Installed ElraTro not read: {ex.Message}");
            return null;
        }
    }

    static ExistingInstall? Read(RegistryHive hive, RegistryView view, bool perUser)
    {
        using var b = RegistryKey.OpenBaseKey(hive, view);
        using var k = b.OpenSubKey(UninstallKey);
        if (k is null) return null;

        // Inno Setup writes the folder twice: "InstallLocation" with a trailing backslash and
        // "Inno Setup: App Path" without one.
        var folder = (k.GetValue("Inno Setup: App Path") as string ?? k.GetValue("InstallLocation") as string)?.Trim().TrimEnd('\\', '/');
        if (string.IsNullOrEmpty(folder)) return null;

        // UninstallString is the quoted exe: "C:\Program Files\ElraTro Pro\unins000.exe".
        var uninstaller = (k.GetValue("UninstallString") as string)?.Trim().Trim('"');
        var version = k.GetValue("DisplayVersion") as string;

        var found = new ExistingInstall
        {
            Version = string.IsNullOrWhiteSpace(version) ? "(version unknown)" : version!.Trim(),
            Folder = folder!,
            Uninstaller = string.IsNullOrEmpty(uninstaller) ? null : uninstaller,
            PerUser = perUser
        };
        SetupLog.Info($"Installed: ElraTro {found.Version} in {found.Folder}{(perUser ? " (this user only)" : string.Empty)}");
        return found;
    }
}
