/*
 * Connects a client PC to a LAN server. It lists SQL servers found on the network and takes a
 * server name, either a LAN connection key or an SQL login, and a name for this PC. It then tests
 * the connection before the wizard moves on. Discovery runs once on first entry and again on
 * demand, and clicking a found server copies its name into the server box. Every text and radio
 * change calls RaiseStateChanged so Next follows CanGoNext. The connection and target version
 * reach the shared context only after the test passes and any version warning is accepted.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using ElraTro.Licensing;
using ElraTro.WebSetup.Services;

namespace ElraTro.WebSetup.Pages
{
    /// <summary>Client only - find/enter the LAN server, then TEST that we can log in and use it.</summary>
    internal sealed class LanConnectPage : WizardPage
    {
        private readonly FlowLayoutPanel _loginRow;
        /// <summary>
        /// Set on the first OnEnter so returning to this page does not start a new search.
        /// </summary>
        private bool _searched;
        private readonly ListBox _found = new ListBox
        {
            Height = 92,
            Font = Ui.Body,
            IntegralHeight = false,
            BorderStyle = BorderStyle.FixedSingle,
        };
        private readonly Button _search = Ui.Button("Search again", secondary: false);
        private readonly Label _searchNote = Ui.Caption("Looking for ElraTro servers on this network...");
        private readonly TextBox _server = Ui.Input(330);
        private readonly RadioButton _useKey = Ui.Radio("LAN connection key  (shown on the server PC when its setup finished)", false);
        /// <summary>
        /// Keys are typed upper case and capped at 24 characters; OnNextAsync still passes the text
        /// through NormalizeKey before use.
        /// </summary>
        private readonly TextBox _key = new TextBox
        {
            Font = Ui.Key,
            Width = 300,
            CharacterCasing = CharacterCasing.Upper,
            MaxLength = 24,
            Margin = new Padding(22, 0, 0, 0),
        };
        private readonly RadioButton _useLogin = Ui.Radio("SQL Server login  (for a server set up without the ElraTro web installer)", false);
        private readonly TextBox _user = Ui.Input(160);
        private readonly TextBox _password = new TextBox { Font = Ui.Body, Width = 180, UseSystemPasswordChar = true, Margin = new Padding(0, 0, 12, 0) };
        private readonly TextBox _clientName = Ui.Input(200);
        private readonly Banner _status = new Banner();

        public LanConnectPage(SetupContext ctx) : base(ctx)
        {
            Gap = 4;
            var servers = Ui.Caption("ElraTro servers found on this network - click one, or type the server below");
            servers.Margin = new Padding(0, 0, 0, 2);
            Controls.Add(servers);
            Controls.Add(_found);
            _search.Width = 120;
            _search.Margin = new Padding(0, 0, 12, 0);
            _searchNote.Margin = new Padding(0, 8, 0, 0);
            Controls.Add(Ui.Row(34, _search, _searchNote));
            var serverLabel = Ui.Caption("Server  (PC name or IP, with \\SQLEXPRESS - e.g. OFFICE-PC\\SQLEXPRESS or 192.168.1.10\\SQLEXPRESS)");
            serverLabel.Margin = new Padding(0, 8, 0, 2);
            Controls.Add(serverLabel);
            Controls.Add(Ui.Row(30, _server));
            Controls.Add(_useKey);
            Controls.Add(Ui.Row(34, _key));
            Controls.Add(_useLogin);
            _loginRow = Ui.Row(30,
                new Label { Text = "User", AutoSize = true, Font = Ui.Body, Margin = new Padding(22, 6, 6, 0) },
                _user,
                new Label { Text = "Password", AutoSize = true, Font = Ui.Body, Margin = new Padding(0, 6, 6, 0) },
                _password);
            Controls.Add(_loginRow);
            var nameLabel = Ui.Caption("Name of this PC in ElraTro (client name, e.g. Counter-1, Accounts)");
            nameLabel.Margin = new Padding(0, 10, 0, 2);
            Controls.Add(nameLabel);
            Controls.Add(Ui.Row(30, _clientName));
            _status.Margin = new Padding(0, 8, 0, 0);
            Controls.Add(_status);
            _clientName.Text = Environment.MachineName;
            _user.Text = "sa";
            // Key mode is the default, and UpdateMode at the end of the constructor dims the login
            // boxes to match.
            _useKey.Checked = true;
            _found.SelectedIndexChanged += (_, _) =>
            {
                if (_found.SelectedItem is DiscoveredSqlServer s) _server.Text = s.Server;
            };
            _search.Click += async (_, _) => await SearchAsync();
            foreach (var box in new[] { _useKey, _useLogin })
                box.CheckedChanged += (_, _) => { UpdateMode(); RaiseStateChanged(); };
            foreach (var box in new[] { _server, _key, _user, _password, _clientName })
                box.TextChanged += (_, _) => RaiseStateChanged();
            // Entering a field switches the radio to its mode, so the user need not pick the mode
            // first.
            _key.Enter += (_, _) => _useKey.Checked = true;
            _user.Enter += (_, _) => _useLogin.Checked = true;
            _password.Enter += (_, _) => _useLogin.Checked = true;
            UpdateMode();
        }

        public override string StepName => "Server connection";
        public override string Title => "Connect to the LAN server";
        public override string Subtitle => "This PC will work on the server's data and start with the server's column and printing settings.";
        public override bool IsApplicable => Ctx.Mode == InstallMode.LanClient;
        public override string NextText => "Connect";

        /// <summary>
        /// The server needs at least two characters after trimming ("A" fails, "PC" passes) and a
        /// client name is required. Only the field for the chosen mode must be filled; the password
        /// is never required.
        /// </summary>
        public override bool CanGoNext =>
            _server.Text.Trim().Length > 1 && _clientName.Text.Trim().Length > 0
            && (_useKey.Checked ? _key.Text.Trim().Length > 0 : _user.Text.Trim().Length > 0);

        private void UpdateMode()
        {
            _key.Enabled = _useKey.Checked;
            _user.Enabled = _password.Enabled = _useLogin.Checked; // shown dimmed when not in use
        }

        public override async void OnEnter()
        {
            // OnEnter is async void, so the search continues after it returns; failures from
            // discovery are caught inside SearchAsync.
            if (_searched)
                return;
            _searched = true;
            await SearchAsync();
        }

        private async Task SearchAsync()
        {
            // The button is disabled during a search so two searches cannot fill the list at once,
            // and the list is emptied before new results arrive.
            _search.Enabled = false;
            _searchNote.Text = "Looking for ElraTro servers on this network...";
            _found.Items.Clear();
            try
            {
                var servers = await LanDiscovery.FindAsync(TimeSpan.FromSeconds(3));
                // Servers on this PC are left out by machine name, case-insensitively. With a
                // machine named OFFICE-PC, both OFFICE-PC and OFFICE-PC\SQLEXPRESS are dropped,
                // but another PC's instance stays.
                var others = servers.Where(s => !s.Server.StartsWith(Environment.MachineName + @"\", StringComparison.OrdinalIgnoreCase)
                    && !s.Server.Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase));
                foreach (var s in others)
                    _found.Items.Add(s);
                _searchNote.Text = _found.Items.Count == 0
                    ? "None found automatically - type the server's name or IP below (its firewall may hide it)."
                    : _found.Items.Count + " server(s) found.";
                // A single result is selected automatically only when the server box is empty, so
                // SelectedIndexChanged never overwrites a typed name here.
                if (_found.Items.Count == 1 && string.IsNullOrWhiteSpace(_server.Text))
                    _found.SelectedIndex = 0;
            }
            catch (Exception ex)
            {
                // A failed search only changes the note; the user can still type the server by
                // hand.
                _searchNote.Text = "Search failed (" + ex.Message + ") - type the server below.";
            }
            finally { _search.Enabled = true; }
        }

        public override async Task<bool> OnNextAsync()
        {
            var clientName = _clientName.Text.Trim();
            // The trimmed name is rejected if it contains a backslash, slash, colon or either
            // quote, or is longer than 40 characters.
            if (clientName.IndexOfAny(new[] { '\\', '/', ':', '"', '\'' }) >= 0 || clientName.Length > 40)
            {
                _status.Show(AuditLevel.Fail, "Use a simple client name",
                    "Letters, numbers, spaces and - only (up to 40 characters), e.g. Counter-1.");
                return false;
            }
            // Key mode always logs in as elratro_lan with the normalised key as the password. A
            // password typed in login mode is sent untrimmed.
            var connection = new LanConnection
            {
                Server = _server.Text.Trim(),
                User = _useKey.Checked ? "elratro_lan" : _user.Text.Trim(),
                Password = _useKey.Checked ? LanServerSetup.NormalizeKey(_key.Text) : _password.Text,
                ClientName = clientName,
            };
            _status.Show(AuditLevel.Info, "Connecting to " + connection.Server + "...",
                "Checking the login, the ElraTro database and the version on the server.");
            ScrollControlIntoView(_status);
            // The test is given the feed's manifest, so the feed task must complete before a
            // connection can be tested.
            var feed = await Ctx.FeedTask;
            var result = await LanClientConnect.TestAsync(connection, feed.Manifest);
            SetupLog.Info("LAN test " + connection.Server + " as " + connection.User + ": ok=" + result.Ok + " " + result.Title);
            // Banner level: failure when the test failed, warning when it passed with a warning,
            // otherwise pass.
            _status.Show(!result.Ok ? AuditLevel.Fail : result.Warning ? AuditLevel.Warn : AuditLevel.Pass,
                result.Title, result.Detail);
            ScrollControlIntoView(_status);
            if (!result.Ok)
                return false;
            // A warning needs explicit agreement; No, the default, leaves the user on this page
            // without saving the connection.
            if (result.Warning && MessageBox.Show(this, result.Detail + Environment.NewLine + Environment.NewLine
                + "Continue anyway?", "LAN server version",
                MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
                return false;
            // FinishPage reads Ctx.Lan to tell the user which client name and server this PC was
            // registered with.
            Ctx.Lan = connection;
            Ctx.TargetVersion = connection.InstallVersion;
            return true;
        }
    }
}
