/*
 * Tests Feed's reading of installer.json, its fallback to a package beside setup, version ordering
 * and matching, and AppInstaller's folder normalising. The tests call the async loaders
 * synchronously through Result. Files placed beside setup in the test's base directory are deleted
 * in a finally block, so they don't affect later loads.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using ElraTro.Tests.Support;
using ElraTro.WebSetup.Services;
using Xunit;

namespace ElraTro.Tests
{
    /// <summary>The feed rules: reading installer.json and its fallbacks, the version list, install folders.</summary>
    public class FeedTests
    {
        [Fact]
        public void LoadsTheFeedFolder()
        {
            var feed = Feed.LoadAsync(SetupSandbox.FeedFolder, CancellationToken.None).Result;

            Assert.Null(feed.Error);
            Assert.False(feed.FromLocalPackage);
            Assert.Equal(SetupSandbox.FeedFolder, feed.BaseLocation);
            // Versions come back newest first.
            Assert.Equal(new[] { "2.4.1", "2.3.0" }, Feed.AllVersions(feed.Manifest).Select(v => v.Version));
            Assert.Equal(64, feed.Manifest.Installer.Sha256.Length);
            // The declared Size must equal the real length of the installer it points to.
            Assert.Equal(new FileInfo(Path.Combine(SetupSandbox.FeedFolder, feed.Manifest.Installer.Url)).Length, feed.Manifest.Installer.Size);
            Assert.Equal(new[] { "Microsoft.NETCore.App", "Microsoft.AspNetCore.App" }, Feed.PrerequisitesOf(feed.Manifest).Select(p => p.Framework));
            Assert.Equal("sql/SQLEXPR_x64_ENU.exe", Feed.SqlExpressMediaOf(feed.Manifest).Url);
        }

        /// <summary>
        /// A broken feed says what is wrong with it; with nothing beside setup either, only Error is
        /// set. With installer.json beside setup, that package is used; without it, the highest
        /// ElraTro-Setup-x.y.z.exe there.
        /// </summary>
        [Fact]
        public void FallsBackToThePackageBesideSetup()
        {
            var broken = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "elratro-feed-" + Guid.NewGuid().ToString("N"))).FullName;
            var beside = AppDomain.CurrentDomain.BaseDirectory;
            var placed = new[] { "installer.json", "ElraTro-Setup-2.9.3.exe", "ElraTro-Setup-2.10.0.exe", "ElraTro-Setup-latest.exe" }
                .Select(f => Path.Combine(beside, f)).ToArray();
            try
            {
                // An HTML error page in place of JSON gives the damaged-file message and no
                // manifest.
                File.WriteAllText(Path.Combine(broken, "installer.json"), "<html>502 Bad Gateway</html>");
                var damaged = Feed.LoadAsync(broken, CancellationToken.None).Result;
                Assert.Null(damaged.Manifest);
                Assert.StartsWith("The download server sent a damaged installer.json", damaged.Error);

                // Valid JSON with no installer entry is reported as incomplete.
                File.WriteAllText(Path.Combine(broken, "installer.json"), "{ \"version\": \"2.4.1\" }");
                Assert.Equal("installer.json on the download server is incomplete (version / installer missing).",
                    Feed.LoadAsync(broken, CancellationToken.None).Result.Error);

                Assert.StartsWith("Could not reach the download server (Could not find",
                    Feed.LoadAsync(Path.Combine(broken, "missing"), CancellationToken.None).Result.Error);

                // Skip(1) places only the three exe files, not installer.json. The load must pick
                // 2.10.0 over 2.9.3 by number, not by text, and ignore the "latest" file, which
                // has no x.y.z version.
                foreach (var file in placed.Skip(1)) File.WriteAllText(file, "stand-in");
                var bare = Feed.LoadAsync(Path.Combine(broken, "missing"), CancellationToken.None).Result;
                Assert.True(bare.FromLocalPackage);
                Assert.Equal("2.10.0", bare.Manifest.Version);
                Assert.Equal(placed[2], Feed.Resolve(bare.BaseLocation, bare.Manifest.Installer.Url));

                // Once installer.json sits beside setup it wins over the bare exe files, and its
                // folder becomes the base location.
                File.Copy(Path.Combine(SetupSandbox.FeedFolder, "installer.json"), placed[0]);
                var package = Feed.LoadAsync(Path.Combine(broken, "missing"), CancellationToken.None).Result;
                Assert.True(package.FromLocalPackage);
                Assert.Equal("2.4.1", package.Manifest.Version);
                Assert.Equal(beside, package.BaseLocation);
            }
            finally
            {
                foreach (var file in placed) File.Delete(file);
                Directory.Delete(broken, true);
            }
        }

        /// <summary>
        /// Newest first, numerically; a listed version equal to one already there (2.4 = 2.4.0) is
        /// dropped; FindVersion and VersionForMigration match as LanClientConnect needs them.
        /// </summary>
        [Fact]
        public void VersionRules()
        {
            VersionEntry Entry(string version, string migration) =>
                new VersionEntry { Version = version, LastMigration = migration, Installer = new DownloadItem { Url = "ElraTro-Setup-" + version + ".exe" } };
            // The listed "2.10" equals the top-level 2.10.0 and is dropped, so all[0] keeps the
            // top-level migration D. The 3.0.0 entry has no installer and must not appear in the
            // list.
            var manifest = new InstallerManifest
            {
                Version = "2.10.0",
                LastMigration = "D",
                Installer = new DownloadItem { Url = "ElraTro-Setup-2.10.0.exe" },
                Versions = new List<VersionEntry>
                {
                    Entry("1.2.0", "A"), Entry("2.10", "X"), Entry("2.9.3", "C"), Entry("2.0.0", null),
                    new VersionEntry { Version = "3.0.0" },
                },
            };

            var all = Feed.AllVersions(manifest);
            Assert.Equal(new[] { "2.10.0", "2.9.3", "2.0.0", "1.2.0" }, all.Select(v => v.Version));
            Assert.Equal("D", all[0].LastMigration);
            Assert.Empty(Feed.AllVersions(null));

            // A trailing .0 still matches, and the very listed instance is returned.
            Assert.Same(all[1], Feed.FindVersion(manifest, "2.9.3.0"));
            Assert.Null(Feed.FindVersion(manifest, "3.0.0"));

            // The cases fit the oldest version whose migration sorts at or after the id given. B
            // finds C at 2.9.3, and A matches 1.2.0 exactly. E is past the newest D, and an empty
            // id finds nothing.
            Assert.Equal("2.9.3", Feed.VersionForMigration(manifest, "B").Version);
            Assert.Equal("1.2.0", Feed.VersionForMigration(manifest, "A").Version);
            Assert.Null(Feed.VersionForMigration(manifest, "E"));
            Assert.Null(Feed.VersionForMigration(manifest, ""));

            all[1].Note = "earlier version";
            // The note follows two spaces, in parentheses.
            Assert.Equal("2.9.3  (earlier version)", all[1].ToString());
        }

        /// <summary>
        /// The expectations trim quotes and spaces, upper-case the drive letter, turn / into \,
        /// resolve . and .., and drop a trailing \ except on a bare drive. Drive-relative, UNC,
        /// relative and empty inputs give null.
        /// </summary>
        [Theory]
        [InlineData(@"  ""d:/ElraTro Pro/"" ", @"D:\ElraTro Pro")]
        [InlineData(@"E:\\Apps\.\Old\..\ElraTro Pro\\", @"E:\Apps\ElraTro Pro")]
        [InlineData(@"C:", @"C:\")]
        [InlineData(@"C:ElraTro", null)]
        [InlineData(@"\\server\share\ElraTro", null)]
        [InlineData(@"ElraTro Pro", null)]
        [InlineData("", null)]
        public void NormaliseFolder(string typed, string expected) => Assert.Equal(expected, AppInstaller.NormaliseFolder(typed));
    }
}
