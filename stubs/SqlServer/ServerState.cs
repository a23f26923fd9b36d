// A stand-in for SQL Server: the server's own state (databases, logins, server roles, database users),
// kept in server.json beside the databases' SQLite files in the data folder.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace ElraTro.Stubs.SqlServer;

sealed class Login
{
    public string Name { get; set; }
    public int PrincipalId { get; set; }
    public string Sid { get; set; }          // hex
    public string Salt { get; set; }
    public string PasswordHash { get; set; }
    public bool Disabled { get; set; }
    public bool Windows { get; set; }
    public string DefaultDatabase { get; set; } = "master";
    public List<string> ServerRoles { get; set; } = new();
    public DateTime Created { get; set; } = DateTime.UtcNow;

    public bool CheckPassword(string password) =>
        !Windows && PasswordHash != null && CryptographicOperations.FixedTimeEquals(
            Convert.FromHexString(PasswordHash), Hash(Salt, password));

    public void SetPassword(string password)
    {
        Salt = Convert.ToHexString(RandomNumberGenerator.GetBytes(8));
        PasswordHash = Convert.ToHexString(Hash(Salt, password));
    }

    /// <summary>
    /// The hash is SHA-256 of salt, a colon and the password, unlike SQL Server, which keeps a
    /// salted SHA-512 hash, so password hashes from a real instance do not verify here.
    /// </summary>
    static byte[] Hash(string salt, string password) => SHA256.HashData(Encoding.UTF8.GetBytes(salt + ":" + password));
    public byte[] SidBytes => Convert.FromHexString(Sid);
}

sealed class DbUser
{
    public string Name { get; set; }
    public int PrincipalId { get; set; }
    public string Sid { get; set; }           // hex; null for a user without login
    public string Type { get; set; } = "S";   // S = SQL user, U = Windows user
    public List<string> Roles { get; set; } = new();
    public DateTime Created { get; set; } = DateTime.UtcNow;
}

sealed class Database
{
    public string Name { get; set; }
    public int Id { get; set; }
    public string DataFile { get; set; }
    public string LogFile { get; set; }
    public string LogicalData { get; set; }
    public string LogicalLog { get; set; }
    public string OwnerSid { get; set; }
    public DateTime Created { get; set; } = DateTime.UtcNow;
    public bool SingleUser { get; set; }
    public bool Offline { get; set; }
    public string Recovery { get; set; } = "SIMPLE";
    public int CompatibilityLevel { get; set; } = 160;
    public List<DbUser> Users { get; set; } = new();
    public int NextPrincipalId { get; set; } = 5;

    public bool IsSystem => Id <= 4;
}

sealed class ServerState
{
    public static readonly string[] FixedServerRoles =
        { "sysadmin", "securityadmin", "serveradmin", "setupadmin", "processadmin", "diskadmin", "dbcreator", "bulkadmin" };
    public static readonly string[] FixedDatabaseRoles =
        { "db_owner", "db_accessadmin", "db_securityadmin", "db_ddladmin", "db_backupoperator", "db_datareader", "db_datawriter", "db_denydatareader", "db_denydatawriter" };

    public List<Login> Logins { get; set; } = new();
    public List<Database> Databases { get; set; } = new();
    public int NextLoginId { get; set; } = 256;
    public int NextDatabaseId { get; set; } = 5;

    [System.Text.Json.Serialization.JsonIgnore] public string Folder { get; private set; }
    [System.Text.Json.Serialization.JsonIgnore] public string InstanceName { get; private set; }
    [System.Text.Json.Serialization.JsonIgnore] public readonly object Sync = new();

    string FilePath => Path.Combine(Folder, "server.json");

