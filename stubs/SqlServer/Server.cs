// A stand-in for SQL Server: the TCP listener, its sessions and the databases' SQLite files.
using System.Net;
using System.Net.Sockets;
using Microsoft.Data.Sqlite;

namespace ElraTro.Stubs.SqlServer;

sealed class Server
{
    public const string ProductVersion = "16.0.1000.6";
    public const string Collation = "SQL_Latin1_General_CP1_CI_AS";

    public ServerState State { get; }
    public string InstanceName { get; }
    public string ServerName => InstanceName.Equals("MSSQLSERVER", StringComparison.OrdinalIgnoreCase)
        ? Environment.MachineName : Environment.MachineName + "\\" + InstanceName;
    public int Port { get; private set; }
    public bool Verbose { get; set; }

    readonly List<Session> _sessions = new();
    int _nextSpid = 51;
    long _nextTransaction = 1;

    public Server(ServerState state, string instanceName)
    {
        State = state; InstanceName = instanceName;
    }

    public long NextTransactionId() => Interlocked.Increment(ref _nextTransaction);

    public void Log(string line)
    {
        if (Verbose) Console.Error.WriteLine(line);
    }

    public async Task RunAsync(int port, CancellationToken ct)
    {
        // Only the loopback address is listened on, unlike SQL Server, which accepts TCP/IP
        // connections on the machine's addresses.
        var listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        Port = ((IPEndPoint)listener.LocalEndpoint).Port;
        ct.Register(listener.Stop);
        Ready?.Invoke();
        while (!ct.IsCancellationRequested)
        {
            TcpClient client;
            try { client = await listener.AcceptTcpClientAsync(ct); }
            catch (Exception) when (ct.IsCancellationRequested) { break; }
            client.NoDelay = true;
            var session = new Session(this, client, Interlocked.Increment(ref _nextSpid));
            lock (_sessions) _sessions.Add(session);
            _ = Task.Run(async () =>
            {
                try { await session.RunAsync(ct); }
                finally
                {
                    lock (_sessions) _sessions.Remove(session);
                    session.Dispose();
                }
            });
        }
    }

    public event Action Ready;

    public List<Session> SessionsIn(Database db, Session except)
    {
        lock (_sessions) return _sessions.Where(s => s != except && s.Database == db).ToList();
    }

    /// <summary>Whether no other session uses the database; sessions whose client just closed are given a moment to go.</summary>
    public bool FreeOf(Database db, Session except)
    {
        for (int i = 0; i < 40; i++)
        {
            if (SessionsIn(db, except).Count == 0) return true;
            Thread.Sleep(50);
        }
        return false;
    }

    /// <summary>Ends a session at once (ALTER DATABASE ... WITH ROLLBACK IMMEDIATE): it no longer counts as using its database.</summary>
    public void Kill(Session s)
    {
        lock (_sessions) _sessions.Remove(s);
        s.Kill();
    }

    public bool IsOffline(Database db) => db.Offline;

    public void CheckCanOpen(Session s, Database db)
    {
        if (IsOffline(db)) throw new SqlError(942, 14, $"Database '{db.Name}' cannot be opened because it is offline.");
        if (!State.CanOpen(db, s.Login))
            throw new SqlError(916, 14, $"The server principal \"{s.Login.Name}\" is not able to access the database \"{db.Name}\" under the current security context.");
        if (db.SingleUser && SessionsIn(db, s).Count > 0)
            throw new SqlError(924, 14, $"Database '{db.Name}' is already open and can only have one user at a time.");
    }

    /// <summary>Opens a database's data file (a SQLite file). A missing or damaged file fails as SQL Server fails on inaccessible files.</summary>
    public SqliteConnection OpenFile(Database db)
    {
        // A data file is a SQLite database, not SQL Server's MDF format, so a data file from a
        // real instance cannot be opened here and fails as inaccessible.
        var c = new SqliteConnection(new SqliteConnectionStringBuilder
        {
            DataSource = db.DataFile,
            Mode = SqliteOpenMode.ReadWrite,
            Pooling = false,
            DefaultTimeout = 30
        }.ToString());
        try
        {
            c.Open();
            using var cmd = c.CreateCommand();
            cmd.CommandText = "PRAGMA busy_timeout = 30000; SELECT count(*) FROM sqlite_master;";
            cmd.ExecuteScalar();
            return c;
        }
        catch (SqliteException)
        {
            c.Dispose();
            throw Inaccessible(db);
        }
    }

    public static SqlError Inaccessible(Database db) =>
        new(945, 14, $"Database '{db.Name}' cannot be opened due to inaccessible files or insufficient memory or disk space.  See the SQL Server errorlog for details.");

    /// <summary>Creates an empty data file (a new SQLite file) for a new database.</summary>
    public static void CreateFile(string path)
    {
        // A new database starts as an empty file, unlike SQL Server, which builds each new
        // database from a copy of model.
        using var conn = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = path, Pooling = false }.ToString());
        conn.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "PRAGMA user_version = 1;";
        cmd.ExecuteNonQuery();
    }
}
