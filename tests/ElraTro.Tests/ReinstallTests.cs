/*
 * Tests setup's reinstall path against the SQL Server fixture and a sandbox with a ProgramData
 * area. OldInstall.BackupAsync copies the company databases and the settings into a
 * Before-reinstall folder; SetupContext finds an installed copy and its uninstaller;
 * OldInstall.UninstallAsync removes that copy. InstallLatestAsync installs the feed's installer
 * into the sandbox temp folder, so detection and removal have a real install to act on. Each test
 * uninstalls what it installed, and Dispose removes the sandbox.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ElraTro.Tests.Support;
using ElraTro.WebSetup.Pages;
using ElraTro.WebSetup.Services;
using Xunit;

namespace ElraTro.Tests
{
    /// <summary>
    /// Reinstall over an existing ElraTro: finding it, the safety backup and removing it,
    /// through the installer stand-in (stubs/Installer and its feed) and the SQL Server stand-in.
    /// </summary>
    [Collection(SqlServerCollection.Name)]
    public class ReinstallTests : IDisposable
    {
        private readonly SqlServerStandIn _sql;
        /// <summary>
        /// A fresh sandbox for each test, since xUnit makes a new instance of the class per test;
        /// it is disposed in Dispose.
        /// </summary>
        private readonly SetupSandbox _sandbox = new SetupSandbox("reinstall", programData: true);
        private readonly string _temp;

        public ReinstallTests(SqlServerStandIn sql)
        {
            _sql = sql;
            _temp = _sandbox.Temp;
        }

        public void Dispose() => _sandbox.Dispose();

        /// <summary>
        /// Creates any missing folders and writes the file's own name as its content, so every
        /// seeded file is non-empty and tells which one it is.
        /// </summary>
        private static void Write(string file)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file, Path.GetFileName(file));
        }

        [Fact]
        public async Task The_safety_backup_keeps_every_company_database_and_the_settings()
        {
            // This PC's SQL Server as setup finds it (the stand-in), the owner signed in as sa, and one that is not running.
            var instance = SqlServerSetup.DetectInstances().Single(i => i.Name == _sql.InstanceName);
            // OLDSQL is given as stopped; the backup skips it and notes this in READ-ME.txt.
            var instances = new[] { instance, new SqlInstance { Name = "OLDSQL", ServiceStatus = "Stopped" } };
            var sa = new SqlLogin(instance.ServerName, "sa", _sql.SaPassword);
            // Acme has a Companies table and a _SyncCenter partner, and both must be backed up;
            // Plain has neither and must be left out.
            var acme = _sql.NewDatabase("Acme");
            _sql.Execute("CREATE TABLE dbo.Companies (Id INT NOT NULL PRIMARY KEY, Name NVARCHAR(200) NOT NULL)", acme);
            _sql.Execute("CREATE DATABASE [" + acme + "_SyncCenter]");
            var notOurs = _sql.NewDatabase("Plain");
            var lines = new List<string>();

            // The settings: ProgramData without Backups, Setup and Logs, this user's AppData without Logs.
            using (var user = new UserDataFolder())
            {
                var appData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ElraTro Pro");
                // The Setup and Logs files under ProgramData and the Logs file under AppData are
                // seeded only to prove that they are left out.
                foreach (var file in new[] { "lan-test.json", Path.Combine("Setup", "setup-test.exe"), Path.Combine("Logs", "log-test.log") })
                    Write(Path.Combine(MachineSetup.DataFolder, file));
                Write(Path.Combine(appData, "columns-test.json"));
                Write(Path.Combine(appData, "Logs", "app-test.log"));

                // Progress lines go to lines; the result gives the backup folder and one entry per
                // database in the form "name (...) -> file".
                var backup = await OldInstall.BackupAsync(instances, instance, sa, lines.Add, CancellationToken.None);

                Assert.StartsWith(Path.Combine(MachineSetup.DataFolder, "Backups", "Before-reinstall-"), backup.Folder);
                // Each company database with its _SyncCenter partner, backed up and verified.
                foreach (var database in new[] { acme, acme + "_SyncCenter" })
                    Assert.True(File.Exists(backup.Databases.Single(d => d.StartsWith(database + " (")).Split(new[] { " -> " }, StringSplitOptions.None)[1]));
                // The database without a Companies table is not listed.
                Assert.DoesNotContain(backup.Databases, d => d.StartsWith(notOurs));
                // Only seeded test files and READ-ME.txt are compared, by path relative to the
                // backup folder: the ProgramData and AppData subfolders show where each copy came
                // from, and no Setup or Logs file appears.
                Assert.Equal(new[] { "READ-ME.txt", "ProgramData/lan-test.json", "AppData/columns-test.json" }.OrderBy(f => f),
                    Directory.GetFiles(backup.Folder, "*", SearchOption.AllDirectories).Select(f => f.Substring(backup.Folder.Length + 1)).Where(f => f.Contains("test") || f == "READ-ME.txt").OrderBy(f => f));
                Assert.Contains("  localhost\\OLDSQL: not running - skipped (ElraTro did not use it).", File.ReadAllText(Path.Combine(backup.Folder, "READ-ME.txt")));
            }

            // A login that may back up but not verify (RESTORE VERIFYONLY needs CREATE DATABASE) stops it with SQL Server's message.
            var owner = "reinstall_" + Guid.NewGuid().ToString("N").Substring(0, 6);
            // CHECK_POLICY = OFF lets this login use the fixed password without the server's
            // password policy.
            _sql.Execute("CREATE LOGIN [" + owner + "] WITH PASSWORD = N'Owner!Pass1', CHECK_POLICY = OFF");
            _sql.Execute("CREATE USER [" + owner + "] FOR LOGIN [" + owner + "]", acme);
            _sql.Execute("ALTER ROLE [db_owner] ADD MEMBER [" + owner + "]", acme);
            // The login is db_owner of Acme only, so BackupAsync throws an
            // InvalidOperationException naming the database and server and ending with SQL
            // Server's own message.
            var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => OldInstall.BackupAsync(instances, instance, new SqlLogin(instance.ServerName, owner, "Owner!Pass1"), lines.Add, CancellationToken.None));
            Assert.StartsWith("The company database '" + acme + "' on localhost\\SQLEXPRESS could not be backed up: CREATE DATABASE permission denied in database 'master'.", refused.Message);
        }

        /// <summary>Installs the feed's latest version with the installer stand-in, as ProgressPage does.</summary>
        private async Task<(string Version, string Folder, string Exe)> InstallLatestAsync(bool perUser)
        {
            var feed = await Feed.LoadAsync(SetupSandbox.FeedFolder, CancellationToken.None);
            var folder = Path.Combine(_temp, "ElraTro Pro");
            // Resolves the manifest's installer URL against the feed location and installs into
            // the sandbox temp folder with logs beside it; only perUser varies between callers.
            var exe = await AppInstaller.InstallAsync(Feed.Resolve(feed.BaseLocation, feed.Manifest.Installer.Url), null, folder, perUser, false, false, Path.Combine(_temp, "logs"), null);
            return (feed.Manifest.Version, folder, exe);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public async Task Setup_finds_the_ElraTro_the_installer_put_on_this_PC(bool perUser)
        {
            // Nothing is found before installing, so what is found afterwards comes from this
            // install.
            Assert.Null(new SetupContext().Existing);
            var installed = await InstallLatestAsync(perUser);
            try
            {
                var ctx = new SetupContext();
                Assert.NotNull(ctx.Existing);
                Assert.Equal(installed.Version, ctx.Existing.Version);
                Assert.Equal(installed.Folder, ctx.Existing.Folder);
                Assert.Equal(Path.Combine(installed.Folder, "unins000.exe"), ctx.Existing.Uninstaller);
                Assert.Equal(perUser, ctx.Existing.PerUser);
                // LocationPage starts from the folder it is in.
                Assert.Equal(installed.Folder, ctx.InstallFolder);
            }
            finally
            {
                // The silent uninstall runs even if an assertion failed, so the next test starts
                // without an installed copy.
                await ProcessRunner.RunAsync(Path.Combine(installed.Folder, "unins000.exe"), "/VERYSILENT");
            }
            // Once uninstalled, setup no longer finds it.
            Assert.Null(new SetupContext().Existing);
        }

        [Fact]
        public async Task Removing_the_old_version_runs_its_uninstaller_and_waits_until_it_is_gone()
        {
            var installed = await InstallLatestAsync(perUser: false);
            var existing = new SetupContext().Existing;
            var uninstaller = existing.Uninstaller;
            var lines = new List<string>();

            // A missing uninstaller stops it before anything is closed or removed.
            File.Move(uninstaller, uninstaller + ".away");
            // UninstallAsync checks for the uninstaller before it writes any progress line or
            // removes anything, so lines stays empty and the program file stays.
            var missing = await Assert.ThrowsAsync<InvalidOperationException>(() => OldInstall.UninstallAsync(existing, lines.Add));
            Assert.Contains("uninstaller of ElraTro " + installed.Version + " was not found", missing.Message);
            Assert.Empty(lines);
            Assert.True(File.Exists(installed.Exe));
            // Puts the uninstaller back so the real removal below can run.
            File.Move(uninstaller + ".away", uninstaller);

            // Returns only after the uninstall has finished, so the program file is already gone
            // and setup no longer finds the install.
            await OldInstall.UninstallAsync(existing, lines.Add);
            Assert.Contains("Uninstalling ElraTro " + installed.Version + " (program files only - your data stays)...", lines);
            Assert.False(File.Exists(installed.Exe));
            Assert.Null(new SetupContext().Existing);
        }
    }
}
