/*
 * Builds the wizard's last summary before installing, from the choices held in the shared setup
 * context and the download feed. When the page is entered, it waits for the feed, then builds a
 * list of label and value pairs according to mode, restore, database and LAN settings. It adds the
 * estimated download list and size, and copies the pairs into a fixed set of reusable rows.
 * Finally it shows or hides a banner for a running app or a SQL Server install.
 */
using ElraTro.Licensing;
using ElraTro.WebSetup.App;
using ElraTro.WebSetup.Services;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace ElraTro.WebSetup.Pages
{
    internal sealed class ReadyPage : WizardPage
    {
        /// <summary>
        /// Thirteen rows are created once and reused on each entry, which is the most pairs the
        /// OnEnter branches can add: four base rows, old version, database, data folder, SQL
        /// Server, two LAN rows, downloads, total and shortcuts.
        /// </summary>
        private readonly InfoRow[] _rows = Enumerable.Range(0, 13).Select(_ => new InfoRow()).ToArray();
        private readonly Banner _note = new Banner();

        public ReadyPage(SetupContext ctx) : base(ctx)
        {
            Gap = 4;
            Controls.AddRange(_rows);
            _note.Margin = new Padding(0, 10, 0, 0);
            Controls.Add(_note);
        }

        public override string StepName => "Ready";
        public override string Title => "Ready to install";
        public override string Subtitle => "Check the summary, then click Install. Setup downloads only what this PC is missing.";
        public override string NextText => "Install";

        /// <summary>
        /// Each entry rebuilds the whole summary, so going back and changing a choice is reflected
        /// on return.
        /// </summary>
        public override async void OnEnter()
        {
            // The feed is awaited here because the download list and the fallback version both
            // come from its manifest.
            FeedResult feed = await Ctx.FeedTask;
            var rows = new List<(string Name, string Value)>
            {
                ("License", Ctx.LicenseInfo == null ? "-" : LicensePage.Describe(Ctx.LicenseInfo)),
                ("Setup type", (Ctx.Reinstall ? "Reinstallation (restore my data)" : "Fresh installation") + "  ·  " + SetupContext.ModeTitle(Ctx.Mode)),
                ("Version",
                    (Ctx.Restoring ? (Ctx.TargetVersion != null ? "ElraTro " + Ctx.TargetVersion.Version + " - matches your data" : "The latest ElraTro (opens your data)")
                                   : ((Ctx.TargetVersion != null ? "ElraTro " + Ctx.TargetVersion.Version : "Latest ElraTro")
                                      + (Ctx.Existing != null ? "   (installed now: " + Ctx.Existing.Version + ")" : string.Empty)
                                      + (Ctx.Mode == InstallMode.LanClient ? "   - same as the LAN server" : string.Empty)))),
                ("Install folder", Ctx.InstallFolder),
            };
            if (Ctx.UninstallOld && Ctx.Existing != null)
            {
                rows.Add(("Old version", "ElraTro " + Ctx.Existing.Version + ": all data backed up and verified first (ProgramData\\ElraTro Pro\\Backups), then uninstalled - program files only, your data is not touched"));
            }
            if (Ctx.NeedsLocalSql)
            {
                rows.Add(("Company database", Ctx.DatabaseName
                    + (Ctx.Restoring && Ctx.Preview is { } p ? "  (restored as it is from " + Path.GetFileName(p.Source) + ": " + p.Data.Companies + " compan" + (p.Data.Companies == 1 ? "y" : "ies") + (p.LastVoucherDate is { } d ? ", last entry " + d.ToString("dd-MMM-yyyy") : string.Empty) + ")"
                    : Ctx.UseExistingDatabase ? "  (existing - your companies and data are kept)"
                    : "  (new - setup creates it; you set up your company when ElraTro starts)")));
                // A data folder is listed only when setup creates or restores the database, not
                // when it reuses an existing one.
                if (Ctx.NeedsLocalSql && !Ctx.UseExistingDatabase)
                {
                    rows.Add(("Data folder", Ctx.Restoring
                        ? (Ctx.Preview?.DataFolder ?? "SQL Server's own data folder (it could not use the install folder)")
                        : DataFolder.For(Ctx.InstallFolder) + "  (or SQL Server's own folder if it cannot use this one)"));
                }
            }
            if (Ctx.NeedsLocalSql)
            {
                // With a chosen instance, setup signs in with the admin credentials; otherwise it
                // lists the new Express instance name it will install.
                string how = Ctx.SqlInstance != null ? "Use " + Ctx.SqlInstance.ServerName + ", signed in with " + Ctx.AdminSql.Describe + (Ctx.AdminSql.WindowsAuth ? string.Empty : Environment.NewLine + "ElraTro gets its own SQL login for this database (your password is not stored)") : "Install SQL Server 2022 Express as localhost\\" + Ctx.NewSqlInstanceName;
                rows.Add(("SQL Server", how + (Ctx.Mode == InstallMode.LanServer ? Environment.NewLine + "Shared with LAN PCs (network access, firewall, connection key)" : string.Empty)));
            }
            if (Ctx.Mode == InstallMode.LanClient && Ctx.Lan != null)
            {
                rows.Add(("LAN server", Ctx.Lan.Server + "  ·  ElraTro " + (Ctx.Lan.ServerVersion ?? "(version not reported)")));
                rows.Add(("Client name", Ctx.Lan.ClientName + (Ctx.Lan.SharedSettingsCount > 0 ? $"  ·  {Ctx.Lan.SharedSettingsCount} settings from the server" : string.Empty)));
            }

            var downloading = new List<string>();
            long totalBytes = 0;
            // Without a chosen target, the first version the feed lists is used; if the feed lists
            // none, no installer line is added.
            var version = Ctx.TargetVersion ?? Feed.AllVersions(feed.Manifest).FirstOrDefault();
            DownloadItem installer = version?.Installer;
            if (installer != null)
            {
                // The size is shown in whole megabytes, so 157286400 bytes shows as "(150 MB)"; a
                // zero or unknown size leaves the size off.
                downloading.Add("ElraTro " + version.Version + (installer.Size > 0 ? $" ({installer.Size / 1024.0 / 1024.0:0} MB)" : string.Empty));
                totalBytes += installer.Size;
            }
            // Only prerequisites that report no installed version count as downloads, which
            // matches the subtitle's promise to fetch only what is missing.
            foreach (Prerequisite prerequisite in Feed.PrerequisitesOf(feed.Manifest).Where(x => Prerequisites.InstalledVersion(x) == null))
            {
                downloading.Add(prerequisite.Name.Replace("Microsoft ", string.Empty));
                totalBytes += prerequisite.Size;
            }
            if (Ctx.InstallSqlExpress)
            {
                downloading.Add("SQL Server 2022 Express (about 300 MB)");
                // The Express size is a fixed estimate of 300 MB (314572800 bytes), not a measured
                // size.
                totalBytes += 300L * 1024L * 1024L;
            }
            rows.Add(("Will download", string.Join(Environment.NewLine, downloading)));
            if (totalBytes > 0)
            {
                // Integer division truncates, so 500000 bytes gives 0, and Math.Max raises it to 1
                // MB so a small download never reads as "0 MB".
                rows.Add(("Total download", "about " + Math.Max(1, totalBytes / 1024 / 1024) + " MB" + (feed.FromLocalPackage ? " (ElraTro itself from the setup package)" : string.Empty)));
            }
            rows.Add(("Shortcuts", (Ctx.DesktopIcon ? "Desktop shortcut" : "No desktop shortcut") + (Ctx.AutoStart ? ", starts with Windows" : string.Empty)));

            for (int i = 0; i < _rows.Length; i++)
            {
                // Rows past the current count are hidden so values from an earlier, longer summary
                // do not stay on screen.
                _rows[i].Visible = i < rows.Count;
                if (i < rows.Count)
                {
                    _rows[i].Set(rows[i].Name, rows[i].Value);
                }
            }

            // A running app takes precedence, so the SQL Server note is not shown when both apply.
            if (AppInstaller.IsAppRunning())
            {
                _note.Show(AuditLevel.Warn, "ElraTro is open on this PC", "It will be closed automatically while it is upgraded. Save any open work first.");
            }
            else if (Ctx.InstallSqlExpress)
            {
                _note.Show(AuditLevel.Info, "Keep this PC switched on and connected", "SQL Server installation takes a while. You can use other programs meanwhile.");
            }
            else
            {
                _note.Hide();
            }
            // Layout is redone because row visibility and the banner may have changed.
            PerformLayout();
        }
    }
}
