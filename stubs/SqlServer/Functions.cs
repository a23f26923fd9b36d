// A stand-in for SQL Server: the built-in functions the project calls (DB_ID, OBJECT_ID, SUSER_ID, SUSER_SID,
// IS_SRVROLEMEMBER, IS_ROLEMEMBER, HAS_PERMS_BY_NAME, SERVERPROPERTY) and catalog views it reads (sys.databases,
// sys.database_principals, sys.master_files), computed from the server state and the SQLite files.
using System.Globalization;
using Microsoft.Data.Sqlite;

namespace ElraTro.Stubs.SqlServer;

static class Functions
{
    public static readonly HashSet<string> Names = new(StringComparer.OrdinalIgnoreCase)
    {
        "OBJECT_ID", "DB_ID", "SUSER_ID", "SUSER_SID", "IS_SRVROLEMEMBER", "IS_ROLEMEMBER", "HAS_PERMS_BY_NAME", "SERVERPROPERTY", "t_getutcdate"
    };

    static string S(object o) => o == null || o is DBNull ? null : System.Convert.ToString(o, CultureInfo.InvariantCulture);

    public static string Now(DateTime t) => t.ToString("yyyy-MM-dd HH:mm:ss.fffffff", CultureInfo.InvariantCulture);

    public static void Register(SqliteConnection c, Session s)
    {
        var server = s.Server;
        var st = server.State;
        void F(string name, Func<object[], object> f) => c.CreateFunction<object>(name.ToLowerInvariant(), f, isDeterministic: false);

        F("object_id", a =>
        {
            string name = S(a.ElementAtOrDefault(0));
            if (name == null) return null;
            var parts = name.Split('.').Select(p => p.Trim('[', ']', '"')).ToArray();
            string obj = parts[^1];
            if (parts.Length >= 3 && !parts[^3].Equals(s.Database.Name, StringComparison.OrdinalIgnoreCase)) return null;
            if (parts.Length >= 2 && !parts[^2].Equals("dbo", StringComparison.OrdinalIgnoreCase)) return null;
            string type = S(a.ElementAtOrDefault(1))?.Trim().ToUpperInvariant();
            return ObjectId(c, obj, type);
        });
        F("db_id", a =>
        {
            if (a.Length == 0) return (long)s.Database.Id;
            string name = S(a[0]);
            return name == null ? null : (object)(long?)st.FindDatabase(name)?.Id;
        });
        F("suser_id", a => a.Length == 0 ? s.Login.PrincipalId : (object)(long?)st.FindLogin(S(a[0]) ?? "")?.PrincipalId);
        F("suser_sid", a => a.Length == 0 ? s.Login.SidBytes : st.FindLogin(S(a[0]) ?? "")?.SidBytes);
        F("is_srvrolemember", a =>
        {
            string role = S(a.ElementAtOrDefault(0));
            if (role == null || !ServerState.FixedServerRoles.Contains(role, StringComparer.OrdinalIgnoreCase) && !role.Equals("public", StringComparison.OrdinalIgnoreCase)) return null;
            var login = a.Length > 1 ? st.FindLogin(S(a[1]) ?? "") : s.Login;
            if (login == null) return null;
            return st.InServerRole(login, role) ? 1L : 0L;
        });
        F("is_rolemember", a =>
        {
            string role = S(a.ElementAtOrDefault(0));
            if (role == null) return null;
            // The optional second argument, the database principal, is ignored: the role is
            // checked for the session's login, unlike SQL Server, which checks the named
            // principal.
            return st.InDatabaseRole(s.Database, s.Login, role) ? 1L : 0L;
        });
        F("has_perms_by_name", a =>
        {
            // The server-level form SqlProbe asks: HAS_PERMS_BY_NAME(NULL, NULL, permission).
            string permission = S(a.ElementAtOrDefault(2))?.ToUpperInvariant();
            // Any call other than the server-level form with both securable arguments null gives
            // null, while SQL Server also answers for databases, objects and other securables.
            if (permission == null || a[0] != null || a[1] != null) return null;
            return (permission == "CREATE ANY DATABASE" ? st.InServerRole(s.Login, "dbcreator") : st.IsSysAdmin(s.Login)) ? 1L : 0L;
        });
        F("serverproperty", a => ServerProperty(server, S(a.ElementAtOrDefault(0))));
        F("t_getutcdate", _ => Now(DateTime.UtcNow));
    }

