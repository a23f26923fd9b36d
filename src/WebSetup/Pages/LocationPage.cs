/*
 * Builds the wizard page where the owner confirms the install folder, the version and the shortcut
 * options before setup goes on. On entry it fills the folder from the shared setup context and
 * shows a guide worded for the install mode. It then awaits the context's version feed and fills
 * the version list, newest first. Refresh and UpdateFolderNote rebuild the explanatory notes
 * whenever a control changes. OnNextAsync normalises and checks the folder, asks for confirmation
 * on risky choices, and then writes the folder, target version and shortcut options back into the
 * context.
 */
using System;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using ElraTro.Desktop.Setup;
using ElraTro.Licensing;
using ElraTro.WebSetup.Services;

namespace ElraTro.WebSetup.Pages
{
    // "Everything is ready" — one page, pre-filled, with a short guide telling the owner what
    // will happen and that they only have to check it. The install folder and the version
    // (defaulting to the newest one the update server has, with an EARLIER-version switch for
    // the rare support case) can be edited here, together with the shortcut options.
    internal sealed class LocationPage : WizardPage
    {
        /// <summary>
        /// Filled in OnEnter with the step-by-step text that Guide picks for the reinstall flag and
        /// install mode.
        /// </summary>
        private readonly Banner _guide = new Banner();
        private readonly Label _versionNote = Ui.Text(string.Empty, Ui.Body, Ui.Ink);
        private readonly FlowLayoutPanel _versionRow;
        private readonly CheckBox _otherVersion = Ui.Check("Install an earlier version (only when ElraTro support asks you to)");
        private readonly ComboBox _version = new ComboBox
        {
            DropDownStyle = ComboBoxStyle.DropDownList, Font = Ui.Body, Width = 560, Margin = new Padding(0)
        };
        private readonly TextBox _folder = Ui.Input(440);
        private readonly Button _browse = Ui.Button("Browse...", false);
        private readonly Label _folderNote = Ui.Text(string.Empty, Ui.Small, Ui.Soft);
        private readonly CheckBox _desktop = Ui.Check("Create a desktop shortcut");
        private readonly CheckBox _autoStart = Ui.Check("Start ElraTro when Windows starts");
        /// <summary>
        /// True only once the feed produced at least one version. While it is false, the version
        /// note shows _versionError or a "checking" text.
        /// </summary>
        private bool _versionsLoaded;
        private string _versionError;
        /// <summary>
        /// Set as the constructor's last statement. Refresh returns at once until then, so it never
        /// runs against controls that are not yet added.
        /// </summary>
        private readonly bool _built;

        public LocationPage(SetupContext ctx) : base(ctx)
        {
            Gap = 2;
            Controls.Add(_guide);

            Controls.Add(Heading("Version"));
            Controls.Add(_versionNote);
            // Both version controls feed Refresh, which may reset them. That runs Refresh once
            // more through these same handlers.
            _otherVersion.CheckedChanged += (_, _) => Refresh();
            Controls.Add(_otherVersion);
            // The combo sits in its own row so the whole row can be hidden while the
            // earlier-version switch is off.
            _versionRow = Ui.Row(30, _version);
            Controls.Add(_versionRow);
            _version.SelectedIndexChanged += (_, _) => Refresh();

            Controls.Add(Heading("Install folder"));
            _browse.Margin = new Padding(0);
            _browse.Click += (_, _) => Browse();
            Controls.Add(Ui.Row(34, _folder, _browse));
            // A folder edit rebuilds the folder note and raises the state change so the wizard
            // re-reads CanGoNext.
            _folder.TextChanged += (_, _) => { UpdateFolderNote(); RaiseStateChanged(); };
            Controls.Add(_folderNote);

            _desktop.Margin = new Padding(0, 8, 0, 0);
            Controls.Add(_desktop);
            Controls.Add(_autoStart);

            // The boxes start from the context. OnNextAsync copies them back when the owner moves
            // on.
            _desktop.Checked = ctx.DesktopIcon;
            _autoStart.Checked = ctx.AutoStart;
            _built = true;
        }

        private static Label Heading(string text)
        {
            var label = Ui.Text(text, Ui.Heading);
            label.Margin = new Padding(0, 12, 0, 2);
            return label;
        }

