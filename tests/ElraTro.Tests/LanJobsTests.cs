/*
 * Tests the LAN jobs against the shared SQL Server instance. These are
 * LanServerSetup.ConfigureAsync sharing a database with a generated key, LanClientConnect testing
 * and registering a client with that key, the choice of client version from what the server
 * reports, and LanDiscovery finding instances by broadcast. Each test makes its own database.
 * ConfigureAsync writes machine-wide files, so the constructor saves and deletes them, and Dispose
 * writes them back or removes new ones. Feed offers come from a fixed in-memory manifest.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using ElraTro.Desktop.Setup;
using ElraTro.Licensing;
using ElraTro.Tests.Support;
using ElraTro.WebSetup.Services;
using Xunit;

namespace ElraTro.Tests
{
    /// <summary>
    /// The LAN jobs against the SQL Server stand-in: sharing the database as a LAN server,
    /// connecting and registering a client, and finding servers by broadcast.
    /// </summary>
    [Collection(SqlServerCollection.Name)]
    public class LanJobsTests : IDisposable
    {
        private readonly SqlServerStandIn _sql;
        private readonly SqlLogin _sa;
        private readonly SqlInstance _instance;
        /// <summary>server.lan and LAN-Connection.txt as they were before the test (null: absent); put back after it.</summary>
        private readonly Dictionary<string, byte[]> _before = new[] { LanServerSetup.InfoFile, LanServerSetup.ConnectionFile }
            .ToDictionary(f => f, f => File.Exists(f) ? File.ReadAllBytes(f) : null);
        /// <summary>
        /// Dispose removes the download and data folders only when this was false and they are
        /// empty.
        /// </summary>
        private readonly bool _dataFolderExisted = Directory.Exists(MachineSetup.DataFolder);

        public LanJobsTests(SqlServerStandIn sql)
        {
            _sql = sql;
            _sa = new SqlLogin(sql.InstanceServer, "sa", sql.SaPassword);
            // Looks up the instance as detection sees it. Single fails unless it is found exactly
            // once.
            _instance = SqlServerSetup.DetectInstances().Single(i => i.Name == sql.InstanceName);
            // Each test starts without saved LAN files, so Load reads only what the test writes.
            foreach (var file in _before.Keys.Where(File.Exists)) File.Delete(file);
        }

        public void Dispose()
        {
            foreach (var entry in _before)
                if (entry.Value == null) { if (File.Exists(entry.Key)) File.Delete(entry.Key); }
                else File.WriteAllBytes(entry.Key, entry.Value);
            foreach (var folder in new[] { MachineSetup.DownloadFolder, MachineSetup.DataFolder })
                if (!_dataFolderExisted && Directory.Exists(folder) && !Directory.EnumerateFileSystemEntries(folder).Any())
                    Directory.Delete(folder);
        }

        /// <summary>A feed offering 5.3.0 (latest) and 5.2.0, each with its last migration.</summary>
        private static InstallerManifest Manifest() => new InstallerManifest
        {
            Version = "5.3.0",
            LastMigration = "20260601000000_C",
            Installer = new DownloadItem { Url = "ElraTro-5.3.0.exe" },
            Versions = new List<VersionEntry>
            {
                new VersionEntry { Version = "5.2.0", LastMigration = "20260401000000_B", Installer = new DownloadItem { Url = "ElraTro-5.2.0.exe" } },
            },
        };

        // Job 4: ProgressPage's "Share the database with LAN PCs".
        [Fact]
        public async Task ConfigureAsync_makes_the_LAN_login_files_and_profile_and_keeps_the_key()
        {
            var db = _sql.NewDatabase("Lan");
            // The fifth argument is the sa password to save, and the callback is ignored here.
            var key = await LanServerSetup.ConfigureAsync(_instance, _sa, db, "5.3.0", "Sa#secret9k", _ => { });

            // The key is four groups of four characters joined by dashes. It uses letters and
            // digits without I, L, O, 0 and 1.
            Assert.Matches("^[A-HJKMNP-Z2-9]{4}(-[A-HJKMNP-Z2-9]{4}){3}$", key);
            // Normalizing undoes lower case, spaces in place of dashes and surrounding blanks,
            // giving back the exact key.
            Assert.Equal(key, LanServerSetup.NormalizeKey(" " + key.ToLowerInvariant().Replace('-', ' ') + " "));

            var probe = await SqlProbe.TestAsync(new SqlLogin(_sql.InstanceServer, LanServerSetup.LanLogin, key));
            Assert.True(probe.Ok, probe.Message);
            // The LAN login signs in but is not sysadmin. Its rights come from db_owner on this
            // one database.
            Assert.False(probe.IsSysAdmin);
            Assert.Equal(1, Convert.ToInt32(_sql.Execute("SELECT IS_ROLEMEMBER('db_owner', N'elratro_lan')", db)));

            var server = Environment.MachineName + "\\" + _sql.InstanceName;
            var info = LanServerSetup.Load();
            Assert.Equal((server, "elratro_lan", db), (info.SqlServer, info.Login, info.DatabaseName));
            Assert.NotEmpty(info.KeyProtected);
            // Neither the key nor the sa password appears as text in the info file. Only their
            // protected forms are stored.
            Assert.DoesNotContain(key, File.ReadAllText(LanServerSetup.InfoFile));
            Assert.DoesNotContain("Sa#secret9k", File.ReadAllText(LanServerSetup.InfoFile));
            Assert.NotNull(info.SaProtected);
            var text = File.ReadAllText(LanServerSetup.ConnectionFile);
            Assert.Contains("Connection key:  " + key, text);
            Assert.Contains("Server:          " + server, text);

            var profile = await LanProfileStore.ReadAsync(_sql.ConnectionString(db));
            Assert.Equal("5.3.0", profile[LanProfileStore.ServerVersionKey]);
            Assert.Equal(Environment.MachineName, profile[LanProfileStore.ServerMachineKey]);
            Assert.Equal(server, profile[LanProfileStore.SqlServerKey]);

            // Running setup again shows the same key (and keeps the sa password it saved).
            Assert.Equal(key, await LanServerSetup.ConfigureAsync(_instance, _sa, db, "5.3.0", null, _ => { }));
            Assert.Equal(info.SaProtected, LanServerSetup.Load().SaProtected);
        }

        // Job 5: LanConnectPage's Connect with the key, and ProgressPage's register step.
        [Fact]
        public async Task A_client_connects_with_the_key_and_registers()
        {
            var db = _sql.NewDatabase("Shared");
            var key = await LanServerSetup.ConfigureAsync(_instance, _sa, db, "5.2.0", null, _ => { });
            // As LanConnectPage builds it from what was typed.
            LanConnection Client(string typedKey, string name) => new LanConnection
            {
                Server = _sql.InstanceServer, User = "elratro_lan", Password = LanServerSetup.NormalizeKey(typedKey),
                Database = db, ClientName = name,
            };

            // The key typed in lower case and without dashes must still be accepted once
            // normalized.
            var client = Client(key.ToLowerInvariant().Replace("-", ""), "Counter-1");
            var result = await LanClientConnect.TestAsync(client, Manifest());
            Assert.True(result.Ok, result.Title + " " + result.Detail);
            Assert.False(result.Warning);
            // The client is offered the server's 5.2.0 rather than the manifest's latest 5.3.0,
            // and it learns the server machine's name.
            Assert.Equal(("5.2.0", Environment.MachineName), (client.InstallVersion.Version, client.ServerMachine));

            var wrong = await LanClientConnect.TestAsync(Client("ABCD-EFGH-JKMN-PQRS", "Counter-1"), Manifest());
            Assert.Equal((false, "The server refused the connection key"), (wrong.Ok, wrong.Title));

            await LanClientConnect.RegisterAsync(client, "5.2.0");
            var record = LicenseJson.Deserialize<LanClientRecord>((await LanProfileStore.ReadAsync(_sql.ConnectionString(db)))["Client:Counter-1"]);
            Assert.Equal((Environment.MachineName, "5.2.0"), (record.Machine, record.Version));
            // This PC may use its own name again; a name another PC registered is refused.
            Assert.True((await LanClientConnect.TestAsync(Client(key, "Counter-1"), Manifest())).Ok);
            // A record from another machine claims the name "Accounts".
            await LanProfileStore.WriteAsync(_sql.ConnectionString(db), new Dictionary<string, string>
            {
                ["Client:Accounts"] = LicenseJson.Serialize(new LanClientRecord { Machine = "OTHER-PC", Version = "5.2.0" }),
            });
            var taken = await LanClientConnect.TestAsync(Client(key, "Accounts"), Manifest());
            Assert.Equal((false, "The client name 'Accounts' is already used"), (taken.Ok, taken.Title));
        }

        // What the server tells about its version decides what the client installs.
        [Theory]
        [InlineData("no database", false, false, null, "The server has no ElraTro database yet")]
        [InlineData("ServerVersion=5.2.0", true, false, "5.2.0", "Connected to ")]
        [InlineData("ServerVersion=9.1.0", false, false, null, "The server runs ElraTro 9.1.0 - newer than this setup knows")]
        [InlineData("ServerVersion=4.0.0", false, false, null, "ElraTro 4.0.0 (the server's version) is no longer on the download server")]
        [InlineData("AppVersion=5.2.0", true, true, "5.2.0", "Connected to ")]
        [InlineData("migration=20260401000000_B", true, true, "5.2.0", "Connected to ")]
        [InlineData("nothing", true, true, "5.3.0", "Connected to ")]
        public async Task The_server_s_version_decides_the_client_s(string server, bool ok, bool warning, string version, string title)
        {
            // Where the version comes from decides the result. ServerVersion counts as exact, so
            // no warning. AppVersion or a last migration matching 5.2.0's counts as inferred, so
            // it warns. With nothing, the newest 5.3.0 is offered with a warning. A version newer
            // than the feed, or missing from it, fails. The "no database" case uses a name that is
            // never created.
            var db = server == "no database" ? "Missing_" + Guid.NewGuid().ToString("N") : _sql.NewDatabase("Ver");
            if (server.StartsWith("migration="))
                DatabaseJobsTests.MakeCompanyDatabase(_sql, db, 1, server.Substring("migration=".Length), null);
            else if (server.Contains("Version="))
                await LanProfileStore.WriteAsync(_sql.ConnectionString(db), new Dictionary<string, string> { [server.Split('=')[0]] = server.Split('=')[1] });

            // Signs in as sa, so the connection key plays no part in these cases.
            var client = new LanConnection { Server = _sql.InstanceServer, User = "sa", Password = _sql.SaPassword, Database = db, ClientName = "PC-1" };
            var result = await LanClientConnect.TestAsync(client, Manifest());

            Assert.Equal((ok, warning), (result.Ok, result.Warning));
            Assert.StartsWith(title, result.Title);
            // InstallVersion stays null in each case that fails.
            Assert.Equal(version, client.InstallVersion?.Version);
        }

        // Job 6: LanConnectPage's search.
        [Fact]
        public async Task FindAsync_lists_the_instance_with_its_version_year()
        {
            // Interfaces are added only inside the test run's own network namespace (./test.sh).
            // There, loopback is its only interface; anywhere else this test changes nothing.
            Assert.True(NetworkInterface.GetAllNetworkInterfaces().All(n => n.NetworkInterfaceType == NetworkInterfaceType.Loopback),
                "Run this test through ./test.sh (a network namespace of its own, loopback only).");
            Assert.True(_sql.BrowserAvailable, "The stand-in's SQL Server Browser is not listening.");
            // An interface with a broadcast address, and the route the global broadcast takes out of it.
            Run("ip link add elratro0 type bridge && ip addr add 10.255.0.1/24 dev elratro0 && ip link set elratro0 up" +
                " && ip route add 255.255.255.255/32 dev elratro0");
            try
            {
                var found = await LanDiscovery.FindAsync(TimeSpan.FromSeconds(1));
                var mine = Assert.Single(found, s => s.Server.Equals(Environment.MachineName + "\\" + _sql.InstanceName, StringComparison.OrdinalIgnoreCase));
                // The version found is SQL Server's release year, which is 2022 here.
                Assert.Equal("2022", mine.Version);
            }
            finally
            {
                // The bridge is removed in finally, so a failed search does not leave it behind.
                Run("ip link del elratro0");
            }
        }

        private static string Run(string command)
        {
            // The command goes inside double quotes for bash -c, so it must not contain double
            // quotes itself.
            using (var process = Process.Start(new ProcessStartInfo("bash", "-c \"" + command + "\"")
                   { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true }))
            {
                // Standard output is read to the end before WaitForExit, so a full pipe cannot
                // stall the child process.
                var output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output.Trim();
            }
        }
    }
}