    public static object ObjectId(SqliteConnection c, string name, string type)
    {
        using var cmd = c.CreateCommand();
        cmd.CommandText = "SELECT rowid, type FROM sqlite_master WHERE name = $n COLLATE NOCASE AND type IN ('table','view','trigger','index')";
        cmd.Parameters.AddWithValue("$n", name);
        using var r = cmd.ExecuteReader();
        if (!r.Read()) return null;
        string kind = r.GetString(1);
        // Only U, V and TR are recognised as type arguments, so another type such as P gives null
        // here, while SQL Server looks up that kind of object. The ids are 100000000 plus the
        // SQLite rowid, unrelated to SQL Server's object ids.
        if (type != null && !(type == "U" && kind == "table" || type == "V" && kind == "view" || type == "TR" && kind == "trigger")) return null;
        if (kind == "index") return null;
        return 100000000L + r.GetInt64(0);
    }

    /// <summary>
    /// Only three property names are answered. Every other name, including ones SQL Server supports
    /// such as Edition or ServerName, gives null.
    /// </summary>
    public static object ServerProperty(Server server, string name) => name?.ToUpperInvariant() switch
    {
        "PRODUCTVERSION" => Server.ProductVersion,
        "INSTANCEDEFAULTDATAPATH" => server.State.DefaultDataPath,
        "INSTANCEDEFAULTBACKUPPATH" => server.State.DefaultBackupPath,
        _ => null
    };

    public record struct Principal(string Name, long Id, string Type, string TypeDesc, byte[] Sid, string Schema, DateTime Created, long? Owner);

    public static List<Principal> Principals(Database db, ServerState st)
    {
        lock (st.Sync) return PrincipalsLocked(db);
    }

    static List<Principal> PrincipalsLocked(Database db)
    {
        var list = new List<Principal>
        {
            new("public", 0, "R", "DATABASE_ROLE", null, null, db.Created, 1),
            new("dbo", 1, "S", "SQL_USER", Convert.FromHexString(db.OwnerSid ?? "01"), "dbo", db.Created, null),
            new("guest", 2, "S", "SQL_USER", new byte[] { 0 }, "guest", db.Created, null),
            new("INFORMATION_SCHEMA", 3, "S", "SQL_USER", null, null, db.Created, null),
            new("sys", 4, "S", "SQL_USER", null, null, db.Created, null),
        };
        foreach (var u in db.Users)
            list.Add(new(u.Name, u.PrincipalId, u.Type, u.Type == "U" ? "WINDOWS_USER" : "SQL_USER", u.Sid == null ? null : Convert.FromHexString(u.Sid), "dbo", u.Created, null));
        int rid = 16384;
        foreach (var r in ServerState.FixedDatabaseRoles)
            list.Add(new(r, rid++, "R", "DATABASE_ROLE", null, null, db.Created, 1));
        return list;
    }
}

