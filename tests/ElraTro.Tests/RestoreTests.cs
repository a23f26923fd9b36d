using System;
using System.Threading;
using ElraTro.Tests.Support;
using ElraTro.WebSetup.Services;
using Xunit;

namespace ElraTro.Tests
{
    /// <summary>
    /// Reinstall from a backup (issue 6): reading a backup under a preview name, confirming or
    /// discarding it, and which ElraTro opens its data.
    /// </summary>
    public class RestoreTests
    {
        private static readonly InstallerManifest StandInFeed = Feed.LoadAsync(Repo.File("stubs", "Installer", "bin", "feed"), CancellationToken.None).Result.Manifest;

        /// <summary>The stand-in feed offers 2.4.1 (last migration 20261101093000_...) and 2.3.0 (20260515110000_...).</summary>
        [Theory]
        [InlineData("2.3.0", "20261101093000_AddEwayBillFields", "2.3.0", false)] // its own version wins over the migration
        [InlineData(null, "20260515110000_AddGstReturns", "2.3.0", false)]       // the version that applied its last migration
        [InlineData(null, "20260801000000_Between", "2.4.1", false)]             // the oldest that is past it
        [InlineData("2.2.0", null, "2.4.1", false)]                              // an older version no longer offered: the latest
        [InlineData(null, null, null, false)]                                    // nothing recorded: the latest (null)
        [InlineData("2.5.0", null, null, true)]                                  // newer than the feed
        [InlineData(null, "20270101000000_Future", null, true)]                  // a migration no offered version has
        public void The_feed_version_that_opens_the_data(string appVersion, string migration, string expected, bool newer)
        {
            var data = new CompanyDatabase { Name = "Acme", Companies = 1, AppVersion = appVersion, LastMigration = migration };
            var (version, problem) = DatabaseRestore.VersionForData(StandInFeed, data, null);
            Assert.Equal(expected, version?.Version);
            Assert.Equal(newer, problem != null);
            if (newer) Assert.Contains("newer than the newest version this setup offers (" + StandInFeed.Version + ")", problem);
        }
    }
}