        public override string StepName => "Install location";
        public override string Title => "Ready-made settings - check and continue";
        public override string Subtitle =>
            "Everything is filled in with the recommended values. Change the folder if you want, then click Next.";

        /// <summary>The one field the owner picks here — the Next step needs it to be filled.</summary>
        public override bool CanGoNext => _folder.Text.Trim().Length >= 4;

        /// <summary>
        /// The method is async void, so the wizard does not wait for the version feed.
        /// LoadVersionsAsync calls Refresh itself when the feed arrives. The folder is filled only
        /// while the box is empty, so an edit survives leaving and re-entering the page.
        /// </summary>
        public override async void OnEnter()
        {
            if (string.IsNullOrEmpty(_folder.Text))
                _folder.Text = Ctx.InstallFolder;
            _guide.Show(AuditLevel.Info, Ctx.Reinstall ? "How the reinstallation goes" : "How the fresh installation goes",
                Guide(Ctx.Reinstall, Ctx.Mode));
            Refresh();
            UpdateFolderNote();
            // Awaited last so the guide, notes and folder appear before the feed is read. After
            // one successful load, later entries return at once.
            await LoadVersionsAsync();
        }

        /// <summary>
        /// Reinstall and LAN client take their version from the data or from the server — the
        /// "install an earlier version" switch only makes sense for a plain install.
        /// </summary>
        private bool ChoosesVersion => !Ctx.Reinstall && Ctx.Mode != InstallMode.LanClient;

        /// <summary>
        /// Item 0 is taken as the latest because LoadVersionsAsync adds versions in feed order and
        /// labels index 0 "latest". The switch shows only for a plain install with two or more
        /// versions.
        /// </summary>
        private void Refresh()
        {
            if (!_built) return;
            var latest = _version.Items.Count > 0 ? (VersionEntry)_version.Items[0] : null;
            bool hasOlder = ChoosesVersion && _version.Items.Count > 1;
            _otherVersion.Visible = hasOlder;
            // Changing Checked fires its handler, which runs Refresh again. Returning here lets
            // that nested call finish the work once.
            if (!hasOlder && _otherVersion.Checked)
                { _otherVersion.Checked = false; return; }   // the handler brings Refresh back
            _versionRow.Visible = hasOlder && _otherVersion.Checked;
            // While the row is hidden, the selection is forced back to the latest so a hidden
            // older choice cannot linger. The same re-entry rule applies as above.
            if (!_versionRow.Visible && _version.Items.Count > 0 && _version.SelectedIndex != 0)
                { _version.SelectedIndex = 0; return; }      // the handler brings Refresh back
            // Falls back to the latest when the combo has no selection.
            var v = _version.SelectedItem as VersionEntry ?? latest;
            var existing = Ctx.Existing;
            // Cases are tried in order: not loaded, LAN client, reinstall, no version, an older
            // pick, the latest. For example, with 3.8.95 installed and 3.8.100 selected as the
            // latest, it reads "ElraTro 3.8.100 - the latest version - upgrades 3.8.95; your data
            // is upgraded automatically the first time ElraTro starts."
            _versionNote.Text = !_versionsLoaded ? (_versionError ?? "Checking which versions are available...")
                : Ctx.Mode == InstallMode.LanClient
                    ? "The same version as the LAN server - setup reads it from the server on the next step and downloads it."
                : Ctx.Reinstall
                    ? "The version that matches your data - setup reads it from your backup and shows it before restoring."
                      + (latest != null ? " (Latest: " + latest.Version + ".)" : string.Empty)
                : v == null ? "The latest ElraTro."
                : !ReferenceEquals(v, latest)
                    ? "ElraTro " + v.Version + " (an earlier version)"
                      + (existing == null ? string.Empty : VersionChange(existing.Version, v.Version))
                      + ". Use it only when support asked you to."
                : "ElraTro " + v.Version + " - the latest version"
                  + (existing == null ? string.Empty : VersionChange(existing.Version, v.Version)) + ".";
            // The note's length and the row's visibility change the page height, so the layout is
            // redone. The state change lets the wizard re-evaluate CanGoNext.
            PerformLayout();
            RaiseStateChanged();
        }

