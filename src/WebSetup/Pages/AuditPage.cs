/*
 * Runs the installer's system check as a wizard step. It combines a hardware audit with checks for
 * prerequisites, SQL Server, the LAN server, the download and a running app, then shows each
 * result as a list row under a summary banner. RunAsync resets the page, runs HardwareAudit.Run
 * off the UI thread, appends SoftwareChecksAsync's items, stores everything in Ctx.Audit and sets
 * three flags. CanGoNext combines those flags with the two check boxes, and OnNextAsync asks for
 * one last Yes/No when the computer is below minimum.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using ElraTro.Licensing;
using ElraTro.WebSetup.Services;

namespace ElraTro.WebSetup.Pages;

internal sealed class AuditPage : WizardPage
{
    /// <summary>
    /// True while RunAsync is in progress; it holds Next disabled and makes a second RunAsync call
    /// return at once.
    /// </summary>
    private bool _checking;
    /// <summary>
    /// Set when some Fail item has CanOverride false; Next and the confirm box then stay disabled
    /// until a rescan clears it.
    /// </summary>
    private bool _blockingFail;
    /// <summary>
    /// Set only when every Fail item can be overridden; Next then also needs the override box
    /// ticked and the dialog in OnNextAsync accepted.
    /// </summary>
    private bool _belowMinimum;

    private readonly ListView _list = new ListView
    {
        View = View.Details,
        FullRowSelect = true,
        HeaderStyle = ColumnHeaderStyle.Nonclickable,
        Height = 262,
        Font = Ui.Body,
        BorderStyle = BorderStyle.FixedSingle,
        MultiSelect = false,
        ShowItemToolTips = true
    };
    private readonly Banner _summary = new Banner();
    private readonly CheckBox _confirm = Ui.Check("I have reviewed this check and want to install ElraTro on this computer");
    private readonly CheckBox _override = Ui.Check("Continue anyway - I accept that ElraTro may run slowly on this computer");
    private readonly Button _rescan = Ui.Button("Check again", false);
    /// <summary>
    /// Settings key of the last check started from OnEnter, used to skip repeat runs.
    /// </summary>
    private string _checkedFor = string.Empty;

    public AuditPage(SetupContext ctx) : base(ctx)
    {
        _list.Columns.Add("Check", 150);
        _list.Columns.Add("This computer", 250);
        _list.Columns.Add("Needed", 150);
        _list.Columns.Add("Result", 76);
        Controls.Add(_list);

        Controls.Add(_summary);

        // Each tick change makes the wizard re-read CanGoNext.
        _confirm.CheckedChanged += (_, _) => RaiseStateChanged();
        Controls.Add(_confirm);
        _override.ForeColor = Ui.LevelColor(AuditLevel.Fail);
        _override.Visible = false;
        _override.CheckedChanged += (_, _) => RaiseStateChanged();
        Controls.Add(_override);

        _rescan.Width = 120;
        _rescan.Margin = new Padding(0);
        _rescan.Click += async (_, _) =>
        {
            // SQL detection and the feed are refreshed first, so the SQL Server and download rows
            // reflect the current state.
            Ctx.RedetectSql();
            Ctx.ReloadFeed();
            await RunAsync();
        };
        Controls.Add(Ui.Row(34, _rescan));
    }

    public override string StepName => "System check";
    public override string Title => "System check";
    public override string Subtitle => "Make sure this computer can run ElraTro well before anything is installed.";
    /// <summary>
    /// Example: below minimum with only the confirm box ticked gives false; ticking the override
    /// box as well gives true.
    /// </summary>
    public override bool CanGoNext => !_checking && !_blockingFail && _confirm.Checked
                                      && (!_belowMinimum || _override.Checked);

    public override Task<bool> OnNextAsync()
    {
        if (!_belowMinimum) return Task.FromResult(true);
        // Because _belowMinimum excludes a blocking failure, this lists only overridable Fail
        // items, one "  - check: found (needed ...)" line each.
        var failed = string.Join(Environment.NewLine,
            Ctx.Audit.Where(i => i.Level == AuditLevel.Fail).Select(i => "  - " + i.Check + ": " + i.Found + " (needed " + i.Required + ")"));
        var choice = MessageBox.Show(this,
            "This computer is below the minimum ElraTro needs:" + Environment.NewLine + failed + Environment.NewLine + Environment.NewLine
            + "ElraTro will install, but billing, reports and backups can be slow, and the PC may stop responding with large data. "
            + "Upgrading the processor or memory fixes this later." + Environment.NewLine + Environment.NewLine
            + "Continue the installation anyway?",
            "Continue on this computer?", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2);
        // Any answer other than Yes, including closing the box, keeps the wizard on this page; No
        // is the default button.
        if (choice != DialogResult.Yes) return Task.FromResult(false);
        SetupLog.Warn("Installing below the minimum hardware, confirmed by the user: " + failed.Replace(Environment.NewLine, " "));
        return Task.FromResult(true);
    }

    public override async void OnEnter()
    {
        // A null Lan leaves the last segment empty, so changing mode, folder, SQL Express choice
        // or LAN server gives a new key.
        var key = Ctx.Mode + "|" + Ctx.InstallFolder + "|" + Ctx.InstallSqlExpress + "|" + Ctx.Lan?.Server;
        // An empty list, such as after a check that threw before adding rows, forces a rerun even
        // for an unchanged key.
        if (key == _checkedFor && _list.Items.Count > 0) return;
        _checkedFor = key;
        await RunAsync();
    }

    private async Task RunAsync()
    {
        if (_checking) return;
        _checking = true;
        // Earlier confirmation is cleared so the user must confirm each new result again.
        _confirm.Checked = false;
        _confirm.Enabled = false;
        _override.Checked = false;
        _override.Visible = false;
        _belowMinimum = false;
        _rescan.Enabled = false;
        _list.Items.Clear();
        _summary.Show(AuditLevel.Info, "Checking this computer...", string.Empty);
        RaiseStateChanged();

        try
        {
            // For "D:\ElraTro" the root is "D:\"; the disk check falls back to C:\ when no root is
            // found.
            var drive = System.IO.Path.GetPathRoot(Ctx.InstallFolder) ?? "C:\\";
            var needsSql = Ctx.InstallSqlExpress;
            // Only the hardware audit goes to the thread pool; the await resumes on the UI thread,
            // which the list updates need.
            var items = await Task.Run(() => HardwareAudit.Run(drive, needsSql));

            // The hardware list is passed so SoftwareChecksAsync can lower the Network item in
            // place.
            items.AddRange(await SoftwareChecksAsync(items));
            Ctx.Audit = items;

            foreach (var item in items) _list.Items.Add(ToRow(item));
            AutoSizeColumns();

            // Blocking takes priority, so a computer with both kinds of failure is reported as
            // blocked, not just below minimum.
            _blockingFail = items.Any(i => i.Level == AuditLevel.Fail && !i.CanOverride);
            _belowMinimum = !_blockingFail && items.Any(i => i.Level == AuditLevel.Fail);
            var warnings = items.Count(i => i.Level == AuditLevel.Warn);
            if (_blockingFail)
            {
                _summary.Show(AuditLevel.Fail, "ElraTro cannot be installed on this computer yet", "Fix the items marked \"Not enough\" (for example free up disk space or connect to the internet) and click Check again.");
            }
            else if (_belowMinimum)
            {
                _summary.Show(AuditLevel.Fail, "This computer is below the minimum for ElraTro", "The items marked \"Not enough\" only affect speed. You can still install: tick \"Continue anyway\" below and confirm - expect slow billing and reports until the PC is upgraded.");
            }
            else if (warnings > 0)
            {
                _summary.Show(AuditLevel.Warn, $"This computer can run ElraTro - {warnings} item(s) are below the recommended level", "It will work, but may be slower with large data. You can continue.");
            }
            else
            {
                _summary.Show(AuditLevel.Pass, "This computer is ready for ElraTro", "Everything meets the recommended requirements.");
            }
            SetupLog.Info("Audit: " + string.Join(" | ", items.Select(i => $"{i.Check}={i.Found} [{i.Level}]")));
        }
        catch (Exception ex)
        {
            SetupLog.Error("Audit failed", ex);
            // A crashed check does not block installing; _belowMinimum is still false from the
            // reset, so only the confirm box is needed.
            _blockingFail = false;
            _summary.Show(AuditLevel.Warn, "The system check could not finish", ex.Message + "  You can still continue at your own risk.");
        }
        finally
        {
            _checking = false;
            // Runs on success and failure, restoring the controls that the reset at the top
            // disabled.
            _confirm.Enabled = !_blockingFail;
            _override.Visible = _belowMinimum;
            _rescan.Enabled = true;
            PerformLayout();
            RaiseStateChanged();
        }
    }

    private async Task<List<AuditItem>> SoftwareChecksAsync(List<AuditItem> hardware)
    {
        var items = new List<AuditItem>();

        // Waits for the feed load started elsewhere; its manifest drives both the prerequisite
        // rows and the download row.
        var feed = await Ctx.FeedTask;
        foreach (var prerequisite in Feed.PrerequisitesOf(feed.Manifest))
        {
            var version = Prerequisites.InstalledVersion(prerequisite);
            items.Add(new AuditItem
            {
                Check = prerequisite.Name.Replace("Microsoft ", string.Empty).Replace(" (x64)", string.Empty).Replace(" Runtime", " runtime"),
                Found = version != null ? "Installed (" + version + ")" : "Not installed - will be installed",
                Required = "Version 8",
                Level = version != null ? AuditLevel.Pass : AuditLevel.Info
            });
        }

        if (Ctx.NeedsLocalSql)
        {
            items.Add(new AuditItem
            {
                Check = "SQL Server",
                Found = Ctx.SqlInstance != null ? Ctx.SqlInstance.ServerName + " (" + Ctx.SqlInstance.ServiceStatus + ")"
                        : "SQL Server 2022 Express will be installed",
                Required = "2016 or later",
                Level = Ctx.SqlInstance == null || Ctx.SqlInstance.Version.Length == 0
                        || (int.TryParse(Ctx.SqlInstance.Version.Split('.')[0], out var major) && major >= 13)
                            ? AuditLevel.Pass : AuditLevel.Warn
            });
        }

        if (Ctx.Mode == InstallMode.LanClient && Ctx.Lan != null)
        {
            items.Add(new AuditItem
            {
                Check = "LAN server",
                Found = Ctx.Lan.Server + " - ElraTro " + (Ctx.Lan.ServerVersion ?? "?"),
                Required = "Same version",
                Level = Ctx.Lan.ServerVersion != null ? AuditLevel.Pass : AuditLevel.Warn
            });
        }

        // With no manifest the row is Fail and shows feed.Error; whether that blocks depends on
        // the item's CanOverride value.
        items.Add(new AuditItem
        {
            Check = "ElraTro download",
            Found = feed.Manifest != null
                ? "Version " + feed.Manifest.Version + " " + (feed.FromLocalPackage ? "(setup package on this PC)" : "available")
                  + (Ctx.Existing != null ? " - upgrades " + Ctx.Existing.Version : string.Empty)
                : "Download server not reachable: " + feed.Error,
            Required = "Internet or package",
            Level = feed.Manifest != null ? AuditLevel.Pass : AuditLevel.Fail
        });

        if (AppInstaller.IsAppRunning())
        {
            items.Add(new AuditItem
            {
                Check = "ElraTro running",
                Found = "Open now - it will be closed during setup",
                Required = "-",
                Level = AuditLevel.Warn
            });
        }

        var internet = hardware.FirstOrDefault(i => i.Check == "Network");
        // A local package makes internet access unnecessary for the download, so a failed Network
        // item drops to Warn; the change is made to the shared item before any flags are computed.
        if (internet != null && internet.Level == AuditLevel.Fail && feed.FromLocalPackage)
        {
            internet.Level = AuditLevel.Warn;
        }

        return items;
    }

    private static ListViewItem ToRow(AuditItem item)
    {
        var row = new ListViewItem(item.Check);
        // Without this, the result cell's own colour and bold font would be replaced by the row's
        // style.
        row.UseItemStyleForSubItems = false;
        row.ToolTipText = item.Found;
        row.SubItems.Add(item.Found);
        row.SubItems.Add(item.Required);
        var resultSub = row.SubItems.Add(Ui.LevelText(item.Level));
        resultSub.ForeColor = Ui.LevelColor(item.Level);
        resultSub.Font = Ui.BodyBold;
        return row;
    }

    private void AutoSizeColumns()
    {
        // Columns 0, 2 and 3 get fixed widths scaled by S, and column 1 takes the rest minus 4
        // pixels, but never less than S(120); at a 700 px width with S unscaled that is
        // 700-168-140-84-4 = 304.
        var width = _list.ClientSize.Width;
        _list.Columns[0].Width = S(168);
        _list.Columns[2].Width = S(140);
        _list.Columns[3].Width = S(84);
        _list.Columns[1].Width = Math.Max(S(120), width - _list.Columns[0].Width - _list.Columns[2].Width - _list.Columns[3].Width - 4);
    }
}
