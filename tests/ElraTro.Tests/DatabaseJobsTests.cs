/*
 * Runs the setup program's database jobs against one SqlServerStandIn, which the xUnit collection
 * shares among these tests. Each test makes its own databases with NewDatabase and seeds them
 * through Execute. It then calls the setup services (SqlProbe, CompanyDatabases, DataFolder,
 * SqlAccess) as the setup pages would and checks what they report. The creation test drops
 * whatever it made in a finally block, so a failed assertion leaves no database or folder behind.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using ElraTro.Desktop.Setup;
using ElraTro.Tests.Support;
using ElraTro.WebSetup.Services;
using Xunit;

namespace ElraTro.Tests
{
    /// <summary>
    /// The database jobs against the SQL Server stand-in: connecting as DatabasePage does,
    /// listing the company databases, and creating the database with ElraTro's access as
    /// ProgressPage's steps do.
    /// </summary>
    [Collection(SqlServerCollection.Name)]
    public class DatabaseJobsTests
    {
        private readonly SqlServerStandIn _sql;
        private readonly SqlLogin _sa;

        public DatabaseJobsTests(SqlServerStandIn sql)
        {
            _sql = sql;
            // Every test acts as the administrator through this login; only the creation test
            // switches to the app login that SqlAccess hands back.
            _sa = new SqlLogin(sql.InstanceServer, "sa", sql.SaPassword);
        }

        /// <summary>A company database as the desktop program leaves it (its tables by their plain names).</summary>
        internal static void MakeCompanyDatabase(SqlServerStandIn sql, string db, int companies, string migration, string appVersion)
        {
            // The identity column lets the inserts below give only Name. ListAsync is then
            // expected to count these rows as the database's companies.
            sql.Execute("CREATE TABLE dbo.Companies (Id INT IDENTITY(1,1) NOT NULL PRIMARY KEY, Name NVARCHAR(200) NOT NULL, " +
                        "Gstin NVARCHAR(15) NULL, State NVARCHAR(50) NULL, FinancialYearFrom DATE NULL)", db);
            // Gives rows named Company 0, Company 1, …; the other columns stay null.
            for (var i = 0; i < companies; i++) sql.Execute("INSERT INTO dbo.Companies (Name) VALUES (N'Company " + i + "')", db);
            // With a null migration no history table exists at all. The fresh database in the
            // listing test relies on this to report a null LastMigration.
            if (migration != null)
            {
                sql.Execute("CREATE TABLE dbo.__EFMigrationsHistory (MigrationId NVARCHAR(150) NOT NULL PRIMARY KEY, ProductVersion NVARCHAR(32) NOT NULL)", db);
                sql.Execute("INSERT INTO dbo.__EFMigrationsHistory (MigrationId, ProductVersion) VALUES (N'20260101000000_Init', N'8.0.0')", db);
                // Inserted after the Init row; the listing test expects this later id, not Init,
                // as LastMigration.
                sql.Execute("INSERT INTO dbo.__EFMigrationsHistory (MigrationId, ProductVersion) VALUES (N'" + migration + "', N'8.0.0')", db);
            }
            if (appVersion != null)
                LanProfileStore.WriteAsync(sql.ConnectionString(db), new Dictionary<string, string> { [LanProfileStore.AppVersionKey] = appVersion }).Wait();
        }

        // Job 1: DatabasePage's Connect.
        [Fact]
        public async Task Connect_gives_rights_and_version_and_a_wrong_password_is_refused()
        {
            var ok = await SqlProbe.TestAsync(_sa);
            Assert.True(ok.Ok, ok.Message);
            Assert.True(ok.IsSysAdmin);
            Assert.True(ok.CanCreateDatabase);
            Assert.StartsWith("16.", ok.Version);
            Assert.Equal("Connected to " + _sql.InstanceServer + " with SQL login 'sa' (administrator).", ok.Message);

            // Prefixing "wrong" makes the password differ whatever the real one is, so the refusal
            // must come from the password check.
            var refused = await SqlProbe.TestAsync(new SqlLogin(_sql.InstanceServer, "sa", "wrong" + _sql.SaPassword));
            Assert.False(refused.Ok);
            Assert.True(refused.LoginRefused);
            Assert.Equal(_sql.InstanceServer + " refused the SQL login 'sa'. Check the user name and password (they are case-sensitive).", refused.Message);
        }

        // Job 2: the company databases on a server, and the names DatabasePage offers.
        [Fact]
        public async Task ListAsync_gives_the_ElraTro_databases_with_companies_version_and_migration()
        {
            // NewDatabase returns the name actually used, so every later assertion and FreeName
            // work from that returned name, not from "Acme".
            var full = _sql.NewDatabase("Acme");
            MakeCompanyDatabase(_sql, full, 3, "20260513150742_AddLockedEdit", "5.2.0");
            var fresh = _sql.NewDatabase("Fresh");
            MakeCompanyDatabase(_sql, fresh, 0, null, null);
            var other = _sql.NewDatabase("Other");
            // Has no Companies table, and the listing must leave it out.
            _sql.Execute("CREATE TABLE dbo.Things (Id INT NOT NULL)", other);

            var found = await CompanyDatabases.ListAsync(_sa);

            Assert.DoesNotContain(found, d => d.Name == other);
            var acme = Assert.Single(found, d => d.Name == full);
            Assert.Equal((3, "5.2.0", "20260513150742_AddLockedEdit"), (acme.Companies, acme.AppVersion, acme.LastMigration));
            var empty = Assert.Single(found, d => d.Name == fresh);
            Assert.Equal((0, (string)null, (string)null), (empty.Companies, empty.AppVersion, empty.LastMigration));
            // DatabasePage proposes a new name that none of them has.
            Assert.Equal(full + "2", CompanyDatabases.FreeName(found.Select(d => d.Name), full));
        }

        [Theory]
        [InlineData("Acme_2024-25", true)]
        [InlineData("_x", true)]
        [InlineData("2024Acme", false)]
        [InlineData("a]b", false)]
        [InlineData("Acme's", false)]
        [InlineData("", false)]
        public void IsValidName_allows_letters_digits_underscore_and_dash_not_starting_with_a_digit(string name, bool valid)
        {
            Assert.Equal(valid, CompanyDatabases.IsValidName(name));
        }

        [Theory]
        [InlineData("ElraTro", "", "ElraTro")]
        [InlineData("ElraTro", "elratro", "ElraTro2")]
        [InlineData("ElraTro", "ElraTro,ElraTro2,ElraTro4", "ElraTro3")]
        public void FreeName_numbers_a_taken_name_until_it_is_free(string wanted, string taken, string expected)
        {
            // RemoveEmptyEntries turns the empty case into an empty list, not a list holding one
            // empty name.
            Assert.Equal(expected, CompanyDatabases.FreeName(taken.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries), wanted));
        }

        // Job 3: ProgressPage's "Create the company database" and "Give ElraTro access" steps.
        [Fact]
        public async Task The_database_is_created_and_ElraTro_gets_its_own_login()
        {
            var install = Path.Combine(Path.GetTempPath(), "elratro-install-" + Guid.NewGuid().ToString("N"));
            // Eight hex characters of a new GUID keep the name unique between runs.
            var name = "Shop_" + Guid.NewGuid().ToString("N").Substring(0, 8);
            var named = name + "_files";
            var instance = SqlServerSetup.DetectInstances().Single(i => i.Name == _sql.InstanceName);
            var lines = new List<string>();
            try
            {
                // The step as ProgressPage runs it: the data folder (SQL Server's own when null), then the database.
                var folder = await DataFolder.PrepareAsync(_sa, instance, install, lines.Add);
                // Either the server's own folder (null) or the install's data folder is accepted,
                // since PrepareAsync may choose either.
                Assert.True(folder == null || folder == DataFolder.For(install));
                Assert.True(await SqlAccess.EnsureDatabaseAsync(_sa, name, folder));
                // The second call finds the database already there and reports false rather than
                // failing.
                Assert.False(await SqlAccess.EnsureDatabaseAsync(_sa, name, folder));
                Assert.NotNull(_sql.Execute("SELECT DB_ID(N'" + name + "')"));

                // With a data folder the files are placed in it.
                var data = Directory.CreateDirectory(DataFolder.For(install)).FullName;
                Assert.True(await SqlAccess.EnsureDatabaseAsync(_sa, named, data));
                Assert.Equal(Path.Combine(data, named + ".mdf"), _sql.DataFile(named));
                Assert.True(File.Exists(Path.Combine(data, named + ".mdf")));

                var app = await SqlAccess.GrantAppAccessAsync(_sa, name, "OFFICE\\owner");
                Assert.Equal(SqlAccess.AppLogin, app.User);
                // The app login gets its own generated password, never the administrator's.
                Assert.NotEqual(_sql.SaPassword, app.Password);
                var probe = await SqlProbe.TestAsync(app);
                Assert.True(probe.Ok, probe.Message);
                // The app login is not a sysadmin, yet it may still create databases.
                Assert.False(probe.IsSysAdmin);
                Assert.True(probe.CanCreateDatabase);
                // Its user owns the database: it may create tables there.
                await LanProfileStore.WriteAsync(app.ConnectionString(name), new Dictionary<string, string> { ["Probe"] = "1" });
                Assert.Equal(1, Convert.ToInt32(_sql.Execute("SELECT IS_ROLEMEMBER('db_owner', N'" + SqlAccess.AppLogin + "')", name)));

                // A second run makes a new password and the old one no longer signs in.
                var again = await SqlAccess.GrantAppAccessAsync(_sa, name, null);
                Assert.True((await SqlProbe.TestAsync(again)).Ok);
                SqlConnection.ClearAllPools();   // a pooled session would not sign in again
                Assert.True((await SqlProbe.TestAsync(app)).LoginRefused);
            }
            finally
            {
                // SQL Server refuses to drop a database that still has open connections, so the
                // pooled ones are cleared first.
                SqlConnection.ClearAllPools();
                foreach (var db in new[] { name, named })
                    if (_sql.Execute("SELECT DB_ID(N'" + db + "')") is int) _sql.Execute("DROP DATABASE [" + db + "]");
                if (Directory.Exists(install)) Directory.Delete(install, true);
            }
        }
    }
}
