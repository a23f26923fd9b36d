// A stand-in for SQL Server: its built-in functions (DB_ID, OBJECT_ID, SUSER_SID, IS_SRVROLEMEMBER, SERVERPROPERTY ...)
// and catalog views (sys.databases, sys.database_principals ...), computed from the server state and the SQLite files.
using System.Globalization;
using Microsoft.Data.Sqlite;

namespace ElraTro.Stubs.SqlServer;

static class Functions
{
    public static readonly HashSet<string> Names = new(StringComparer.OrdinalIgnoreCase)
    {
        "OBJECT_ID", "OBJECT_NAME", "DB_ID", "DB_NAME", "SUSER_ID", "SUSER_SID", "SUSER_SNAME", "SUSER_NAME", "USER_NAME", "USER_ID",
        "IS_SRVROLEMEMBER", "IS_MEMBER", "IS_ROLEMEMBER", "HAS_PERMS_BY_NAME", "HAS_DBACCESS", "SERVERPROPERTY", "DATABASEPROPERTYEX",
        "t_len", "t_getdate", "t_getutcdate", "t_newid", "t_charindex", "ORIGINAL_LOGIN", "SYSTEM_USER", "DATEADD", "DATEDIFF"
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
        F("object_name", a =>
        {
            long id = System.Convert.ToInt64(a[0] ?? 0);
            using var cmd = c.CreateCommand();
            cmd.CommandText = "SELECT name FROM sqlite_master WHERE rowid = $r AND type IN ('table','view','index','trigger')";
            cmd.Parameters.AddWithValue("$r", id - 100000000);
            return cmd.ExecuteScalar();
        });
        F("db_id", a =>
        {
            if (a.Length == 0) return (long)s.Database.Id;
            string name = S(a[0]);
            return name == null ? null : (object)(long?)st.FindDatabase(name)?.Id;
        });
        F("db_name", a => a.Length == 0 || a[0] == null ? s.Database.Name : st.FindDatabase((int)System.Convert.ToInt64(a[0]))?.Name);
        F("suser_id", a => a.Length == 0 ? s.Login.PrincipalId : (object)(long?)st.FindLogin(S(a[0]) ?? "")?.PrincipalId);
        F("suser_sid", a => a.Length == 0 ? s.Login.SidBytes : st.FindLogin(S(a[0]) ?? "")?.SidBytes);
        F("suser_sname", a => a.Length == 0 ? s.Login.Name : a[0] is byte[] sid ? st.FindLoginBySid(System.Convert.ToHexString(sid))?.Name : null);
        F("suser_name", a => a.Length == 0 ? s.Login.Name : st.Logins.FirstOrDefault(l => l.PrincipalId == System.Convert.ToInt64(a[0]))?.Name);
        F("system_user", _ => s.Login.Name);
        F("original_login", _ => s.Login.Name);
        F("user_name", a => a.Length == 0 ? st.UserFor(s.Database, s.Login)?.Name ?? "guest" : Principals(s.Database, st).FirstOrDefault(p => p.Id == System.Convert.ToInt64(a[0])).Name);
        F("user_id", a => a.Length == 0 ? (object)(long)(st.UserFor(s.Database, s.Login)?.PrincipalId ?? 2) : Principals(s.Database, st).Where(p => p.Name.Equals(S(a[0]), StringComparison.OrdinalIgnoreCase)).Select(p => (object)(long)p.Id).FirstOrDefault());
        F("is_srvrolemember", a =>
        {
            string role = S(a.ElementAtOrDefault(0));
            if (role == null || !ServerState.FixedServerRoles.Contains(role, StringComparer.OrdinalIgnoreCase) && !role.Equals("public", StringComparison.OrdinalIgnoreCase)) return null;
            var login = a.Length > 1 ? st.FindLogin(S(a[1]) ?? "") : s.Login;
            if (login == null) return null;
            return st.InServerRole(login, role) ? 1L : 0L;
        });
        F("is_member", a =>
        {
            string role = S(a.ElementAtOrDefault(0));
            if (role == null) return null;
            if (!ServerState.FixedDatabaseRoles.Contains(role, StringComparer.OrdinalIgnoreCase) && !role.Equals("public", StringComparison.OrdinalIgnoreCase)) return null;
            return st.InDatabaseRole(s.Database, s.Login, role) ? 1L : 0L;
        });
        F("is_rolemember", a =>
        {
            string role = S(a.ElementAtOrDefault(0));
            if (role == null) return null;
            return st.InDatabaseRole(s.Database, s.Login, role) ? 1L : 0L;
        });
        F("has_dbaccess", a =>
        {
            var db = st.FindDatabase(S(a[0]) ?? "");
            return db == null ? null : st.CanOpen(db, s.Login) ? 1L : 0L;
        });
        F("has_perms_by_name", a =>
        {
            string securable = S(a.ElementAtOrDefault(0)), cls = S(a.ElementAtOrDefault(1)), permission = S(a.ElementAtOrDefault(2))?.ToUpperInvariant();
            if (permission == null) return null;
            if (securable == null && cls == null)
                return (permission switch
                {
                    "CREATE ANY DATABASE" or "ALTER ANY DATABASE" => st.InServerRole(s.Login, "dbcreator"),
                    "ALTER ANY LOGIN" => st.InServerRole(s.Login, "securityadmin"),
                    "VIEW SERVER STATE" or "ALTER SETTINGS" or "SHUTDOWN" => st.InServerRole(s.Login, "serveradmin"),
                    "CONTROL SERVER" => st.IsSysAdmin(s.Login),
                    "VIEW ANY DATABASE" or "CONNECT SQL" => true,
                    _ => st.IsSysAdmin(s.Login)
                }) ? 1L : 0L;
            if (string.Equals(cls, "DATABASE", StringComparison.OrdinalIgnoreCase))
            {
                var db = st.FindDatabase(securable ?? "");
                if (db == null) return null;
                bool owner = st.InDatabaseRole(db, s.Login, "db_owner");
                return (permission switch
                {
                    "CONNECT" => st.CanOpen(db, s.Login),
                    "BACKUP DATABASE" => owner || st.InDatabaseRole(db, s.Login, "db_backupoperator"),
                    "CREATE TABLE" or "ALTER" => owner || st.InDatabaseRole(db, s.Login, "db_ddladmin"),
                    "SELECT" => owner || st.InDatabaseRole(db, s.Login, "db_datareader"),
                    "INSERT" or "UPDATE" or "DELETE" => owner || st.InDatabaseRole(db, s.Login, "db_datawriter"),
                    _ => owner
                }) ? 1L : 0L;
            }
            return st.InDatabaseRole(s.Database, s.Login, "db_owner") ? 1L : 0L;
        });
        F("serverproperty", a => ServerProperty(server, S(a.ElementAtOrDefault(0))));
        F("databasepropertyex", a =>
        {
            var db = st.FindDatabase(S(a.ElementAtOrDefault(0)) ?? "");
            if (db == null) return null;
            return S(a.ElementAtOrDefault(1))?.ToUpperInvariant() switch
            {
                "STATUS" => "ONLINE",
                "RECOVERY" => db.Recovery,
                "UPDATEABILITY" => db.ReadOnly ? "READ_ONLY" : "READ_WRITE",
                "USERACCESS" => db.SingleUser ? "SINGLE_USER" : "MULTI_USER",
                "COLLATION" => Server.Collation,
                "VERSION" => 957L,
                _ => null
            };
        });
        F("t_len", a => S(a[0])?.TrimEnd(' ').Length);
        F("t_getdate", _ => Now(DateTime.Now));
        F("t_getutcdate", _ => Now(DateTime.UtcNow));
        F("t_newid", _ => Guid.NewGuid().ToString().ToUpperInvariant());
        F("t_charindex", a =>
        {
            string find = S(a[0]), text = S(a[1]);
            if (find == null || text == null) return null;
            int from = a.Length > 2 && a[2] != null ? Math.Max(0, (int)System.Convert.ToInt64(a[2]) - 1) : 0;
            return from > text.Length ? 0L : (long)(text.IndexOf(find, from, StringComparison.OrdinalIgnoreCase) + 1);
        });
    }

