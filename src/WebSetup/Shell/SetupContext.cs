using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using ElraTro.Licensing;
using ElraTro.WebSetup.Services;
using Microsoft.Win32;

namespace ElraTro.WebSetup.Pages;

/// <summary>
/// Everything the pages share: the choices made so far, what setup found on this PC, and the
/// background work started at once (download feed, SQL Server instances, machine identity,
/// hardware) so that the pages find it ready.
/// </summary>
internal sealed class SetupContext
{
    /// <summary>The uninstall entry ElraTro's own installer writes (OldInstall looks for the same).</summary>
    private const string UninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{E6805D97-4B52-474F-A162-8E303B718131}_is1";

    /// <summary>
    /// licenseServer is the server chosen with --license-server for this run; without it the
    /// server comes from ELRATRO_LICENSE_SERVER, else the real one.
    /// </summary>
    public SetupContext(string? licenseServer = null)
    {
        if (!string.IsNullOrWhiteSpace(licenseServer))
        {
            LicenseServer = licenseServer!.Trim();
            TestServerFromEnvironment = false;
        }
        else
        {
            LicenseServer = LicenseEndpoints.LicenseServer;
            TestServerFromEnvironment = !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("ELRATRO_LICENSE_SERVER"));
        }
        SetupVersion = typeof(SetupContext).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";
        Existing = FindExisting();
        InstallFolder = Existing?.Folder ?? ProgramFiles().TrimEnd('\\') + @"\ElraTro Pro";
        SetupLog.Info($"ElraTro Setup {SetupVersion}, licence server {LicenseServer}"
            + (Existing != null ? $", installed: ElraTro {Existing.Version} in {Existing.Folder}" : ", no ElraTro installed"));

