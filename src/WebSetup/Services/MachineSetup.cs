namespace ElraTro.WebSetup.Services;

using System.Diagnostics;
using System.Management;
using System.Security.Principal;

using ElraTro.Licensing;

/// <summary>
/// The machine-wide places and people setup works with: ElraTro's ProgramData folder (licence,
/// setup.json, logs, downloads), the Windows user who will use ElraTro, and starting ElraTro as
/// that user.
/// </summary>
internal static class MachineSetup
{
    /// <summary>ProgramData\ElraTro Pro: the folder of the licence file and setup.json.</summary>
    public static string DataFolder => Path.GetDirectoryName(LicenseEndpoints.LicenseFilePath)!;

    /// <summary>Setup's own logs (the uninstaller's and installer's, and a copy of this run's).</summary>
    public static string LogFolder => Path.Combine(DataFolder, "Logs");

    /// <summary>Installers setup downloads; each is deleted once it has run.</summary>
    public static string DownloadFolder => Path.Combine(DataFolder, "Setup");

    public static void EnsureDataFolder()
    {
        Directory.CreateDirectory(DataFolder);
        Directory.CreateDirectory(DownloadFolder);
    }

    /// <summary>The licence file on this PC (as LicenseMonitor reads it), or null when there is none or it cannot be read.</summary>
    public static SignedLicense? ReadLicense()
    {
        try
        {
            var file = LicenseEndpoints.LicenseFilePath;
            return File.Exists(file) ? LicenseCodec.Deserialize(File.ReadAllText(file)) : null;
        }
        catch (Exception ex)
        {
            SetupLog.Warn($"Licence file unreadable: {ex.Message}");
            return null;
        }
    }

    public static void SaveLicense(SignedLicense license)
    {
        Write(LicenseEndpoints.LicenseFilePath, LicenseCodec.Serialize(license));
        SetupLog.Info($"Licence saved to {LicenseEndpoints.LicenseFilePath}");
    }

    public static void SaveSetupInfo(SetupInfo info)
    {
        Write(LicenseEndpoints.SetupFilePath, LicenseJson.Serialize(info, indented: true));
        SetupLog.Info($"Setup choices saved to {LicenseEndpoints.SetupFilePath} ({info.RunMode}, {info.SqlServer}, {info.DatabaseName})");
    }

    /// <summary>
    /// The Windows accounts made sysadmin of a new SQL Server Express instance: the account setup
    /// runs as, the desktop user (who may differ when setup was started with another admin's
    /// password) and the local Administrators group.
    /// </summary>
    public static List<string> SqlAdminAccounts()
    {
        var accounts = new List<string>();
        try { accounts.Add(WindowsIdentity.GetCurrent().Name); }
        catch (Exception ex) { SetupLog.Warn($"Current account unknown: {ex.Message}"); }
        accounts.Add(DesktopUser());
        accounts.Add(@"BUILTIN\Administrators");
        return accounts.Where(a => !string.IsNullOrWhiteSpace(a)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// DOMAIN\user of the person signed in at this PC's desktop (Win32_ComputerSystem.UserName).
    /// Without WMI, or with nobody at the console (remote desktop), the account setup runs as.
    /// </summary>
    public static string DesktopUser()
    {
        try
        {
            using var searcher = new ManagementObjectSearcher("SELECT UserName FROM Win32_ComputerSystem");
            foreach (ManagementObject o in searcher.Get())
                using (o)
                    if (o["UserName"] is string user && !string.IsNullOrWhiteSpace(user)) return user;
        }
        catch (Exception ex)
        {
            SetupLog.Warn($"Desktop user not read from WMI: {ex.Message}");
        }
        return Environment.UserDomainName + "\\" + Environment.UserName;
    }

    /// <summary>
    /// Starts ElraTro for the desktop user rather than as this elevated setup: through Explorer,
    /// which runs as that user without elevation. Where there is no Explorer, it is started directly.
    /// </summary>
    public static void LaunchAsDesktopUser(string exe)
    {
        var explorer = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "explorer.exe");
        var psi = File.Exists(explorer)
            ? new ProcessStartInfo(explorer, "\"" + exe + "\"") { UseShellExecute = false }
            : new ProcessStartInfo(exe) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(exe) };
        SetupLog.Info($"Launch: \"{psi.FileName}\" {psi.Arguments}");
        try
        {
            Process.Start(psi)?.Dispose();
        }
        catch (Exception ex)
        {
            // The installation is complete either way; the user can start ElraTro from its shortcut.
            SetupLog.Warn($"Could not start {exe}: {ex.Message}");
        }
    }

    /// <summary>UTF-8 without a byte-order mark, through a temporary file so a reader never sees half a file.</summary>
    internal static void Write(string file, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        var temp = file + ".tmp";
        File.WriteAllText(temp, text, new System.Text.UTF8Encoding(false));
        if (File.Exists(file)) File.Delete(file);
        File.Move(temp, file);
    }
}
