// A stand-in for SQL Server: shapes of session statements (USE, SET, transactions, PRINT) and of plain table
// statements (SELECT, INSERT, UPDATE, DELETE, CREATE / DROP TABLE, CREATE INDEX), the latter translated to SQLite.
namespace ElraTro.Stubs.SqlServer;

static partial class Engine
{
    static readonly string[] SessionOptions =
    {
        "ANSI_NULLS", "ANSI_PADDING", "ANSI_WARNINGS", "ARITHABORT", "CONCAT_NULL_YIELDS_NULL", "QUOTED_IDENTIFIER",
        "NUMERIC_ROUNDABORT", "ANSI_NULL_DFLT_ON", "ANSI_DEFAULTS", "CURSOR_CLOSE_ON_COMMIT"
    };

    static void TableShapes()
    {
        Add("USE db", @"USE (?<db>{N})", c =>
        {
            var db = c.State.FindDatabase(c.Name("db"))
                ?? throw new SqlError(911, 16, $"Database '{c.Name("db")}' does not exist. Make sure that the name is entered correctly.");
            c.S.Use(db, c.R);
            c.Done();
        });

        Add("SET XACT_ABORT", @"SET XACT_ABORT (?<v>ON|OFF)", c => { c.S.XactAbort = c.M.Groups["v"].Value.Equals("ON", StringComparison.OrdinalIgnoreCase); c.Done(); });
        Add("SET NOCOUNT", @"SET NOCOUNT (?<v>ON|OFF)", c => { c.S.NoCount = c.M.Groups["v"].Value.Equals("ON", StringComparison.OrdinalIgnoreCase); c.Done(); });
        // Options this server always behaves as set by SqlClient's defaults; accepted as SQL Server accepts them.
        Add("SET session option", $@"SET (?:{string.Join("|", SessionOptions)})(?: , (?:{string.Join("|", SessionOptions)}))* (?:ON|OFF)", c => c.Done());
        Add("SET TRANSACTION ISOLATION LEVEL", @"SET TRANSACTION ISOLATION LEVEL (?:READ UNCOMMITTED|READ COMMITTED|REPEATABLE READ|SNAPSHOT|SERIALIZABLE)", c => c.Done());
        Add("SET value option", @"SET (?:LOCK_TIMEOUT|TEXTSIZE) -?\d+", c => c.Done());
        Add("SET DATEFORMAT / LANGUAGE / DEADLOCK_PRIORITY", @"SET (?:DATEFORMAT (?:mdy|dmy|ymd|ydm|myd|dym)|LANGUAGE (?:us_english|\[us_english\]|N?'us_english')|DEADLOCK_PRIORITY (?:LOW|NORMAL|HIGH|-?\d+))", c => c.Done());

        Add("BEGIN TRANSACTION", $@"BEGIN (?:TRAN|TRANSACTION)(?: {N})?", c => { c.S.BeginTransaction(c.R); c.Done(); });
        Add("COMMIT", $@"COMMIT(?: (?:TRAN|TRANSACTION|WORK))?(?: {N})?", c => { c.S.EndTransaction(true, c.R); c.Done(); });
        Add("ROLLBACK", $@"ROLLBACK(?: (?:TRAN|TRANSACTION|WORK))?(?: {N})?", c => { c.S.EndTransaction(false, c.R); c.Done(); });

        Add("PRINT", @"PRINT .+", c =>
        {
            var value = Query(c.S, new List<Token> { new() { Kind = Tok.Word, Text = "SELECT", Value = "SELECT" } }.Concat(c.Tokens.Skip(1)).ToList());
            c.Info(Convert.ToString(value.Rows.FirstOrDefault()?[0], System.Globalization.CultureInfo.InvariantCulture) ?? "");
            c.S.RowCount = 0;
            c.Done();
        });

        Add("SELECT", @"(?:SELECT|WITH) .+", c =>
        {
            CheckTables(c, "SELECT", "db_datareader");
            var rs = Query(c.S, c.Tokens);
            c.R.Statement(new[] { rs }, rs.Rows.Count, 0xC1);
        });
        Add("INSERT", @"INSERT (?:INTO )?{QN} .+", c => { CheckTables(c, "INSERT", "db_datawriter"); c.Done(Execute(c.S, c.Tokens), 0xC3); });
        Add("UPDATE", @"UPDATE {QN} SET .+", c => { CheckTables(c, "UPDATE", "db_datawriter"); c.Done(Execute(c.S, c.Tokens), 0xC5); });
        Add("DELETE", @"DELETE (?:FROM )?{QN}(?: WHERE .+)?", c =>
        {
            CheckTables(c, "DELETE", "db_datawriter");
            var tokens = c.Tokens.Count > 1 && c.Tokens[1].Is("FROM") ? c.Tokens : c.Tokens.Take(1).Append(new Token { Kind = Tok.Word, Text = "FROM", Value = "FROM" }).Concat(c.Tokens.Skip(1)).ToList();
            c.Done(Execute(c.S, tokens), 0xC4);
        });
        Add("TRUNCATE TABLE", @"TRUNCATE TABLE (?<t>{QN})", c =>
        {
            CheckDdl(c, "ALTER");
            var tokens = new List<Token> { new() { Kind = Tok.Word, Text = "DELETE", Value = "DELETE" }, new() { Kind = Tok.Word, Text = "FROM", Value = "FROM" } };
            tokens.AddRange(c.Tokens.Skip(2));
            Execute(c.S, tokens);
            c.Done();
        });
        Add("CREATE TABLE", @"CREATE TABLE {QN} \( .+ \)(?: ON (?:\[PRIMARY\]|PRIMARY))?", c =>
        {
            CheckDdl(c, "CREATE TABLE");
            var tokens = c.Tokens;
            int on = tokens.FindLastIndex(t => t.Is("ON"));
            if (on > 0 && tokens[on - 1].IsSym(")") && on >= tokens.Count - 2) tokens = tokens.Take(on).ToList();
            Execute(c.S, tokens, createTable: true);
            c.S.RowCount = 0;
            c.Done();
        });
        Add("DROP TABLE", @"DROP TABLE(?: IF EXISTS)? {QN}(?: , {QN})*", c =>
        {
            CheckDdl(c, "ALTER");
            var names = new List<List<Token>>();
            int i = c.Tokens[2].Is("IF") ? 4 : 2;
            var current = new List<Token>();
            for (; i < c.Tokens.Count; i++)
            {
                if (c.Tokens[i].IsSym(",")) { names.Add(current); current = new List<Token>(); }
                else current.Add(c.Tokens[i]);
            }
            names.Add(current);
            bool ifExists = c.Tokens[2].Is("IF");
            foreach (var name in names)
            {
                var tokens = new List<Token> { new() { Kind = Tok.Word, Text = "DROP", Value = "DROP" }, new() { Kind = Tok.Word, Text = "TABLE", Value = "TABLE" } };
                if (ifExists) tokens.AddRange(new[] { new Token { Kind = Tok.Word, Text = "IF", Value = "IF" }, new Token { Kind = Tok.Word, Text = "EXISTS", Value = "EXISTS" } });
                tokens.AddRange(name);
                try { Execute(c.S, tokens); }
                catch (Microsoft.Data.Sqlite.SqliteException e) when (e.Message.Contains("no such table"))
                {
                    throw new SqlError(3701, 11, $"Cannot drop the table '{string.Join("", name.Select(t => t.Text))}', because it does not exist or you do not have permission.");
                }
            }
            c.S.RowCount = 0;
            c.Done();
        });
        Add("CREATE INDEX", @"CREATE (?:UNIQUE )?(?:NONCLUSTERED |CLUSTERED )?INDEX {N} ON {QN} \( .+ \)", c =>
        {
            CheckDdl(c, "ALTER");
            var tokens = c.Tokens.Where(t => !t.Is("CLUSTERED") && !t.Is("NONCLUSTERED")).ToList();
            Execute(c.S, tokens);
            c.S.RowCount = 0;
            c.Done();
        });
    }

