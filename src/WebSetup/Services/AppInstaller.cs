namespace ElraTro.WebSetup.Services;

using System.Diagnostics;
using System.Linq;
using System.Reflection;

/// <summary>
/// Installs the ElraTro desktop program with its own Inno Setup installer, run silently, and looks
/// after what lies around it: the running program, the install folder, the version on disk and
/// shortcuts left by older setups.
/// </summary>
internal static class AppInstaller
{
    public const string AppExe = "ElraTro.Desktop.App.exe";

    /// <summary>Whether one of the processes OldInstall closes before it uninstalls is running.</summary>
    public static bool IsAppRunning()
    {
        foreach (var name in OldInstall.AppProcesses)
        {
            var found = Process.GetProcessesByName(name);
            foreach (var p in found) p.Dispose();
            if (found.Length > 0) return true;
        }
        return false;
    }

    /// <summary>
    /// The folder as a local Windows path "X:\a\b": quotes and spaces around it dropped, / read as
    /// \, doubled \ and . parts removed, .. applied, no trailing \ (except on a bare drive "X:\").
    /// Null for anything else: empty, relative, "X:a", a network path (\\server\share).
    /// </summary>
    public static string? NormaliseFolder(string? text)
    {
        var path = (text ?? string.Empty).Trim().Trim('"').Trim().Replace('/', '\\');
        if (path.Length < 2 || path[0] is not (>= 'A' and <= 'Z' or >= 'a' and <= 'z') || path[1] != ':') return null;
        if (path.Length > 2 && path[2] != '\\') return null;

        var parts = new List<string>();
        foreach (var part in path.Substring(2).Split(new[] { '\\' }, StringSplitOptions.RemoveEmptyEntries))
        {
            var name = part.TrimEnd(' ');
            if (name.Length == 0 || name == ".") continue;
            if (name == "..")
            {
                if (parts.Count > 0) parts.RemoveAt(parts.Count - 1);
                continue;
            }
            parts.Add(name);
        }
        return char.ToUpperInvariant(path[0]) + ":\\" + string.Join("\\", parts);
    }