        private void UpdateFolderNote()
        {
            // Trailing backslashes are dropped so "D:\ElraTro Pro\" counts as the same folder as
            // the existing "D:\ElraTro Pro".
            var folder = _folder.Text.Trim().TrimEnd('\\');
            bool newDatabase = Ctx.NeedsLocalSql;
            var existing = Ctx.Existing;
            // Moved only when there is an existing install and a non-empty folder that differs,
            // ignoring case and trailing backslashes.
            bool moved = existing != null && folder.Length > 0
                && !folder.Equals(existing.Folder.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase);
            // The database sentence needs more than three characters. A bare "C:\" trims to "C:"
            // (two characters) and gets no database sentence.
            _folderNote.Text = (newDatabase && folder.Length > 3 ? "The new company database is stored in " + folder + "\\Data. " : string.Empty)
                + (existing != null
                    ? "The old ElraTro " + existing.Version + " is backed up and uninstalled first (your data is kept)"
                      + (moved ? " - it was in " + existing.Folder + "." : ".")
                    : string.Empty);
            // Hidden when both parts are empty, so no blank line takes space.
            _folderNote.Visible = _folderNote.Text.Length > 0;
            PerformLayout();
        }

        /// <summary>"+ 3.8.100  - upgrades from 3.8.95; your data is upgraded the first time ElraTro starts."</summary>
        private static string VersionChange(string installed, string target)
        {
            // The result is positive for an upgrade, zero for the same version and negative for
            // going back. A null result gives no suffix at all.
            var cmp = LanProfileStore.CompareVersions(target, installed);
            return cmp == null ? string.Empty
                : cmp > 0 ? " - upgrades " + installed + "; your data is upgraded automatically the first time ElraTro starts"
                : cmp == 0 ? " - reinstalls " + installed + " (repairs missing or damaged program files)"
                : " - goes back from " + installed;
        }

        /// <summary>
        /// The few sentences the whole owner-facing path has to explain — kept in one place so
        /// the LAN wording (which adds the connection key at the end) stays right in both modes.
        /// </summary>
        private static string Guide(bool reinstall, InstallMode mode)
        {
            // A LAN server reinstall also re-shares the database and ends with the connection key.
            // Every other mode gets the plain restore wording.
            if (reinstall) return mode == InstallMode.LanServer
                ? "Next: the SQL Server for your data (the one on this PC, or SQL Server 2022 Express is installed)"
                  + "  →  choose your backup and check the preview (companies, data version, last entry)  →  confirm. "
                  + "The data is restored exactly as it was, the matching ElraTro version is installed and the database is shared with the LAN PCs again (connection key shown at the end)."
                : "Next: the SQL Server for your data (the one on this PC, or SQL Server 2022 Express is installed)"
                  + "  →  choose your backup (.bak, .mdf or a .zip holding one) and check the preview  →  confirm. "
                  + "The data is restored exactly as it was with the matching ElraTro version. Sign in with your usual user.";
            // For a fresh install there are four wordings: LAN server, LAN client, online VPS, and
            // the default local install.
            return mode == InstallMode.LanServer
                ? "Recommended: SQL Server 2022 Express (or the SQL Server already on this PC), a new company database 'ElraTro' in this folder, network access and firewall for the LAN, the latest ElraTro. At the end setup shows the connection key for the client PCs. First start: the owner account and the company wizard (GST, bank, printers, SMS / WhatsApp)."
                : mode == InstallMode.LanClient
                    ? "Next: the LAN server's name and connection key, and a name for this PC (e.g. Counter-1). Setup checks the server's database and version, downloads and installs that same version, and takes the server's printing and column settings. Sign in with your usual user."
                    : mode == InstallMode.OnlineVps
                        ? "Setup installs the latest ElraTro. First start: the VPS address (IP and port) and the SQL login - ElraTro tests it, lists the databases there and you pick yours. No database is installed on this PC."
                        : "Recommended: SQL Server 2022 Express (or the SQL Server already on this PC), a new company database 'ElraTro' in this folder, the latest ElraTro and a desktop shortcut. First start: the owner account and the company wizard (GST, bank, printers, SMS / WhatsApp).";
        }