    /// <summary>DML on user tables needs the matching fixed database role (or db_owner); the catalog views are open to all.</summary>
    static void CheckTables(Ctx c, string permission, string role)
    {
        var st = c.State;
        if (st.IsSysAdmin(c.S.Login) || st.InDatabaseRole(c.S.Database, c.S.Login, "db_owner") || st.InDatabaseRole(c.S.Database, c.S.Login, role)) return;
        for (int i = 0; i + 1 < c.Tokens.Count; i++)
        {
            var t = c.Tokens[i];
            if (!(t.Is("FROM") || t.Is("JOIN") || t.Is("INTO") || t.Is("UPDATE") || t.Is("DELETE")) || !c.Tokens[i + 1].IsName) continue;
            var name = c.Tokens[i + 1].Value;
            if (name.Equals("sys", StringComparison.OrdinalIgnoreCase) || name.Equals("INFORMATION_SCHEMA", StringComparison.OrdinalIgnoreCase)) continue;
            if (i + 3 < c.Tokens.Count && c.Tokens[i + 2].IsSym(".")) name = c.Tokens[i + 3].Value;
            throw new SqlError(229, 14, $"The {permission} permission was denied on the object '{name}', database '{c.S.Database.Name}', schema 'dbo'.");
        }
    }

    static void CheckDdl(Ctx c, string permission)
    {
        var st = c.State;
        if (st.IsSysAdmin(c.S.Login) || st.InDatabaseRole(c.S.Database, c.S.Login, "db_owner") || st.InDatabaseRole(c.S.Database, c.S.Login, "db_ddladmin")) return;
        throw new SqlError(262, 14, $"{permission} permission denied in database '{c.S.Database.Name}'.");
    }
}