    /// <summary>True when the folder is on the drive Windows is installed on.</summary>
    public static bool OnWindowsDrive(string folder)
    {
        var windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        return windows.Length >= 2 && folder.Length >= 2 && windows[1] == ':'
            && string.Equals(windows.Substring(0, 2), folder.Substring(0, 2), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Runs the installer silently into folder with the setup type (innoType), the desktop icon and
    /// auto-start tasks, for the current user only or for all users, logging into logFolder. The data
    /// folder, when given, is passed on for the program's settings. Returns the installed program.
    /// </summary>
    public static async Task<string> InstallAsync(string installer, string innoType, string folder, bool perUser, bool desktopIcon, bool autoStart,
        string logFolder, string? dataFolder)
    {
        Directory.CreateDirectory(logFolder);
        var log = Path.Combine(logFolder, $"ElraTro-Install-{DateTime.Now:yyyyMMdd-HHmmss}.log");
        var tasks = string.Join(",", new[] { desktopIcon ? "desktopicon" : null, autoStart ? "autostart" : null }.Where(t => t is not null));
        var args = "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART /SP- /CLOSEAPPLICATIONS"
            + (perUser ? " /CURRENTUSER" : " /ALLUSERS")
            + $" /DIR=\"{folder}\""
            + (string.IsNullOrWhiteSpace(innoType) ? string.Empty : $" /TYPE={innoType}")
            + $" /TASKS=\"{tasks}\""
            + $" /LOG=\"{log}\""
            + (string.IsNullOrWhiteSpace(dataFolder) ? string.Empty : $" /DATAFOLDER=\"{dataFolder}\"");

        var code = await ProcessRunner.RunAsync(installer, args, Path.GetDirectoryName(installer)).ConfigureAwait(false);
        if (code != 0)
        {
            throw new InvalidOperationException($"The ElraTro installer stopped (exit code {code}). Close ElraTro if it is open and click Retry. Details: {log}");
        }

        var exe = Path.Combine(folder, AppExe);
        if (!File.Exists(exe))
        {
            throw new InvalidOperationException($"The ElraTro installer finished, but {AppExe} is not in {folder}. Details: {log}");
        }
        SetupLog.Info($"Installed {exe}");
        return exe;
    }

    /// <summary>x.y.z of the program's file version, or null when it cannot be read.</summary>
    public static string? InstalledVersion(string? exe)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(exe) || !File.Exists(exe)) return null;
            var info = FileVersionInfo.GetVersionInfo(exe);
            if (info.FileMajorPart == 0 && info.FileMinorPart == 0 && info.FileBuildPart == 0) return null;
            return $"{info.FileMajorPart}.{info.FileMinorPart}.{info.FileBuildPart}";
        }
        catch (Exception ex)
        {
            SetupLog.Warn($"Version of {exe} not read: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Shell shortcuts (desktop, Start menu, Startup; this user's and all users') that start an
    /// ElraTro program from another folder are pointed at exe. Returns how many were changed.
    /// Shortcuts are read and written through the Windows Script Host; without it nothing changes.
    /// </summary>
    public static int RedirectOldShortcuts(string exe)
    {
        Type? shellType;
        object? shell;
        try
        {
            // Null, or an exception, where the Windows Script Host is missing or switched off.
            shellType = Type.GetTypeFromProgID("WScript.Shell");
            shell = shellType is null ? null : Activator.CreateInstance(shellType);
        }
        catch (Exception ex)
        {
            SetupLog.Warn($"Shortcuts not checked (Windows Script Host: {ex.Message})");
            return 0;
        }
        if (shellType is null || shell is null)
        {
            SetupLog.Info("No Windows Script Host - shortcuts not checked.");
            return 0;
        }

        var folders = new[]
        {
            Environment.SpecialFolder.DesktopDirectory, Environment.SpecialFolder.CommonDesktopDirectory,
            Environment.SpecialFolder.Programs, Environment.SpecialFolder.CommonPrograms,
            Environment.SpecialFolder.Startup, Environment.SpecialFolder.CommonStartup
        }.Select(Environment.GetFolderPath).Where(f => !string.IsNullOrEmpty(f) && Directory.Exists(f)).Distinct(StringComparer.OrdinalIgnoreCase);

        var count = 0;
        foreach (var folder in folders)
        {
            string[] links;
            try { links = Directory.GetFiles(folder, "*.lnk", SearchOption.AllDirectories); }
            catch (Exception ex) { SetupLog.Warn($"Shortcuts in {folder} not read: {ex.Message}"); continue; }

            foreach (var link in links)
            {
                try
                {
                    var shortcut = shellType.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { link });
                    var type = shortcut.GetType();
                    var target = type.InvokeMember("TargetPath", BindingFlags.GetProperty, null, shortcut, null) as string;
                    // Only a shortcut to the same program in another folder is an old one.
                    if (string.IsNullOrEmpty(target)
                        || !Path.GetFileName(target).Equals(Path.GetFileName(exe), StringComparison.OrdinalIgnoreCase)
                        || string.Equals(target, exe, StringComparison.OrdinalIgnoreCase)) continue;

                    type.InvokeMember("TargetPath", BindingFlags.SetProperty, null, shortcut, new object[] { exe });
                    type.InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, shortcut, new object[] { Path.GetDirectoryName(exe)! });
                    type.InvokeMember("IconLocation", BindingFlags.SetProperty, null, shortcut, new object[] { exe + ",0" });
                    type.InvokeMember("Save", BindingFlags.InvokeMethod, null, shortcut, null);
                    SetupLog.Info($"Shortcut {link}: {target} -> {exe}");
                    count++;
                }
                catch (Exception ex)
                {
                    SetupLog.Warn($"Shortcut {link} not changed: {ex.Message}");
                }
            }
        }
        return count;
    }
}
