// A stand-in for SQL Server: runs a batch statement by statement. Each statement is recognised by its shape
// (a pattern in Shapes) and computed from the server state; plain table statements are translated to SQLite.
// A statement of no known shape is answered with SQL Server's syntax error.
using System.Globalization;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace ElraTro.Stubs.SqlServer;

/// <summary>What a shape's handler gets: the session, the statement's tokens and text, the pattern's match, the reply.</summary>
sealed class Ctx
{
    public Session S;
    public List<Token> Tokens;
    public string Text;
    public Match M;
    public Reply R;

    public ServerState State => S.Server.State;
    public string Name(string group) => Engine.Unquote(M.Groups[group].Value);
    public bool Has(string group) => M.Groups[group].Success && M.Groups[group].Value.Length > 0;
    /// <summary>A value written as a literal or passed as a parameter.</summary>
    public string Value(string text) => Engine.Value(S, text);
    public string Value(Group g) => Value(g.Value);

    public void Done(long? count = null, ushort cmd = 0) => R.Statement(null, count, cmd);
    public void Results(params ResultSet[] sets) => R.Statement(sets, sets.Length > 0 ? sets[^1].Rows.Count : 0, 0xC1);
    public void Info(string text, int number = 0) => R.Info(text, number);
}

sealed record Shape(string Name, Regex Pattern, Action<Ctx> Run);

