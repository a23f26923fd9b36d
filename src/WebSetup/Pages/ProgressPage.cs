/*
 * Builds an ordered list of installation steps from the shared setup context, binds each step to
 * one row of a fixed label pool, and runs the steps one after another, marking every row as
 * waiting, running, done or failed. Plan decides which steps exist and in what order, and RunAsync
 * walks the list and stops at the first exception. Retry calls RunAsync again, which skips every
 * step already marked Done. Steps hand results to one another through Ctx and the installer path:
 * for example, the restore step sets the version that the download step later fetches. Status,
 * SetProgress and the download reporter update the text, the bar and the elapsed label.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using ElraTro.Desktop.Setup;
using ElraTro.Licensing;
using ElraTro.WebSetup.Services;

namespace ElraTro.WebSetup.Pages;

/// <summary>
/// Runs the install plan step by step and shows the state of each step in its own row
/// (up to 14 rows).
/// </summary>
internal sealed class ProgressPage : WizardPage
{
    /// <summary>
    /// Size of the pre-built row pool; a plan with more steps still runs, but the extra steps get
    /// labels that are never shown.
    /// </summary>
    private const int MaxSteps = 14;

    /// <summary>
    /// One unit of work. Run receives the setup lifetime token, Cancellable decides whether Cancel
    /// stays enabled while it runs, and Done is set only after Run completes without throwing.
    /// </summary>
    private sealed class Step
    {
        public string Title = "";
        public Func<CancellationToken, Task> Run = _ => Task.CompletedTask;
        public bool Cancellable = true;
        public Label Glyph = null!, Text = null!;
        public bool Done;
    }

    /// <summary>
    /// Parallel arrays indexed by row: the glyph label, the title label and the row panel that
    /// holds both.
    /// </summary>
    private readonly Label[] _glyphs = new Label[MaxSteps];
    private readonly Label[] _texts = new Label[MaxSteps];
    private readonly FlowLayoutPanel[] _rows = new FlowLayoutPanel[MaxSteps];

    private readonly Label _detail = Ui.Text("", Ui.Body, Ui.Soft);
    private readonly ProgressBar _bar = new() { Height = 18, Style = ProgressBarStyle.Continuous, Minimum = 0, Maximum = 100 };
    private readonly Label _elapsed = Ui.Text("", Ui.Small, Ui.Muted);
    private readonly Banner _error = new();
    /// <summary>
    /// A Windows Forms timer ticks on the UI thread, so its handler can set label text directly.
    /// </summary>
    private readonly System.Windows.Forms.Timer _clock = new() { Interval = 1000 };

    private List<Step> _steps = new();
    /// <summary>
    /// _running is true only inside RunAsync; _failed is cleared at the start of each run;
    /// _finished is set once after the last step and is never cleared.
    /// </summary>
    private bool _running, _failed, _finished;
    private bool _cancellableNow = true;
    /// <summary>
    /// Set by DownloadAppAsync only after the download completes, read by InstallAppAsync, and
    /// deleted by FinishAsync.
    /// </summary>
    private string? _installerFile;

    public override string StepName => "Installing";
    /// <summary>
    /// Finished takes priority over failed, and both take priority over the running title.
    /// </summary>
    public override string Title => _finished ? "Installation complete" : _failed ? "Setup could not finish" : "Installing ElraTro";
    public override string Subtitle => _failed
        ? "Fix the problem below and click Retry - finished steps are not repeated."
        : "Please wait. Setup works through the steps below.";

    /// <summary>There is no way back once the installation has started.</summary>
    public override bool CanGoBack => false;
    /// <summary>
    /// Next is enabled only when the run has finished, or when it has failed and is idle, in which
    /// case the button reads Retry.
    /// </summary>
    public override bool CanGoNext => _finished || (_failed && !_running);
    /// <summary>
    /// While a step runs, Cancel follows that step's Cancellable flag; when idle it is always
    /// allowed.
    /// </summary>
    public override bool CanCancel => !_running || _cancellableNow;
    public override string NextText => _failed ? "Retry" : "Next";

    public ProgressPage(SetupContext ctx) : base(ctx)
    {
        // All rows are created once, hidden, and in a fixed order ahead of the detail text, the
        // bar, the elapsed label and the error banner, so OnEnter only has to show them and set
        // their text.
        Gap = 2;
        for (var i = 0; i < MaxSteps; i++)
        {
            // UseMnemonic is off so an ampersand in a step title is shown as it is rather than
            // underlining the next letter.
            _glyphs[i] = new Label { Width = 26, Height = 24, Font = new Font("Segoe UI Symbol", 11F), TextAlign = ContentAlignment.MiddleLeft, Margin = new Padding(0), UseMnemonic = false };
            _texts[i] = new Label { AutoSize = true, Font = Ui.Body, ForeColor = Ui.Soft, Margin = new Padding(0, 3, 0, 0), UseMnemonic = false };
            _rows[i] = Ui.Row(26, _glyphs[i], _texts[i]);
            _rows[i].Visible = false;
            Controls.Add(_rows[i]);
        }

        _detail.Margin = new Padding(0, 16, 0, 2);
        Controls.Add(_detail);
        Controls.Add(_bar);
        Controls.Add(_elapsed);
        _error.Margin = new Padding(0, 10, 0, 0);
        Controls.Add(_error);

        // When idle the elapsed text is cleared. While running, the step timer only overwrites the
        // label once no download report has arrived for more than 2 seconds; a report at 10:00:00
        // keeps the download text until the first tick after 10:00:02.
        _clock.Tick += (_, _) =>
        {
            if (!_running) { _elapsed.Text = ""; return; }
            if ((DateTime.Now - _lastDownloadReport).TotalSeconds > 2)
                _elapsed.Text = $"This step: {DateTime.Now - _stepStarted:mm\\:ss}";
        };
    }

    /// <summary>
    /// _stepStarted is reset by RunAsync at each step, and _lastDownloadReport by the download
    /// reporter.
    /// </summary>
    private DateTime _stepStarted, _lastDownloadReport;

    public override void OnEnter()
    {
        // Coming back to the page during or after a run keeps the current plan, so the Done flags
        // are not lost.
        if (_running || _finished) return;
        _steps = Plan();

        // Steps past the pool size get labels that are never added to the form, so Mark can still
        // be called on them.
        for (var i = MaxSteps; i < _steps.Count; i++) { _steps[i].Glyph = new Label(); _steps[i].Text = new Label(); }   // pathological flow: harmless
        for (var i = 0; i < MaxSteps; i++)
        {
            _rows[i].Visible = i < _steps.Count;
            if (i < _steps.Count)
            {
                _steps[i].Glyph = _glyphs[i]; _steps[i].Text = _texts[i];
                _texts[i].Text = _steps[i].Title;
                // The hollow circle in muted colour marks a step that has not started yet.
                Mark(_steps[i], "○", Ui.Muted, Ui.Soft, false);
            }
        }

        PerformLayout();
        // BeginInvoke queues the run, so OnEnter returns and the page is laid out before the first
        // step starts.
        BeginInvoke(new Action(async () => await RunAsync()));
    }

    /// <summary>Pressing Retry runs the plan again - completed steps are skipped (<see cref="Step.Done"/>).</summary>
    public override async Task<bool> OnNextAsync()
    {
        // Once finished, true lets the wizard move on. Otherwise the plan runs again and false
        // keeps the page, because a successful run advances by itself through RequestAdvance.
        if (_finished) return true;
        await RunAsync();
        return false;
    }

    /// <summary>The ordered, deterministic part of the installation. Work steps are marked complete one at
    /// a time, so a Retry picks up where the failure happened.</summary>
    private List<Step> Plan()
    {
        var steps = new List<Step>();
        // Result waits for the feed task if it has not completed yet.
        var feed = Ctx.FeedTask.Result;

        // The safety backup is added first, before anything on the machine changes, and only when
        // an existing install is going to be uninstalled.
        if (Ctx.UninstallOld && Ctx.Existing is { })
            steps.Add(new Step { Title = "Back up all ElraTro data (company databases, licence, settings)", Cancellable = false, Run = SafetyBackupAsync });

        // The download step is built once but added in one of two places. Its title is fixed at
        // plan time; with no target version, Replace turns "ElraTro  (matches" into a single space
        // and TrimEnd drops the trailing space.
        var download = new Step
        {
            Title = Ctx.Restoring
                ? $"Download ElraTro {Ctx.TargetVersion?.Version} (matches your data)".Replace("  ", " ")
                : $"Download ElraTro {Ctx.TargetVersion?.Version}".TrimEnd(),
            Run = DownloadAppAsync
        };
        if (!Ctx.Restoring) steps.Add(download);

        // Only prerequisites with no installed version get a step, and each step's lambda captures
        // its own prerequisite.
        foreach (var prerequisite in Feed.PrerequisitesOf(feed.Manifest!).Where(p => Prerequisites.InstalledVersion(p) is null))
        {
            steps.Add(new Step
            {
                Title = $"Install {prerequisite.Name.Replace("Microsoft ", "")}",
                Cancellable = false,
                Run = ct => Prerequisites.InstallAsync(prerequisite, MachineSetup.DownloadFolder, Ctx.FeedTask.Result.BaseLocation, DownloadReporter(), Status, ct)
            });
        }

        if (Ctx.InstallSqlExpress)
        {
            // ??= keeps a password that was already generated, so a Retry reuses it.
            if (Ctx.Mode == InstallMode.LanServer) Ctx.SaPassword ??= LanServerSetup.NewSaPassword();
            steps.Add(new Step
            {
                Title = $"Install SQL Server 2022 Express (localhost\\{Ctx.NewSqlInstanceName})",
                Cancellable = false,
                Run = async ct =>
                {
                    // The installed instance is stored in Ctx.SqlInstance, where the database,
                    // access and LAN sharing steps look for it.
                    Ctx.SqlInstance = await SqlServerSetup.InstallExpressAsync(
                        Feed.SqlExpressOf(Ctx.FeedTask.Result.Manifest!), Feed.SqlExpressMediaOf(Ctx.FeedTask.Result.Manifest!), Path.Combine(MachineSetup.DownloadFolder, "sql"),
                        Ctx.FeedTask.Result.BaseLocation, Ctx.NewSqlInstanceName,
                        MachineSetup.SqlAdminAccounts(),
                        Ctx.Mode == InstallMode.LanServer, Ctx.SaPassword, DownloadReporter(), Status, ct);
                }
            });
        }
        else if (Ctx.SqlInstance is { })
        {
            // This step keeps the default Cancellable flag of true. It starts the existing
            // instance's service off the UI thread and then checks the admin connection.
            steps.Add(new Step
            {
                Title = $"Connect to SQL Server {Ctx.SqlInstance.ServerName} ({Ctx.AdminSql!.Describe})",
                Run = async _ =>
                {
                    await Task.Run(() => SqlServerSetup.EnsureRunning(Ctx.SqlInstance!));
                    await SqlProbe.EnsureAsync(Ctx.AdminSql);
                }
            });
        }

        if (Ctx.Restoring)
        {
            // Restore before the application is installed: the download step follows the data's version.
            steps.Add(new Step { Title = $"Restore your data as '{Ctx.DatabaseName}'", Cancellable = false, Run = RestoreDataAsync });
            // In a restore, the download follows the restore because RestoreDataAsync chooses the
            // target version from the data.
            steps.Add(download);
        }
        else if (Ctx.NeedsLocalSql && !Ctx.UseExistingDatabase)
        {
            // A new database is created only for a local server when no existing database was
            // chosen.
            steps.Add(new Step
            {
                Title = $"Create the company database '{Ctx.DatabaseName}'",
                Cancellable = false,
                Run = async _ =>
                {
                    // If no instance is in the context, one is detected by the new instance name;
                    // if none is found, DataFolderUsed stays null and EnsureDatabaseAsync receives
                    // null as the data folder.
                    var instance = Ctx.SqlInstance ?? (await Task.Run(SqlServerSetup.DetectInstances)).FirstOrDefault(i => i.Name.Equals(Ctx.NewSqlInstanceName, StringComparison.OrdinalIgnoreCase));
                    Ctx.DataFolderUsed = instance is null ? null : await DataFolder.PrepareAsync(Ctx.AdminSql!, instance, Ctx.InstallFolder, Status);
                    Status($"Creating '{Ctx.DatabaseName}' on {Ctx.AdminSql!.Server}...");
                    var created = await SqlAccess.EnsureDatabaseAsync(Ctx.AdminSql!, Ctx.DatabaseName, Ctx.DataFolderUsed);
                    // EnsureDatabaseAsync returning false is reported as the database already
                    // existing, and that database is then used unchanged.
                    Status(created ? $"'{Ctx.DatabaseName}' created." : $"'{Ctx.DatabaseName}' already exists - it is used as it is.");
                }
            });
        }

        if (Ctx.NeedsLocalSql)
        {
            // The returned application login is kept in Ctx.AppSql, which FinishAsync writes into
            // the saved settings.
            steps.Add(new Step
            {
                Title = "Give ElraTro access to the database",
                Cancellable = false,
                Run = async _ => Ctx.AppSql = await SqlAccess.GrantAppAccessAsync(Ctx.AdminSql!, Ctx.DatabaseName, MachineSetup.DesktopUser())
            });
        }
        if (Ctx.Mode == InstallMode.LanServer)
        {
            steps.Add(new Step
            {
                Title = "Share the database with LAN PCs",
                Cancellable = false,
                Run = ShareWithLanAsync
            });
        }

        if (Ctx.UninstallOld && Ctx.Existing is { })
        {
            // Uninstalling comes after all data steps and before the new install, and
            // UninstallOldAsync refuses to run unless the backup step has set Ctx.Backup.
            steps.Add(new Step
            {
                Title = $"Uninstall the old ElraTro {Ctx.Existing.Version} (program files only - data is kept)",
                Cancellable = false,
                Run = UninstallOldAsync
            });
        }

        // "Upgrade" is used when an existing install is kept and installed over.
        steps.Add(new Step { Title = Ctx.Existing is not null && !Ctx.UninstallOld ? "Upgrade ElraTro" : "Install ElraTro", Cancellable = false, Run = InstallAppAsync });
        if (Ctx.Mode == InstallMode.LanClient && Ctx.Lan is not null)
        {
            steps.Add(new Step { Title = $"Connect to {Ctx.Lan.Server} as {Ctx.Lan.ClientName}", Cancellable = false, Run = ConnectClientAsync });
        }
        // Saving settings and the licence is always the last step.
        steps.Add(new Step { Title = "Save settings and license", Cancellable = false, Run = FinishAsync });
        return steps;
    }

    // ---- the run loop ------------------------------------------------------------------------

    private async Task RunAsync()
    {
        // Guards against a second run starting while one is active, for example a Retry click
        // during a run queued by OnEnter.
        if (_running || _finished) return;
        _running = true; _failed = false;
        _error.Hide();
        RaiseStateChanged();
        _clock.Start();
        var token = Ctx.Lifetime.Token;

        try
        {
            foreach (var step in _steps)
            {
                // Completed steps are skipped, so a Retry starts at the step that failed.
                if (step.Done) continue;
                // These steps run before the await, so the row, the bar and the button states show
                // the new step while it works.
                _cancellableNow = step.Cancellable;
                _stepStarted = DateTime.Now;
                Mark(step, "◐", Ui.Brand, Ui.Ink, true);
                SetProgress(-1);
                Status($"{step.Title}...");
                RaiseStateChanged();

                SetupLog.Info("Step: " + step.Title);
                // If Run throws, Done stays false and the loop ends here.
                await step.Run(token);

                // Done is set before the tick is drawn, so a later failure can never mark this row
                // again.
                step.Done = true;
                Mark(step, "✔", Ui.Ok, Ui.Ink, false);
            }

            _finished = true;
            SetProgress(100);
            Status("All done.");
            SetupLog.Info("Setup finished successfully");
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            // Only a cancellation from the lifetime token lands here: no failed state and no
            // banner, and the current row keeps its running mark. Any other
            // OperationCanceledException is handled as a failure below.
            SetupLog.Info("Setup cancelled during " + _steps.FirstOrDefault(s => !s.Done)?.Title);
        }
        catch (Exception ex)
        {
            _failed = true;
            // Steps run in order and every earlier one is Done, so the first step that is not Done
            // is the one that threw.
            var failed = _steps.FirstOrDefault(s => !s.Done);
            if (failed is not null) Mark(failed, "✖", Ui.Bad, Ui.Bad, true);
            SetupLog.Error("Step failed: " + failed?.Title, ex);
            Status("");
            SetProgress(0);
            _error.Show(AuditLevel.Error, (failed?.Title ?? "Setup") + " failed",
                ex.Message + Environment.NewLine + "Setup log: " + SetupLog.FilePath);
        }
        finally
        {
            // Runs on success, failure and cancellation alike, so the buttons are refreshed and
            // Cancel is re-enabled in every case.
            _running = false;
            _cancellableNow = true;
            _clock.Stop();
            _elapsed.Text = "";
            PerformLayout();
            RaiseStateChanged();
        }

        // The wizard advances only after the finally block has published the finished state.
        if (_finished) RequestAdvance();
    }

    // ---- individual steps --------------------------------------------------------------------

    private async Task DownloadAppAsync(CancellationToken ct)
    {
        var feed = Ctx.FeedTask.Result;
        // A feed that loaded without a manifest is fetched once more before giving up.
        if (feed.Manifest is null) { Ctx.ReloadFeed(); feed = await Ctx.FeedTask; }
        if (feed.Manifest is null) throw new InvalidOperationException(feed.Error ?? "The download server could not be reached.");

        // Without a chosen version, the first entry of AllVersions is used, and it is stored back
        // so the install check and FinishAsync report the same version.
        var version = Ctx.TargetVersion ?? Feed.AllVersions(feed.Manifest).First();
        Ctx.TargetVersion = version;
        var installer = version.Installer;
        // Path.GetFileName keeps only the name part, so the file always lands in the download
        // folder; without a name the fallback is "ElraTro-Setup-" plus the version plus ".exe".
        var fileName = string.IsNullOrWhiteSpace(installer.FileName) ? "ElraTro-Setup-" + version.Version + ".exe" : Path.GetFileName(installer.FileName);
        var target = Path.Combine(MachineSetup.DownloadFolder, fileName);
        // A missing hash is only logged, and the download still goes ahead with that empty value.
        if (string.IsNullOrWhiteSpace(installer.Sha256)) SetupLog.Warn("No SHA-256 in the manifest - the download cannot be integrity-checked.");

        Status($"Downloading ElraTro {version.Version}...");
        MachineSetup.EnsureDataFolder();
        await Downloader.DownloadAsync(Feed.Resolve(feed.BaseLocation, installer.Url), target, installer.Sha256, DownloadReporter(), ct);
        // Assigned only after the download call returns, so a cancelled or failed download leaves
        // no installer path behind.
        _installerFile = target;
    }

    private async Task InstallAppAsync(CancellationToken ct)
    {
        if (_installerFile is null || !File.Exists(_installerFile)) throw new InvalidOperationException("The ElraTro installer is missing - click Retry to download it again.");
        Status(Ctx.Existing is not null && !Ctx.UninstallOld ? "Upgrading ElraTro (your data and settings are kept)..." : "Installing ElraTro...");
        // A per-user install is requested only when the existing install is per-user.
        var perUser = Ctx.Existing?.PerUser == true;
        Ctx.InstalledExe = await AppInstaller.InstallAsync(
            _installerFile, Ctx.InnoType, Ctx.InstallFolder, perUser, Ctx.DesktopIcon, Ctx.AutoStart, MachineSetup.LogFolder,
            // The data folder is only passed when the database is on this PC.
            Ctx.NeedsLocalSql ? Ctx.DataFolderUsed ?? DataFolder.For(Ctx.InstallFolder) : null);

        // Make sure the files on disk are the version that was asked for.
        var expected = Ctx.TargetVersion?.Version ?? Ctx.FeedTask.Result.Manifest?.Version;
        // The check is skipped when either version is unknown. CompareVersions returning anything
        // other than 0 counts as a mismatch, whether the found version is older or newer.
        var found = AppInstaller.InstalledVersion(Ctx.InstalledExe);
        SetupLog.Info("Installed " + Ctx.InstalledExe + ": version " + found + " (expected " + expected + ")");
        if (expected is not null && found is not null && LanProfileStore.CompareVersions(found, expected) != 0)
        {
            throw new InvalidOperationException(
                "The installer put ElraTro " + found + " in " + Ctx.InstallFolder + ", but " + expected + " was expected. " +
                "The setup package is out of date - publish it again (Publish-AppUpdate.ps1) and click Retry.");
        }

        // Only after the new version is verified on disk: repoint shortcuts left over from older setups.
        var repointed = await Task.Run(() => AppInstaller.RedirectOldShortcuts(Ctx.InstalledExe!));
        // Shortcut repointing runs off the UI thread and is logged only when at least one shortcut
        // changed.
        if (repointed > 0) SetupLog.Info($"Redirected {repointed} old ElraTro shortcut(s) to {Ctx.InstalledExe}");
    }

    private async Task SafetyBackupAsync(CancellationToken ct)
    {
        // Instances are detected again here, so the backup sees the current state of the machine.
        var instances = await Task.Run(SqlServerSetup.DetectInstances);
        // Prefer the freshly detected state but keep the originally found instance as fallback.
        var match = Ctx.SqlInstance is null ? null
                  : instances.FirstOrDefault(i => i.Name.Equals(Ctx.SqlInstance.Name, StringComparison.OrdinalIgnoreCase))
                  ?? Ctx.SqlInstance;
        // Admin credentials are passed only when an instance was matched.
        Ctx.Backup = await OldInstall.BackupAsync(instances, match, match is null ? null : Ctx.AdminSql, Status, ct);
        Status($"Backed up {Ctx.Backup!.Databases.Count} database(s) to {Ctx.Backup.Folder}");
    }

    private async Task UninstallOldAsync(CancellationToken ct)
    {
        if (Ctx.Backup is null) throw new InvalidOperationException("The safety backup has not been made - nothing was uninstalled.");
        await OldInstall.UninstallAsync(Ctx.Existing!, Status);
    }

    private async Task RestoreDataAsync(CancellationToken ct)
    {
        // Fails before touching SQL Server when no backup preview was chosen.
        var preview = Ctx.Preview ?? throw new InvalidOperationException("No backup was chosen. Go back to 'Your data' and choose it.");
        var restored = await DatabaseRestore.FinalizeAsync(Ctx.AdminSql!, preview, Ctx.DatabaseName, Status);

        // Install the ElraTro version that matches the restored data.
        Ctx.UseExistingDatabase = true;
        // The data is already restored when skipReason is set, so the message names the restored
        // database for a later fresh installation.
        var (restoredVersion, skipReason) = DatabaseRestore.VersionForData(Ctx.FeedTask.Result.Manifest, restored, Ctx.Existing);
        if (skipReason is not null)
        {
            throw new InvalidOperationException(skipReason + " Your data is restored as '" + restored.Name + "' - " +
                "in the new setup choose 'Fresh installation' and that database.");
        }
        Ctx.TargetVersion = restoredVersion;

        // Builds "1 company" or, for example, "3 companies".
        var who = restored.Companies + " compan" + (restored.Companies == 1 ? "y" : "ies");
        Ctx.DataVersionInfo = $"'{restored.Name}' restored - {who}, " +
            (restored.AppVersion is not null
                ? "made with ElraTro " + restored.AppVersion
                : restoredVersion is not null
                    ? "matches ElraTro " + restoredVersion.Version
                    : "version not recorded (latest version used; data is upgraded on first start)");
        SetupLog.Info(Ctx.DataVersionInfo + " -> installing " + Ctx.TargetVersion?.Version);
        Status(Ctx.DataVersionInfo);
    }

    private async Task ShareWithLanAsync(CancellationToken ct)
    {
        // Uses the context instance first, then one detected by the new instance name, and throws
        // if neither exists.
        var instance = Ctx.SqlInstance
            ?? (await Task.Run(SqlServerSetup.DetectInstances)).FirstOrDefault(i => i.Name.Equals(Ctx.NewSqlInstanceName, StringComparison.OrdinalIgnoreCase))
            ?? throw new InvalidOperationException("SQL Server Express was not found after installing it. Restart the PC and run setup again.");
        // Uses the target version, then the manifest version, then an empty string.
        var version = Ctx.TargetVersion?.Version ?? Ctx.FeedTask.Result.Manifest?.Version ?? "";
        Ctx.SqlInstance ??= instance;
        Ctx.LanKey = await LanServerSetup.ConfigureAsync(instance, Ctx.AdminSql!, Ctx.DatabaseName, version, Ctx.SaPassword, Status);
        // The server name shown later is read back from what ConfigureAsync saved.
        Ctx.LanServerName = LanServerSetup.Load()?.SqlServer;
    }

    private async Task ConnectClientAsync(CancellationToken ct)
    {
        // This step is only planned when Ctx.Lan is set, so it is never null here.
        var lan = Ctx.Lan!;
        Status($"Registering this PC as '{lan.ClientName}' on {lan.Server}...");
        await LanClientConnect.RegisterAsync(lan, Ctx.TargetVersion?.Version ?? Ctx.FeedTask.Result.Manifest?.Version ?? "");
        MachineSetup.EnsureDataFolder();
        // Written as UTF-8 without a byte order mark; empty shared settings become the empty JSON
        // object "{}".
        File.WriteAllText(Path.Combine(MachineSetup.DataFolder, "client-defaults.json"),
            string.IsNullOrWhiteSpace(lan.SharedSettings) ? "{}" : lan.SharedSettings, new UTF8Encoding(false));
    }

    /// <summary>
    /// Runs on a pool thread, so the saves and file copies do not block the UI.
    /// </summary>
    private Task FinishAsync(CancellationToken ct) => Task.Run(() =>
    {
        if (Ctx.License is not null) MachineSetup.SaveLicense(Ctx.License);

        // LAN connection details take priority. A local SQL login and its protected password are
        // saved only when the application login does not use Windows authentication.
        var info = new SetupInfo
        {
            RunMode = Ctx.RunModeForApp,
            SqlServer = Ctx.NeedsLocalSql ? Ctx.LocalSqlServerName : Ctx.Lan?.Server,
            DatabaseName = Ctx.NeedsLocalSql ? Ctx.DatabaseName : Ctx.Lan?.Database,
            SqlUser = Ctx.Lan?.User ?? (Ctx.NeedsLocalSql && Ctx.AppSql is { WindowsAuth: false } app ? app.User : null),
            SqlPasswordProtected = Ctx.Lan is { } connection ? LanServerSetup.Protect(connection.Password)
                                 : Ctx.NeedsLocalSql && Ctx.AppSql is { WindowsAuth: false } localApp ? LanServerSetup.Protect(localApp.Password ?? "")
                                 : null,
            ClientName = Ctx.Lan?.ClientName,
            LanServerMachine = Ctx.Lan?.ServerMachine,
            InstalledVersion = Ctx.TargetVersion?.Version ?? Ctx.FeedTask.Result.Manifest?.Version ?? "",
            InstallFolder = Ctx.InstallFolder,
            InstalledAtUtc = DateTime.UtcNow.ToString("o"),
            SetupVersion = Ctx.SetupVersion
        };
        MachineSetup.SaveSetupInfo(info);

        // The downloaded installer is no longer needed; the log is copied to the log folder.
        if (_installerFile is not null) Downloader.TryDelete(_installerFile);
        // The installer is deleted only when one was downloaded, and then the setup log is copied
        // to the log folder.
        SetupLog.CopyTo(MachineSetup.LogFolder);
    });

    // ---- helpers -----------------------------------------------------------------------------

    private IProgress<DownloadProgress> DownloadReporter() => new Progress<DownloadProgress>(p =>
    {
        // Recording the report time stops the clock tick from replacing the download text for the
        // next 2 seconds.
        _lastDownloadReport = DateTime.Now;
        SetProgress(p.Percent);
        _elapsed.Text = p.ToString();
    });

    private void Status(string text)
    {
        // Calls from background threads are re-posted to the UI thread.
        if (InvokeRequired) { BeginInvoke(new Action<string>(Status), text); return; }
        _detail.Text = text;
        // Any non-empty status switches the bar to marquee; an empty one, as set on failure,
        // leaves the bar as it is.
        if (text.Length > 0) SetProgress(-1);   // within a step: marquee, the percentage (when any) is in Elapsed
        PerformLayout();
    }

    private void SetProgress(int percent)
    {
        // Same UI-thread marshalling as Status.
        if (InvokeRequired) { BeginInvoke(new Action<int>(SetProgress), percent); return; }
        // Negative values mean there is no measurable progress.
        if (percent < 0)
        {
            // No reportable progress for this task: keep the bar moving instead of freezing.
            if (_bar.Style != ProgressBarStyle.Marquee) { _bar.Style = ProgressBarStyle.Marquee; _bar.MarqueeAnimationSpeed = 30; }
        }
        else
        {
            if (_bar.Style != ProgressBarStyle.Continuous) _bar.Style = ProgressBarStyle.Continuous;
            // Clamped to the bar's range: for example, 130 becomes 100 and -5 would become 0.
            _bar.Value = Math.Max(0, Math.Min(100, percent));
        }
    }

    /// <summary>
    /// Touches only the step's two labels, so it behaves the same for visible rows and for steps
    /// beyond the pool.
    /// </summary>
    private static void Mark(Step step, string glyph, Color glyphColor, Color textColor, bool bold)
    {
        step.Glyph.Text = glyph;
        step.Glyph.ForeColor = glyphColor;
        step.Text.ForeColor = textColor;
        step.Text.Font = bold ? Ui.BodyBold : Ui.Body;
    }
}
