// A stand-in for ElraTro's own Inno Setup installer (ElraTro-Setup-x.y.z.exe), which is not to be had
// here. It does what AppInstaller and OldInstall ask of the real one, by the name it runs under:
// - as the installer, with Inno Setup's silent arguments (/VERYSILENT /SUPPRESSMSGBOXES /DIR= /TYPE=
//   /TASKS= /LOG= /CURRENTUSER /ALLUSERS ... and /DATAFOLDER=), it copies itself into the folder as
//   ElraTro.Desktop.App.exe and unins000.exe (so the program carries this build's file version) and
//   writes Inno Setup's uninstall entry for ElraTro's AppId, where ExistingInstall and
//   OldInstall.StillInstalled look for it (Mono's registry here);
// - as unins000.exe it removes both files and the entry again;
// - as ElraTro.Desktop.App.exe (the desktop program itself) it only notes in started.log beside it
//   that it was started, and exits.
// Shell shortcuts (the desktop icon task) are not made: there are none on this machine.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using Microsoft.Win32;

namespace ElraTro.Stubs.Installer
{
    public static class Program
    {
        private const string UninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{E6805D97-4B52-474F-A162-8E303B718131}_is1";
        private const string AppExe = "ElraTro.Desktop.App.exe";
        private const string UninstallerExe = "unins000.exe";

        private static StreamWriter _log;

        public static int Main(string[] args)
        {
            var self = Assembly.GetEntryAssembly().Location;
            var name = Path.GetFileName(self);
            var options = Parse(args);
            try
            {
                if (name.Equals(AppExe, StringComparison.OrdinalIgnoreCase)) return Started(self, args);

                if (!options.ContainsKey("VERYSILENT"))
                {
                    Console.Error.WriteLine("This stand-in for the ElraTro installer has no wizard: run it with /VERYSILENT.");
                    return 2;
                }
                if (options.TryGetValue("LOG", out var log) && !string.IsNullOrEmpty(log))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(log)));
                    _log = new StreamWriter(log, append: false) { AutoFlush = true };
                }
                Log("Log opened. (Stand-in for the ElraTro Inno Setup " + (IsUninstaller(name) ? "uninstaller" : "installer") + ")");
                Log("Command line: " + string.Join(" ", args));
                return IsUninstaller(name) ? Uninstall(self) : Install(self, options);
            }
            catch (Exception ex)
            {
                Log("Fatal error: " + ex.Message);
                // Inno Setup: 4 = a fatal error during the installation (uninstall: non-zero).
                return 4;
            }
            finally
            {
                _log?.Dispose();
            }
        }

        private static bool IsUninstaller(string name) => name.StartsWith("unins", StringComparison.OrdinalIgnoreCase);

        /// <summary>Inno Setup's "/NAME=value" and "/NAME" switches, names upper-cased.</summary>
        private static Dictionary<string, string> Parse(string[] args)
        {
            var options = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var arg in args.Where(a => a.StartsWith("/")))
            {
                var eq = arg.IndexOf('=');
                var key = (eq < 0 ? arg.Substring(1) : arg.Substring(1, eq - 1)).ToUpperInvariant();
                options[key] = eq < 0 ? string.Empty : arg.Substring(eq + 1).Trim('"');
            }
            return options;
        }

        private static string Version(string exe)
        {
            var v = FileVersionInfo.GetVersionInfo(exe);
            return v.FileMajorPart + "." + v.FileMinorPart + "." + v.FileBuildPart;
        }

        private static int Install(string self, Dictionary<string, string> options)
        {
            var version = Version(self);
            var perUser = options.ContainsKey("CURRENTUSER");
            // AppInstaller always names the folder.
            var folder = options["DIR"].TrimEnd('\\', '/');
            options.TryGetValue("TYPE", out var type);
            options.TryGetValue("TASKS", out var tasks);
            options.TryGetValue("DATAFOLDER", out var dataFolder);

            Log("Setup version: ElraTro " + version + " (stand-in)");
            Log("Dest dir: " + folder);
            Log("Setup type: " + (string.IsNullOrEmpty(type) ? "(default)" : type));
            Log("Selected tasks: " + (string.IsNullOrEmpty(tasks) ? "(none)" : tasks));
            Log("Install mode: " + (perUser ? "current user" : "all users"));
            Log("Data folder: " + (string.IsNullOrEmpty(dataFolder) ? "(SQL Server's own)" : dataFolder));

            Directory.CreateDirectory(folder);
            foreach (var file in new[] { AppExe, UninstallerExe })
            {
                File.Copy(self, Path.Combine(folder, file), overwrite: true);
                Log("Dest filename: " + Path.Combine(folder, file));
            }

            using (var root = perUser ? RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Default) : RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            using (var key = root.CreateSubKey(UninstallKey))
            {
                // What SetupContext reads back (and this stand-in's uninstaller: App Path).
                key.SetValue("Inno Setup: App Path", folder);
                key.SetValue("InstallLocation", folder + "\\");
                key.SetValue("DisplayVersion", version);
                key.SetValue("UninstallString", "\"" + Path.Combine(folder, UninstallerExe) + "\"");
                Log("Uninstall entry: " + key.Name);
            }
            if (!string.IsNullOrEmpty(tasks) && tasks.Split(',').Contains("desktopicon", StringComparer.OrdinalIgnoreCase))
                Log("Desktop icon: not made (the stand-in makes no shell shortcuts).");
            Log("Installation process succeeded.");
            return 0;
        }

        private static int Uninstall(string self)
        {
            var folder = Path.GetDirectoryName(self);
            Log("Uninstalling from " + folder);
            var app = Path.Combine(folder, AppExe);
            if (File.Exists(app))
            {
                File.Delete(app);
                Log("Deleted " + app);
            }

            // The entry whose folder is this one: all users (64-bit view) or this user.
            foreach (var root in new[] { RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64), RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Default) })
            using (root)
            {
                string path;
                using (var key = root.OpenSubKey(UninstallKey))
                    path = key?.GetValue("Inno Setup: App Path") as string;
                if (path == null || !Same(path, folder)) continue;
                root.DeleteSubKeyTree(UninstallKey);
                Log("Deleted the uninstall entry in " + root.Name);
            }

            // The uninstaller itself and the folder go last, as far as the system lets them.
            try { File.Delete(self); } catch (Exception ex) { Log("Uninstaller left in place: " + ex.Message); }
            try { if (!Directory.EnumerateFileSystemEntries(folder).Any()) Directory.Delete(folder); } catch (Exception ex) { Log("Folder left in place: " + ex.Message); }
            Log("Uninstallation process succeeded.");
            return 0;
        }

        private static bool Same(string a, string b) =>
            string.Equals(Path.GetFullPath(a.Replace('\\', Path.DirectorySeparatorChar)).TrimEnd(Path.DirectorySeparatorChar),
                          Path.GetFullPath(b.Replace('\\', Path.DirectorySeparatorChar)).TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase);

        private static int Started(string self, string[] args)
        {
            File.AppendAllText(Path.Combine(Path.GetDirectoryName(self), "started.log"),
                DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " ElraTro " + Version(self) + " started (stand-in)" + (args.Length > 0 ? ": " + string.Join(" ", args) : string.Empty) + Environment.NewLine);
            return 0;
        }

        private static void Log(string line) => _log?.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + "   " + line);
    }
}