static partial class Engine
{
    /// <summary>Pattern pieces: {N} a name ([x], "x" or x), {V} a value (N'..', '..', @param or a number), {QN} a dotted name.</summary>
    public const string N = @"(?:\[(?:[^\]]|\]\])*\]|""(?:[^""]|"""")*""|[A-Za-z_#][\w#@$]*)";
    public const string V = @"(?:N?'(?:[^']|'')*'|@[\w@#$]+|-?\d+)";

    static readonly List<Shape> Shapes = new();

    /// <summary>Adds a statement shape. The pattern is matched against the statement's tokens joined by single spaces.</summary>
    public static void Add(string name, string pattern, Action<Ctx> run) =>
        Shapes.Add(new Shape(name, new Regex("^" + pattern.Replace("{QN}", $"{N}(?: \\. {N}){{0,3}}").Replace("{N}", N).Replace("{V}", V) + "$",
            RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.CultureInvariant), run));

    static Engine()
    {
        SecurityShapes();
        DatabaseShapes();
        TableShapes();
    }

    public static void RunBatch(Session s, string sql, Reply reply)
    {
        List<Stmt> statements;
        try
        {
            statements = Parser.ParseBatch(Lexer.Tokenize(sql));
            foreach (var st in statements) Check(st);
        }
        catch (SqlError e) { reply.Error(e); return; }
        try
        {
            foreach (var st in statements) Run(s, st, reply);
        }
        catch (SqlError e) { reply.Error(e); }
    }

    /// <summary>SQL Server compiles the whole batch first: a statement of no known shape fails it before anything runs.</summary>
    static void Check(Stmt st)
    {
        switch (st)
        {
            case IfStmt i: Check(i.Then); if (i.Else != null) Check(i.Else); break;
            case BlockStmt b: foreach (var x in b.Body) Check(x); break;
            case SimpleStmt simple: Find(simple); break;
        }
    }

    static (Shape, Match) Find(SimpleStmt st)
    {
        string text = string.Join(" ", st.Tokens.Select(t => t.Text));
        foreach (var shape in Shapes)
        {
            var m = shape.Pattern.Match(text);
            if (m.Success) return (shape, m);
        }
        throw SyntaxAt(st.Tokens);
    }

    static SqlError SyntaxAt(List<Token> tokens)
    {
        // The token named in the message is chosen by position: the second token, or the third
        // after CREATE, ALTER or DROP. SQL Server names the token where its parser actually
        // failed. For example, SELEKT * FROM t reports '*' here.
        var near = tokens.Count > 1 ? tokens[1] : tokens[0];
        if (tokens.Count > 1 && (tokens[0].Is("CREATE") || tokens[0].Is("ALTER") || tokens[0].Is("DROP"))) near = tokens[Math.Min(2, tokens.Count - 1)];
        return SqlError.Syntax(near.Kind == Tok.String ? near.Value : near.Kind == Tok.Quoted ? near.Value : near.Text);
    }

    static void Run(Session s, Stmt st, Reply reply)
    {
        switch (st)
        {
            case IfStmt i:
                if (Condition(s, i.Condition)) Run(s, i.Then, reply);
                else if (i.Else != null) Run(s, i.Else, reply);
                break;
            case BlockStmt b:
                foreach (var x in b.Body) Run(s, x, reply);
                break;
            case SimpleStmt simple:
            {
                var (shape, m) = Find(simple);
                var ctx = new Ctx { S = s, Tokens = simple.Tokens, Text = m.Value, M = m, R = reply };
                try
                {
                    shape.Run(ctx);
                }
                catch (SqliteException e) when (Map(e, s) is { } mapped)
                {
                    if (mapped.AbortsBatch) throw mapped;
                    reply.Error(mapped);
                }
                catch (SqlError e) when (!e.AbortsBatch) { reply.Error(e); }
                break;
            }
        }
    }

    static bool Condition(Session s, List<Token> condition)
    {
        var tr = new Translator(s).Translate(condition);
        using var cmd = Prepare(s, tr, "SELECT CASE WHEN (" + tr.Sql + ") THEN 1 ELSE 0 END");
        try { return Convert.ToInt64(cmd.ExecuteScalar()) == 1; }
        catch (SqliteException e) { throw Map(e, s); }
    }

    public static SqliteCommand Prepare(Session s, Translation tr, string sql = null)
    {
        foreach (var view in tr.SysViews) SysViews.Fill(s, view);
        var cmd = s.Connection.CreateCommand();
        cmd.CommandText = sql ?? tr.Sql;
        foreach (var p in tr.Parameters)
        {
            if (!s.Parameters.TryGetValue(p, out var value))
                throw new SqlError(137, 15, $"Must declare the scalar variable \"{p}\".");
            cmd.Parameters.AddWithValue(p, ToSqlite(value));
        }
        return cmd;
    }

    static object ToSqlite(object v) => v switch
    {
        null => DBNull.Value,
        DateTime t => Functions.Now(t),
        _ => v
    };

    public static SqlError Map(SqliteException e, Session s)
    {
        string m = e.Message;
        Match x = Regex.Match(m, @"^SQLite Error \d+: '(.*)'\.?$", RegexOptions.Singleline);
        if (x.Success) m = x.Groups[1].Value;
        if ((x = Regex.Match(m, @"no such table: (?:\w+\.)?(\S+)")).Success) return new SqlError(208, 16, $"Invalid object name '{x.Groups[1].Value.Trim('\'')}'.");
        if ((x = Regex.Match(m, @"no such column: (\S+)")).Success) return new SqlError(207, 16, $"Invalid column name '{x.Groups[1].Value.Split('.').Last().Trim('\'')}'.");
        if ((x = Regex.Match(m, @"table ""?([^"" ]+)""? already exists")).Success) return new SqlError(2714, 16, $"There is already an object named '{x.Groups[1].Value}' in the database.");
        if ((x = Regex.Match(m, @"index ""?([^"" ]+)""? already exists")).Success) return new SqlError(1913, 16, $"The operation failed because an index or statistics with name '{x.Groups[1].Value}' already exists.");
        // Every SQLite UNIQUE failure, on a key or on a unique index, is reported as error 2627
        // for a primary key named PK_ plus the table. SQL Server names the real constraint, and
        // raises error 2601 for a unique index.
        if ((x = Regex.Match(m, @"UNIQUE constraint failed: (\w+)\.")).Success) return new SqlError(2627, 14, $"Violation of PRIMARY KEY constraint 'PK_{x.Groups[1].Value}'. Cannot insert duplicate key in object 'dbo.{x.Groups[1].Value}'.", abortsBatch: false);
        if ((x = Regex.Match(m, @"NOT NULL constraint failed: (\w+)\.(\w+)")).Success) return new SqlError(515, 16, $"Cannot insert the value NULL into column '{x.Groups[2].Value}', table '{s.Database.Name}.dbo.{x.Groups[1].Value}'; column does not allow nulls. INSERT fails.", abortsBatch: false);
        if ((x = Regex.Match(m, $@"CHECK constraint failed: {Translator.LengthCheck}(\w+?){Translator.LengthCheck}(\w+)")).Success)
            return new SqlError(2628, 16, $"String or binary data would be truncated in table '{s.Database.Name}.dbo.{x.Groups[1].Value}', column '{x.Groups[2].Value}'.", abortsBatch: false);
        // The message is fixed text, while SQL Server's message names the constraint, database,
        // table and column involved.
        if ((x = Regex.Match(m, @"FOREIGN KEY constraint failed")).Success) return new SqlError(547, 16, "The statement conflicted with a FOREIGN KEY constraint.", abortsBatch: false);
        if ((x = Regex.Match(m, @"near ""([^""]*)"": syntax error")).Success) return SqlError.Syntax(x.Groups[1].Value);
        if ((x = Regex.Match(m, @"no such function: (\w+)")).Success) return new SqlError(195, 15, $"'{x.Groups[1].Value}' is not a recognized built-in function name.");
        if (m.Contains("file is not a database") || m.Contains("disk I/O error") || m.Contains("unable to open database file") || m.Contains("database disk image is malformed"))
            return Server.Inaccessible(s.Database);
        if (m.Contains("readonly database")) return new SqlError(3906, 16, $"Failed to update database \"{s.Database.Name}\" because the database is read-only.");
        // SQLite's busy error becomes error 1222. SQL Server, under its default LOCK_TIMEOUT of
        // -1, waits for the lock and raises 1222 only when a time-out has been set.
        if (m.Contains("database is locked")) return new SqlError(1222, 16, "Lock request time out period exceeded.");
        if (m.Contains("incomplete input")) return new SqlError(102, 15, "Incorrect syntax near the end of the batch.");
        s.Server.Log("sqlite: " + m);
        x = Regex.Match(m, @"""([^""]+)""");
        return x.Success ? SqlError.Syntax(x.Groups[1].Value) : new SqlError(102, 15, "Incorrect syntax near the end of the statement.");
    }

    public static string Unquote(string name)
    {
        if (name.StartsWith("[")) return name[1..^1].Replace("]]", "]");
        if (name.StartsWith("\"")) return name[1..^1].Replace("\"\"", "\"");
        return name;
    }

    public static string Value(Session s, string text)
    {
        if (text.StartsWith("@"))
        {
            if (!s.Parameters.TryGetValue(text, out var v)) throw new SqlError(137, 15, $"Must declare the scalar variable \"{text}\".");
            return v == null ? null : Convert.ToString(v, CultureInfo.InvariantCulture);
        }
        if (text.StartsWith("N'", StringComparison.OrdinalIgnoreCase)) text = text[1..];
        if (text.StartsWith("'")) return text[1..^1].Replace("''", "'");
        return text;
    }

    /// <summary>Runs a translated SELECT and turns SQLite's values into typed SQL Server columns.</summary>
    public static ResultSet Query(Session s, List<Token> tokens)
    {
        var tr = new Translator(s).Translate(tokens);
        using var cmd = Prepare(s, tr);
        using var r = cmd.ExecuteReader();
        var rs = new ResultSet();
        int n = r.FieldCount;
        var decl = new string[n];
        for (int i = 0; i < n; i++)
        {
            try { decl[i] = r.GetDataTypeName(i); } catch { decl[i] = null; }
        }
        var rows = new List<object[]>();
        while (r.Read())
        {
            var row = new object[n];
            for (int i = 0; i < n; i++) row[i] = r.IsDBNull(i) ? null : r.GetValue(i);
            rows.Add(row);
        }
        var list = tr.SelectList;
        bool named = list != null && list.Count == n && list.All(x => x.Name != "*");
        for (int i = 0; i < n; i++)
        {
            string name = named ? list[i].Name ?? "" : r.GetName(i);
            string type = named && list[i].Type != null ? list[i].Type : decl[i];
            rs.Columns.Add(ColumnFor(name, type, rows.Select(x => x[i])));
        }
        foreach (var row in rows)
            rs.Rows.Add(row.Select((v, i) => Coerce(rs.Columns[i], v)).ToArray());
        s.RowCount = rows.Count;
        return rs;
    }

    /// <summary>
    /// Result types come from the declared SQLite type or, for generic ones, from the rows
    /// returned. The same query can therefore give Int, BigInt, Float or NVarChar depending on the
    /// data, while SQL Server fixes a result column's type from the query alone.
    /// </summary>
    static Column ColumnFor(string name, string declared, IEnumerable<object> values)
    {
        string t = (declared ?? "").ToUpperInvariant();
        var present = values.Where(v => v != null).ToList();
        bool generic = t is "" or "INTEGER" or "REAL" or "TEXT" or "BLOB" or "NUMERIC";
        if (generic)
        {
            if (present.Count == 0) return t == "TEXT" ? new Column(name, SqlType.NVarChar) : new Column(name, SqlType.Int);
            if (present.All(v => v is long)) return new Column(name, present.All(v => (long)v is >= int.MinValue and <= int.MaxValue) ? SqlType.Int : SqlType.BigInt);
            if (present.All(v => v is long or double)) return new Column(name, SqlType.Float);
            if (present.All(v => v is byte[])) return new Column(name, SqlType.VarBinary, present.Any(v => ((byte[])v).Length > 8000));
            // An expression over a date column (MAX(VoucherDate)) carries the stored ISO text: typed as the date it is.
            if (present.All(v => v is string s && IsoDate.IsMatch(s)))
                return new Column(name, SqlType.DateTime2);
            return Text(name, present);
        }
        if (t.Contains("BIGINT")) return new Column(name, SqlType.BigInt);
        if (t.Contains("SMALLINT")) return new Column(name, SqlType.SmallInt);
        if (t.Contains("TINYINT")) return new Column(name, SqlType.TinyInt);
        if (t.StartsWith("BIT")) return new Column(name, SqlType.Bit);
        if (t.Contains("INT")) return new Column(name, present.All(v => v is not long l || l is >= int.MinValue and <= int.MaxValue) ? SqlType.Int : SqlType.BigInt);
        if (t.Contains("BINARY") || t is "IMAGE" or "ROWVERSION" or "TIMESTAMP") return new Column(name, SqlType.VarBinary, present.Any(v => v is byte[] b && b.Length > 8000));
        if (t.StartsWith("DATETIME2") || t.StartsWith("DATETIMEOFFSET")) return new Column(name, SqlType.DateTime2);
        if (t.StartsWith("DATETIME") || t.StartsWith("SMALLDATETIME")) return new Column(name, SqlType.DateTime);
        if (t.StartsWith("DATE")) return new Column(name, SqlType.Date);
        if (t.StartsWith("FLOAT") || t.StartsWith("REAL") || t.StartsWith("DOUBLE")) return new Column(name, SqlType.Float);
        return Text(name, present);
    }

    static readonly Regex IsoDate = new(@"^\d{4}-\d{2}-\d{2}(?: \d{2}:\d{2}:\d{2}(?:\.\d{1,7})?)?$");

    static Column Text(string name, List<object> present) =>
        new(name, SqlType.NVarChar, present.Any(v => Convert.ToString(v, CultureInfo.InvariantCulture).Length > 4000));

    static object Coerce(Column c, object v)
    {
        if (v == null) return null;
        try
        {
            return c.Type switch
            {
                SqlType.DateTime or SqlType.DateTime2 or SqlType.Date => v is string s ? DateTime.Parse(s, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces) : v,
                SqlType.VarBinary => v is byte[] ? v : System.Text.Encoding.UTF8.GetBytes(Convert.ToString(v, CultureInfo.InvariantCulture)),
                SqlType.Int or SqlType.BigInt or SqlType.SmallInt or SqlType.TinyInt or SqlType.Bit => v is double d ? (long)d : Convert.ToInt64(v, CultureInfo.InvariantCulture),
                _ => v
            };
        }
        catch (FormatException)
        {
            // Any FormatException ends up here, including text that will not convert in an integer
            // column, and is reported as date conversion error 241. SQL Server gives error 245 for
            // a failed integer conversion.
            throw new SqlError(241, 16, "Conversion failed when converting date and/or time from character string.");
        }
    }

    /// <summary>Runs a translated statement that returns no rows; gives SQLite's count of changed rows.</summary>
    public static long Execute(Session s, List<Token> tokens, bool createTable = false)
    {
        var tr = new Translator(s).Translate(tokens, createTable);
        using var cmd = Prepare(s, tr);
        int n = cmd.ExecuteNonQuery();
        s.RowCount = Math.Max(0, n);
        return s.RowCount;
    }
}
