using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using ElraTro.Tests.Support;
using ElraTro.WebSetup.Pages;
using ElraTro.WebSetup.Services;
using Xunit;

namespace ElraTro.Tests
{
    /// <summary>
    /// Reinstall over an existing ElraTro (issue 6): finding it, the safety backup and removing it,
    /// through the installer stand-in (stubs/Installer and its feed) and the SQL Server stand-in.
    /// </summary>
    public class ReinstallTests : IDisposable
    {
        private static readonly string FeedFolder = Repo.File("stubs", "Installer", "bin", "feed");
        private readonly string _temp = Path.Combine(Path.GetTempPath(), "elratro-reinstall-" + Guid.NewGuid().ToString("N"));
        private readonly string _feedBefore = Environment.GetEnvironmentVariable("ELRATRO_DOWNLOAD_FEED");

        public ReinstallTests()
        {
            Directory.CreateDirectory(_temp);
            // SetupContext loads the feed at once: the stand-in's, never the real server.
            Environment.SetEnvironmentVariable("ELRATRO_DOWNLOAD_FEED", FeedFolder);
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("ELRATRO_DOWNLOAD_FEED", _feedBefore);
            try { Directory.Delete(_temp, true); } catch (IOException) { }
        }

        /// <summary>Installs the feed's latest version with the installer stand-in, as ProgressPage does.</summary>
        private async Task<(string Version, string Folder, string Exe)> InstallLatestAsync(bool perUser)
        {
            var feed = await Feed.LoadAsync(FeedFolder, CancellationToken.None);
            var folder = Path.Combine(_temp, "ElraTro Pro");
            var exe = await AppInstaller.InstallAsync(Feed.Resolve(feed.BaseLocation, feed.Manifest.Installer.Url), null, folder, perUser, false, false, Path.Combine(_temp, "logs"), null);
            return (feed.Manifest.Version, folder, exe);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public async Task Setup_finds_the_ElraTro_the_installer_put_on_this_PC(bool perUser)
        {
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
                await ProcessRunner.RunAsync(Path.Combine(installed.Folder, "unins000.exe"), "/VERYSILENT");
            }
            Assert.Null(new SetupContext().Existing);
        }

        [Fact]
        public async Task Removing_the_old_version_runs_its_uninstaller_and_waits_until_it_is_gone()
        {
            var installed = await InstallLatestAsync(perUser: false);
            var existing = new SetupContext().Existing;
            var uninstaller = existing.Uninstaller;
            var lines = new List<string>();
            var logsBefore = UninstallLogs();

            // A missing uninstaller stops it before anything is closed or removed.
            File.Move(uninstaller, uninstaller + ".away");
            var missing = await Assert.ThrowsAsync<InvalidOperationException>(() => OldInstall.UninstallAsync(existing, lines.Add));
            Assert.Contains("uninstaller of ElraTro " + installed.Version + " was not found", missing.Message);
            Assert.Empty(lines);
            Assert.True(File.Exists(installed.Exe));
            File.Move(uninstaller + ".away", uninstaller);

            await OldInstall.UninstallAsync(existing, lines.Add);
            Assert.Contains("Uninstalling ElraTro " + installed.Version + " (program files only - your data stays)...", lines);
            Assert.False(File.Exists(installed.Exe));
            Assert.Null(new SetupContext().Existing);
            foreach (var log in UninstallLogs()) if (!logsBefore.Contains(log)) File.Delete(log);
        }

        private static HashSet<string> UninstallLogs() => new HashSet<string>(
            Directory.Exists(MachineSetup.LogFolder) ? Directory.GetFiles(MachineSetup.LogFolder, "ElraTro-Uninstall-*.log") : new string[0]);
    }
}
