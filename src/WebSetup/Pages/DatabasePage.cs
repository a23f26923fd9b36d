/*
 * A wizard page that chooses the SQL Server for setup and the company database on it. On entry it
 * awaits the context's SQL scan and fills the instance list. It then either selects an existing
 * instance, preferring SQLEXPRESS, and connects to it, or falls back to installing Express.
 * Connecting tests the chosen login and stores the result keyed by server, user and password, then
 * lists company databases on that server. One shared version counter lets a newer connect, edit or
 * refresh discard the late results of an older async run. CanGoNext combines scan, connection and
 * database choice, and OnNextAsync checks rights and name clashes before writing instance, login
 * and database into the shared context.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using ElraTro.Licensing;
using ElraTro.WebSetup.Services;

namespace ElraTro.WebSetup.Pages;

/// <summary>
/// Where the data lives. Existing SQL Server instances are detected and signed in to
/// directly (Windows sign-in or SQL login), or SQL Server Express is downloaded and
/// installed. Outside a Reinstall the page lists the ElraTro databases on the chosen
/// server to continue with, or names a new one.
/// </summary>
internal sealed class DatabasePage : WizardPage
{
    /// <summary>
    /// Top status line; OnEnter replaces its text once the scan finishes or fails.
    /// </summary>
    private readonly Label _scanning = Ui.Text("Looking for SQL Server on this PC...", Ui.Body, Ui.Soft);

    // --- SQL Server: already installed on this PC --------------------------
    private readonly RadioButton _existing = Ui.Radio("Use SQL Server already installed on this PC");
    /// <summary>
    /// Holds the SqlInstance objects from the scan, and CurrentLogin builds its login from the
    /// selected one; changing the selection drops the current connection and reconnects.
    /// </summary>
    private readonly ComboBox _instances = new()
    {
        DropDownStyle = ComboBoxStyle.DropDownList, Font = Ui.Body, Width = 520,
        Margin = new Padding(22, 2, 0, 0),
    };
    /// <summary>
    /// Groups both sign-in radios, the user/password row and the status line; UpdateAuth shows it
    /// only while the existing-server option is checked.
    /// </summary>
    private readonly Stack _authGroup = new() { Gap = 2 };
    private readonly RadioButton _winAuth = Ui.Radio("Windows sign-in (the administrator account of this PC)");
    private readonly RadioButton _sqlAuth = Ui.Radio("SQL Server login (user name and password, for example 'sa')");
    private readonly Label _userCaption = new()
    {
        AutoSize = true, Font = Ui.Body, Margin = new Padding(22, 6, 6, 0), UseMnemonic = false, Text = "User:",
    };
    private readonly TextBox _user = new() { Font = Ui.Body, Width = 150, Margin = new Padding(0, 2, 12, 0) };
    private readonly Label _passwordCaption = new()
    {
        AutoSize = true, Font = Ui.Body, Margin = new Padding(0, 6, 6, 0), UseMnemonic = false, Text = "Password:",
    };
    private readonly TextBox _password = new()
    {
        Font = Ui.Body, Width = 170, Margin = new Padding(0, 2, 0, 0), UseSystemPasswordChar = true,
    };
    private readonly Button _connect = Ui.Button("Connect");
    private readonly Label _connStatus = Ui.Text(string.Empty, Ui.Small, Ui.Soft);

    // --- SQL Server: not installed -> download & install Express --------------
    private readonly RadioButton _install = Ui.Radio("Download and install Microsoft SQL Server 2022 Express (free)", true);
    private readonly Label _installHelp = Ui.Text(
        "About 300 MB from Microsoft, 5-15 minutes. Installed as " +
        @"localhost\SQLEXPRESS with Windows sign-in - no password or configuration needed.",
        Ui.Small, Ui.Soft);

    // --- Company database -------------------------------------------------
    private readonly Label _dbTitle = Ui.Text("Company database", Ui.Heading);
    /// <summary>
    /// Explains the database section's current state; ForgetConnection and RefreshDatabasesAsync
    /// rewrite it as the connection changes.
    /// </summary>
    private readonly Label _dbScanning = Ui.Text(string.Empty, Ui.Small, Ui.Soft);
    /// <summary>
    /// Shown only after a listing found at least one database; CanGoNext and OnNextAsync count it
    /// as chosen only while it is both checked and visible, so a hidden but checked radio never
    /// selects an existing database.
    /// </summary>
    private readonly RadioButton _useDb = Ui.Radio("Continue with an existing ElraTro database");
    private readonly ComboBox _databases = new()
    {
        DropDownStyle = ComboBoxStyle.DropDownList, Font = Ui.Body, Width = 420,
        Margin = new Padding(22, 2, 0, 0),
    };
    private readonly RadioButton _newDb = Ui.Radio("Start fresh - create a new company database named:");
    private readonly Label _nameCaption = new()
    {
        AutoSize = true, Font = Ui.Body, Margin = new Padding(22, 6, 8, 0), UseMnemonic = false,
        Text = "Database name:",
    };
    private readonly TextBox _newName = new() { Font = Ui.Body, Width = 240, Margin = new Padding(0, 2, 0, 0) };
    /// <summary>
    /// The whole database block, hidden by OnEnter during a reinstall because the backup decides
    /// the database there.
    /// </summary>
    private readonly Stack _dbSection = new() { Gap = 4 };

    private readonly Banner _note = new();

    /// <summary>
    /// Set once in OnEnter after the scan succeeds or fails; until then Next stays blocked, and
    /// afterwards re-entering the page does not scan again.
    /// </summary>
    private bool _scanned;
    /// <summary>
    /// ConnectAsync, ForgetConnection and RefreshDatabasesAsync each increment it. An async run
    /// keeps the value it started with and drops its results if that changed: a connect takes 5,
    /// the user edits the password (6), the probe returns and sees 6 ≠ 5.
    /// </summary>
    private int _listVersion;                  // guards the async database listing
    private SqlProbeResult? _probe;            // last Test result against the login in _probedFor
    private string? _probedFor;
    /// <summary>
    /// True while ConnectAsync awaits; it disables Connect, blocks Next and makes CredentialsEdited
    /// ignore typing.
    /// </summary>
    private bool _connecting;
    /// <summary>
    /// The databases from the last successful listing; OnNextAsync checks a new name against it.
    /// </summary>
    private List<CompanyDatabase> _found = new();

    /// <summary>
    /// Builds the layout top to bottom, wires the handlers, then sets the initial choices, whose
    /// handlers already run here.
    /// </summary>
    public DatabasePage(SetupContext ctx) : base(ctx)
    {
        Gap = 4;
        Controls.Add(_scanning);

        Controls.Add(_existing);
        Controls.Add(Ui.Row(32, _instances));
        _authGroup.Margin = new Padding(22, 2, 0, 0);
        _authGroup.Controls.Add(_winAuth);
        _authGroup.Controls.Add(_sqlAuth);
        _connect.Width = 100;
        _connect.Margin = new Padding(12, 0, 0, 0);
        _authGroup.Controls.Add(Ui.Row(34, _userCaption, _user, _passwordCaption, _password, _connect));
        _connStatus.Margin = new Padding(22, 0, 0, 0);
        _authGroup.Controls.Add(_connStatus);
        Controls.Add(_authGroup);

        _install.Margin = new Padding(0, 10, 0, 0);
        Controls.Add(_install);
        _installHelp.Margin = new Padding(22, 0, 0, 0);
        Controls.Add(_installHelp);

        _dbTitle.Margin = new Padding(0, 14, 0, 0);
        _dbSection.Controls.Add(_dbTitle);
        _dbSection.Controls.Add(_dbScanning);
        var dbGroup = new Stack { Gap = 4 };
        dbGroup.Controls.Add(_useDb);
        dbGroup.Controls.Add(Ui.Row(32, _databases));
        dbGroup.Controls.Add(_newDb);
        dbGroup.Controls.Add(Ui.Row(30, _nameCaption, _newName));
        _dbSection.Controls.Add(dbGroup);
        Controls.Add(_dbSection);

        _note.Margin = new Padding(0, 10, 0, 0);
        Controls.Add(_note);

        // Switching between existing server and install: checking existing enables the list and
        // connects at once, unchecking re-runs the listing, which then shows only the create box.
        _existing.CheckedChanged += async (_, _) =>
        {
            _instances.Enabled = _existing.Checked;
            UpdateAuth();
            if (_existing.Checked)
                await AutoConnectAsync();
            else
                await RefreshDatabasesAsync();  // hide any connection-based database choices
            RaiseStateChanged();
        };
        // Installing Express discards any tested connection, so its database choices cannot carry
        // over.
        _install.CheckedChanged += async (_, _) =>
        {
            if (_install.Checked)
            {
                ForgetConnection();
                await RefreshDatabasesAsync();   // a fresh install creates a new database
            }
            RaiseStateChanged();
        };
        _instances.SelectedIndexChanged += async (_, _) =>
        {
            ForgetConnection();
            await AutoConnectAsync();
            RaiseStateChanged();
        };
        // Only the checked transition reconnects; leaving Windows sign-in is handled by the SQL
        // login handler.
        _winAuth.CheckedChanged += async (_, _) =>
        {
            UpdateAuth();
            if (_winAuth.Checked)
            {
                ForgetConnection();
                await AutoConnectAsync();
            }
            RaiseStateChanged();
        };
        // Not async: a SQL login waits for Connect. It prefills "sa" when the user box is blank.
        // BeginInvoke defers the focus change until the radio click is finished, putting the
        // cursor in the password box when it is empty and in the user box otherwise.
        _sqlAuth.CheckedChanged += (_, _) =>
        {
            UpdateAuth();
            if (!_sqlAuth.Checked) return;
            ForgetConnection();
            _connStatus.ForeColor = Ui.Soft;
            _connStatus.Text = "Enter the SQL Server login and click Connect.";
            if (string.IsNullOrWhiteSpace(_user.Text)) _user.Text = "sa";
            BeginInvoke(() => (string.IsNullOrEmpty(_password.Text) ? _password : _user).Focus());
            RaiseStateChanged();
        };
        _user.TextChanged += (_, _) => CredentialsEdited();
        _password.TextChanged += (_, _) => CredentialsEdited();
        // Enter in the password box connects; SuppressKeyPress keeps the key from reaching the
        // text box.
        _password.KeyDown += async (_, e) =>
        {
            if (e.KeyCode == Keys.Return)
            {
                e.SuppressKeyPress = true;
                await ConnectAsync();
            }
        };
        _connect.Click += async (_, _) => await ConnectAsync();

        _useDb.CheckedChanged += (_, _) => { UpdateEnabled(); RaiseStateChanged(); };
        _newDb.CheckedChanged += (_, _) => { UpdateEnabled(); RaiseStateChanged(); };
        _databases.SelectedIndexChanged += (_, _) => RaiseStateChanged();
        _newName.TextChanged += (_, _) => RaiseStateChanged();
        // Clicking into the name box switches from continuing an existing database to creating a
        // new one.
        _newName.Enter += (_, _) => { if (_useDb.Checked) _newDb.Checked = true; };

        // The existing-server choice stays disabled until the SQL Server scan completes.
        _existing.Enabled = false;
        _instances.Enabled = false;
        // Initial state is Windows sign-in and a new database named ElraTro. The Windows handler
        // fires here, but AutoConnectAsync returns early because the existing option is still
        // unchecked.
        _winAuth.Checked = true;
        _newName.Text = "ElraTro";
        _newDb.Checked = true;
        UpdateAuth();
        // The database list row starts hidden until a listing finds something.
        ShowDatabaseChoice(false);
    }

    public override string StepName => "Database";
    public override string Title => "Database server and company data";
    public override string Subtitle => Ctx.Reinstall
        ? "The SQL Server your data is restored into. Next, you choose the backup and check what is in it."
        : "Where ElraTro keeps your companies: SQL Server on this computer.";

    /// <summary>Only shown when setup needs SQL Server on this PC.</summary>
    public override bool IsApplicable => Ctx.NeedsLocalSql;

    /// <summary>
    /// True only for a successful probe of exactly the current login. If a probe succeeded for
    /// server|sa|pw1 and the password box now holds pw2, the keys differ and this is false.
    /// </summary>
    private bool Connected => _existing.Checked && _probe is { Ok: true } && _probedFor == LoginKey(CurrentLogin());

    public override bool CanGoNext
    {
        get
        {
            // Next needs a finished scan and no connect in flight, then either the install option
            // or a selected instance with a matching successful probe.
            if (!_scanned || _connecting) return false;
            if (!_install.Checked && !(_existing.Checked && _instances.SelectedItem != null && Connected))
                return false;
            // A reinstall stops here; the database name comes from the backup on a later step.
            if (Ctx.Reinstall) return true;
            if (_useDb.Checked && _useDb.Visible) return _databases.SelectedItem != null;
            // Creating a new database needs a valid trimmed name, as judged by
            // CompanyDatabases.IsValidName.
            return CompanyDatabases.IsValidName(_newName.Text.Trim());
        }
    }

    private SqlLogin? CurrentLogin()
    {
        // Null while no instance is selected, which makes ConnectAsync and RefreshDatabasesAsync
        // return early.
        if (_instances.SelectedItem is not SqlInstance instance) return null;
        return _sqlAuth.Checked
            ? new SqlLogin(instance.ServerName, _user.Text, _password.Text)
            : SqlLogin.Windows(instance.ServerName);
    }

    /// <summary>
    /// The password is part of the key, so any change in server, user or password leaves Connected
    /// false until a new probe succeeds.
    /// </summary>
    private static string? LoginKey(SqlLogin? login) =>
        login is null ? null : $"{login.Server}|{login.User}|{login.Password}";

    /// <summary>
    /// Enables the credential fields only for a SQL login, and keeps Connect disabled while a
    /// connect is running.
    /// </summary>
    private void UpdateAuth()
    {
        _authGroup.Visible = _existing.Checked;
        var sql = _sqlAuth.Checked;
        _userCaption.Enabled = _passwordCaption.Enabled = _password.Enabled = _user.Enabled = sql;
        _connect.Enabled = _existing.Checked && !_connecting;
        PerformLayout();
    }

    /// <summary>The connection (and its database list) no longer applies.</summary>
    private void ForgetConnection()
    {
        _probe = null;
        _probedFor = null;
        // Incrementing the version makes any listing or connect still in flight discard its
        // result.
        _listVersion++;
        _found = new List<CompanyDatabase>();
        _databases.Items.Clear();
        ShowDatabaseChoice(false);
        // Leaves the text unchanged when the existing option is unchecked, so the install message
        // stays.
        _dbScanning.Text = _existing.Checked
            ? "Connect to the SQL Server above to see its databases."
            : _dbScanning.Text;
    }

    /// <summary>
    /// Typing in the user or password box clears an earlier probe, so a changed login has to be
    /// tested again.
    /// </summary>
    private void CredentialsEdited()
    {
        if (!_sqlAuth.Checked || _connecting) return;
        if (_probe is not null) ForgetConnection();
        _connStatus.ForeColor = Ui.Soft;
        _connStatus.Text = "Click Connect to test this login.";
        RaiseStateChanged();
    }

    /// <summary>After choosing a server/method: if its login needs no typing (Windows
    /// sign-in, or a SQL login whose password is already filled in), connect right away.</summary>
    private async Task AutoConnectAsync()
    {
        if (!_existing.Checked || _instances.SelectedItem == null) return;
        // A SQL login only connects by itself when a password is already typed; otherwise the user
        // must press Connect.
        if (_winAuth.Checked || _password.Text.Length > 0)
            await ConnectAsync();
    }

    /// <summary>
    /// Tests the current login. It may start the instance's service first, stores the probe under
    /// the login key, refreshes the database list and updates the status line.
    /// </summary>
    private async Task ConnectAsync()
    {
        var login = CurrentLogin();
        if (login is null || !_existing.Checked) return;
        // A SQL login with a blank user is rejected before any network call.
        if (!login.WindowsAuth && string.IsNullOrWhiteSpace(login.User))
        {
            _connStatus.ForeColor = Ui.Bad;
            _connStatus.Text = "Enter the SQL Server user name (for example sa).";
            return;
        }
        var key = LoginKey(login)!;
        var version = ++_listVersion;          // a newer connect supersedes an older one
        _connecting = true;
        _connect.Enabled = false;
        _connStatus.ForeColor = Ui.Soft;
        _connStatus.Text = $"Connecting to {login.Server}...";
        RaiseStateChanged();
        SqlProbeResult probe;
        try
        {
            // A stopped named instance cannot be signed in to - start its service first.
            if (_instances.SelectedItem is SqlInstance instance
                && !instance.ServiceStatus.Equals("running", StringComparison.OrdinalIgnoreCase))
            {
                _connStatus.Text = $"Starting SQL Server ({instance.ServerName})...";
                // EnsureRunning may block, so it runs on the thread pool. The instance is then
                // marked running locally, so later connects skip this step.
                await Task.Run(() => SqlServerSetup.EnsureRunning(instance));
                instance.ServiceStatus = "running";
            }
            probe = await SqlProbe.TestAsync(login);
        }
        catch (Exception ex)
        {
            // Any failure, including the service start, becomes an unsuccessful probe that carries
            // the exception message.
            probe = new SqlProbeResult { Message = ex.Message };
        }
        finally
        {
            // Runs whether the probe succeeded or threw, so Connect is re-enabled in both cases.
            _connecting = false;
            UpdateAuth();
        }
        // A superseded result is dropped without touching the status line, because the newer run
        // owns it.
        if (version != _listVersion)
        {
            RaiseStateChanged();
            return;                            // superseded by another connect or edit
        }
        // Checking the SQL login radio runs its handler, which forgets the connection and fills in
        // "sa". The refused probe is not stored, so the page stays disconnected, and the status
        // set below overwrites the handler's prompt.
        if (!probe.Ok && probe.LoginRefused && login.WindowsAuth)
        {
            // Windows sign-in was refused: switch to SQL Server sign-in.
            _sqlAuth.Checked = true;
        }
        else
        {
            _probe = probe;
            _probedFor = key;
        }
        // The status shows the probe's own message after a check or cross mark.
        _connStatus.ForeColor = probe.Ok ? Ui.Ok : Ui.Bad;
        _connStatus.Text = (probe.Ok ? "✓ " : "✖ ") + probe.Message;

        // A wrong remembered password should be re-enterable without retyping the user.
        if (!probe.Ok && !login.WindowsAuth && probe.LoginRefused)
            BeginInvoke(() => { _password.SelectAll(); _password.Focus(); });

        // Lists databases only if the stored probe makes Connected true; otherwise it shows the
        // connect prompt.
        await RefreshDatabasesAsync();
        PerformLayout();
        RaiseStateChanged();
    }

    /// <summary>
    /// Exactly one of the database list and the name box is editable, depending on the visible
    /// existing-database choice.
    /// </summary>
    private void UpdateEnabled()
    {
        var useExisting = _useDb.Checked && _useDb.Visible;
        _databases.Enabled = useExisting;
        _newName.Enabled = !useExisting;
        _nameCaption.Enabled = !useExisting;
    }

    /// <summary>
    /// Runs on every entry to the page. The LAN note and the section visibility are refreshed each
    /// time, but the scan runs only the first time.
    /// </summary>
    public override async void OnEnter()
    {
        ShowLanNote();
        _dbSection.Visible = !Ctx.Reinstall;   // in a reinstall the backup decides
        PerformLayout();
        if (_scanned) return;

        try
        {
            // Awaits the scan started elsewhere in the context; its failure is reported in the
            // status line and leads to the install option.
            var instances = await Ctx.SqlTask;
            _instances.Items.Clear();
            foreach (var i in instances) _instances.Items.Add(i);

            var express = instances.FirstOrDefault(i =>
                i.Name.Equals("SQLEXPRESS", StringComparison.OrdinalIgnoreCase));
            // The name a new Express install would use; any name other than SQLEXPRESS means one
            // already exists, so the help text is rewritten.
            Ctx.NewSqlInstanceName = SqlServerSetup.NewInstanceName(instances);
            if (!Ctx.NewSqlInstanceName.Equals("SQLEXPRESS", StringComparison.OrdinalIgnoreCase))
                _installHelp.Text =
                    "About 300 MB from Microsoft, 5-15 minutes. This PC already has an instance named " +
                    $"SQLEXPRESS, so the new one is installed as localhost\\{Ctx.NewSqlInstanceName}. " +
                    "Using the SQL Server already installed (above) is usually simpler.";

            _scanned = true;
            if (instances.Count == 0)
            {
                _scanning.Text = "No SQL Server was found on this PC - setup will install SQL Server 2022 Express.";
                _install.Checked = true;
            }
            else
            {
                _scanning.Text = $"Found {instances.Count} SQL Server instance(s) on this PC. " +
                                 "Setup signs in to it to check the connection.";
                _existing.Enabled = true;
                // Prefers an instance named SQLEXPRESS, otherwise the first one found.
                _instances.SelectedItem = express ?? instances[0];
                _existing.Checked = true;   // triggers AutoConnectAsync
            }
        }
        catch (Exception ex)
        {
            // Marks the scan done even on failure, so Next can go on with the install option.
            _scanning.Text = "Could not look for SQL Server (" + ex.Message + ").";
            _scanned = true;
            _install.Checked = true;
        }

        // A fresh install creates its own database; everything else needs the list.
        if (_install.Checked)
            await RefreshDatabasesAsync();
        // On the existing-server path the connect triggered above has already listed the
        // databases.
        PerformLayout();
        RaiseStateChanged();
    }

    /// <summary>Lists the ElraTro databases on the chosen existing SQL Server once it is
    /// connected. Other situations get the plain create box.</summary>
    private async Task RefreshDatabasesAsync()
    {
        // Claims a new version before any await, so older listings in flight become stale.
        var version = ++_listVersion;
        // Installing, or not using an existing server, always means a new database; the name box
        // keeps its text.
        if (_install.Checked || !_existing.Checked)
        {
            // A new database is created.
            _found = new List<CompanyDatabase>();
            _dbScanning.Text = "Setup creates the new company database - you set up your company when ElraTro starts.";
            ShowDatabaseChoice(false);
            return;
        }

        var login = CurrentLogin();
        // No listing without a successful probe of the current login.
        if (login is null || !Connected)
        {
            _found = new List<CompanyDatabase>();
            _databases.Items.Clear();
            _dbScanning.Text = "Connect to the SQL Server above to see its databases.";
            ShowDatabaseChoice(false);
            return;
        }
        _dbScanning.Text = $"Looking for ElraTro company databases on {login.Server}...";
        _databases.Items.Clear();
        ShowDatabaseChoice(false);

        List<CompanyDatabase> found;
        string? listError = null;
        // A failed listing counts as no databases found; the error is logged and shown, and setup
        // goes on with creating a new one.
        try { found = await CompanyDatabases.ListAsync(login); }
        catch (Exception ex)
        {
            found = new List<CompanyDatabase>();
            listError = ex.Message;
            SetupLog.Warn($"Listing databases on {login.Server} failed: {ex.Message}");
        }
        // Checked after the await, because a connect or edit during the listing makes these
        // results outdated.
        if (version != _listVersion) return;        // superseded by another connect or edit

        _found = found;
        foreach (var d in found) _databases.Items.Add(d);
        // The suggested new name is worked out again from the found names on each listing,
        // replacing whatever was typed.
        _newName.Text = CompanyDatabases.FreeName(found.Select(d => d.Name), "ElraTro");

        // Added to either status message when the probe reported that this login cannot create
        // databases.
        var perms = _probe is not null && !_probe.CanCreateDatabase
            ? " This login cannot create databases - continue with an existing one, or connect as an administrator."
            : string.Empty;

        if (found.Count > 0)
        {
            _dbScanning.Text = $"Found {found.Count} ElraTro database(s) on {login.Server}." + perms;
            // Preselects the database with the most companies; First is safe because the count is
            // above zero.
            _databases.SelectedItem = found.OrderByDescending(d => d.Companies).First();
            ShowDatabaseChoice(true);
            _useDb.Checked = true;
        }
        else
        {
            _dbScanning.Text = (listError is null
                ? $"No ElraTro database on {login.Server} yet - setup creates the one you name below."
                : $"Could not read the databases on {login.Server} ({listError}). Setup creates the database you name below.")
                + perms;
            ShowDatabaseChoice(false);
            _newDb.Checked = true;
        }
        PerformLayout();
        RaiseStateChanged();
    }

    private void ShowDatabaseChoice(bool found)
    {
        // found=true: databases exist, offer continue/restore; false: plain fresh-install box.
        _useDb.Visible = found;
        _databases.Parent!.Visible = found;     // whole row panel
        // Hiding the list must not leave a hidden choice checked, so the choice moves to creating
        // a new database.
        if (!found && _useDb.Checked) _newDb.Checked = true;
        _newDb.Text = found
            ? "Start fresh - create a new company database named:"
            : "Create a new company database named:";
        UpdateEnabled();
        PerformLayout();
    }

    private void ShowLanNote()
    {
        // Only the LAN Server mode shows the note; every other mode hides it.
        if (Ctx.Mode == InstallMode.LanServer)
            _note.Show(AuditLevel.Info, "LAN Server: the database will be shared with the other PCs",
                "Setup turns on network access and SQL sign-in for this SQL Server, opens the firewall " +
                "for the local network, creates an ElraTro login and shows a connection key for " +
                "client PCs. An existing SQL Server is restarted once if needed.");
        else
            _note.Hide();
    }

    public override Task<bool> OnNextAsync()
    {
        var fromServer = _existing.Checked;
        // A reinstall never continues an existing database here, and the choice counts only while
        // it is visible.
        var existingDb = !Ctx.Reinstall && _useDb.Checked && _useDb.Visible;
        // Stops a login without create rights unless it continues an existing database; in a
        // reinstall this always applies on the existing-server path.
        if (fromServer && !existingDb && _probe is { CanCreateDatabase: false })
        {
            MessageBox.Show(this,
                _probe.Message + Environment.NewLine + Environment.NewLine +
                "This login may not create or restore databases. " +
                (Ctx.Reinstall
                    ? "Connect with a SQL Server administrator login (for example 'sa') to restore your data."
                    : "Continue with an existing database, or connect with a SQL Server administrator login (for example 'sa')."),
                "Database", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
            return Task.FromResult(false);
        }
        // A LAN Server needs to rewrite the SQL Server configuration and create the logins
        // client PCs connect with - both require administrator rights on that SQL Server.
        if (fromServer && Ctx.Mode == InstallMode.LanServer && _probe is { IsSysAdmin: false })
        {
            // Blocks only when the probe said explicitly that the login is not sysadmin; without a
            // probe the check is skipped.
            MessageBox.Show(this,
                "A LAN Server needs a SQL Server administrator login (it sets up network access and the " +
                "login client PCs use). Connect with Windows sign-in as an administrator, or with the 'sa' login.",
                "Database", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
            return Task.FromResult(false);
        }

        // With the install option the instance comes from Ctx.InstalledExpress and no admin login
        // is stored, which the log reports as Windows sign-in.
        Ctx.SqlInstance = fromServer ? _instances.SelectedItem as SqlInstance : Ctx.InstalledExpress;
        Ctx.SqlAdmin = fromServer ? CurrentLogin() : null;
        Ctx.UseExistingDatabase = existingDb;

        // A reinstall records only server and login; the database is chosen later from the backup.
        if (Ctx.Reinstall)
        {
            SetupLog.Info("Database (reinstall): " +
                (Ctx.SqlInstance?.ServerName ?? "new SQL Express") + " via " + (Ctx.SqlAdmin?.Describe ?? "Windows sign-in"));
            return Task.FromResult(true);
        }

        // The selected existing database, or else the trimmed new name.
        Ctx.DatabaseName = existingDb && _databases.SelectedItem is CompanyDatabase cdb
            ? cdb.Name : _newName.Text.Trim();

        // Never silently take over a database the user did not pick.
        if (!existingDb && _found.Any(d =>
                d.Name.Equals(Ctx.DatabaseName, StringComparison.OrdinalIgnoreCase)))
        {
            // Typing the name of a listed database under "create" is refused, so the user has to
            // pick it on purpose under the existing option.
            MessageBox.Show(this,
                $"A database named '{Ctx.DatabaseName}' already exists on this SQL Server. " +
                "Choose another name, or pick it under \"Continue with an existing ElraTro database\".",
                "Database name", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
            return Task.FromResult(false);
        }
        // Logs the final choice of server, sign-in, database and whether it is existing or new
        // before moving on.
        SetupLog.Info("Database: " +
            (Ctx.SqlInstance?.ServerName ?? "new SQL Express") + " via " + (Ctx.SqlAdmin?.Describe ?? "Windows sign-in") +
            " / " + Ctx.DatabaseName + " (" + (Ctx.UseExistingDatabase ? "existing" : "new") + ")");
        return Task.FromResult(true);
    }
}