    public static object ObjectId(SqliteConnection c, string name, string type)
    {
        using var cmd = c.CreateCommand();
        if (name.StartsWith("__standin", StringComparison.OrdinalIgnoreCase)) return null;
        cmd.CommandText = "SELECT rowid, type FROM sqlite_master WHERE name = $n COLLATE NOCASE AND type IN ('table','view','trigger','index')";
        cmd.Parameters.AddWithValue("$n", name);
        using var r = cmd.ExecuteReader();
        if (!r.Read()) return null;
        string kind = r.GetString(1);
        if (type != null && !(type == "U" && kind == "table" || type == "V" && kind == "view" || type == "TR" && kind == "trigger")) return null;
        if (kind == "index") return null;
        return 100000000L + r.GetInt64(0);
    }

    public static object ServerProperty(Server server, string name) => name?.ToUpperInvariant() switch
    {
        "PRODUCTVERSION" => Server.ProductVersion,
        "PRODUCTMAJORVERSION" => Server.ProductVersion.Split('.')[0],
        "PRODUCTMINORVERSION" => Server.ProductVersion.Split('.')[1],
        "PRODUCTBUILD" => Server.ProductVersion.Split('.')[2],
        "PRODUCTLEVEL" => "RTM",
        "EDITION" => "Express Edition (64-bit)",
        "ENGINEEDITION" => 4L,
        "EDITIONID" => -1592396055L,
        "INSTANCENAME" => server.InstanceName.Equals("MSSQLSERVER", StringComparison.OrdinalIgnoreCase) ? null : server.InstanceName,
        "SERVERNAME" => server.ServerName,
        "MACHINENAME" => Environment.MachineName,
        "COMPUTERNAMEPHYSICALNETBIOS" => Environment.MachineName,
        "ISINTEGRATEDSECURITYONLY" => 0L,
        "ISCLUSTERED" => 0L,
        "ISHADRENABLED" => 0L,
        "ISFULLTEXTINSTALLED" => 0L,
        "ISSINGLEUSER" => 0L,
        "COLLATION" => Server.Collation,
        "INSTANCEDEFAULTDATAPATH" => server.State.DefaultDataPath,
        "INSTANCEDEFAULTLOGPATH" => server.State.DefaultDataPath,
        "INSTANCEDEFAULTBACKUPPATH" => server.State.DefaultBackupPath,
        "PROCESSID" => (long)Environment.ProcessId,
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
        ["sys_databases"] = "name NVARCHAR(128), database_id INT, source_database_id INT, owner_sid VARBINARY(85), create_date DATETIME, compatibility_level TINYINT, collation_name NVARCHAR(128), user_access TINYINT, user_access_desc NVARCHAR(60), is_read_only BIT, state TINYINT, state_desc NVARCHAR(60), recovery_model TINYINT, recovery_model_desc NVARCHAR(60)",
        ["sys_database_principals"] = "name NVARCHAR(128), principal_id INT, type CHAR(1), type_desc NVARCHAR(60), default_schema_name NVARCHAR(128), create_date DATETIME, modify_date DATETIME, owning_principal_id INT, sid VARBINARY(85), is_fixed_role BIT, authentication_type INT, authentication_type_desc NVARCHAR(60)",
        ["sys_server_principals"] = "name NVARCHAR(128), principal_id INT, sid VARBINARY(85), type CHAR(1), type_desc NVARCHAR(60), is_disabled INT, create_date DATETIME, modify_date DATETIME, default_database_name NVARCHAR(128), is_fixed_role BIT",
        ["sys_sql_logins"] = "name NVARCHAR(128), principal_id INT, sid VARBINARY(85), type CHAR(1), type_desc NVARCHAR(60), is_disabled INT, create_date DATETIME, modify_date DATETIME, default_database_name NVARCHAR(128), is_policy_checked BIT, is_expiration_checked BIT",
        ["sys_server_role_members"] = "role_principal_id INT, member_principal_id INT",
        ["sys_database_role_members"] = "role_principal_id INT, member_principal_id INT",
        ["sys_master_files"] = "database_id INT, file_id INT, type TINYINT, type_desc NVARCHAR(60), data_space_id INT, name NVARCHAR(128), physical_name NVARCHAR(260), state TINYINT, state_desc NVARCHAR(60), size INT",
        ["sys_database_files"] = "file_id INT, type TINYINT, type_desc NVARCHAR(60), data_space_id INT, name NVARCHAR(128), physical_name NVARCHAR(260), state TINYINT, state_desc NVARCHAR(60), size INT",
        ["sys_tables"] = "name NVARCHAR(128), object_id INT, schema_id INT, type CHAR(2), type_desc NVARCHAR(60), create_date DATETIME",
        ["sys_objects"] = "name NVARCHAR(128), object_id INT, schema_id INT, type CHAR(2), type_desc NVARCHAR(60), create_date DATETIME",
        ["information_schema_tables"] = "TABLE_CATALOG NVARCHAR(128), TABLE_SCHEMA NVARCHAR(128), TABLE_NAME NVARCHAR(128), TABLE_TYPE VARCHAR(10)",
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
                        rows.Add(new object[] { d.Name, d.Id, null, Convert.FromHexString(d.OwnerSid ?? "01"), Functions.Now(d.Created), d.CompatibilityLevel, Server.Collation,
                            d.SingleUser ? 1 : 0, d.SingleUser ? "SINGLE_USER" : "MULTI_USER", d.ReadOnly ? 1 : 0, s.Server.IsOffline(d) ? 6 : 0, s.Server.IsOffline(d) ? "OFFLINE" : "ONLINE",
                            d.Recovery == "FULL" ? 1 : d.Recovery == "BULK_LOGGED" ? 2 : 3, d.Recovery });
                    break;
                case "sys_database_principals":
                    foreach (var p in Functions.Principals(db, st))
                        rows.Add(new object[] { p.Name, p.Id, p.Type, p.TypeDesc, p.Schema, Functions.Now(p.Created), Functions.Now(p.Created), p.Owner, p.Sid,
                            p.Id >= 16384 ? 1 : 0, p.Type == "S" && p.Sid != null && p.Id > 4 ? 1 : p.Type == "U" ? 3 : 0, p.Type == "S" && p.Sid != null && p.Id > 4 ? "INSTANCE" : p.Type == "U" ? "WINDOWS" : "NONE" });
                    break;
                case "sys_server_principals":
                case "sys_sql_logins":
                    foreach (var l in st.Logins.Where(l => view == "sys_server_principals" || !l.Windows))
                        rows.Add(view == "sys_sql_logins"
                            ? new object[] { l.Name, l.PrincipalId, l.SidBytes, "S", "SQL_LOGIN", l.Disabled ? 1 : 0, Functions.Now(l.Created), Functions.Now(l.Created), l.DefaultDatabase, 0, 0 }
                            : new object[] { l.Name, l.PrincipalId, l.SidBytes, l.Windows ? "U" : "S", l.Windows ? "WINDOWS_LOGIN" : "SQL_LOGIN", l.Disabled ? 1 : 0, Functions.Now(l.Created), Functions.Now(l.Created), l.DefaultDatabase, 0 });
                    if (view == "sys_server_principals")
                    {
                        int id = 2;
                        rows.Add(new object[] { "public", 2, new byte[] { 2 }, "R", "SERVER_ROLE", 0, null, null, null, 0 });
                        foreach (var r in ServerState.FixedServerRoles)
                            rows.Add(new object[] { r, ++id, new byte[] { (byte)id }, "R", "SERVER_ROLE", 0, null, null, null, 1 });
                    }
                    break;
                case "sys_server_role_members":
                    foreach (var l in st.Logins)
                        foreach (var r in l.ServerRoles)
                            rows.Add(new object[] { Array.FindIndex(ServerState.FixedServerRoles, x => x.Equals(r, StringComparison.OrdinalIgnoreCase)) + 3, l.PrincipalId });
                    break;
                case "sys_database_role_members":
                    rows.Add(new object[] { 16384, 1 });
                    foreach (var u in db.Users)
                        foreach (var r in u.Roles)
                            rows.Add(new object[] { 16384 + Array.FindIndex(ServerState.FixedDatabaseRoles, x => x.Equals(r, StringComparison.OrdinalIgnoreCase)), u.PrincipalId });
                    break;
                case "sys_master_files":
                    foreach (var d in st.Databases)
                    {
                        rows.Add(new object[] { d.Id, 1, 0, "ROWS", 1, d.LogicalData, d.DataFile, 0, "ONLINE", Pages(d.DataFile) });
                        rows.Add(new object[] { d.Id, 2, 1, "LOG", 0, d.LogicalLog, d.LogFile, 0, "ONLINE", Pages(d.LogFile) });
                    }
                    break;
                case "sys_database_files":
                    rows.Add(new object[] { 1, 0, "ROWS", 1, db.LogicalData, db.DataFile, 0, "ONLINE", Pages(db.DataFile) });
                    rows.Add(new object[] { 2, 1, "LOG", 0, db.LogicalLog, db.LogFile, 0, "ONLINE", Pages(db.LogFile) });
                    break;
                case "sys_tables":
                case "sys_objects":
                case "information_schema_tables":
                {
                    using var cmd = c.CreateCommand();
                    cmd.CommandText = "SELECT name, rowid, type FROM main.sqlite_master WHERE type IN ('table','view') AND name NOT LIKE 'sqlite_%' AND name NOT LIKE '__standin%'";
                    using var r = cmd.ExecuteReader();
                    while (r.Read())
                    {
                        bool table = r.GetString(2) == "table";
                        if (view == "sys_tables" && !table) continue;
                        rows.Add(view == "information_schema_tables"
                            ? new object[] { db.Name, "dbo", r.GetString(0), table ? "BASE TABLE" : "VIEW" }
                            : new object[] { r.GetString(0), 100000000L + r.GetInt64(1), 1, table ? "U" : "V", table ? "USER_TABLE" : "VIEW", Functions.Now(db.Created) });
                    }
                    break;
                }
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
