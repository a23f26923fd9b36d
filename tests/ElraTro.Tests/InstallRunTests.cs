/*
 * Drives the setup wizard's install run end to end on a WinForms window thread. Each test builds a
 * SetupContext as the earlier wizard pages would leave it, shows ProgressPage, waits for its plan
 * to stop, then checks the files, settings, log and database left behind. The tests share one SQL
 * Server instance through the xUnit collection and get fresh temp and program-data folders per
 * class instance. The constructor lays out .NET 8 runtime folders and changes the current
 * directory. Dispose silently uninstalls anything installed, then puts the directory back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using ElraTro.Desktop.Setup;
using ElraTro.Licensing;
using ElraTro.Tests.Support;
using ElraTro.WebSetup.Pages;
using ElraTro.WebSetup.Services;
using Xunit;

namespace ElraTro.Tests
{
    /// <summary>
    /// The install run: ProgressPage's plan from the first step to FinishPage, through the
    /// feed and installer stand-ins (stubs/Installer), begun behind the licence page.
    /// </summary>
    [Collection(SqlServerCollection.Name)]
    public class InstallRunTests : IDisposable
    {
        private readonly SqlServerStandIn _sql;
        /// <summary>
        /// xUnit builds a new class instance for each test, so every test gets fresh temp and
        /// program-data folders, deleted in Dispose.
        /// </summary>
        private readonly SetupSandbox _sandbox = new SetupSandbox("run", programData: true);
        private readonly string _temp;
        /// <summary>
        /// Captured before the constructor changes the current directory, so that Dispose can
        /// restore it.
        /// </summary>
        private readonly string _folderBefore = Environment.CurrentDirectory;
        /// <summary>
        /// The install target inside the temp folder. Dispose looks here for an uninstaller.
        /// </summary>
        private readonly string _folder;

        public InstallRunTests(SqlServerStandIn sql)
        {
            _sql = sql;
            _temp = _sandbox.Temp;
            _folder = Path.Combine(_temp, "ElraTro Pro");
            // Both .NET 8 runtimes laid out as installed. Prerequisites looks in ProgramFiles\dotnet\shared,
            // which under Mono (no ProgramFiles) is dotnet/shared below the current folder.
            foreach (var framework in new[] { "Microsoft.NETCore.App", "Microsoft.AspNetCore.App" })
            {
                // A version folder with its deps.json is what the runtime check counts as
                // installed. The prerequisites test adds further folders beside this one.
                var folder = Directory.CreateDirectory(Path.Combine(_temp, "dotnet", "shared", framework, "8.0.11")).FullName;
                File.WriteAllText(Path.Combine(folder, framework + ".deps.json"), "{}");
            }
            // Set after the folders exist, because the runtime lookup resolves dotnet/shared
            // relative to the current folder.
            Environment.CurrentDirectory = _temp;
        }

        public void Dispose()
        {
            var uninstaller = Path.Combine(_folder, "unins000.exe");
            // Uninstalls silently, and waits for it, only when a test actually installed into
            // _folder. This runs before the sandbox folders are deleted.
            if (File.Exists(uninstaller)) ProcessRunner.RunAsync(uninstaller, "/VERYSILENT").Wait();
            // Restored before the sandbox is disposed, so the process no longer sits inside a
            // folder that is about to be deleted.
            Environment.CurrentDirectory = _folderBefore;
            _sandbox.Dispose();
        }

        /// <summary>A context as the pages before ProgressPage leave it for an online (VPS) install.</summary>
        private SetupContext OnlineContext()
        {
            var ctx = new SetupContext { Mode = InstallMode.OnlineVps, InstallFolder = _folder, DesktopIcon = true, AutoStart = false };
            // FeedTask.Result blocks until the feed is loaded. The first entry of AllVersions is
            // the newest version, which the tests below see as 2.4.1.
            ctx.TargetVersion = Feed.AllVersions(ctx.FeedTask.Result.Manifest)[0];
            return ctx;
        }

        /// <summary>Shows the page in a window of its own (on the window thread) and enters it.</summary>
        private static T Show<T>(T page) where T : WizardPage
        {
            var window = new Form { Width = 900, Height = 800 };
            page.Dock = DockStyle.Fill;
            window.Controls.Add(page);
            window.Show();
            // OnEnter is called by hand once the page is in a shown form, as no wizard drives it
            // here.
            page.OnEnter();
            return page;
        }

        /// <summary>Shows ProgressPage, lets it run its plan and waits until it is done or stopped.</summary>
        private static async Task<ProgressPage> RunPlan(SetupContext ctx)
        {
            var page = Show(new ProgressPage(ctx));
            // Waits for CanGoNext with a 60000 ms limit. The flag turns true both when the plan
            // finishes and when a step fails, which the Retry test relies on.
            await UiThread.Until(() => page.CanGoNext, "the end of the plan", 60000);
            return page;
        }

        /// <summary>What the setup log gained after it was <paramref name="length"/> bytes long.</summary>
        private static string LogSince(long length) =>
            System.Text.Encoding.UTF8.GetString(File.ReadAllBytes(SetupLog.FilePath).Skip((int)length).ToArray());

        /// <summary>Only a runtime that is missing becomes a step; it is downloaded from the feed and then refused, as under Mono its signature cannot be checked.</summary>
        [Fact]
        public void OnlyMissingPrerequisitesBecomeSteps()
        {
            var ctx = OnlineContext();
            var runtimes = Feed.PrerequisitesOf(ctx.FeedTask.Result.Manifest);
            var core = Path.Combine(_temp, "dotnet", "shared", "Microsoft.NETCore.App");
            // 8.0.2 has a deps.json and 8.0.30 has none, yet the check must still report 8.0.11.
            // So a folder without deps.json is ignored, and 8.0.2 must not win as it would in a
            // plain text sort.
            File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(core, "8.0.2")).FullName, "Microsoft.NETCore.App.deps.json"), "{}");
            Directory.CreateDirectory(Path.Combine(core, "8.0.30"));
            Assert.Equal("8.0.11", Prerequisites.InstalledVersion(runtimes[0]));
            // With its version folder removed, ASP.NET Core is the only missing runtime, so it
            // alone becomes a step.
            Directory.Delete(Path.Combine(_temp, "dotnet", "shared", "Microsoft.AspNetCore.App", "8.0.11"), true);
            Assert.Null(Prerequisites.InstalledVersion(runtimes[1]));

            // The page must be created, shown and awaited on the window thread, so the whole check
            // runs inside UiThread.Run.
            UiThread.Run(async () =>
            {
                var page = await RunPlan(ctx);
                var texts = UiThread.Texts(page);
                Assert.DoesNotContain("Install .NET 8 Runtime (x64)", texts);
                Assert.Contains("Install ASP.NET Core 8 Runtime (x64) failed", texts);
                Assert.Contains(texts, t => t.StartsWith("Microsoft ASP.NET Core 8 Runtime (x64): the downloaded file is not a genuine Microsoft installer"));
                page.FindForm().Close();
            }, 90);
            // The refused download is also deleted from the download folder.
            Assert.False(File.Exists(Path.Combine(MachineSetup.DownloadFolder, "aspnetcore-runtime-8-win-x64.exe")));
        }

        /// <summary>The installer stand-in run silently with the folder, type, tasks, log and data folder.</summary>
        [Fact]
        public void InstallerRunsSilentlyWithTheChosenOptions()
        {
            var logs = Path.Combine(_temp, "logs");
            var installer = Path.Combine(SetupSandbox.FeedFolder, "ElraTro-Setup-2.3.0.exe");
            // Arguments are the installer, the setup type, the folder, per-user, desktop icon,
            // auto start, the log folder and the data folder. The log assertions below read each
            // of them back.
            var exe = AppInstaller.InstallAsync(installer, "server", _folder,
                perUser: true, desktopIcon: true, autoStart: true, logs, Path.Combine(_folder, "Data")).Result;

            Assert.Equal(Path.Combine(_folder, "ElraTro.Desktop.App.exe"), exe);
            Assert.Equal("2.3.0", AppInstaller.InstalledVersion(exe));
            var log = File.ReadAllText(Directory.GetFiles(logs, "ElraTro-Install-*.log").Single());
            Assert.Contains("Setup type: server", log);
            Assert.Contains("Selected tasks: desktopicon,autostart", log);
            Assert.Contains("Install mode: current user", log);
            Assert.Contains("Data folder: " + Path.Combine(_folder, "Data"), log);
            // A fresh SetupContext detects the existing install, including the per-user mode just
            // chosen.
            Assert.True(new SetupContext().Existing.PerUser);
            // RedirectOldShortcuts returns 0 right after a first install into a fresh folder.
            Assert.Equal(0, AppInstaller.RedirectOldShortcuts(exe));

            var blocked = Path.Combine(_temp, "blocked");
            // A file at the install path makes the installer fail. InstallAsync turns that into an
            // exception carrying the exit code, and Wait wraps it in an AggregateException.
            File.WriteAllText(blocked, "a file where the folder should be");
            var failed = Assert.Throws<AggregateException>(() => AppInstaller.InstallAsync(installer, "server", blocked, true, false, false, logs, null).Wait());
            Assert.StartsWith("The ElraTro installer stopped (exit code 4).", failed.InnerException.Message);
        }

        /// <summary>
        /// An online install from the first step to the Finish page: settings and licence saved, the
        /// log copied, the texts for the mode, and "Start ElraTro now" starts the installed program.
        /// </summary>
        [Fact]
        public void OnlineInstallRunsToTheFinishPage()
        {
            var ctx = OnlineContext();
            var licence = new LicenseInfo { Customer = "Test Traders", LicenseKey = "TEST" };
            // The licence is signed with the test key, so the saved licence can be verified below
            // against TestSigning.PublicKey.
            ctx.SetLicense(TestSigning.Sign(licence), licence);

            UiThread.Run(async () =>
            {
                var page = await RunPlan(ctx);
                Assert.Equal("Installation complete", page.Title);
                var texts = UiThread.Texts(page);
                // An online install finishes three steps. The LAN client run below finishes four,
                // the extra one being its connect step.
                Assert.Equal(3, texts.Count(t => t == "✔"));
                Assert.Contains("Download ElraTro 2.4.1", texts);
                page.FindForm().Close();
            }, 90);

            Assert.Equal(Path.Combine(_folder, "ElraTro.Desktop.App.exe"), ctx.InstalledExe);
            var setup = LicenseJson.Deserialize<SetupInfo>(File.ReadAllText(LicenseEndpoints.SetupFilePath));
            // An online install keeps no SQL settings, so both SQL fields stay null.
            Assert.Equal(("OnlineVps", "2.4.1", _folder, null, null), (setup.RunMode, setup.InstalledVersion, setup.InstallFolder, setup.SqlServer, setup.SqlPasswordProtected));
            Assert.Equal("Test Traders", LicenseCodec.Verify(MachineSetup.ReadLicense(), TestSigning.PublicKey).Customer);
            Assert.True(File.Exists(Path.Combine(MachineSetup.LogFolder, Path.GetFileName(SetupLog.FilePath))));
            Assert.Contains("Setup type: online", File.ReadAllText(Directory.GetFiles(MachineSetup.LogFolder, "ElraTro-Install-*.log").Last()));
            // The download folder is emptied once the installer has run.
            Assert.Empty(Directory.GetFiles(MachineSetup.DownloadFolder));

            UiThread.Run(async () =>
            {
                var finish = Show(new FinishPage(ctx));
                var texts = UiThread.Texts(finish);
                Assert.Contains("Licensed to Test Traders.  Installed in " + _folder, texts);
                Assert.Contains(texts, t => t.StartsWith("When ElraTro starts, enter the VPS address"));
                // True means the page accepted Finish and launched the program. The started.log
                // file appearing in the install folder, polled below for up to 20 s, is the sign
                // that it ran.
                Assert.True(await finish.OnNextAsync());
                finish.FindForm().Close();
            });
            Assert.True(SpinWait.SpinUntil(() => File.Exists(Path.Combine(_folder, "started.log")), TimeSpan.FromSeconds(20)), "ElraTro was not started.");
        }

        /// <summary>
        /// A LAN client from the first step to the Finish page against the SQL Server stand-in as a LAN
        /// server leaves it: the server's version installed, this PC registered, the connection and the
        /// server's settings saved for ElraTro's first start.
        /// </summary>
        [Fact]
        public void LanClientInstallRunsToTheFinishPage()
        {
            var db = _sql.NewDatabase("LanClient");
            const string user = "elratro_lan_i7", key = "ABCD-EFGH-JKMN-PQRS", shared = "{\"columns\":1,\"printer\":2}";
            // Logins are server-wide and outlive each test's database, so the login is created
            // only when SUSER_ID returns NULL. The user and its db_owner role are added per
            // database.
            if (_sql.Execute("SELECT SUSER_ID(N'" + user + "')") is DBNull)
                _sql.Execute("CREATE LOGIN [" + user + "] WITH PASSWORD = N'" + key + "', CHECK_POLICY = OFF, CHECK_EXPIRATION = OFF");
            _sql.Execute("CREATE USER [" + user + "] FOR LOGIN [" + user + "]", db);
            _sql.Execute("ALTER ROLE [db_owner] ADD MEMBER [" + user + "]", db);
            // Writes the profile values a LAN server leaves behind: its version, its machine name
            // and the shared settings that the client install later copies.
            LanProfileStore.WriteAsync(_sql.ConnectionString(db), new Dictionary<string, string>
            {
                [LanProfileStore.ServerVersionKey] = "2.3.0", [LanProfileStore.ServerMachineKey] = "OFFICE-PC", [LanProfileStore.SharedSettingsKey] = shared,
            }).Wait();

            // What LanConnectPage and LocationPage leave in the context.
            var ctx = new SetupContext { Mode = InstallMode.LanClient, InstallFolder = _folder };
            var lan = new LanConnection { Server = _sql.ServerName, User = user, Password = key, Database = db, ClientName = "Counter-1" };
            // TestAsync fills lan.InstallVersion from what the server reports, and that becomes
            // the target version below.
            var test = LanClientConnect.TestAsync(lan, ctx.FeedTask.Result.Manifest).Result;
            Assert.True(test.Ok, test.Title + " " + test.Detail);
            ctx.Lan = lan;
            ctx.TargetVersion = lan.InstallVersion;

            UiThread.Run(async () =>
            {
                var page = await RunPlan(ctx);
                Assert.Equal("Installation complete", page.Title);
                var texts = UiThread.Texts(page);
                Assert.Equal(4, texts.Count(t => t == "✔"));
                Assert.Contains("Connect to " + _sql.ServerName + " as Counter-1", texts);
                var finish = Show(new FinishPage(ctx));
                Assert.Contains(UiThread.Texts(finish), t => t.StartsWith("This PC is registered as 'Counter-1' on " + _sql.ServerName + ". When ElraTro starts, the server connection is already filled in"));
                page.FindForm().Close();
                finish.FindForm().Close();
            }, 90);

            // The client installs the server's 2.3.0 rather than the feed's newest version.
            Assert.Equal("2.3.0", AppInstaller.InstalledVersion(ctx.InstalledExe));
            Assert.Contains("Setup type: client", File.ReadAllText(Directory.GetFiles(MachineSetup.LogFolder, "ElraTro-Install-*.log").Last()));
            var setup = LicenseJson.Deserialize<SetupInfo>(File.ReadAllText(LicenseEndpoints.SetupFilePath));
            Assert.Equal(("LanClient", _sql.ServerName, db, user, "Counter-1", "OFFICE-PC", "2.3.0"),
                (setup.RunMode, setup.SqlServer, setup.DatabaseName, setup.SqlUser, setup.ClientName, setup.LanServerMachine, setup.InstalledVersion));
            // The SQL password is kept only in protected form, never as the key text. A LAN client
            // also writes no licence file.
            Assert.False(string.IsNullOrEmpty(setup.SqlPasswordProtected));
            Assert.DoesNotContain(key, File.ReadAllText(LicenseEndpoints.SetupFilePath));
            Assert.False(File.Exists(LicenseEndpoints.LicenseFilePath));
            // The server's shared settings are copied unchanged into client-defaults.json.
            Assert.Equal(shared, File.ReadAllText(Path.Combine(MachineSetup.DataFolder, "client-defaults.json")));
            // Registering adds a Client:<name> record to the server's profile, holding the version
            // this PC installed.
            Assert.Contains("\"version\":\"2.3.0\"", LanProfileStore.ReadAsync(_sql.ConnectionString(db)).Result["Client:Counter-1"]);
        }

        /// <summary>
        /// A context as the pages before ProgressPage leave it with a database on this PC: SQL Server as the
        /// Database page finds it (the stand-in, registered as SQL Server's setup leaves it), sa signed in.
        /// </summary>
        private SetupContext LocalContext(InstallMode mode, string database)
        {
            var ctx = new SetupContext { Mode = mode, InstallFolder = _folder, DatabaseName = database };
            // SqlTask.Result blocks until instance detection ends. Single fails the test unless
            // the instance is found exactly once.
            ctx.SqlInstance = ctx.SqlTask.Result.Single(i => i.Name == _sql.InstanceName);
            ctx.SqlAdmin = new SqlLogin(ctx.SqlInstance.ServerName, "sa", _sql.SaPassword);
            ctx.TargetVersion = Feed.AllVersions(ctx.FeedTask.Result.Manifest)[0];
            return ctx;
        }

        /// <summary>Runs the plan and checks that it reached the Finish page (else shows what the page says).</summary>
        private static void RunToFinish(SetupContext ctx) => UiThread.Run(async () =>
        {
            var page = await RunPlan(ctx);
            Assert.True(page.Title == "Installation complete", string.Join(Environment.NewLine, UiThread.Texts(page)));
            page.FindForm().Close();
        }, 90);

        private static void SignsIn(SqlLogin login, string database) =>
            login.OpenAsync(database).Result.Dispose();

        [Fact]
        public void StandaloneInstallWithALocalDatabaseRunsToTheFinishPage()
        {
            // A random six-hex-digit suffix keeps database names apart on the shared server.
            var db = "Standalone_" + Guid.NewGuid().ToString("N").Substring(0, 6);
            var ctx = LocalContext(InstallMode.Standalone, db);
            // The plan works against the instance as detection reports it: named
            // localhost\SQLEXPRESS and running.
            Assert.Equal(("localhost\\SQLEXPRESS", "running"), (ctx.SqlInstance.ServerName, ctx.SqlInstance.ServiceStatus));
            RunToFinish(ctx);

            // DB_ID returns NULL for a missing database, so a non-null value shows that the plan
            // created it.
            Assert.NotEqual(DBNull.Value, _sql.Execute("SELECT DB_ID(N'" + db + "')"));
            // The program signs in with its own elratro_app login rather than sa, and that login
            // must open the new database.
            Assert.Equal("elratro_app", ctx.AppSql.User);
            SignsIn(ctx.AppSql, db);
            Assert.Equal("2.4.1", AppInstaller.InstalledVersion(ctx.InstalledExe));
            var setup = LicenseJson.Deserialize<SetupInfo>(File.ReadAllText(LicenseEndpoints.SetupFilePath));
            Assert.Equal(("Standalone", "localhost\\SQLEXPRESS", db, "elratro_app"), (setup.RunMode, setup.SqlServer, setup.DatabaseName, setup.SqlUser));
        }

        /// <summary>The LAN server turns on TCP/IP in SQL Server's settings, which takes a restart of its service.</summary>
        [Fact]
        public void LanServerInstallRestartsSqlServerAndSharesTheDatabase()
        {
            var db = "LanServer_" + Guid.NewGuid().ToString("N").Substring(0, 6);
            var ctx = LocalContext(InstallMode.LanServer, db);
            // The log length before the run, so that LogSince reads only this run's lines.
            var log = new FileInfo(SetupLog.FilePath).Length;
            RunToFinish(ctx);

            Assert.Contains("Restarting MSSQL$SQLEXPRESS", LogSince(log));
            // Sharing leaves two traces: the logged restart of the service and TCP enabled in SQL
            // Server's registry settings.
            using (var tcp = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Microsoft SQL Server\MSSQL16.SQLEXPRESS\MSSQLServer\SuperSocketNetLib\Tcp"))
                Assert.Equal(1, tcp.GetValue("Enabled"));
            SignsIn(new SqlLogin(ctx.SqlInstance.ServerName, LanServerSetup.LanLogin, ctx.LanKey), db);
            // The key is read after the 15-character "Connection key:" label and normalized, so
            // the padding spaces that follow the label do not matter.
            Assert.Equal(ctx.LanKey, LanServerSetup.NormalizeKey(File.ReadAllLines(LanServerSetup.ConnectionFile).First(l => l.StartsWith("Connection key:")).Substring(15)));
            Assert.Equal("LanServer", LicenseJson.Deserialize<SetupInfo>(File.ReadAllText(LicenseEndpoints.SetupFilePath)).RunMode);
        }

        /// <summary>A reinstallation brings the data back from a backup and installs the version that made it.</summary>
        [Fact]
        public void ReinstallationRestoresTheBackupAndRunsToTheFinishPage()
        {
            var source = _sql.NewDatabase("Books");
            // The source holds one company row and an AppVersion of 2.3.0 in its profile. The
            // reinstall should bring back the row and install 2.3.0 rather than the newest
            // version.
            _sql.Execute("CREATE TABLE dbo.Companies (Id INT NOT NULL PRIMARY KEY, Name NVARCHAR(200) NOT NULL, Gstin NVARCHAR(15) NULL, State NVARCHAR(100) NULL, FinancialYearFrom DATE NULL)", source);
            _sql.Execute("INSERT dbo.Companies (Id, Name) VALUES (1, N'Sharma Traders')", source);
            LanProfileStore.WriteAsync(_sql.ConnectionString(source), new Dictionary<string, string> { [LanProfileStore.AppVersionKey] = "2.3.0" }).Wait();
            var bak = Path.Combine(_temp, "Books.bak");
            _sql.Execute("BACKUP DATABASE [" + source + "] TO DISK = N'" + bak + "'");

            // What RestorePage leaves: the backup read under a preview name, and the name it is restored as.
            var ctx = LocalContext(InstallMode.Standalone, source + "_back");
            ctx.Reinstall = true;
            // The backup is read into a preview database first. The plan must drop it afterwards,
            // as the DB_ID check below asserts.
            ctx.Preview = DatabaseRestore.PreviewAsync(ctx.AdminSql, bak, null, n => n, null, _ => { }).Result;
            ctx.PreviewLogin = ctx.AdminSql;
            RunToFinish(ctx);

            Assert.Equal("Sharma Traders", _sql.Execute("SELECT Name FROM dbo.Companies", ctx.DatabaseName));
            Assert.Equal(DBNull.Value, _sql.Execute("SELECT DB_ID(N'" + ctx.Preview.PreviewDatabase + "')"));
            Assert.Equal("2.3.0", AppInstaller.InstalledVersion(ctx.InstalledExe));
            SignsIn(ctx.AppSql, ctx.DatabaseName);
        }

        /// <summary>A failed step stops the plan with its message; Retry repeats only the steps not done.</summary>
        [Fact]
        public void RetryRepeatsOnlyTheStepsNotDone()
        {
            var ctx = OnlineContext();
            var latest = ctx.TargetVersion;
            // Labels the newest installer as 2.3.0. The install step then puts 2.4.1 in place, and
            // the plan's version check refuses it.
            ctx.TargetVersion = new VersionEntry { Version = "2.3.0", Installer = latest.Installer };

            UiThread.Run(async () =>
            {
                var page = await RunPlan(ctx);
                Assert.Equal(("Setup could not finish", "Retry"), (page.Title, page.NextText));
                Assert.Contains("The installer put ElraTro 2.4.1 in " + _folder + ", but 2.3.0 was expected. The setup package is out of date - publish it again (Publish-AppUpdate.ps1) and click Retry.",
                    string.Join(Environment.NewLine, UiThread.Texts(page)));

                // Restoring the true target before Retry lets the same plan carry on from the
                // failed step.
                ctx.TargetVersion = latest;
                var logBefore = new FileInfo(SetupLog.FilePath).Length;
                // False means the page stays put: Retry reruns the plan instead of moving to the
                // next page.
                Assert.False(await page.OnNextAsync());
                Assert.Equal("Installation complete", page.Title);
                var log = LogSince(logBefore);
                // The download was done before the failure, so the rerun starts again at
                // installing ElraTro.
                Assert.DoesNotContain("Step: Download", log);
                Assert.Contains("Step: Install ElraTro", log);
                Assert.Contains("Step: Save settings and license", log);
                page.FindForm().Close();
            }, 90);
        }
    }
}