        ReloadFeed();
        RedetectSql();
        MachineTask = Task.Run(MachineFingerprint.Collect);
        var drive = Path.GetPathRoot(InstallFolder) ?? "C:\\";
        var needsSql = NeedsLocalSql;
        HardwareTask = Task.Run(() => HardwareAudit.Run(drive, needsSql));
    }

    /// <summary>Cancelled when setup is cancelled or closed; long work stops on it.</summary>
    public CancellationTokenSource Lifetime { get; } = new();

    public string SetupVersion { get; }

    // ---- licence ---------------------------------------------------------------------------

    public string LicenseServer { get; private set; }

    /// <summary>True when ELRATRO_LICENSE_SERVER chose the licence server (not --license-server).</summary>
    public bool TestServerFromEnvironment { get; private set; }

    /// <summary>
    /// Removes ELRATRO_LICENSE_SERVER for this run, the user and the machine, and goes back to the
    /// real licence server. A scope that cannot be changed (no administrator rights for the
    /// machine) is logged and the others are still cleared.
    /// </summary>
    public void UseRealLicenseServer()
    {
        foreach (var target in new[] { EnvironmentVariableTarget.User, EnvironmentVariableTarget.Machine, EnvironmentVariableTarget.Process })
        {
            try
            {
                Environment.SetEnvironmentVariable("ELRATRO_LICENSE_SERVER", null, target);
            }
            catch (Exception ex)
            {
                SetupLog.Warn($"Could not remove ELRATRO_LICENSE_SERVER ({target}): {ex.Message}");
            }
        }
        LicenseServer = LicenseEndpoints.DefaultLicenseServer;
        TestServerFromEnvironment = false;
        SetupLog.Info("Licence server: back to " + LicenseServer);
    }

    public SignedLicense? License { get; private set; }
    public LicenseInfo? LicenseInfo { get; private set; }

    public void SetLicense(SignedLicense signed, LicenseInfo info)
    {
        License = signed;
        LicenseInfo = info;
    }

    // ---- background work -------------------------------------------------------------------

    public Task<FeedResult> FeedTask { get; private set; } = null!;

    /// <summary>Reads the download feed again (after a failure, or before a new check).</summary>
    public void ReloadFeed()
    {
        var feed = LicenseEndpoints.DownloadFeed;
        var token = Lifetime.Token;
        FeedTask = Task.Run(() => Feed.LoadAsync(feed, token));
    }

    public Task<List<SqlInstance>> SqlTask { get; private set; } = null!;

    public void RedetectSql() => SqlTask = Task.Run(SqlServerSetup.DetectInstances);

    public Task<MachineIdentity> MachineTask { get; }

    /// <summary>The hardware lines sent with an activation request.</summary>
    public Task<List<AuditItem>> HardwareTask { get; }

    // ---- what is installed, and what to install ----------------------------------------------

    /// <summary>The ElraTro found installed when setup started, else null.</summary>
    public ExistingInstall? Existing { get; }

    /// <summary>The owner agreed to back up the data and uninstall <see cref="Existing"/>.</summary>
    public bool UninstallOld { get; set; }

    /// <summary>Reinstallation: the data comes back from a backup.</summary>
    public bool Reinstall { get; set; }

    public InstallMode Mode { get; set; } = InstallMode.Standalone;

    public static string ModeTitle(InstallMode mode) => mode switch
    {
        InstallMode.LanServer => "LAN server - the main computer",
        InstallMode.LanClient => "LAN client - billing counter or office PC",
        InstallMode.OnlineVps => "Online - company database on a cloud / VPS server",
        _ => "This computer only (standalone)",
    };

    public string InstallFolder { get; set; }
    public bool DesktopIcon { get; set; } = true;
    public bool AutoStart { get; set; }

    /// <summary>An earlier version was picked on purpose (not the latest).</summary>
    public bool VersionChosen { get; set; }

    /// <summary>The version to install; null means the latest in the feed.</summary>
    public VersionEntry? TargetVersion { get; set; }

    // ---- LAN -----------------------------------------------------------------------------------

    public LanConnection? Lan { get; set; }
    public string? LanKey { get; set; }
    public string? LanServerName { get; set; }

    // ---- SQL Server and the company database -----------------------------------------------------

    /// <summary>The SQL Server instance on this PC that is used; null while Express is to be installed.</summary>
    public SqlInstance? SqlInstance { get; set; }

    /// <summary>The Express instance this setup installed (for the restore preview).</summary>
    public SqlInstance? InstalledExpress { get; set; }

    /// <summary>The instance name for a new SQL Server Express; DatabasePage picks a free one.</summary>
    public string NewSqlInstanceName { get; set; } = "SQLEXPRESS";

    /// <summary>The login entered for the chosen instance; null means Windows sign-in.</summary>
    public SqlLogin? SqlAdmin { get; set; }

    /// <summary>The administrator login setup works with: the entered one, else Windows sign-in.</summary>
    public SqlLogin AdminSql => SqlAdmin ?? SqlLogin.Windows(LocalSqlServerName);

    /// <summary>The login ElraTro itself gets for its database.</summary>
    public SqlLogin? AppSql { get; set; }

    /// <summary>The sa password of a LAN server's new SQL Server Express.</summary>
    public string? SaPassword { get; set; }

    /// <summary>The chosen instance's server name, else the Express instance to be installed.</summary>
    public string LocalSqlServerName => SqlInstance?.ServerName ?? @"localhost\" + NewSqlInstanceName;

    /// <summary>The data is kept on this PC: standalone or LAN server.</summary>
    public bool NeedsLocalSql => Mode is InstallMode.Standalone or InstallMode.LanServer;

    /// <summary>SQL Server Express is installed: the data is kept here and no instance was chosen.</summary>
    public bool InstallSqlExpress => NeedsLocalSql && SqlInstance == null;

    /// <summary>A reinstall that restores a backup already previewed.</summary>
    public bool Restoring => Reinstall && NeedsLocalSql && Preview != null;

    public string DatabaseName { get; set; } = "ElraTro";
    public bool UseExistingDatabase { get; set; }
    public string? DataFolderUsed { get; set; }

    // ---- restore ---------------------------------------------------------------------------------

    public BackupPreview? Preview { get; set; }

    /// <summary>The login the preview database was opened with (and is dropped with).</summary>
    public SqlLogin? PreviewLogin { get; set; }

    /// <summary>
    /// Drops the preview database in the background and forgets it. A failure is only logged:
    /// a preview left behind has its own ElraTro_Preview_ name and is never used.
    /// </summary>
    public void DiscardPreview()
    {
        var preview = Preview;
        var login = PreviewLogin;
        Preview = null;
        PreviewLogin = null;
        if (preview == null || login == null) return;
        _ = DiscardAsync(login, preview);
    }

    private static async Task DiscardAsync(SqlLogin login, BackupPreview preview)
    {
        try
        {
            await DatabaseRestore.DiscardAsync(login, preview).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            SetupLog.Warn("Could not drop the backup preview: " + ex.Message);
        }
    }

    // ---- results -----------------------------------------------------------------------------------

    public List<AuditItem> Audit { get; set; } = new();
    public SafetyBackup? Backup { get; set; }
    public string? DataVersionInfo { get; set; }
    public bool RebootRecommended { get; set; }
    public string? InstalledExe { get; set; }

    /// <summary>The setup type passed to ElraTro's installer (/TYPE=).</summary>
    public string InnoType => Mode switch
    {
        InstallMode.LanServer => "server",
        InstallMode.LanClient => "client",
        InstallMode.OnlineVps => "online",
        _ => "standalone",
    };

    /// <summary>The run mode written to setup.json for ElraTro's first start.</summary>
    public string RunModeForApp => Mode.ToString();

    // ---- helpers -------------------------------------------------------------------------------------

    private static string ProgramFiles()
    {
        var folder = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        return string.IsNullOrEmpty(folder) ? @"C:\Program Files" : folder;
    }

    /// <summary>
    /// The installed ElraTro, from its uninstall entry: the machine's (64- and 32-bit view), then
    /// the current user's (a per-user install). A registry that cannot be read counts as none.
    /// </summary>
    private static ExistingInstall? FindExisting()
    {
        foreach (var (hive, view) in new[]
                 {
                     (RegistryHive.LocalMachine, RegistryView.Registry64),
                     (RegistryHive.LocalMachine, RegistryView.Registry32),
                     (RegistryHive.CurrentUser, RegistryView.Default),
                 })
        {
            try
            {
                using var root = RegistryKey.OpenBaseKey(hive, view);
                using var key = root.OpenSubKey(UninstallKey);
                if (key == null) continue;
                var uninstaller = Unquote(key.GetValue("UninstallString") as string);
                var folder = (key.GetValue("InstallLocation") as string) ?? (key.GetValue("Inno Setup: App Path") as string);
                if (string.IsNullOrWhiteSpace(folder) && !string.IsNullOrEmpty(uninstaller)) folder = Path.GetDirectoryName(uninstaller);
                if (string.IsNullOrWhiteSpace(folder)) continue;
                return new ExistingInstall
                {
                    Version = (key.GetValue("DisplayVersion") as string ?? string.Empty).Trim(),
                    Folder = folder!.Trim().TrimEnd('\\'),
                    Uninstaller = uninstaller,
                    PerUser = hive == RegistryHive.CurrentUser,
                };
            }
            catch (Exception ex)
            {
                SetupLog.Warn($"Reading the uninstall entry ({hive}, {view}) failed: {ex.Message}");
            }
        }
        return null;
    }

    /// <summary>"\"C:\x\unins000.exe\" /SILENT" gives C:\x\unins000.exe.</summary>
    private static string? Unquote(string? command)
    {
        if (string.IsNullOrWhiteSpace(command)) return null;
        command = command!.Trim();
        if (command.StartsWith("\""))
        {
            var end = command.IndexOf('"', 1);
            return end > 1 ? command.Substring(1, end - 1) : command.Trim('"');
        }
        return command;
    }
}