/// <summary>The catalog views, filled into temporary tables of the session's SQLite connection just before a statement reads them.</summary>
static class SysViews
{
    static readonly Dictionary<string, string> Shapes = new()
    {
        ["sys_databases"] = "name NVARCHAR(128), database_id INT, owner_sid VARBINARY(85), create_date DATETIME, compatibility_level TINYINT, collation_name NVARCHAR(128), user_access TINYINT, user_access_desc NVARCHAR(60), state TINYINT, state_desc NVARCHAR(60), recovery_model TINYINT, recovery_model_desc NVARCHAR(60)",
        ["sys_database_principals"] = "name NVARCHAR(128), principal_id INT, type CHAR(1), type_desc NVARCHAR(60), default_schema_name NVARCHAR(128), create_date DATETIME, modify_date DATETIME, owning_principal_id INT, sid VARBINARY(85), is_fixed_role BIT, authentication_type INT, authentication_type_desc NVARCHAR(60)",
        ["sys_master_files"] = "database_id INT, file_id INT, type TINYINT, type_desc NVARCHAR(60), data_space_id INT, name NVARCHAR(128), physical_name NVARCHAR(260), state TINYINT, state_desc NVARCHAR(60), size INT",
    };

    public static bool Known(string view) => Shapes.ContainsKey(view);

    public static void Fill(Session s, string view)
    {
        var c = s.Connection;
        var st = s.Server.State;
        var db = s.Database;
        var rows = new List<object[]>();
        lock (st.Sync)
        {
            switch (view)
            {
                case "sys_databases":
                    // VIEW ANY DATABASE belongs to public: every login sees every database.
                    foreach (var d in st.Databases)
                        rows.Add(new object[] { d.Name, d.Id, Convert.FromHexString(d.OwnerSid ?? "01"), Functions.Now(d.Created), d.CompatibilityLevel, Server.Collation,
                            d.SingleUser ? 1 : 0, d.SingleUser ? "SINGLE_USER" : "MULTI_USER", s.Server.IsOffline(d) ? 6 : 0, s.Server.IsOffline(d) ? "OFFLINE" : "ONLINE",
                            d.Recovery == "FULL" ? 1 : d.Recovery == "BULK_LOGGED" ? 2 : 3, d.Recovery });
                    break;
                case "sys_database_principals":
                    // modify_date repeats create_date, whereas SQL Server records the principal's
                    // last change.
                    foreach (var p in Functions.Principals(db, st))
                        rows.Add(new object[] { p.Name, p.Id, p.Type, p.TypeDesc, p.Schema, Functions.Now(p.Created), Functions.Now(p.Created), p.Owner, p.Sid,
                            p.Id >= 16384 ? 1 : 0, p.Type == "S" && p.Sid != null && p.Id > 4 ? 1 : p.Type == "U" ? 3 : 0, p.Type == "S" && p.Sid != null && p.Id > 4 ? "INSTANCE" : p.Type == "U" ? "WINDOWS" : "NONE" });
                    break;
                case "sys_master_files":
                    foreach (var d in st.Databases)
                    {
                        rows.Add(new object[] { d.Id, 1, 0, "ROWS", 1, d.LogicalData, d.DataFile, 0, "ONLINE", Pages(d.DataFile) });
                        rows.Add(new object[] { d.Id, 2, 1, "LOG", 0, d.LogicalLog, d.LogFile, 0, "ONLINE", Pages(d.LogFile) });
                    }
                    break;
            }
        }
        using (var create = c.CreateCommand())
        {
            create.CommandText = $"CREATE TEMP TABLE IF NOT EXISTS {view} ({Shapes[view]}); DELETE FROM temp.{view};";
            create.ExecuteNonQuery();
        }
        int n = Shapes[view].Split(',').Length;
        using var insert = c.CreateCommand();
        insert.CommandText = $"INSERT INTO temp.{view} VALUES ({string.Join(",", Enumerable.Range(0, n).Select(i => "$p" + i))})";
        for (int i = 0; i < n; i++) insert.Parameters.Add(new SqliteParameter("$p" + i, null));
        foreach (var row in rows)
        {
            for (int i = 0; i < n; i++) insert.Parameters[i].Value = row[i] ?? DBNull.Value;
            insert.ExecuteNonQuery();
        }
    }

    static int Pages(string file) => File.Exists(file) ? (int)Math.Max(1, new FileInfo(file).Length / 8192) : 0;
}