        /// <summary>
        /// Returns an already finished task. A false result keeps the owner on this page. When
        /// NormaliseFolder rejects the text, the trimmed text is kept and then fails the first
        /// check below.
        /// </summary>
        public override Task<bool> OnNextAsync()
        {
            var folder = AppInstaller.NormaliseFolder(_folder.Text) ?? _folder.Text.Trim();
            // Writing the normalised path back shows the owner the exact folder that will be used.
            // It also fires TextChanged, which refreshes the folder note.
            if (!folder.Equals(_folder.Text.Trim(), StringComparison.Ordinal)) _folder.Text = folder;

            string problem = null;
            try
            {
                // Substring(2) skips the first two characters, the drive letter and colon of a
                // path such as C:\..., so only a later colon counts as invalid. Substring(0, 1) is
                // the drive letter that DriveInfo checks.
                if (AppInstaller.NormaliseFolder(folder) == null)
                    problem = "Choose a folder on a local drive, for example C:\\Program Files\\ElraTro Pro.";
                else if (folder.IndexOfAny(Path.GetInvalidPathChars()) >= 0 || folder.Substring(2).IndexOfAny(new[] { ':', '*', '?', '"', '<', '>', '|' }) >= 0)
                    problem = "The folder name contains characters Windows does not allow.";
                else if (!new DriveInfo(folder.Substring(0, 1)).IsReady)
                    problem = "Drive " + folder.Substring(0, 2) + " is not available.";
                else if (new DriveInfo(folder.Substring(0, 1)).DriveType is DriveType.Network or DriveType.CDRom)
                    problem = "Choose a folder on this computer's own drive (not a network drive or DVD).";
                else
                {
                    string winRoot = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
                    // The length check keeps a Windows path reported as a bare drive root from
                    // blocking the whole drive.
                    if (winRoot is { Length: > 3 } && folder.StartsWith(winRoot, StringComparison.OrdinalIgnoreCase))
                        problem = "ElraTro cannot be installed inside the Windows folder.";
                    else if (folder.IndexOf("\\OneDrive", StringComparison.OrdinalIgnoreCase) >= 0
                             || folder.StartsWith(MachineSetup.DataFolder, StringComparison.OrdinalIgnoreCase))
                        problem = "Choose a folder outside OneDrive and outside ElraTro's ProgramData folder, for example C:\\Program Files\\ElraTro Pro.";
                }
            }
            catch (Exception ex) { problem = "That folder cannot be used: " + ex.Message; }
            if (problem != null)
            {
                MessageBox.Show(this, problem, "Install folder", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return Task.FromResult(false);
            }

            // The company database ends up under Data\ in this folder — warn when that drive is
            // where Windows lives, so the owner makes that choice with open eyes.
            if (Ctx.NeedsLocalSql && AppInstaller.OnWindowsDrive(folder))
            {
                var data = Path.Combine(folder, "Data");
                if (MessageBox.Show(this,
                        $"{folder} is on {Path.GetPathRoot(folder)}, the drive Windows is installed on. Your company database will be kept in {data}.{Environment.NewLine}{Environment.NewLine}"
                        + $"If Windows ever has to be reinstalled or this drive is formatted, the data can be lost. We recommend another drive (for example D:\\ElraTro Pro).{Environment.NewLine}{Environment.NewLine}"
                        + $"Keep it on {Path.GetPathRoot(folder)} anyway?",
                        "Data on the Windows drive", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
                    return Task.FromResult(false);
            }

            var existing = Ctx.Existing;
            var latest = _version.Items.Count > 0 ? (VersionEntry)_version.Items[0] : null;
            // An older pick counts only for a plain install with the switch on. Otherwise the
            // version comes from the feed's latest, the LAN profile or the data.
            var pickedOlder = ChoosesVersion && _otherVersion.Checked
                ? _version.SelectedItem as VersionEntry : null;
            if (pickedOlder != null && existing != null)
            {
                var cmp = LanProfileStore.CompareVersions(pickedOlder.Version, existing.Version);
                // Only going below the installed version asks for confirmation. An equal or newer
                // pick, or an unparseable comparison, passes through.
                if (cmp < 0 && MessageBox.Show(this,
                        "ElraTro " + existing.Version + " is installed now and you chose the older " + pickedOlder.Version + "." + Environment.NewLine + Environment.NewLine
                        + "If your data was already upgraded by the newer version, the older one may not open it. Continue?",
                        "Older version", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
                    return Task.FromResult(false);
            }
            Ctx.InstallFolder = folder;
            Ctx.VersionChosen = pickedOlder != null;
            // A plain install takes the picked or latest entry, which is null when the feed was
            // empty. A LAN client takes the profile's version. A reinstall keeps the existing
            // TargetVersion only when a preview exists, and is otherwise null.
            Ctx.TargetVersion = !Ctx.Reinstall
                                  ? Ctx.Mode != InstallMode.LanClient ? pickedOlder ?? latest
                                    : Ctx.Lan?.InstallVersion                           // the LAN profile pins the server's version
                              : Ctx.Preview != null ? Ctx.TargetVersion                 // the data's own version (restore flow)
                              : null;
            Ctx.DesktopIcon = _desktop.Checked;
            Ctx.AutoStart = _autoStart.Checked;
            // With no target version, the log names where the version will come from instead.
            SetupLog.Info("Install folder " + folder + ", version " + (Ctx.TargetVersion?.Version
                ?? (Ctx.Reinstall ? "from the data" : Ctx.Mode == InstallMode.LanClient ? "the server's" : "latest")));
            return Task.FromResult(true);
        }

        /// <summary>
        /// A failed feed stores the message and leaves _versionsLoaded false, so a later OnEnter
        /// tries again. An empty feed also leaves it false, with the retry message.
        /// </summary>
        private async Task LoadVersionsAsync()
        {
            if (_versionsLoaded) return;
            FeedResult result;
            try { result = await Ctx.FeedTask; }
            catch (Exception ex) { _versionError = "Could not read the available versions: " + ex.Message; Refresh(); return; }
            var versions = Feed.AllVersions(result.Manifest);
            _version.Items.Clear();
            for (int i = 0; i < versions.Count; i++)
            {
                var v = versions[i];
                bool isInstalled = Ctx.Existing != null
                    && LanProfileStore.CompareVersions(v.Version, Ctx.Existing.Version) == 0;
                // The notes are rewritten on each load. For example, with 3.8.95 installed and at
                // index 1, its note becomes "installed now (reinstall)"; index 0 gets "latest".
                v.Note = i == 0 ? (isInstalled ? "latest - installed now (reinstall)" : "latest")
                                : (isInstalled ? "installed now (reinstall)" : "earlier version");
                _version.Items.Add(v);
            }
            // Selecting index 0 fires SelectedIndexChanged. Refresh still shows the "checking"
            // text then, because _versionsLoaded is set on the next line.
            if (_version.Items.Count > 0) _version.SelectedIndex = 0;
            _versionsLoaded = _version.Items.Count > 0;
            if (!_versionsLoaded) _versionError = "The download server could not be reached - setup tries again before downloading (the latest version is installed).";
            Refresh();
        }

        private void Browse()
        {
            string start = _folder.Text.Trim();
            // Walks up to the nearest existing folder so the dialog opens somewhere real, stopping
            // at a three-character root. Invalid path characters reset the start to empty.
            try { while (start.Length > 3 && !Directory.Exists(start)) start = Path.GetDirectoryName(start) ?? string.Empty; }
            catch (ArgumentException) { start = string.Empty; }
            using var dlg = new FolderBrowserDialog
            {
                Description = "Choose where to install ElraTro (a folder 'ElraTro Pro' is made inside it)",
                SelectedPath = start,
                ShowNewFolderButton = true
            };
            if (dlg.ShowDialog(this) != DialogResult.OK || string.IsNullOrEmpty(dlg.SelectedPath)) return;
            var picked = dlg.SelectedPath.TrimEnd('\\');
            // Trimming turns a picked root such as "C:\" into "C:", so the backslash is put back.
            if (picked.Length == 2 && picked[1] == ':') picked += "\\";        // C: → C:\ (keep good drive roots valid)
            // Picking the "ElraTro Pro" folder itself does not nest a second "ElraTro Pro" inside
            // it.
            var folder = picked.EndsWith("ElraTro Pro", StringComparison.OrdinalIgnoreCase)
                ? picked : Path.Combine(picked, "ElraTro Pro");
            _folder.Text = AppInstaller.NormaliseFolder(folder) ?? folder;
            _folder.Focus();
            // Puts the caret at the end so the owner sees the tail of a long path.
            _folder.SelectionStart = _folder.Text.Length;
        }
    }
}