    public static ServerState Open(string folder, string instanceName, string saPassword)
    {
        Directory.CreateDirectory(folder);
        string file = Path.Combine(folder, "server.json");
        var state = File.Exists(file)
            ? JsonSerializer.Deserialize<ServerState>(File.ReadAllText(file))
            : new ServerState();
        state.Folder = folder;
        state.InstanceName = instanceName;
        var sa = state.FindLogin("sa");
        if (sa == null)
        {
            sa = new Login { Name = "sa", PrincipalId = 1, Sid = "01" };
            sa.ServerRoles.Add("sysadmin");
            state.Logins.Add(sa);
        }
        // The sa password is set from the command line on every start, unlike SQL Server, which
        // keeps the password set at setup or by ALTER LOGIN until it is changed.
        sa.SetPassword(saPassword);
        foreach (var (name, id) in new[] { ("master", 1), ("tempdb", 2), ("model", 3), ("msdb", 4) })
            if (state.FindDatabase(name) == null)
                state.Databases.Add(new Database
                {
                    Name = name, Id = id, OwnerSid = "01",
                    DataFile = Path.Combine(folder, name + ".mdf"), LogFile = Path.Combine(folder, name + "log.ldf"),
                    LogicalData = name == "master" ? "master" : name + "dev", LogicalLog = name + "log"
                });
        foreach (var db in state.Databases.Where(d => d.IsSystem && !File.Exists(d.DataFile)))
        {
            Server.CreateFile(db.DataFile);
            // The log file gets one line of text, unlike SQL Server's binary transaction log.
            File.WriteAllText(db.LogFile, $"Transaction log of the SQL Server stand-in for database '{db.Name}'.\n");
        }
        state.Save();
        return state;
    }

    public void Save()
    {
        lock (Sync)
        {
            string tmp = FilePath + ".tmp";
            // Logins, databases and users go to server.json, unlike SQL Server, which keeps them
            // in the master database.
            File.WriteAllText(tmp, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
            File.Move(tmp, FilePath, true);
        }
    }

    // Sessions run on threads of their own: lookups take the same lock as changes.
    public Login FindLogin(string name) { lock (Sync) return Logins.FirstOrDefault(l => l.Name.Equals(name, StringComparison.OrdinalIgnoreCase)); }
    public Database FindDatabase(string name) { lock (Sync) return Databases.FirstOrDefault(d => d.Name.Equals(name, StringComparison.OrdinalIgnoreCase)); }
    public Database FindDatabase(int id) { lock (Sync) return Databases.FirstOrDefault(d => d.Id == id); }

    public Login AddLogin(string name, string password, bool windows)
    {
        var login = new Login
        {
            Name = name, PrincipalId = NextLoginId++, Windows = windows,
            Sid = Convert.ToHexString(RandomNumberGenerator.GetBytes(16))
        };
        if (!windows) login.SetPassword(password);
        Logins.Add(login);
        return login;
    }

    public bool IsSysAdmin(Login login) => login.ServerRoles.Contains("sysadmin", StringComparer.OrdinalIgnoreCase);

    public bool InServerRole(Login login, string role) =>
        IsSysAdmin(login) || login.ServerRoles.Contains(role, StringComparer.OrdinalIgnoreCase) ||
        role.Equals("public", StringComparison.OrdinalIgnoreCase);

    /// <summary>The user a login is in a database: dbo for the owner and for sysadmins, else the user mapped to its SID.</summary>
    public DbUser UserFor(Database db, Login login)
    {
        lock (Sync) return UserForLocked(db, login);
    }

    DbUser UserForLocked(Database db, Login login)
    {
        if (IsSysAdmin(login) || string.Equals(db.OwnerSid, login.Sid, StringComparison.OrdinalIgnoreCase))
            return new DbUser { Name = "dbo", PrincipalId = 1, Sid = db.OwnerSid, Roles = { "db_owner" } };
        return db.Users.FirstOrDefault(u => u.Sid != null && u.Sid.Equals(login.Sid, StringComparison.OrdinalIgnoreCase));
    }

    public bool CanOpen(Database db, Login login) =>
        db.Name is "master" or "tempdb" or "msdb" || UserFor(db, login) != null;

    public bool InDatabaseRole(Database db, Login login, string role)
    {
        var user = UserFor(db, login);
        if (user == null) return role.Equals("public", StringComparison.OrdinalIgnoreCase) && db.Name is "master" or "tempdb" or "msdb";
        return role.Equals("public", StringComparison.OrdinalIgnoreCase) || user.Roles.Contains(role, StringComparer.OrdinalIgnoreCase) ||
               user.Roles.Contains("db_owner", StringComparer.OrdinalIgnoreCase) && !role.StartsWith("db_deny", StringComparison.OrdinalIgnoreCase);
    }

    public string DefaultDataPath => Folder + Path.DirectorySeparatorChar;
    public string DefaultBackupPath => Path.Combine(Folder, "Backup") + Path.DirectorySeparatorChar;
}
