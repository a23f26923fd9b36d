/*
 * Tests restoring company data against the SQL Server fixture. DatabaseRestore.PreviewAsync
 * attaches a .bak, a zipped .bak or a copied .mdf with its log under a preview name and measures
 * what it holds. FinalizeAsync then gives it the chosen name, while DiscardAsync or
 * SetupContext.DiscardPreview drops it. CompanyDataAsync builds a small database with known rows,
 * so the counts and dates the preview reports can be checked exactly. The last test picks the feed
 * version that should open data from its recorded app version and last migration.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ElraTro.Desktop.Setup;
using ElraTro.Tests.Support;
using ElraTro.WebSetup.Pages;
using ElraTro.WebSetup.Services;
using Xunit;

namespace ElraTro.Tests
{
    /// <summary>
    /// Reinstall from a backup: reading a backup under a preview name, confirming or
    /// discarding it, and which ElraTro opens its data.
    /// </summary>
    [Collection(SqlServerCollection.Name)]
    public class RestoreTests : IDisposable
    {
        private readonly SqlServerStandIn _sql;
        private readonly SqlLogin _sa;
        private readonly SetupSandbox _sandbox = new SetupSandbox("restore");
        private readonly string _temp;

        public RestoreTests(SqlServerStandIn sql)
        {
            _sql = sql;
            // The sa login from the fixture, used for every restore call.
            _sa = new SqlLogin(sql.ServerName, "sa", sql.SaPassword);
            _temp = _sandbox.Temp;
        }

        public void Dispose() => _sandbox.Dispose();

        /// <summary>
        /// A company database in the plainest schema DatabaseRestore reads (the desktop program's
        /// tables are named nowhere in setup): two companies, four vouchers, ledgers, stock items,
        /// users, its last migration and the version that last opened it.
        /// </summary>
        private async Task<string> CompanyDataAsync()
        {
            var db = _sql.NewDatabase("Books");
            using (var c = new SqlConnection(_sql.ConnectionString(db)))
            {
                c.Open();
                // Creates only the tables and columns the restore reads: companies, vouchers with
                // voucher date and creation time, ledgers, stock items, users with an active flag,
                // and the migration history.
                foreach (var sql in new[]
                {
                    "CREATE TABLE dbo.Companies (Id INT NOT NULL PRIMARY KEY, Name NVARCHAR(200) NOT NULL, Gstin NVARCHAR(15) NULL, State NVARCHAR(100) NULL, FinancialYearFrom DATE NULL)",
                    "CREATE TABLE dbo.Vouchers (Id INT NOT NULL PRIMARY KEY, CompanyId INT NOT NULL, VoucherDate DATE NOT NULL, CreatedAt DATETIME2 NOT NULL)",
                    "CREATE TABLE dbo.Ledgers (Id INT NOT NULL PRIMARY KEY, CompanyId INT NOT NULL, Name NVARCHAR(200) NOT NULL)",
                    "CREATE TABLE dbo.StockItems (Id INT NOT NULL PRIMARY KEY, CompanyId INT NOT NULL, Name NVARCHAR(200) NOT NULL)",
                    "CREATE TABLE dbo.Users (Id INT NOT NULL PRIMARY KEY, UserName NVARCHAR(100) NOT NULL, IsActive BIT NOT NULL)",
                    "CREATE TABLE dbo.__EFMigrationsHistory (MigrationId NVARCHAR(150) NOT NULL PRIMARY KEY, ProductVersion NVARCHAR(32) NOT NULL)",
                    "INSERT dbo.Ledgers (Id, CompanyId, Name) VALUES (1, 1, N'Cash'), (2, 1, N'Sales'), (3, 2, N'Cash')",
                    "INSERT dbo.StockItems (Id, CompanyId, Name) VALUES (1, 1, N'Rice 25 kg'), (2, 1, N'Sugar 1 kg')",
                    "INSERT dbo.Users (Id, UserName, IsActive) VALUES (1, N'owner', 1), (2, N'clerk', 1), (3, N'left', 0)",
                    "INSERT dbo.__EFMigrationsHistory (MigrationId, ProductVersion) VALUES (N'20260101000000_Initial', N'8.0.0'), (N'20260515110000_AddGstReturns', N'8.0.0')",
                })
                    using (var cmd = new SqlCommand(sql, c)) cmd.ExecuteNonQuery();
                // Two companies, the second with no GSTIN, stored as DBNull; each has its own
                // state and financial-year start.
                foreach (var (id, name, gstin, state, from) in new[] { (1, "Sharma Traders", "27AAPFS1234K1Z5", "Maharashtra", new DateTime(2026, 4, 1)), (2, "Anand Stores", null, "Gujarat", new DateTime(2025, 4, 1)) })
                    Insert(c, "INSERT dbo.Companies (Id, Name, Gstin, State, FinancialYearFrom) VALUES (@p0, @p1, @p2, @p3, @p4)", id, name, (object)gstin ?? DBNull.Value, state, from);
                // Company 1 has three vouchers and company 2 one; voucher 2 has both the latest
                // voucher date and the latest creation time, so it sets both of the last values
                // that the preview reports.
                foreach (var (id, company, date, at) in new[] { (1, 1, "2026-05-10", "2026-05-10 10:00"), (2, 1, "2026-06-15", "2026-06-16 18:30"), (3, 1, "2026-06-01", "2026-06-02 09:15"), (4, 2, "2025-12-31", "2026-01-02 11:00") })
                    Insert(c, "INSERT dbo.Vouchers (Id, CompanyId, VoucherDate, CreatedAt) VALUES (@p0, @p1, @p2, @p3)", id, company, DateTime.Parse(date), DateTime.Parse(at));
            }
            // Records 2.3.0 as the version that last opened the data, which the preview reads back
            // as AppVersion.
            await LanProfileStore.WriteAsync(_sql.ConnectionString(db), new Dictionary<string, string> { [LanProfileStore.AppVersionKey] = "2.3.0" });
            return db;
        }

        private static void Insert(SqlConnection c, string sql, params object[] values)
        {
            using (var cmd = new SqlCommand(sql, c))
            {
                for (int i = 0; i < values.Length; i++) cmd.Parameters.AddWithValue("@p" + i, values[i]);
                cmd.ExecuteNonQuery();
            }
        }

        private string BackUp(string db)
        {
            // The backup goes into the sandbox temp folder as db.bak; WITH INIT replaces any
            // earlier backup set in that file instead of appending to it.
            var bak = Path.Combine(_temp, db + ".bak");
            using (var c = new SqlConnection(_sql.ConnectionString()))
            using (var cmd = new SqlCommand("BACKUP DATABASE [" + db + "] TO DISK = @f WITH INIT", c))
            {
                c.Open();
                cmd.Parameters.AddWithValue("@f", bak);
                cmd.ExecuteNonQuery();
            }
            return bak;
        }

        /// <summary>
        /// DB_ID gives NULL for a database that does not exist, and Execute hands that back as
        /// DBNull.
        /// </summary>
        private bool Exists(string db) => !(_sql.Execute("SELECT DB_ID(N'" + db + "')") is DBNull);

        [Theory]
        [InlineData(".bak")]
        [InlineData(".zip")]
        [InlineData(".mdf")]
        public async Task A_backup_opens_under_a_preview_name_and_shows_what_is_in_it(string kind)
        {
            var source = await CompanyDataAsync();
            var file = BackUp(source);
            string log = null;
            if (kind == ".zip")
            {
                var zip = Path.Combine(_temp, "Backup.zip");
                // The .bak is stored in a subfolder of the archive, so the restore must find it
                // below the root.
                using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create)) archive.CreateEntryFromFile(file, "ElraTro/" + Path.GetFileName(file));
                file = zip;
            }
            else if (kind == ".mdf")
            {
                // The database's own files, as a copy taken off another PC: its .mdf and its _log.ldf.
                var files = Path.Combine(_temp, "copied");
                Directory.CreateDirectory(files);
                // Pooled connections are cleared first, as an open pooled connection to the
                // database would keep SET OFFLINE waiting.
                SqlConnection.ClearAllPools();
                // Taking the database offline closes its files so they can be copied; the log is
                // renamed to the _log.ldf form that FindLogFile is then shown to find.
                _sql.Execute("ALTER DATABASE [" + source + "] SET OFFLINE");
                foreach (var f in Directory.GetFiles(_sql.DataFolder, source + "*"))
                    File.Copy(f, Path.Combine(files, Path.GetFileName(f).EndsWith(".ldf") ? source + "_log.ldf" : Path.GetFileName(f)));
                // Back online, so the source can still be used.
                _sql.Execute("ALTER DATABASE [" + source + "] SET ONLINE");
                file = Path.Combine(files, source + ".mdf");
                log = DatabaseRestore.FindLogFile(file);
                Assert.Equal(Path.Combine(files, source + "_log.ldf"), log);
            }

            var lines = new List<string>();
            var dataFolder = Path.Combine(_temp, "Data");
            // The name chooser returns a name not among the taken names, and with the source taken
            // it yields the source name with 2 appended.
            var preview = await DatabaseRestore.PreviewAsync(_sa, file, log, name => CompanyDatabases.FreeName(new[] { source }, name), dataFolder, lines.Add);

            Assert.StartsWith("ElraTro_Preview_", preview.PreviewDatabase);
            Assert.True(Exists(preview.PreviewDatabase));
            Assert.True(File.Exists(Path.Combine(dataFolder, preview.PreviewDatabase + ".mdf")));
            Assert.Equal(file, preview.Source);
            Assert.Equal(dataFolder, preview.DataFolder);
            Assert.Equal(source, preview.SourceDatabase);
            Assert.Equal(source + "2", preview.SuggestedName);
            // A backup carries its date, which is today because it was just taken, and its source
            // server; copied .mdf files carry neither.
            Assert.Equal(kind != ".mdf", preview.BackupDate?.Date == DateTime.Today);
            Assert.Equal(kind == ".mdf", preview.SourceServer == null);
            // Two companies, the version written by LanProfileStore, and the later of the two
            // migrations.
            Assert.Equal((2, "2.3.0", "20260515110000_AddGstReturns"), (preview.Data.Companies, preview.Data.AppVersion, preview.Data.LastMigration));
            // Only active users count, so three user rows with one inactive give 2.
            Assert.Equal("2 users, 4 vouchers, 3 ledgers, 2 stock items, last 15-Jun-2026 entered 16-Jun-2026 18:30",
                $"{preview.Users} users, {preview.Vouchers} vouchers, {preview.Ledgers} ledgers, {preview.StockItems} stock items, last {preview.LastVoucherDate:dd-MMM-yyyy} entered {preview.LastEnteredAt:dd-MMM-yyyy HH:mm}");
            // Companies come in name order, each with its own voucher count and last voucher date;
            // the missing GSTIN is shown as "-".
            Assert.Equal(new[]
            {
                "Anand Stores | - | Gujarat | 01-Apr-2025 | 1 | 31-Dec-2025",
                "Sharma Traders | 27AAPFS1234K1Z5 | Maharashtra | 01-Apr-2026 | 3 | 15-Jun-2026",
            }, preview.Companies.Select(c => string.Join(" | ", c.Name, c.Gstin ?? "-", c.State, c.FinancialYearFrom?.ToString("dd-MMM-yyyy"), c.Vouchers, c.LastVoucherDate?.ToString("dd-MMM-yyyy"))));
            Assert.Contains("Measuring what is in the backup...", lines);

            // Discarding drops the preview database.
            await DatabaseRestore.DiscardAsync(_sa, preview);
            Assert.False(Exists(preview.PreviewDatabase));
        }

        [Fact]
        public async Task A_backup_without_ElraTro_data_is_refused_and_its_preview_dropped()
        {
            var bak = BackUp(_sql.NewDatabase("Other"));
            var dataFolder = Path.Combine(_temp, "Data");
            // A database without a Companies table is refused with a message that names only the
            // file.
            var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => DatabaseRestore.PreviewAsync(_sa, bak, null, n => n, dataFolder, _ => { }));
            Assert.Equal(Path.GetFileName(bak) + " is not an ElraTro database: it has no company table.", refused.Message);
            // The refused preview leaves no files in its data folder.
            Assert.Empty(Directory.GetFiles(dataFolder));
        }

        [Fact]
        public async Task A_confirmed_preview_becomes_the_named_database_and_a_discarded_one_is_dropped()
        {
            var bak = BackUp(await CompanyDataAsync());
            // Passes no data folder and keeps the chosen name unchanged.
            var preview = await DatabaseRestore.PreviewAsync(_sa, bak, null, name => name, null, _ => { });
            var name = "Restored_" + Guid.NewGuid().ToString("N").Substring(0, 6);

            // The preview takes the final name, so its preview name no longer exists, and the
            // result reports the companies and app version of the restored data.
            var restored = await DatabaseRestore.FinalizeAsync(_sa, preview, name, _ => { });
            Assert.Equal((name, 2, "2.3.0"), (restored.Name, restored.Companies, restored.AppVersion));
            Assert.True(Exists(name));
            Assert.False(Exists(preview.PreviewDatabase));

            // Going back and choosing a fresh install drops the preview (in the background).
            var ctx = new SetupContext { Preview = await DatabaseRestore.PreviewAsync(_sa, bak, null, n => n, null, _ => { }), PreviewLogin = _sa };
            var second = ctx.Preview.PreviewDatabase;
            Assert.True(Exists(second));
            ctx.DiscardPreview();
            Assert.Null(ctx.Preview);
            // DiscardPreview clears Preview at once but drops the database in the background, so
            // the test polls up to 50 times at 100 ms, about five seconds, before asserting.
            for (int i = 0; i < 50 && Exists(second); i++) await Task.Delay(100);
            Assert.False(Exists(second));
        }

        /// <summary>
        /// Loaded once for the class by blocking on Result; the cases below depend on the versions
        /// in this feed.
        /// </summary>
        private static readonly InstallerManifest StandInFeed = Feed.LoadAsync(SetupSandbox.FeedFolder, CancellationToken.None).Result.Manifest;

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
            // Only AppVersion and LastMigration vary; the chosen version, null for the latest,
            // comes back with a problem message only when the data is newer than anything offered.
            var data = new CompanyDatabase { Name = "Acme", Companies = 1, AppVersion = appVersion, LastMigration = migration };
            var (version, problem) = DatabaseRestore.VersionForData(StandInFeed, data, null);
            Assert.Equal(expected, version?.Version);
            Assert.Equal(newer, problem != null);
            // The problem names the feed's newest version.
            if (newer) Assert.Contains("newer than the newest version this setup offers (" + StandInFeed.Version + ")", problem);
        }
    }
}
