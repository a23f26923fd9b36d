/*
 * Drives each setup page that follows the licence page through a real WizardForm on the UI thread
 * that UiThread.Run provides. Most tests build a new SetupContext, show a window holding the page
 * under test and the page it should lead to, then click cards, type into boxes and press the
 * forward button. Results are read both from control text and from the context's properties. A
 * modal box is answered by arming UiThread.Answer before the click that raises it and awaiting its
 * task afterwards. Where a test needs an installed product or SQL instance, it writes the registry
 * briefly and deletes the key once the context has read it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using ElraTro.Tests.Support;
using ElraTro.WebSetup.App;
using ElraTro.WebSetup.Pages;
using ElraTro.WebSetup.Services;
using Microsoft.Win32;
using Xunit;

namespace ElraTro.Tests
{
    /// <summary>
    /// Behind the licence page, the pages are created with a SetupContext of their own
    /// (no licence is made) and shown in the setup window, one page at a time.
    /// </summary>
    public class WizardPageTests : IDisposable
    {
        /// <summary>
        /// Per-user uninstall entry that SetupContext reads to find an existing install. The first
        /// test writes it under HKCU and deletes it as soon as a context has been built.
        /// </summary>
        private const string UninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{E6805D97-4B52-474F-A162-8E303B718131}_is1";
        /// <summary>
        /// xUnit creates one instance of this class per test, so each test gets its own sandbox
        /// named "pages", and Dispose releases it after that test.
        /// </summary>
        private readonly SetupSandbox _sandbox = new SetupSandbox("pages");

        public void Dispose() => _sandbox.Dispose();

        /// <summary>No page here calls the licence server; a closed loopback port stands for it.</summary>
        private static SetupContext NewContext() => new SetupContext("http://127.0.0.1:9/");

        /// <summary>The setup window showing these pages, the first one entered.</summary>
        private static WizardForm Show(SetupContext ctx, params WizardPage[] pages)
        {
            var window = new WizardForm(ctx, pages);
            window.Show();
            return window;
        }

        /// <summary>
        /// Finds the forward button by position rather than caption: it is the last button whose
        /// grandparent is the window itself and that is neither Cancel nor Back. That way it is
        /// found whether it currently reads Next or Install. Buttons that belong to a page have
        /// other parents and are not picked.
        /// </summary>
        private static Button Next(Form window) => UiThread.All(window).OfType<Button>().Last(b => b.Parent.Parent == window && b.Text != "Cancel" && b.Text != "< Back");

        /// <summary>
        /// Single throws when the title is missing or appears twice, so every lookup also checks
        /// that the card is unique on the page.
        /// </summary>
        private static ChoiceCard Card(Control page, string title) => UiThread.All(page).OfType<ChoiceCard>().Single(c => c.Text == title);

        /// <summary>The visible summary rows: name and value.</summary>
        private static List<(string Name, string Value)> Rows(Control page) =>
            UiThread.All(page).OfType<InfoRow>().Where(r => r.Visible).Select(r => (r.Controls[0].Text, r.Controls[1].Text)).ToList();

        /// <summary>
        /// First, with no uninstall entry, it checks the defaults and that a reinstall choice
        /// reaches the role page. Then it registers version 2.3.0 and checks that Next asks before
        /// removal: No keeps the page, Yes moves on.
        /// </summary>
        [Fact]
        public void Installation_kind_offers_fresh_or_reinstall_and_asks_before_an_installed_ElraTro_is_removed()
        {
            UiThread.Run(async () =>
            {
                var ctx = NewContext();
                Assert.Null(ctx.Existing);
                using (var window = Show(ctx, new InstallKindPage(ctx), new RolePage(ctx)))
                {
                    var page = UiThread.All(window).OfType<InstallKindPage>().Single();
                    // With ctx.Existing null, Fresh installation is the preselected card.
                    Assert.True(Card(page, "Fresh installation").Selected);
                    // The page's only banner stays hidden when nothing is installed.
                    Assert.False(UiThread.All(page).OfType<Banner>().Single().Visible);
                    UiThread.Click(Card(page, "Reinstallation - bring back my data"));
                    Assert.True(Card(page, "Reinstallation - bring back my data").Selected);
                    // Next writes the chosen card into the context before the wizard moves to the
                    // role page.
                    Next(window).PerformClick();
                    Assert.True(ctx.Reinstall);
                    Assert.True(UiThread.Shows(window, "Is this computer a server or a client?"));
                }

                // An ElraTro installed for this user, as its uninstall entry tells.
                using (var key = Registry.CurrentUser.CreateSubKey(UninstallKey))
                {
                    // Only these three values are written. The page later quotes the version, and
                    // the install location without its trailing backslash: "D:\ElraTro Pro\" is
                    // shown as "(D:\ElraTro Pro)".
                    key.SetValue("DisplayVersion", "2.3.0");
                    key.SetValue("InstallLocation", @"D:\ElraTro Pro\");
                    key.SetValue("UninstallString", "\"D:\\ElraTro Pro\\unins000.exe\"");
                }
                // SetupContext reads the entry while it is being constructed, so the key can go in
                // finally straight afterwards. The test's registry change is removed even if
                // construction throws.
                try { ctx = NewContext(); }
                finally { Registry.CurrentUser.DeleteSubKeyTree(UninstallKey); }
                using (var window = Show(ctx, new InstallKindPage(ctx), new RolePage(ctx)))
                {
                    var page = UiThread.All(window).OfType<InstallKindPage>().Single();
                    Assert.True(UiThread.Shows(page, @"ElraTro 2.3.0 is already installed on this PC (D:\ElraTro Pro)"));

                    // Answer is armed before the click because the question box is modal. Its task
                    // gives back the box's message once the box has been answered with No.
                    var question = UiThread.Answer("ElraTro is already installed", "No");
                    Next(window).PerformClick();
                    Assert.Contains("uninstall ElraTro 2.3.0 - program files only", await question);
                    // Declining leaves UninstallOld false and keeps the wizard on this page, with
                    // a notice that the old version must be removed first.
                    Assert.True(UiThread.Shows(page, "ElraTro 2.3.0 must be removed first"));
                    Assert.False(ctx.UninstallOld);

                    // A second click asks again. Yes sets UninstallOld and lets the wizard reach
                    // the role page.
                    question = UiThread.Answer("ElraTro is already installed", "Yes");
                    Next(window).PerformClick();
                    await question;
                    Assert.True(ctx.UninstallOld);
                    Assert.True(UiThread.Shows(window, "Is this computer a server or a client?"));
                }
            });
        }

        /// <summary>
        /// Checks the four role cards in InstallMode order, that a LAN client skips the database
        /// page, and that on coming back with Reinstall set, the client-side cards are switched
        /// off.
        /// </summary>
        [Fact]
        public void Computer_role_offers_four_cards_and_no_client_for_a_reinstall()
        {
            UiThread.Run(async () =>
            {
                var ctx = NewContext();
                var role = new RolePage(ctx);
                using var window = Show(ctx, role, new DatabasePage(ctx), new LocationPage(ctx));
                // Titles are taken from SetupContext.ModeTitle, so the expected list follows the
                // page's own wording. Index 0 is standalone, 1 LAN server, 2 LAN client and 3
                // online VPS.
                var titles = new[] { InstallMode.Standalone, InstallMode.LanServer, InstallMode.LanClient, InstallMode.OnlineVps }.Select(SetupContext.ModeTitle).ToList();
                Assert.Equal(titles, UiThread.All(role).OfType<ChoiceCard>().Select(c => c.Text).ToList());
                Assert.All(UiThread.All(role).OfType<ChoiceCard>(), c => Assert.True(c.Enabled));
                Assert.True(Card(role, titles[0]).Selected);

                UiThread.Click(Card(role, titles[2]));
                Next(window).PerformClick();
                // Next copies the clicked card's mode into ctx.Mode.
                Assert.Equal(InstallMode.LanClient, ctx.Mode);
                // A client keeps no database here: the database page is skipped, and left out of the steps.
                Assert.True(UiThread.Shows(window, "Ready-made settings - check and continue"));
                Assert.False(UiThread.Texts(window).Any(t => t.EndsWith("Database")));

                // Back on the page for a reinstall: the client cards are off and the choice moves to standalone.
                ctx.Reinstall = true;
                // Reinstall is set directly on the context before going Back, so the role page's
                // entry has to re-read it to decide which cards apply.
                UiThread.Find<Button>(window, "< Back").PerformClick();
                // Under reinstall both the LAN client card and the online VPS card are disabled.
                Assert.False(Card(role, titles[2]).Enabled);
                Assert.False(Card(role, titles[3]).Enabled);
                Assert.True(Card(role, titles[0]).Selected);
                Assert.True(UiThread.Shows(role, "A client keeps no data of its own - to set one up again, go Back and choose Fresh installation."));
                // Next stays enabled because the selection was moved to a card that is still
                // enabled.
                Assert.True(Next(window).Enabled);
                await Task.Yield();
            });
        }

        /// <summary>
        /// Waits for the feed's versions, checks the default folder and data path, opens the
        /// earlier-version list, then tries folders that Next refuses. Each refusal is a message
        /// box that is closed with OK and whose text is compared.
        /// </summary>
        [Fact]
        public void Location_lists_the_feeds_versions_and_checks_the_folder()
        {
            UiThread.Run(async () =>
            {
                var ctx = NewContext();
                var page = new LocationPage(ctx);
                using var window = Show(ctx, page, new AuditPage(ctx));
                // The version line appears only after the feed has been read, so the test waits
                // for it rather than asserting at once.
                await UiThread.Until(() => UiThread.Shows(page, "ElraTro 2.4.1 - the latest version."), "the versions from the feed");
                var folder = UiThread.All(page).OfType<TextBox>().Single();
                Assert.Equal(@"C:\Program Files\ElraTro Pro", folder.Text);
                Assert.True(UiThread.Shows(page, @"The new company database is stored in C:\Program Files\ElraTro Pro\Data. "));

                var versions = UiThread.All(page).OfType<ComboBox>().Single();
                // The version picker's container stays hidden until the earlier-version box is
                // ticked.
                Assert.False(versions.Parent.Visible);
                UiThread.Find<CheckBox>(page, "Install an earlier version (only when ElraTro support asks you to)").Checked = true;
                Assert.True(versions.Parent.Visible);
                // The list holds VersionEntry objects, and in this feed the newest comes first:
                // 2.4.1, then 2.3.0.
                Assert.Equal(new[] { "2.4.1", "2.3.0" }, versions.Items.Cast<VersionEntry>().Select(v => v.Version));
                // Picking index 1 (2.3.0) switches the note to the earlier-version warning.
                versions.SelectedIndex = 1;
                Assert.True(UiThread.Shows(page, "ElraTro 2.3.0 (an earlier version). Use it only when support asked you to."));

                // A two-letter entry disables Next outright, with no message box. The cases below
                // leave Next enabled and are refused only when it is clicked.
                folder.Text = "ab";
                Assert.False(Next(window).Enabled);
                // A bare relative name and a UNC share both get the local-drive message, and a
                // name containing a question mark gets the characters message. After the last case
                // the box reads D:\Elra?Tro: the drive letter is upper-cased, the slashes become
                // backslashes and the Apps\.. step is folded away.
                foreach (var (typed, problem) in new[]
                {
                    (@"ElraTro Pro", @"Choose a folder on a local drive, for example C:\Program Files\ElraTro Pro."),
                    (@"\\office\share\ElraTro", @"Choose a folder on a local drive, for example C:\Program Files\ElraTro Pro."),
                    (@"d:/Apps/../Elra?Tro", "The folder name contains characters Windows does not allow."),
                })
                {
                    folder.Text = typed;
                    // Armed before the click so that the modal box is closed with OK and its text
                    // is handed back.
                    var message = UiThread.Answer("Install folder", "OK");
                    Next(window).PerformClick();
                    Assert.Equal(problem, await message);
                }
                // The box shows the folder as it was read.
                Assert.Equal(@"D:\Elra?Tro", folder.Text);
                // The window still shows the location page, so a refused folder keeps the wizard
                // where it is.
                Assert.True(UiThread.Shows(window, "Ready-made settings - check and continue"));
            });
        }

        /// <summary>
        /// Runs the system check twice. First it uses the default folder, whose drive cannot be
        /// read, which blocks installing outright. Then it uses the temp folder, where only the
        /// Windows version falls short and going on needs both boxes ticked and an answer to a
        /// question.
        /// </summary>
        [Fact]
        public void The_system_check_lists_hardware_and_software_and_needs_confirming()
        {
            UiThread.Run(async () =>
            {
                var ctx = NewContext();
                var page = new AuditPage(ctx);
                using var window = Show(ctx, page, new ReadyPage(ctx));
                var list = UiThread.All(page).OfType<ListView>().Single();
                // The check counts as finished once the forward button reads Next again and Check
                // again is enabled.
                await UiThread.Until(() => Next(window).Text == "Next" && UiThread.All(page).OfType<Button>().Single(b => b.Text == "Check again").Enabled, "the check");
                var checks = list.Items.Cast<ListViewItem>().Select(i => i.Text).ToList();
                // Only the first three rows are checked for order; the runtime and SQL Server rows
                // are checked just for presence.
                Assert.Equal(new[] { "Windows version", "Processor", "Memory (RAM)" }, checks.Take(3));
                Assert.Contains(".NET 8 runtime", checks);
                Assert.Contains("ASP.NET Core 8 runtime", checks);
                Assert.Contains("SQL Server", checks);
                Assert.Equal("Version 2.4.1 available", list.Items.Cast<ListViewItem>().Single(i => i.Text == "ElraTro download").SubItems[1].Text);
                // Assert.Same compares references: the list item's text is the very string held in
                // ctx.Audit, so the page and the context share one set of results.
                Assert.Same(ctx.Audit[0].Check, checks[0]);
                var confirm = UiThread.Find<CheckBox>(page, "I have reviewed this check and want to install ElraTro on this computer");
                var overrideBox = UiThread.Find<CheckBox>(page, "Continue anyway - I accept that ElraTro may run slowly on this computer");

                // "C:" means nothing under Mono: the disk cannot be read, which nothing overrides.
                Assert.Equal("Could not read the drive", list.Items.Cast<ListViewItem>().Single(i => i.Text == "Free disk space").SubItems[1].Text);
                // An unreadable disk is a blocking failure, so the heading says installation is
                // not possible.
                Assert.True(UiThread.Shows(page, "ElraTro cannot be installed on this computer yet"));
                // A blocking failure disables even the confirmation box, so Next cannot become
                // enabled.
                Assert.False(confirm.Enabled);
                Assert.False(Next(window).Enabled);

                // On a drive it can read, only Windows itself (Mono reports Unix) is below the minimum.
                ctx.InstallFolder = Path.GetTempPath();
                // Changing InstallFolder alone shows nothing new; OnEnter runs the check again
                // with the new folder.
                page.OnEnter();
                await UiThread.Until(() => UiThread.Shows(page, "This computer is below the minimum for ElraTro"), "the second check");
                // Below the minimum, confirming is not enough: Next stays off until the override
                // box is also ticked.
                Assert.True(confirm.Enabled && overrideBox.Visible);
                confirm.Checked = true;
                Assert.False(Next(window).Enabled);
                overrideBox.Checked = true;
                Assert.True(Next(window).Enabled);
                // The last question lists the checks that fell short, here the Windows version
                // row. Answering No keeps the audit page in the window.
                var question = UiThread.Answer("Continue on this computer?", "No");
                Next(window).PerformClick();
                Assert.Contains("  - Windows version: ", await question);
                Assert.Same(page, UiThread.All(window).OfType<WizardPage>().Single());
            });
        }

        /// <summary>
        /// Summarises standalone, LAN server and LAN client setups in turn. Each time the test
        /// changes ctx and calls OnEnter so the page rebuilds its rows.
        /// </summary>
        [Fact]
        public void Ready_sums_up_each_kind_of_setup()
        {
            UiThread.Run(async () =>
            {
                var ctx = NewContext();
                var page = new ReadyPage(ctx);
                using var window = Show(ctx, page, new FinishPage(ctx));
                // Shortcuts is the last row, so once it appears the summary has been built.
                await UiThread.Until(() => Rows(page).Any(r => r.Name == "Shortcuts"), "the summary");
                var rows = Rows(page);
                Assert.Equal(new[] { "License", "Setup type", "Version", "Install folder", "Company database", "Data folder", "SQL Server", "Will download", "Total download", "Shortcuts" }, rows.Select(r => r.Name));
                // The setup type joins the install kind and the mode title with a spaced middle
                // dot.
                Assert.Equal("Fresh installation  ·  " + SetupContext.ModeTitle(InstallMode.Standalone), rows[1].Value);
                Assert.Equal(@"Install SQL Server 2022 Express as localhost\SQLEXPRESS", rows[6].Value);
                // The download row starts with the feed's version and its size (0 MB here), and
                // further lines may follow after the line break.
                Assert.StartsWith("ElraTro 2.4.1 (0 MB)" + Environment.NewLine, rows[7].Value);
                // On the ready page the forward button reads Install.
                Assert.Equal("Install", Next(window).Text);
                // Every visible row and banner starts at the page's Inset.Left, so they line up.
                Assert.All(UiThread.All(page).Where(c => c is InfoRow || c is Banner).Where(c => c.Visible), c => Assert.Equal(page.Inset.Left, c.Left));

                ctx.Mode = InstallMode.LanServer;
                // An existing instance replaces the Express install. SqlAdmin supplies a SQL
                // login, and the row quotes its user name, never the password.
                ctx.SqlInstance = new SqlInstance { Name = "SQLEXPRESS", ServiceStatus = "running" };
                ctx.SqlAdmin = new SqlLogin(ctx.SqlInstance.ServerName, "sa", "secret");
                // With DesktopIcon false, the last row becomes "No desktop shortcut".
                ctx.DesktopIcon = false;
                page.OnEnter();
                await UiThread.Until(() => Rows(page).Last().Value == "No desktop shortcut", "the LAN server's summary");
                rows = Rows(page);
                // For a LAN server, the SQL row has three lines: the instance and login, ElraTro's
                // own login, and the sharing set-up.
                Assert.Equal("Use localhost\\SQLEXPRESS, signed in with SQL login 'sa'" + Environment.NewLine
                    + "ElraTro gets its own SQL login for this database (your password is not stored)" + Environment.NewLine
                    + "Shared with LAN PCs (network access, firewall, connection key)", rows.Single(r => r.Name == "SQL Server").Value);

                ctx.Mode = InstallMode.LanClient;
                ctx.Lan = new LanConnection { Server = @"OFFICE-PC\SQLEXPRESS", ClientName = "Counter-1", ServerVersion = "2.3.0" };
                // Sets the target to version 2.3.0 from the feed manifest, the same version as
                // ctx.Lan.ServerVersion.
                ctx.TargetVersion = Feed.FindVersion(ctx.FeedTask.Result.Manifest, "2.3.0");
                page.OnEnter();
                await UiThread.Until(() => Rows(page).Any(r => r.Name == "LAN server"), "the LAN client's summary");
                rows = Rows(page);
                // A client's summary drops the database, data folder and SQL rows and adds the LAN
                // server and client name rows.
                Assert.Equal(new[] { "License", "Setup type", "Version", "Install folder", "LAN server", "Client name", "Will download", "Total download", "Shortcuts" }, rows.Select(r => r.Name));
                // The version row notes that the target matches the LAN server's version.
                Assert.Equal("ElraTro 2.3.0   - same as the LAN server", rows[2].Value);
                Assert.Equal(@"OFFICE-PC\SQLEXPRESS  ·  ElraTro 2.3.0", rows[4].Value);
            });
        }

        /// <summary>
        /// Shows the finish page for a LAN server with nothing installed. The details are shown and
        /// can be copied, while Start and Back are disabled. The forward button closes the window
        /// and cancels ctx.Lifetime.
        /// </summary>
        [Fact]
        public void Finish_tells_what_happens_next_and_closes_the_window()
        {
            UiThread.Run(async () =>
            {
                var ctx = NewContext();
                ctx.Mode = InstallMode.LanServer;
                ctx.LanServerName = @"OFFICE-PC\SQLEXPRESS";
                ctx.LanKey = "K7Q2-MX4P-9D3R";
                var page = new FinishPage(ctx);
                using var window = Show(ctx, page);
                Assert.True(UiThread.Shows(page, "Installation complete"));
                Assert.True(UiThread.Shows(page, @"Installed in C:\Program Files\ElraTro Pro"));
                Assert.True(UiThread.Shows(page, @"Server:  OFFICE-PC\SQLEXPRESS"));
                Assert.True(UiThread.Shows(page, "Connection key:  K7Q2-MX4P-9D3R"));
                Assert.StartsWith(@"When ElraTro starts it opens the company database 'ElraTro' on localhost\SQLEXPRESS - confirm, create the owner account", UiThread.Texts(page).Single(t => t.StartsWith("When ElraTro starts")));
                // Copy details puts the server and key on the clipboard as two lines and relabels
                // the button Copied.
                var copy = UiThread.Find<Button>(page, "Copy details");
                copy.PerformClick();
                Assert.Equal("Copied", copy.Text);
                Assert.Equal("ElraTro LAN server: OFFICE-PC\\SQLEXPRESS" + Environment.NewLine + "Connection key: K7Q2-MX4P-9D3R", Clipboard.GetText());
                // Nothing was installed, so there is nothing to start.
                Assert.False(UiThread.Find<CheckBox>(page, "Start ElraTro now").Enabled);
                // The finish page switches Back off, so nothing can be changed once setup has run.
                Assert.False(UiThread.Find<Button>(window, "< Back").Enabled);

                // The test waits for the window to hide rather than asserting right after the
                // click.
                Next(window).PerformClick();
                await UiThread.Until(() => !window.Visible, "the window to close");
                // Closing the window also cancels ctx.Lifetime.
                Assert.True(ctx.Lifetime.IsCancellationRequested);
            });
        }

        [Fact]
        public void The_database_page_offers_the_SQL_Server_found_or_a_new_Express_one_choice_at_a_time()
        {
            UiThread.Run(async () =>
            {
                // No SQL Server here: Express is the choice, with nothing to sign in to.
                var ctx = NewContext();
                var page = new DatabasePage(ctx);
                using (var window = Show(ctx, page, new AuditPage(ctx)))
                {
                    // Waits for the SQL scan. With no instance found, the page says Express will
                    // be installed.
                    await UiThread.Until(() => UiThread.Shows(page, "No SQL Server was found on this PC - setup will install SQL Server 2022 Express."), "the scan");
                    // Only the page's own radio buttons (Parent == page) are searched; the nested
                    // company-database stack has its own checked button.
                    Assert.True(UiThread.All(page).OfType<RadioButton>().Single(r => r.Checked && r.Parent == page).Text.StartsWith("Download and install"));
                    // The company database's choices (a stack in a stack) line up with the server's.
                    int Left(Control c) => c == page ? 0 : c.Left + Left(c.Parent);
                    // Left adds each control's Left up the parent chain to the page, so a radio at
                    // 12 inside a panel at 20 lies at 32. Every visible radio, nested or not, must
                    // give the same value.
                    Assert.Equal(1, UiThread.All(page).OfType<RadioButton>().Where(r => r.Visible).Select(Left).Distinct().Count());
                    // Connect stays hidden because there is nothing to sign in to.
                    Assert.False(UiThread.Find<Button>(page, "Connect").Visible);
                    // With Express chosen, Next is enabled straight away.
                    Assert.True(Next(window).Enabled);
                }

                // An instance in the registry, as SQL Server's setup leaves it.
                const string sqlKey = @"SOFTWARE\Microsoft\Microsoft SQL Server";
                // The instance names are written in the 64-bit registry view of HKLM.
                using (var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                {
                    // The key must not exist beforehand, because the finally block deletes the
                    // whole tree.
                    Assert.Null(hklm.OpenSubKey(sqlKey));
                    // Registers one instance named SQLEXPRESS, with its id as the value.
                    using (var names = hklm.CreateSubKey(sqlKey + @"\Instance Names\SQL")) names.SetValue("SQLEXPRESS", "MSSQL16.SQLEXPRESS");
                    // SqlTask is awaited before the key is deleted, so the scan has read the
                    // instance while it was there.
                    try { ctx = NewContext(); await ctx.SqlTask; }
                    finally { hklm.DeleteSubKeyTree(sqlKey); }
                }
                page = new DatabasePage(ctx);
                using (var window = Show(ctx, page, new AuditPage(ctx)))
                {
                    var instances = UiThread.All(page).OfType<ComboBox>().First();
                    // The instance list fills after the page is shown; exactly one entry is
                    // expected.
                    await UiThread.Until(() => instances.Items.Count == 1, "the scan");
                    // With an instance found, the existing-server choice is preselected instead of
                    // the download.
                    Assert.Equal(new[] { "Use SQL Server already installed on this PC" }, UiThread.All(page).OfType<RadioButton>().Where(r => r.Checked && r.Parent == page).Select(r => r.Text));
                    Assert.True(instances.Enabled);
                    // No service of that name is registered, so it cannot be started: no sign-in to go on with.
                    await UiThread.Until(() => UiThread.Texts(page).Any(t => t.StartsWith("✖ ")), "the sign-in");
                    // Without a working sign-in, Next stays disabled.
                    Assert.False(Next(window).Enabled);
                }
            });
        }

        /// <summary>
        /// Runs once per InstallMode name. The server flag is true for the two modes that keep a
        /// database on this PC.
        /// </summary>
        [Theory]
        [InlineData("Standalone", true)]
        [InlineData("LanServer", true)]
        [InlineData("LanClient", false)]
        [InlineData("OnlineVps", false)]
        public void Only_a_server_needs_SQL_Server_here_which_is_the_chosen_instance_or_a_new_Express(string mode, bool server)
        {
            var ctx = NewContext();
            ctx.Mode = (InstallMode)Enum.Parse(typeof(InstallMode), mode);
            Assert.Equal(server, ctx.NeedsLocalSql);
            Assert.Equal(server, ctx.InstallSqlExpress);
            // With no instance chosen, the new Express instance's name forms the server name, and
            // admin sign-in there uses Windows authentication.
            ctx.NewSqlInstanceName = "ELRATRO2";
            Assert.Equal(@"localhost\ELRATRO2", ctx.LocalSqlServerName);
            Assert.True(ctx.AdminSql.WindowsAuth);
            Assert.Equal(@"localhost\ELRATRO2", ctx.AdminSql.Server);

            // Choosing the default instance MSSQLSERVER turns off the Express install and makes
            // the server name plain localhost.
            ctx.SqlInstance = new SqlInstance { Name = "MSSQLSERVER" };
            Assert.False(ctx.InstallSqlExpress);
            Assert.Equal("localhost", ctx.LocalSqlServerName);
            Assert.Equal("localhost", ctx.AdminSql.Server);
            // Once a SQL login is given, AdminSql returns that same object.
            ctx.SqlAdmin = new SqlLogin("localhost", "sa", "secret");
            Assert.Same(ctx.SqlAdmin, ctx.AdminSql);

            // Restoring takes a reinstall, a previewed backup and a server.
            ctx.Preview = new BackupPreview();
            // A preview alone is not enough: Restoring also needs Reinstall, and even then holds
            // only for server modes.
            Assert.False(ctx.Restoring);
            ctx.Reinstall = true;
            Assert.Equal(server, ctx.Restoring);
            // Removing the preview turns Restoring off again.
            ctx.Preview = null;
            Assert.False(ctx.Restoring);
        }

        [Fact]
        public void A_choice_group_selects_one_card_and_tells_each_change()
        {
            UiThread.Run(async () =>
            {
                var group = new ChoiceGroup();
                var changes = 0;
                group.Changed += () => changes++;
                // Each card carries an InstallMode value. Value is the selected card's value, or
                // null when no card is selected.
                var server = group.Add(new ChoiceCard("\uE968", "S", "Server", "Keeps the data", InstallMode.LanServer));
                var client = group.Add(new ChoiceCard("\uE7F4", "C", "Client", "Uses the server's data", InstallMode.LanClient));
                using var form = new Form();
                form.Controls.Add(server);
                form.Controls.Add(client);
                form.Show();
                // Adding cards selects none of them.
                Assert.Null(group.Value);

                // Selecting the same value twice raises Changed only once, so changes is 1.
                group.SelectValue(InstallMode.LanClient);
                group.SelectValue(InstallMode.LanClient);
                Assert.Equal((InstallMode.LanClient, 1), ((InstallMode)group.Value, changes));
                Assert.Same(client, group.SelectedCard);
                Assert.Same(server, group.Card(InstallMode.LanServer));
                Assert.True(client.Selected && !server.Selected);

                // A click selects the clicked card, deselects the other and raises Changed, giving
                // 2.
                UiThread.Click(server);
                Assert.Equal((InstallMode.LanServer, 2), ((InstallMode)group.Value, changes));
                Assert.True(server.Selected && !client.Selected);

                // A value no card has clears the choice.
                group.SelectValue(InstallMode.OnlineVps);
                // Clearing the choice still raises Changed, giving 3.
                Assert.Equal((null, 3), (group.Value, changes));
                Assert.False(server.Selected || client.Selected);
                await Task.Yield();
            });
        }
    }
}
