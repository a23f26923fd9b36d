using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using System.ServiceProcess;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace ElraTro.Tests.Support
{
    /// <summary>
    /// One running SQL Server stand-in (stubs/SqlServer) shared by every database test of the run.
    /// Use it like this:
    /// <code>
    /// [Collection(SqlServerCollection.Name)]
    /// public class MyTests
    /// {
    ///     readonly SqlServerStandIn _sql;
    ///     public MyTests(SqlServerStandIn sql) { _sql = sql; }
    ///
    ///     [Fact]
    ///     public void Something()
    ///     {
    ///         string db = _sql.NewDatabase("My");                       // an empty database of its own
    ///         var login = new SqlLogin(_sql.ServerName, "sa", _sql.SaPassword);   // 127.0.0.1,PORT
    ///         var named = new SqlLogin(_sql.InstanceServer, "sa", _sql.SaPassword); // localhost\SQLEXPRESS
    ///         using (var c = new SqlConnection(_sql.ConnectionString(db))) { ... }
    ///     }
    /// }
    /// </code>
    /// All tests share ONE instance (UDP 1434, the SQL Server Browser port, can be bound once per network
    /// namespace), so give each test its own database (NewDatabase) and its own login names.
    /// The instance runs on a free loopback port with a temporary data folder (DataFolder, where its databases'
    /// files and default Backup folder live) and a random sa password; it is stopped and its folder deleted at
    /// the end of the run. Inside ./test.sh (a network namespace of its own, no default route) its Browser also
    /// answers broadcasts, so LanDiscovery finds it once an interface with a broadcast address exists (the dummy
    /// module is missing here; a veth pair works: ip link add v0 type veth peer name v1; ip addr add 10.255.0.1/24
    /// brd + dev v0; ip link set v1 up; ip link set v0 up).
    /// </summary>
    public sealed class SqlServerStandIn : IDisposable
    {
        readonly Process _process;
        readonly List<string> _log = new List<string>();
        int _databases;

        public string InstanceName { get; } = "SQLEXPRESS";
        public int Port { get; }
        public string SaPassword { get; }
        public string DataFolder { get; }

        /// <summary>True when its SQL Server Browser answers on UDP 1434 (false when another process holds that port).</summary>
        public bool BrowserAvailable { get; }

        /// <summary>"127.0.0.1,PORT": reaches the instance without the Browser. Usable as SqlLogin's server.</summary>
        public string ServerName => "127.0.0.1," + Port;

        /// <summary>"localhost\SQLEXPRESS" (found through the Browser), as SqlInstance.ServerName gives it; ServerName when no Browser runs.</summary>
        public string InstanceServer => BrowserAvailable ? @"localhost\" + InstanceName : ServerName;

        public SqlServerStandIn()
        {
            string dll = new[] { "Debug", "Release" }
                .Select(c => Repo.File("stubs", "SqlServer", "bin", c, "net10.0", "SqlServerStandIn.dll"))
                .Where(File.Exists).OrderByDescending(File.GetLastWriteTimeUtc).FirstOrDefault()
                ?? throw new InvalidOperationException("Build stubs/SqlServer first (dotnet build ElraTro.slnx).");
            DataFolder = Path.Combine(Path.GetTempPath(), "sqlstandin-" + Guid.NewGuid().ToString("N"));
            SaPassword = "Sa!" + Guid.NewGuid().ToString("N").Substring(0, 16) + "9Q";
            // With no default route (./test.sh's network namespace) nothing leaves this machine, so the Browser listens
            // on every address and a test's broadcast on an interface it adds reaches it.
            bool isolated = File.Exists("/proc/net/route") && !File.ReadAllLines("/proc/net/route").Skip(1)
                .Any(l => l.Split('\t').ElementAtOrDefault(1) == "00000000");
            var start = new ProcessStartInfo("dotnet",
                $"\"{dll}\" 0 {InstanceName} \"{DataFolder}\" \"{SaPassword}\" --exit-on-stdin-close" + (isolated ? " --browser-any" : ""))
            {
                UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true
            };
            _process = Process.Start(start);
            _process.ErrorDataReceived += (_, e) => { if (e.Data != null) lock (_log) _log.Add(e.Data); };
            _process.BeginErrorReadLine();
            var ready = new ManualResetEventSlim();
            string line = null;
            var reader = new Thread(() => { line = _process.StandardOutput.ReadLine(); ready.Set(); }) { IsBackground = true };
            reader.Start();
            var m = ready.Wait(TimeSpan.FromSeconds(60)) && line != null ? Regex.Match(line, @"ready on 127\.0\.0\.1,(\d+) \((browser|no browser)") : Match.Empty;
            if (!m.Success)
            {
                Dispose();
                throw new InvalidOperationException("The SQL Server stand-in did not start: " + line + " " + string.Join(Environment.NewLine, _log));
            }
            Port = int.Parse(m.Groups[1].Value);
            BrowserAvailable = m.Groups[2].Value == "browser";
        }

        /// <summary>A connection string for sa to a database.</summary>
        public string ConnectionString(string database = "master", bool viaInstance = false) =>
            new SqlConnectionStringBuilder
            {
                DataSource = viaInstance ? InstanceServer : ServerName,
                InitialCatalog = database,
                UserID = "sa",
                Password = SaPassword,
                ConnectTimeout = 15
            }.ConnectionString;

        /// <summary>Creates an empty database with a name of its own (prefix + number) and gives the name.</summary>
        public string NewDatabase(string prefix)
        {
            string name = prefix + "_" + Interlocked.Increment(ref _databases) + "_" + Guid.NewGuid().ToString("N").Substring(0, 6);
            Execute("CREATE DATABASE [" + name + "]");
            return name;
        }

        /// <summary>The data file (a SQLite file standing in for the .mdf) of a database, as sys.master_files lists it.
        /// Deleting or garbling it makes the database inaccessible (error 945), as files lost behind SQL Server's back do.</summary>
        public string DataFile(string database) =>
            Execute("SELECT physical_name FROM sys.master_files WHERE database_id = DB_ID(N'" + database.Replace("'", "''") + "') AND type = 0") as string;

        /// <summary>Runs one statement as sa; gives the first column of the first row (null when none).</summary>
        public object Execute(string sql, string database = "master")
        {
            using (var c = new SqlConnection(ConnectionString(database)))
            using (var cmd = new SqlCommand(sql, c))
            {
                c.Open();
                return cmd.ExecuteScalar();
            }
        }

        public void Dispose()
        {
            SqlConnection.ClearAllPools();
            // A test that restarted its service (through the service control stand-in) left another process.
            try
            {
                using (var service = new ServiceController("MSSQL$" + InstanceName))
                    if (service.Status != ServiceControllerStatus.Stopped)
                    {
                        service.Stop();
                        service.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(10));
                    }
            }
            catch (InvalidOperationException) { }
            try
            {
                if (!_process.HasExited)
                {
                    _process.StandardInput.Close();
                    if (!_process.WaitForExit(5000)) _process.Kill();
                    _process.WaitForExit(5000);
                }
            }
            catch (InvalidOperationException) { }
            _process.Dispose();
            // What it registered goes with it, so that later tests detect no SQL Server.
            using (var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            {
                bool last;
                using (var names = hklm.OpenSubKey(@"SOFTWARE\Microsoft\Microsoft SQL Server\Instance Names\SQL", true))
                {
                    names?.DeleteValue(InstanceName, false);
                    last = names?.ValueCount == 0;
                }
                foreach (var key in new[] { @"SOFTWARE\Microsoft\Microsoft SQL Server" + (last ? "" : @"\MSSQL16." + InstanceName), @"SYSTEM\CurrentControlSet\Services\MSSQL$" + InstanceName, @"SYSTEM\CurrentControlSet\Services\SQLBrowser" })
                    hklm.DeleteSubKeyTree(key, false);
            }
            foreach (var record in new[] { "mssql$" + InstanceName.ToLowerInvariant(), "sqlbrowser" })
                File.Delete(Path.Combine(Environment.GetEnvironmentVariable("MONO_REGISTRY_PATH") ?? "/etc/mono/registry", "services", record));
            try { if (Directory.Exists(DataFolder)) Directory.Delete(DataFolder, true); }
            catch (IOException) { }
        }
    }

    [CollectionDefinition(Name)]
    public sealed class SqlServerCollection : ICollectionFixture<SqlServerStandIn>
    {
        public const string Name = "SqlServer";
    }
}
