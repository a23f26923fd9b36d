// A stand-in for SQL Server: shapes of security statements - CREATE / ALTER LOGIN, ALTER SERVER ROLE,
// CREATE / ALTER USER, ALTER ROLE - applied to the server state.
using System.Text.RegularExpressions;

namespace ElraTro.Stubs.SqlServer;

static partial class Engine
{
    static void SecurityShapes()
    {
        Add("CREATE LOGIN ... FROM WINDOWS", @"CREATE LOGIN (?<login>{N}) FROM WINDOWS(?: WITH .+)?", c =>
        {
            RequireServerRole(c, "securityadmin");
            string name = c.Name("login");
            if (!name.Contains('\\'))
                throw new SqlError(15407, 16, $"'{name}' is not a valid Windows NT name. Give the complete name: <domain\\username>.");
            lock (c.State.Sync)
            {
                if (c.State.FindLogin(name) != null) throw new SqlError(15025, 16, $"The server principal '{name}' already exists.");
                c.State.AddLogin(name, null, windows: true);
                c.State.Save();
            }
            c.Done();
        });

        Add("CREATE LOGIN ... WITH PASSWORD", @"CREATE LOGIN (?<login>{N}) WITH PASSWORD = (?<pw>{V})(?<opts>(?: , .+)?)", c =>
        {
            RequireServerRole(c, "securityadmin");
            string name = c.Name("login");
            // CHECK_POLICY and CHECK_EXPIRATION are parsed but ignored, so any password is stored;
            // SQL Server enforces the Windows password policy when CHECK_POLICY is ON, its
            // default. Other options SQL Server accepts, such as SID or DEFAULT_LANGUAGE, are a
            // syntax error here.
            var options = LoginOptions(c, c.M.Groups["opts"].Value);
            string password = c.Value(c.M.Groups["pw"]) ?? "";
            lock (c.State.Sync)
            {
                if (c.State.FindLogin(name) != null) throw new SqlError(15025, 16, $"The server principal '{name}' already exists.");
                var login = c.State.AddLogin(name, password, windows: false);
                if (options.TryGetValue("DEFAULT_DATABASE", out var db)) login.DefaultDatabase = DefaultDatabase(c, db);
                c.State.Save();
            }
            c.Done();
        });

        Add("ALTER LOGIN ... WITH", @"ALTER LOGIN (?<login>{N}) WITH (?<opts>.+)", c =>
        {
            // securityadmin is required even for a login changing its own password, which SQL
            // Server permits with OLD_PASSWORD; that clause is not accepted here.
            RequireServerRole(c, "securityadmin");
            string name = c.Name("login");
            var login = c.State.FindLogin(name)
                ?? throw new SqlError(15151, 16, $"Cannot alter the login '{name}', because it does not exist or you do not have permission.");
            // SqlAccess sets a SQL login's password (with its CHECK_ options) or its default database.
            var m = Regex.Match(c.M.Groups["opts"].Value, $@"^PASSWORD = (?<pw>{V})(?<rest>(?: , .+)?)$", RegexOptions.IgnoreCase);
            var options = LoginOptions(c, m.Success ? m.Groups["rest"].Value : " , " + c.M.Groups["opts"].Value);
            lock (c.State.Sync)
            {
                if (m.Success) login.SetPassword(c.Value(m.Groups["pw"]) ?? "");
                if (options.TryGetValue("DEFAULT_DATABASE", out var db)) login.DefaultDatabase = DefaultDatabase(c, db);
                c.State.Save();
            }
            c.Done();
        });

        Add("ALTER LOGIN ENABLE / DISABLE", @"ALTER LOGIN (?<login>{N}) (?<what>ENABLE|DISABLE)", c =>
        {
            RequireServerRole(c, "securityadmin");
            var login = c.State.FindLogin(c.Name("login"))
                ?? throw new SqlError(15151, 16, $"Cannot alter the login '{c.Name("login")}', because it does not exist or you do not have permission.");
            lock (c.State.Sync)
            {
                login.Disabled = c.M.Groups["what"].Value.Equals("DISABLE", StringComparison.OrdinalIgnoreCase);
                c.State.Save();
            }
            c.Done();
        });

        Add("ALTER SERVER ROLE ... ADD / DROP MEMBER", @"ALTER SERVER ROLE (?<role>{N}) (?<op>ADD|DROP) MEMBER (?<login>{N})", c =>
        {
            string role = c.Name("role");
            // Only the fixed server roles are known here, so a user-defined server role, which SQL
            // Server supports, is reported as missing.
            if (!ServerState.FixedServerRoles.Contains(role, StringComparer.OrdinalIgnoreCase))
                throw new SqlError(15151, 16, $"Cannot alter the server role '{role}', because it does not exist or you do not have permission.");
            // Adding to sysadmin takes a sysadmin; the other roles take membership of that role or securityadmin.
            if (!c.State.IsSysAdmin(c.S.Login) && (role.Equals("sysadmin", StringComparison.OrdinalIgnoreCase) ||
                !c.State.InServerRole(c.S.Login, "securityadmin") && !c.State.InServerRole(c.S.Login, role)))
                throw new SqlError(15151, 16, $"Cannot alter the server role '{role}', because it does not exist or you do not have permission.");
            var login = c.State.FindLogin(c.Name("login"))
                ?? throw new SqlError(15151, 16, $"Cannot add the principal '{c.Name("login")}', because it does not exist or you do not have permission.");
            lock (c.State.Sync)
            {
                login.ServerRoles.RemoveAll(r => r.Equals(role, StringComparison.OrdinalIgnoreCase));
                if (c.M.Groups["op"].Value.Equals("ADD", StringComparison.OrdinalIgnoreCase)) login.ServerRoles.Add(role.ToLowerInvariant());
                c.State.Save();
            }
            c.Done();
        });

        Add("CREATE USER", @"CREATE USER (?<user>{N})(?: (?:FOR|FROM) LOGIN (?<login>{N}))?", c =>
        {
            RequireDatabaseRole(c, "db_accessadmin");
            var db = c.S.Database;
            string name = c.Name("user");
            lock (c.State.Sync)
            {
                if (Functions.Principals(db, c.State).Any(p => p.Name.Equals(name, StringComparison.OrdinalIgnoreCase)))
                    throw new SqlError(15023, 16, $"User, group, or role '{name}' already exists in the current database.");
                string loginName = c.Has("login") ? c.Name("login") : name;
                var login = c.State.FindLogin(loginName)
                    ?? throw new SqlError(15007, 16, $"'{loginName}' is not a valid login or you do not have permission.");
                if (MappedUser(c, db, login) != null)
                    throw new SqlError(15063, 16, "The login already has an account under a different user name.");
                db.Users.Add(new DbUser { Name = name, PrincipalId = db.NextPrincipalId++, Sid = login.Sid, Type = login.Windows ? "U" : "S" });
                c.State.Save();
            }
            c.Done();
        });

        Add("ALTER USER ... WITH", @"ALTER USER (?<user>{N}) WITH LOGIN = (?<login>{N})", c =>
        {
            RequireDatabaseRole(c, "db_accessadmin");
            var db = c.S.Database;
            string name = c.Name("user");
            var user = db.Users.FirstOrDefault(u => u.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
                ?? throw new SqlError(15151, 16, $"Cannot alter the user '{name}', because it does not exist or you do not have permission.");
            string loginName = c.Name("login");
            var login = c.State.FindLogin(loginName)
                ?? throw new SqlError(15007, 16, $"'{loginName}' is not a valid login or you do not have permission.");
            lock (c.State.Sync)
            {
                var other = MappedUser(c, db, login);
                if (other != null && other != user)
                    throw new SqlError(15063, 16, "The login already has an account under a different user name.");
                user.Sid = login.Sid;
                user.Type = login.Windows ? "U" : "S";
                c.State.Save();
            }
            c.Done();
        });

        Add("ALTER ROLE ... ADD / DROP MEMBER", @"ALTER ROLE (?<role>{N}) (?<op>ADD|DROP) MEMBER (?<user>{N})", c =>
        {
            RequireDatabaseRole(c, "db_securityadmin");
            var db = c.S.Database;
            string role = c.Name("role"), name = c.Name("user");
            // Only fixed database roles are known here; a user-defined database role, which SQL
            // Server supports, is reported as missing.
            if (!ServerState.FixedDatabaseRoles.Contains(role, StringComparer.OrdinalIgnoreCase))
                throw new SqlError(15151, 16, $"Cannot alter the role '{role}', because it does not exist or you do not have permission.");
            if (name.Equals("dbo", StringComparison.OrdinalIgnoreCase))
                throw new SqlError(15405, 16, "Cannot use the special principal 'dbo'.");
            var user = db.Users.FirstOrDefault(u => u.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
                ?? throw new SqlError(15151, 16, $"Cannot add the principal '{name}', because it does not exist or you do not have permission.");
            lock (c.State.Sync)
            {
                user.Roles.RemoveAll(r => r.Equals(role, StringComparison.OrdinalIgnoreCase));
                if (c.M.Groups["op"].Value.Equals("ADD", StringComparison.OrdinalIgnoreCase)) user.Roles.Add(role.ToLowerInvariant());
                c.State.Save();
            }
            c.Done();
        });
    }

    static DbUser MappedUser(Ctx c, Database db, Login login) =>
        string.Equals(db.OwnerSid, login.Sid, StringComparison.OrdinalIgnoreCase)
            ? new DbUser { Name = "dbo" }
            : db.Users.FirstOrDefault(u => u.Sid != null && u.Sid.Equals(login.Sid, StringComparison.OrdinalIgnoreCase));

    static string DefaultDatabase(Ctx c, string name) =>
        c.State.FindDatabase(name)?.Name ?? throw new SqlError(15010, 16, $"The database '{name}' does not exist. Supply a valid database name. To see available databases, use sys.databases.");

    static Dictionary<string, string> LoginOptions(Ctx c, string text) =>
        Options(c, text, "CHECK_POLICY", "CHECK_EXPIRATION", "DEFAULT_DATABASE");

    /// <summary>", NAME = value, NAME = value ..." into a dictionary; an option of another name is a syntax error.</summary>
    static Dictionary<string, string> Options(Ctx c, string text, params string[] allowed)
    {
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        text = text.Trim();
        if (text.StartsWith(",")) text = text[1..].Trim();
        if (text.Length == 0) return result;
        int end = 0;
        foreach (Match m in Regex.Matches(text, $@"\G\s*(?<k>\w+) = (?<v>{V}|{N})\s*(?:,|$)", RegexOptions.IgnoreCase))
        {
            string key = m.Groups["k"].Value;
            if (!allowed.Contains(key, StringComparer.OrdinalIgnoreCase)) throw SqlError.Syntax(key);
            string v = m.Groups["v"].Value;
            result[key] = v.StartsWith("[") || v.StartsWith("\"") ? Unquote(v) : v.StartsWith("@") || v.StartsWith("'") || v.StartsWith("N'", StringComparison.OrdinalIgnoreCase) ? c.Value(v) : v;
            end = m.Index + m.Length;
        }
        if (text[end..].Trim().Length > 0) throw SqlError.Syntax(text[end..].Trim().Split(' ')[0]);
        return result;
    }

    static void RequireServerRole(Ctx c, string role)
    {
        // Only membership of the named role grants the right here; SQL Server also honours a
        // permission granted directly, such as ALTER ANY LOGIN.
        if (!c.State.InServerRole(c.S.Login, role))
            throw new SqlError(15247, 16, "User does not have permission to perform this action.");
    }

    static void RequireDatabaseRole(Ctx c, string role)
    {
        if (!c.State.IsSysAdmin(c.S.Login) && !c.State.InDatabaseRole(c.S.Database, c.S.Login, "db_owner") && !c.State.InDatabaseRole(c.S.Database, c.S.Login, role))
            throw new SqlError(15247, 16, "User does not have permission to perform this action.");
    }
}
