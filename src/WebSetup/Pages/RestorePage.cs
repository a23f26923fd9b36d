/*
 * Reinstall wizard page: the user picks an ElraTro backup, SQL Server Express is installed first
 * if the context has no SQL instance and the user agrees, and the backup is then opened under a
 * preview name through DatabaseRestore.PreviewAsync and summarised on screen. Ctx.Preview and
 * Ctx.PreviewLogin hold the current preview and the login that made it. OnEnter and ChooseAsync
 * discard that preview before replacing it or when the server changes. _taken holds the database
 * names already on the server and is read both when suggesting a name and when validating the
 * typed one. Next is allowed only after the user confirms, the version check passes and the name
 * is free; OnNextAsync then copies the chosen name, data folder and target version into the
 * context.
 */
using ElraTro.Desktop.Setup;
using ElraTro.WebSetup.Services;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace ElraTro.WebSetup.Pages
{
    /// <summary>
    /// Reinstall: choose the backup ElraTro made (.bak, or .mdf/.ldf, or a .zip of
    /// either); it is opened under a preview name and measured, shown clearly, and used
    /// only when its restore is confirmed. SQL Server Express is installed first when this
    /// PC has no SQL Server: the backup is opened by SQL Server itself.
    /// </summary>
    internal sealed class RestorePage : WizardPage
    {
        /// <summary>
        /// Starts the whole choose-and-preview flow; SetBusy disables it while a preview is being
        /// made, so two previews cannot run at once.
        /// </summary>
        private readonly Button _choose = Ui.Button("Choose backup...", true);
        /// <summary>
        /// UseMnemonic is off so an '&amp;' in a backup's file name is shown as typed rather than
        /// as an access-key underline.
        /// </summary>
        private readonly Label _file = new Label
        {
            AutoSize = true,
            Font = Ui.Body,
            ForeColor = Ui.Soft,
            Margin = new Padding(10, 8, 0, 0),
            UseMnemonic = false,
            Text = "No backup chosen yet",
        };
        private readonly Label _hint = Ui.Text(string.Empty, Ui.Small, Ui.Soft);
        private readonly Label _status = Ui.Text(string.Empty, Ui.Body, Ui.Soft);
        /// <summary>
        /// Marquee while busy; the SQL Express download progress switches it to Continuous, and
        /// InstallSqlExpressAsync puts Marquee back in its finally block.
        /// </summary>
        private readonly ProgressBar _bar = new ProgressBar { Height = 14, Style = ProgressBarStyle.Marquee, MarqueeAnimationSpeed = 30, Visible = false };
        private readonly Banner _error = new Banner();
        private readonly Stack _previewBox = new Stack { Gap = 2 };
        /// <summary>
        /// A fixed pool of rows reused for every preview; ShowPreview fills as many as it builds
        /// (nine at present) and hides the rest.
        /// </summary>
        private readonly InfoRow[] _rows = Enumerable.Range(0, 10).Select(_ => new InfoRow()).ToArray();
        private readonly ListView _companies = new ListView
        {
            View = View.Details,
            FullRowSelect = true,
            GridLines = true,
            HeaderStyle = ColumnHeaderStyle.Nonclickable,
            MultiSelect = false,
            Height = 120,
            Font = Ui.Small,
            Margin = new Padding(0, 6, 0, 2),
        };
        private readonly Banner _note = new Banner();
        private readonly Label _nameCaption = new Label
        {
            AutoSize = true,
            Font = Ui.Body,
            Margin = new Padding(0, 6, 8, 0),
            UseMnemonic = false,
            Text = "Restore as database:",
        };
        private readonly TextBox _name = new TextBox
        {
            Font = Ui.Body,
            Width = 240,
            Margin = new Padding(0, 2, 0, 0),
        };
        private readonly Label _nameProblem = new Label
        {
            AutoSize = true,
            Font = Ui.Small,
            ForeColor = Ui.Bad,
            Margin = new Padding(10, 7, 0, 0),
            UseMnemonic = false,
        };
        private readonly CheckBox _confirm = Ui.Check("These are my companies and data - restore them exactly as they are in this backup");

        /// <summary>
        /// True for the whole of ChooseAsync; it blocks Back, Next and a second Choose.
        /// </summary>
        private bool _busy;
        /// <summary>
        /// Only disables Cancel, and only while SQL Server Express is being installed.
        /// </summary>
        private bool _installingSql;
        /// <summary>
        /// Case-insensitive names of the databases on the target server, reloaded each time a
        /// backup is chosen; NameFor and NameProblem both test against it.
        /// </summary>
        private HashSet<string> _taken = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Set together by DatabaseRestore.VersionForData; a non-null _versionProblem disables the
        /// confirm box and keeps CanGoNext false.
        /// </summary>
        private VersionEntry _version;
        private string _versionProblem;

        public RestorePage(SetupContext ctx) : base(ctx)
        {
            Gap = 4;

            _choose.Width = 150;
            _choose.Margin = new Padding(0);
            // The handler awaits ChooseAsync, whose own try/catch reports preview failures in the
            // _error banner.
            _choose.Click += async (_, _) => await ChooseAsync();
            Controls.Add(Ui.Row(36, _choose, _file));
            Controls.Add(_hint);
            Controls.Add(_status);
            Controls.Add(_bar);
            _error.Margin = new Padding(0, 6, 0, 0);
            Controls.Add(_error);

            var heading = Ui.Text("What is in this backup", Ui.Heading);
            heading.Margin = new Padding(0, 8, 0, 2);
            _previewBox.Controls.Add(heading);
            _previewBox.Controls.AddRange(_rows);
            // Widths are in 96-dpi units and scaled by Ui.DpiScale: at a scale of 1.5 the Company
            // column becomes 255 pixels.
            foreach (var column in new[]
            {
                ("Company", 170, HorizontalAlignment.Left),
                ("GSTIN", 125, HorizontalAlignment.Left),
                ("State", 90, HorizontalAlignment.Left),
                ("Year from", 75, HorizontalAlignment.Left),
                ("Entries", 55, HorizontalAlignment.Right),
                ("Last entry", 80, HorizontalAlignment.Left),
            })
            {
                _companies.Columns.Add(column.Item1, (int)(column.Item2 * Ui.DpiScale), column.Item3);
            }
            _previewBox.Controls.Add(_companies);
            _note.Margin = new Padding(0, 6, 0, 0);
            _previewBox.Controls.Add(_note);
            _previewBox.Controls.Add(Ui.Row(32, _nameCaption, _name, _nameProblem));
            _confirm.Margin = new Padding(0, 6, 0, 0);
            _confirm.Font = Ui.BodyBold;
            _previewBox.Controls.Add(_confirm);
            _previewBox.Visible = false;
            Controls.Add(_previewBox);

            // Each edit re-validates the name and makes the wizard re-read CanGoNext.
            _name.TextChanged += (_, _) =>
            {
                CheckName();
                RaiseStateChanged();
            };
            _confirm.CheckedChanged += (_, _) => RaiseStateChanged();
        }

        public override string StepName { get { return "Your data"; } }
        public override string Title { get { return "Reinstall - choose your backup"; } }
        public override string Subtitle { get { return "Setup reads the backup and shows what is in it. Nothing is changed until you confirm and click Install."; } }
        /// <summary>
        /// Shown only on a reinstall where a local SQL Server is needed.
        /// </summary>
        public override bool IsApplicable { get { return Ctx.Reinstall && Ctx.NeedsLocalSql; } }
        public override bool CanGoBack { get { return !_busy; } }
        public override bool CanCancel { get { return !_installingSql; } }
        public override bool CanGoNext
        {
            // Next needs all of these: no work running, a preview in the context, no version
            // problem, the box ticked and a valid, unused database name.
            get { return !_busy && Ctx.Preview != null && _versionProblem == null && _confirm.Checked && NameProblem(_name.Text.Trim()) == null; }
        }

        public override void OnEnter()
        {
            // Going Back to the SQL step and back again must not leave a preview of the
            // previous server: it would be confirmed into the wrong instance.
            if (Ctx.Preview != null && (Ctx.SqlInstance == null || !SameServer(Ctx.PreviewLogin, Ctx.AdminSql)
                || (Ctx.Preview.DataFolder != null && !Ctx.Preview.DataFolder.Equals(DataFolder.For(Ctx.InstallFolder), StringComparison.OrdinalIgnoreCase))))
            {
                // A preview whose DataFolder is null (kept in SQL Server's own folder) is dropped
                // only by the server and login checks, never by the folder check.
                Ctx.DiscardPreview();
                ShowNoPreview();
            }
            // Before any SQL instance exists, the hint warns about the Express install; afterwards
            // it names the server that will read the backup.
            _hint.Text = Ctx.SqlInstance == null
                ? "Choose the backup ElraTro made: a .bak file (Backup Data / backup on exit - in SQL Server's Backup folder, or where you copied it), the database files (.mdf + .ldf), or a .zip holding one of them. To read it, setup first installs SQL Server 2022 Express on this PC (about 300 MB, 5-15 minutes)."
                : "Choose the backup ElraTro made: a .bak file (Backup Data / backup on exit - in SQL Server's Backup folder, or where you copied it), the database files (.mdf + .ldf), or a .zip holding one of them. It is read on " + Ctx.SqlInstance.ServerName + ".";
            PerformLayout();
            RaiseStateChanged();
        }

        /// <summary>
        /// Both logins must be non-null with equal server and user, ignoring case; two null users
        /// count as equal.
        /// </summary>
        private static bool SameServer(SqlLogin a, SqlLogin b)
        {
            return a != null && b != null && a.Server.Equals(b.Server, StringComparison.OrdinalIgnoreCase)
                && string.Equals(a.User, b.User, StringComparison.OrdinalIgnoreCase);
        }

        private async Task ChooseAsync()
        {
            // Guards against a second click arriving while a preview is still running.
            if (_busy) return;
            string file;
            using (var dialog = new OpenFileDialog
            {
                Title = "Choose your ElraTro backup",
                Filter = "ElraTro backup (*.bak;*.mdf;*.zip)|*.bak;*.mdf;*.zip|SQL Server backup (*.bak)|*.bak|Database file (*.mdf)|*.mdf|Zipped backup (*.zip)|*.zip",
                CheckFileExists = true,
            })
            {
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                file = dialog.FileName;
            }
            // A log file is searched for only next to an .mdf; for .bak and .zip files log stays
            // null.
            string log = file.EndsWith(".mdf", StringComparison.OrdinalIgnoreCase) ? DatabaseRestore.FindLogFile(file) : null;
            // Set before the try so the finally block clears the busy state on every path,
            // including a declined SQL install.
            SetBusy(true);
            _error.Hide();
            try
            {
                // If the user declines the install, nothing else happens. A successful install
                // runs OnEnter, which may discard an older preview.
                if (Ctx.SqlInstance == null && !await InstallSqlExpressAsync().ConfigureAwait(true)) return;
                if (Ctx.Preview != null)
                {
                    Status("Removing the earlier preview...");
                    var old = Ctx.Preview;
                    var oldLogin = Ctx.PreviewLogin;
                    // The context is cleared before the drop, so a failure in DiscardAsync leaves
                    // no stale preview recorded; that failure then lands in the catch below.
                    Ctx.Preview = null;
                    Ctx.PreviewLogin = null;
                    if (oldLogin != null) await DatabaseRestore.DiscardAsync(oldLogin, old).ConfigureAwait(true);
                }
                // ShowNoPreview resets _file, so the new file's label is written after it.
                ShowNoPreview();
                // Size in MB: 52,428,800 bytes / 1,048,576 shows as "50.0 MB".
                _file.Text = Path.GetFileName(file) + string.Format("  ({0:0.0} MB)", new FileInfo(file).Length / 1048576d) + (log != null ? "  +  " + Path.GetFileName(log) : string.Empty);
                var instance = Ctx.SqlInstance;
                // This login is stored as PreviewLogin afterwards, and OnEnter compares it with
                // Ctx.AdminSql to spot a change of server.
                var login = Ctx.AdminSql;
                Status("Connecting to " + instance.ServerName + "...");
                // EnsureRunning is synchronous, so it runs on the thread pool to keep the window
                // responsive.
                await Task.Run(() => SqlServerSetup.EnsureRunning(instance)).ConfigureAwait(true);
                // Reloaded before PreviewAsync because NameFor, passed as a callback, reads _taken
                // to pick the preview's suggested name.
                _taken = await ListDatabasesAsync(login).ConfigureAwait(true);
                var dataFolder = await DataFolder.PrepareAsync(login, instance, Ctx.InstallFolder, Status).ConfigureAwait(true);
                var preview = await DatabaseRestore.PreviewAsync(login, file, log, NameFor, dataFolder, Status).ConfigureAwait(true);
                // Preview and login are recorded together and only after the preview succeeded.
                Ctx.Preview = preview;
                Ctx.PreviewLogin = login;
                ShowPreview(preview);
                Status(string.Empty);
            }
            catch (Exception ex)
            {
                // Any failure is logged and shown with its message, and the page keeps no preview,
                // so Next stays disabled.
                SetupLog.Error("Backup preview failed", ex);
                Status(string.Empty);
                _error.Show(Licensing.AuditLevel.Fail, "This backup could not be read", ex.Message);
            }
            finally
            {
                SetBusy(false);
            }
        }

        private string NameFor(string source)
        {
            // The source database name is kept only when it is valid and not a preview name;
            // otherwise the base is "ElraTro". `FreeName` then steers clear of names in `_taken`.
            string name = source != null && CompanyDatabases.IsValidName(source)
                && !source.StartsWith(DatabaseRestore.PreviewPrefix, StringComparison.OrdinalIgnoreCase)
                ? source : "ElraTro";
            return CompanyDatabases.FreeName(_taken, name);
        }

        /// <summary>
        /// Returns every row of sys.databases, system databases included, so their names also count
        /// as taken.
        /// </summary>
        private static async Task<HashSet<string>> ListDatabasesAsync(SqlLogin login)
        {
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            using (var connection = await login.OpenAsync("master", 15).ConfigureAwait(true))
            using (var command = new SqlCommand("SELECT name FROM sys.databases", connection))
            using (var reader = await command.ExecuteReaderAsync().ConfigureAwait(true))
            {
                while (await reader.ReadAsync().ConfigureAwait(true)) names.Add(reader.GetString(0));
            }
            return names;
        }

        /// <summary>
        /// Returns false only when the user cancels the prompt; an install failure propagates as an
        /// exception to ChooseAsync's catch.
        /// </summary>
        private async Task<bool> InstallSqlExpressAsync()
        {
            if (MessageBox.Show(this,
                    "To read your backup, setup installs Microsoft SQL Server 2022 Express on this PC now (about 300 MB from Microsoft, 5-15 minutes)." + Environment.NewLine + Environment.NewLine + "Install it now?",
                    "SQL Server", MessageBoxButtons.OKCancel, MessageBoxIcon.Information) != DialogResult.OK)
            {
                return false;
            }
            _installingSql = true;
            RaiseStateChanged();
            try
            {
                // The feed's manifest supplies the SQL Express package and media passed to the
                // installer below.
                var feed = await Ctx.FeedTask.ConfigureAwait(true);
                if (Ctx.Mode == InstallMode.LanServer)
                {
                    // In LAN-server mode an SA password is generated once and kept if one already
                    // exists, so a retried install reuses it.
                    Ctx.SaPassword ??= LanServerSetup.NewSaPassword();
                }
                // Progress<T> created on the UI thread runs this callback there. The percent is
                // clamped because ProgressBar.Value throws outside its 0-100 range.
                var progress = new Progress<DownloadProgress>(p =>
                {
                    if (_bar.Style != ProgressBarStyle.Continuous) _bar.Style = ProgressBarStyle.Continuous;
                    _bar.Value = Math.Max(0, Math.Min(100, p.Percent));
                    _hint.Text = p.ToString();
                });
                Ctx.SqlInstance = await SqlServerSetup.InstallExpressAsync(Feed.SqlExpressOf(feed.Manifest), Feed.SqlExpressMediaOf(feed.Manifest), Path.Combine(MachineSetup.DownloadFolder, "sql"), feed.BaseLocation,
                    Ctx.NewSqlInstanceName, MachineSetup.SqlAdminAccounts(), Ctx.Mode == InstallMode.LanServer, Ctx.SaPassword, progress, Status, Ctx.Lifetime.Token).ConfigureAwait(true);
                Ctx.InstalledExpress = Ctx.SqlInstance;
                // SqlAdmin is cleared before RedetectSql so the admin login is derived again for
                // the newly installed instance.
                Ctx.SqlAdmin = null;
                Ctx.RedetectSql();
                SetupLog.Info("SQL Server Express installed for the restore: " + Ctx.SqlInstance.ServerName);
                // Re-entering refreshes the hint with the new server name and re-checks any
                // existing preview against it.
                OnEnter();
                return true;
            }
            finally
            {
                // Runs even when the install throws, so Cancel is available again and the bar
                // returns to marquee.
                _installingSql = false;
                _bar.Style = ProgressBarStyle.Marquee;
                RaiseStateChanged();
            }
        }

        /// <summary>
        /// Resets only the page; clearing Ctx.Preview is left to the caller.
        /// </summary>
        private void ShowNoPreview()
        {
            _previewBox.Visible = false;
            _confirm.Checked = false;
            _version = null;
            _versionProblem = null;
            _file.Text = "No backup chosen yet";
            _companies.Items.Clear();
            PerformLayout();
        }

        private void ShowPreview(BackupPreview p)
        {
            var db = p.Data;
            (_version, _versionProblem) = DatabaseRestore.VersionForData(Ctx.FeedTask.Result.Manifest, db, Ctx.Existing);
            Ctx.TargetVersion = _version;
            var rows = new List<Tuple<string, string>>();
            rows.Add(Tuple.Create("Backup", string.Format("{0}  ·  {1}  ·  {2:0.0} MB", Path.GetFileName(p.Source), p.Kind, p.SizeBytes / 1048576d)));
            // Age is appended to the date, for example "  (3 days ago)".
            rows.Add(Tuple.Create("Taken on", p.BackupDate == null ? "not recorded in the file" : p.BackupDate.Value.ToString("dd-MMM-yyyy  hh:mm tt") + Age(p.BackupDate.Value)));
            rows.Add(Tuple.Create("From", (p.SourceDatabase ?? "-") + (p.SourceServer != null ? "  on " + p.SourceServer : string.Empty)));
            rows.Add(Tuple.Create("Data version", (db.AppVersion != null ? "Made with ElraTro " + db.AppVersion : "ElraTro version not recorded") + (db.LastMigration != null ? "  ·  database " + Migration(db.LastMigration) : string.Empty)));
            // Zero companies is shown as a warning text rather than "0".
            rows.Add(Tuple.Create("Companies", db.Companies != 0
                ? db.Companies + (p.Users != null ? string.Format("  ·  {0} active user(s)", p.Users) : string.Empty)
                : "None - the backup has no company yet"));
            // Counts the backup did not report are dropped: vouchers 1234, ledgers 56 and no stock
            // count give "1,234 vouchers  ·  56 ledgers" (separators follow the current culture);
            // if all three are missing the row shows "-".
            string entries = string.Join("  ·  ", new[]
            {
                p.Vouchers == null ? null : string.Format("{0:N0} vouchers", p.Vouchers),
                p.Ledgers == null ? null : string.Format("{0:N0} ledgers", p.Ledgers),
                p.StockItems == null ? null : string.Format("{0:N0} stock items", p.StockItems),
            }.Where(e => e != null).ToArray());
            rows.Add(Tuple.Create("Entries", entries.Length > 0 ? entries : "-"));
            rows.Add(Tuple.Create("Last entry", p.LastVoucherDate == null ? "No vouchers yet" : string.Format("Voucher dated {0:dd-MMM-yyyy}", p.LastVoucherDate.Value) + (p.LastEnteredAt == null ? string.Empty : string.Format("  ·  entered {0:dd-MMM-yyyy hh:mm tt}", p.LastEnteredAt.Value))));
            rows.Add(Tuple.Create("Stored in", p.DataFolder ?? "SQL Server's own data folder (it could not use the install folder)"));
            // "The same version" is claimed only when CompareVersions returns 0 for the data's
            // recorded version; otherwise the text says the data is opened and upgraded if needed.
            rows.Add(Tuple.Create("Will install", _versionProblem != null
                ? "-"
                : (_version == null ? "The latest ElraTro" : "ElraTro " + _version.Version
                    + (db.AppVersion != null && LanProfileStore.CompareVersions(db.AppVersion, _version.Version) == 0 ? " - the same version that made this data" : " - opens this data (upgraded automatically, if needed, the first time ElraTro starts)"))));

            for (int i = 0; i < _rows.Length; i++)
            {
                // Rows beyond the number built are hidden, so a shorter list from an earlier
                // preview leaves no leftover rows.
                _rows[i].Visible = i < rows.Count;
                if (i < rows.Count) _rows[i].Set(rows[i].Item1, rows[i].Item2);
            }
            _companies.BeginUpdate();
            _companies.Items.Clear();
            foreach (var c in p.Companies)
            {
                _companies.Items.Add(new ListViewItem(new[]
                {
                    c.Name,
                    c.Gstin ?? "-",
                    c.State ?? "-",
                    c.FinancialYearFrom?.ToString("dd-MMM-yy") ?? "-",
                    c.Vouchers?.ToString("N0") ?? "-",
                    c.LastVoucherDate?.ToString("dd-MMM-yy") ?? "-",
                }));
            }
            _companies.EndUpdate();
            _companies.Visible = p.Companies.Count > 0;
            // Height fits 1 to 6 rows of 19 px plus 28 px of header: 3 companies at scale 1 give
            // 85 px, and 10 companies give the cap of 142 px and scroll.
            _companies.Height = (int)(Math.Min(6, Math.Max(1, p.Companies.Count)) * 19 * Ui.DpiScale + 28 * Ui.DpiScale);

            // Only one note is shown, in this priority order: version problem, a backup more than
            // 7 days old, no company, then success.
            if (_versionProblem != null)
            {
                _note.Show(Licensing.AuditLevel.Fail, "This setup cannot open this data", _versionProblem);
            }
            else if (p.BackupDate != null && (DateTime.Now - p.BackupDate.Value).TotalDays > 7)
            {
                _note.Show(Licensing.AuditLevel.Warn,
                    string.Format("This backup is {0} days old", (int)(DateTime.Now - p.BackupDate.Value).TotalDays),
                    string.Format("Entries made after {0:dd-MMM-yyyy} are not in it. If you have a newer backup, choose that one.", p.BackupDate.Value));
            }
            else if (db.Companies == 0)
            {
                _note.Show(Licensing.AuditLevel.Warn, "No company in this backup", "It is an ElraTro database, but no company was created in it yet. Check that this is the right file.");
            }
            else
            {
                _note.Show(Licensing.AuditLevel.Pass, "Backup read successfully", "Check the companies above. When you confirm, this data is restored exactly as it is - nothing is changed in it.");
            }

            // Setting Text fires TextChanged, which validates the suggested name at once.
            _name.Text = p.SuggestedName;
            // Each new preview needs a fresh, explicit confirmation.
            _confirm.Checked = false;
            _confirm.Enabled = _versionProblem == null;
            _previewBox.Visible = true;
            // Runs again after the box is visible so the name problem label is filled even if the
            // suggested name did not change.
            CheckName();
            PerformLayout();
            ScrollControlIntoView(_confirm);
            RaiseStateChanged();
        }

        /// <summary>
        /// Whole days, rounded down: 36 hours ago gives 1 ("yesterday"), and a date in the future
        /// gives "today".
        /// </summary>
        private static string Age(DateTime at)
        {
            int days = (int)Math.Floor((DateTime.Now - at).TotalDays);
            return days <= 0 ? "  (today)" : (days == 1 ? "  (yesterday)" : string.Format("  ({0} days ago)", days));
        }

        private static string Migration(string id)
        {
            // 20260513150742_AddLockedEdit -> "13-May-2026 (AddLockedEdit)"
            // The id needs 14 digits, an underscore at index 14 and at least one more character.
            // Anything else, or a stamp that does not parse, is returned unchanged.
            if (id.Length > 15 && id[14] == '_'
                && DateTime.TryParseExact(id.Substring(0, 14), "yyyyMMddHHmmss", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var stamp))
            {
                return string.Format("{0:dd-MMM-yyyy} ({1})", stamp, id.Substring(15));
            }
            return id;
        }

        /// <summary>
        /// Checks run in order and the first failure is returned; null means the name can be used.
        /// Uniqueness is judged against _taken from the last listing, not a fresh query.
        /// </summary>
        private string NameProblem(string name)
        {
            if (!CompanyDatabases.IsValidName(name)) return "Letters, digits, _ and - only (not starting with a digit).";
            if (name.StartsWith(DatabaseRestore.PreviewPrefix, StringComparison.OrdinalIgnoreCase)) return "Choose another name.";
            if (_taken.Contains(name)) return "A database with this name already exists on this SQL Server.";
            return null;
        }

        private void CheckName()
        {
            // The label stays blank when no preview is shown or recorded, so an empty box shows no
            // error before a backup is chosen.
            _nameProblem.Text = !_previewBox.Visible && Ctx.Preview == null ? string.Empty : (NameProblem(_name.Text.Trim()) ?? string.Empty);
        }

        /// <summary>
        /// The name is checked again because the wizard can call this without CanGoNext being
        /// re-read; returning false keeps the user on this page.
        /// </summary>
        public override Task<bool> OnNextAsync()
        {
            var preview = Ctx.Preview;
            if (preview == null) return Task.FromResult(false);
            string name = _name.Text.Trim();
            string problem = NameProblem(name);
            if (problem != null)
            {
                MessageBox.Show(this, problem, "Database name", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return Task.FromResult(false);
            }
            Ctx.DatabaseName = name;
            // The next steps restore the previewed backup under the new name rather than use an
            // existing database.
            Ctx.UseExistingDatabase = false;
            Ctx.DataFolderUsed = preview.DataFolder;
            Ctx.TargetVersion = _version;
            SetupLog.Info(string.Format("Restore confirmed: {0} -> '{1}' ({2} companies), ElraTro {3}", preview.Source, name, preview.Data.Companies, _version?.Version ?? "latest"));
            return Task.FromResult(true);
        }

        /// <summary>
        /// Busy shows the bar and wait cursor, disables Choose and, through CanGoBack and
        /// CanGoNext, the wizard's Back and Next.
        /// </summary>
        private void SetBusy(bool busy)
        {
            _busy = busy;
            _choose.Enabled = !busy;
            _bar.Visible = busy;
            UseWaitCursor = busy;
            PerformLayout();
            RaiseStateChanged();
        }

        /// <summary>
        /// Passed as a progress callback to the data-folder and preview steps, which may call it
        /// from another thread; such calls are posted to the UI thread with BeginInvoke.
        /// </summary>
        private void Status(string text)
        {
            if (InvokeRequired)
            {
                BeginInvoke(new Action<string>(Status), text);
                return;
            }
            _status.Text = text;
            // An empty text hides the label, so no blank line stays in the layout.
            _status.Visible = text.Length > 0;
            PerformLayout();
        }
    }
}
