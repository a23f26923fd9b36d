/*
 * Runs LanProfileStore against a real SQL Server database from the shared SqlServerStandIn
 * collection fixture. Each test makes a fresh database, writes key/value pairs with WriteAsync,
 * and checks them either straight from the table through Rows and HasTable or back through
 * ReadAsync. The last test fixes how CompareVersions reads dotted version strings.
 */
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using ElraTro.Desktop.Setup;
using ElraTro.Tests.Support;
using Xunit;

namespace ElraTro.Tests
{
    [Collection(SqlServerCollection.Name)]
    public class LanProfileStoreTests
    {
        readonly SqlServerStandIn _sql;

        public LanProfileStoreTests(SqlServerStandIn sql) { _sql = sql; }

        /// <summary>
        /// Reads every row of the profile table directly, without going through ReadAsync. GetValue
        /// keeps a SQL NULL as DBNull, and Dictionary.Add throws on a repeated key, so a passing
        /// read also shows that each key is stored only once.
        /// </summary>
        Dictionary<string, object> Rows(string db)
        {
            var rows = new Dictionary<string, object>();
            using (var c = new SqlConnection(_sql.ConnectionString(db)))
            using (var cmd = new SqlCommand("SELECT [Key], [Value] FROM dbo.ElraTroLanProfile", c))
            {
                c.Open();
                using (var r = cmd.ExecuteReader())
                    while (r.Read()) rows.Add(r.GetString(0), r.GetValue(1));
            }
            return rows;
        }

        /// <summary>
        /// OBJECT_ID yields NULL when no user table of that name exists, and a DBNull result is
        /// taken to mean the table is absent.
        /// </summary>
        bool HasTable(string db) => !(_sql.Execute("SELECT OBJECT_ID(N'dbo.ElraTroLanProfile', N'U')", db) is System.DBNull);

        [Fact]
        public async System.Threading.Tasks.Task WriteAsync_creates_the_table_stores_the_keys_together_and_overwrites()
        {
            string db = _sql.NewDatabase("LanWrite");
            Assert.False(HasTable(db));

            await LanProfileStore.WriteAsync(_sql.ConnectionString(db), new Dictionary<string, string>
            {
                [LanProfileStore.ServerVersionKey] = "5.2.0",
                [LanProfileStore.ServerMachineKey] = "OFFICE-PC",
                [LanProfileStore.SharedSettingsKey] = null
            });
            var rows = Rows(db);
            Assert.Equal("5.2.0", rows[LanProfileStore.ServerVersionKey]);
            Assert.Equal("OFFICE-PC", rows[LanProfileStore.ServerMachineKey]);
            // A null value in the written dictionary is stored as SQL NULL, not as an empty
            // string.
            Assert.IsType<System.DBNull>(rows[LanProfileStore.SharedSettingsKey]);

            // Writing a key again overwrites its row.
            await LanProfileStore.WriteAsync(_sql.ConnectionString(db), new Dictionary<string, string> { [LanProfileStore.ServerVersionKey] = "5.3.0" });
            rows = Rows(db);
            // There are still three rows, so a write changes only the keys it is given and leaves
            // the others as they were.
            Assert.Equal(3, rows.Count);
            Assert.Equal("5.3.0", rows[LanProfileStore.ServerVersionKey]);

            // A key that the table cannot hold fails the write, and the keys before it are rolled back with it.
            var failed = await Assert.ThrowsAsync<SqlException>(() => LanProfileStore.WriteAsync(_sql.ConnectionString(db), new Dictionary<string, string>
            {
                [LanProfileStore.AppVersionKey] = "5.3.0",
                [new string('k', 201)] = "too long a key"
            }));
            // The test expects SQL Server error number 2628 for the 201-character key.
            Assert.Equal(2628, failed.Number);
            Assert.False(Rows(db).ContainsKey(LanProfileStore.AppVersionKey));
        }

        [Fact]
        public async System.Threading.Tasks.Task ReadAsync_gives_every_key_and_nothing_where_nobody_published()
        {
            string db = _sql.NewDatabase("LanRead");
            // The way a client reaches the server: by instance name, through the SQL Server Browser.
            string cs = _sql.ConnectionString(db, viaInstance: true);

            // Reading before anything has been written gives an empty result, and HasTable
            // confirms that the read did not create the table.
            var none = await LanProfileStore.ReadAsync(cs);
            Assert.Empty(none);
            Assert.False(HasTable(db));

            await LanProfileStore.WriteAsync(cs, new Dictionary<string, string>
            {
                [LanProfileStore.ServerVersionKey] = "5.2.0",
                [LanProfileStore.ClientKeyPrefix + "Counter-1"] = "{\"Machine\":\"PC1\"}",
                [LanProfileStore.SharedSettingsKey] = null
            });
            var read = await LanProfileStore.ReadAsync(cs);
            Assert.Equal(3, read.Count);
            // The lowercase lookup succeeds, so the dictionary that ReadAsync returns compares its
            // keys without regard to case.
            Assert.Equal("5.2.0", read["serverversion"]);
            Assert.Equal("{\"Machine\":\"PC1\"}", read["Client:Counter-1"]);
            // The NULL stored for SharedSettingsKey comes back here as an empty string, unlike the
            // DBNull seen through Rows.
            Assert.Equal("", read[LanProfileStore.SharedSettingsKey]);
        }

        [Theory]
        [InlineData("v5.2", "5.2.0", 0)]
        [InlineData("5.2.0-beta1", "5.2", 0)]
        [InlineData("5.10", "V5.9.9", 1)]
        [InlineData("5", "5.0", null)]
        [InlineData(null, "5.2", null)]
        [InlineData("5.2", "", null)]
        public void CompareVersions_reads_dotted_versions_and_refuses_what_it_cannot(string a, string b, int? expected)
        {
            // Only the sign is compared. In the cases above, "v5.2" equals "5.2.0", so a leading v
            // is dropped and a missing part counts as zero. "5.2.0-beta1" equals "5.2", so a
            // hyphen suffix is ignored. "5.10" is greater than "V5.9.9" because parts compare as
            // numbers, 10 against 9. A lone "5", null and empty all give null.
            int? result = LanProfileStore.CompareVersions(a, b);
            Assert.Equal(expected, result.HasValue ? System.Math.Sign(result.Value) : (int?)null);
        }
    }
}
