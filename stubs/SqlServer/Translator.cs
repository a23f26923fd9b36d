// A stand-in for SQL Server: translates plain T-SQL table statements and expressions into SQLite's dialect.
using System.Text;

namespace ElraTro.Stubs.SqlServer;

/// <summary>
/// Turns a T-SQL token list into SQLite text in one left-to-right pass, recording parameter names
/// and the sys or INFORMATION_SCHEMA views it meets. CAST and DEFAULT bodies are translated by
/// recursive calls, and their results are merged back in. For a SELECT it also records the outer
/// select list. Any word outside its keyword and function lists is written as a quoted identifier,
/// so T-SQL it doesn't know is not read as SQL Server would read it.
/// </summary>
sealed class Translation
{
    public string Sql;
    public HashSet<string> Parameters = new(StringComparer.OrdinalIgnoreCase);
    public HashSet<string> SysViews = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>For a SELECT: the output name of each select-list item ("" for an unnamed expression) and its T-SQL type when CAST gives one.</summary>
    public List<(string Name, string Type)> SelectList;
}

/// <summary>Rewrites tokens: [names] and dbo. prefixes, N'' strings, T-SQL functions, CREATE TABLE column types.</summary>
sealed class Translator
{
    readonly Session _s;
    public Translator(Session s) { _s = s; }

    static readonly Dictionary<string, string> Renamed = new(StringComparer.OrdinalIgnoreCase)
    {
        ["SYSUTCDATETIME"] = "t_getutcdate",
    };

    public Translation Translate(List<Token> t, bool createTable = false)
    {
        var tr = new Translation();
        var sb = new StringBuilder();
        int start = 0;
        if (t.Count > 0 && t[0].Is("INSERT") && !(t.Count > 1 && t[1].Is("INTO")))
        {
            sb.Append("INSERT INTO ");
            start = 1;
        }
        if (t.Count > 0 && t[0].Is("SELECT")) tr.SelectList = SelectItems(t);
        int open = t.FindIndex(x => x.IsSym("("));
        string table = createTable && open > 0 ? t[open - 1].Value : null;
        int depth = 0;
        for (int i = start; i < t.Count; i++)
        {
            var tok = t[i];
            if (tok.IsSym("(")) depth++;
            if (tok.IsSym(")")) depth--;
            switch (tok.Kind)
            {
                case Tok.String: Append(sb, "'" + tok.Value.Replace("'", "''") + "'"); break;
                case Tok.Number: Append(sb, tok.Text); break;
                case Tok.Variable:
                    if (tok.Text.StartsWith("@@")) Append(sb, Global(tok.Text));
                    else Append(sb, Param(tr, tok.Text));
                    break;
                case Tok.Symbol: Append(sb, tok.Text); break;
                default:
                {
                    // Multi-part names: [db].[schema].[object], schema.object, sys.view.
                    var parts = new List<Token> { tok };
                    int j = i;
                    while (j + 2 < t.Count && t[j + 1].IsSym(".") && t[j + 2].IsName) { parts.Add(t[j + 2]); j += 2; }
                    if (parts.Count > 1)
                    {
                        Append(sb, Name(tr, parts));
                        i = j;
                        break;
                    }
                    bool call = i + 1 < t.Count && t[i + 1].IsSym("(") && tok.Kind == Tok.Word;
                    if (call && tok.Is("CAST")) { i = Cast(t, i, sb, tr); break; }
                    if (call && Renamed.TryGetValue(tok.Text, out var renamed)) { Append(sb, renamed); break; }
                    // IDENTITY(seed, increment) becomes PRIMARY KEY AUTOINCREMENT and both
                    // arguments are skipped, so a column declared IDENTITY(100,5) numbers 1, 2, 3
                    // here, where SQL Server gives 100, 105, 110.
                    if (tok.Is("IDENTITY") && createTable && call) { i += 1; while (!t[i].IsSym(")")) i++; Append(sb, "PRIMARY KEY AUTOINCREMENT"); break; }
                    if (createTable && (tok.Is("CLUSTERED") || tok.Is("NONCLUSTERED"))) break;
                    if (createTable && tok.Is("PRIMARY") && i + 1 < t.Count && t[i + 1].Is("KEY") && IdentityColumn(t, i)) { i++; break; }
                    if (createTable && tok.Is("DEFAULT") && i + 1 < t.Count && t[i + 1].Kind == Tok.Word && i + 2 < t.Count && t[i + 2].IsSym("("))
                    {
                        int end = Close(t, i + 2);
                        var inner = Translate(t.GetRange(i + 1, end - i), false);
                        Append(sb, "DEFAULT (" + inner.Sql + ")");
                        i = end;
                        break;
                    }
                    if (createTable && depth == 1 && IsTypeName(tok) && i > 0 && t[i - 1].IsName)
                    {
                        i = ColumnType(t, i, sb, table, t[i - 1].Value);
                        break;
                    }
                    // Any name that starts with sqlite_ is refused with error 208; SQL Server
                    // treats such a name like any other.
                    if (tok.Value.StartsWith("sqlite_", StringComparison.OrdinalIgnoreCase)) throw new SqlError(208, 16, $"Invalid object name '{tok.Value}'.");
                    if (tok.Kind == Tok.Quoted || !IsKeyword(tok.Text)) Append(sb, Quote(tok.Value));
                    else Append(sb, tok.Text);
                    break;
                }
            }
        }
        tr.Sql = sb.ToString();
        return tr;
    }

    /// <summary>The outer select list: for each item its name (null = unnamed expression) and CAST type.</summary>
    static List<(string, string)> SelectItems(List<Token> t)
    {
        var items = new List<(string, string)>();
        int i = 1;
        if (i < t.Count && t[i].Is("DISTINCT")) i++;
        var current = new List<Token>();
        int depth = 0;
        for (; i <= t.Count; i++)
        {
            bool end = i == t.Count || depth == 0 && (t[i].Is("FROM") || t[i].Is("WHERE") || t[i].Is("ORDER") || t[i].Is("GROUP") || t[i].Is("UNION") || t[i].Is("INTO"));
            if (end || depth == 0 && t[i].IsSym(","))
            {
                items.Add(Item(current));
                current = new List<Token>();
                if (end) break;
                continue;
            }
            if (t[i].IsSym("(")) depth++;
            if (t[i].IsSym(")")) depth--;
            current.Add(t[i]);
        }
        return items;
    }

    static (string, string) Item(List<Token> item)
    {
        if (item.Count == 0) return ("", null);
        string type = null;
        if (item[0].Is("CAST") && item[^1].IsSym(")"))
        {
            int asAt = item.FindLastIndex(x => x.Is("AS"));
            if (asAt > 0) type = string.Join("", item.GetRange(asAt + 1, item.Count - asAt - 2).Select(x => x.Text));
        }
        if (item.Count >= 2 && item[^2].Is("AS") && item[^1].IsName) return (item[^1].Value, type);
        if (item.Count >= 2 && item[^1].IsName && !IsKeyword(item[^1].Text) && (item[^2].IsSym(")") || item[^2].IsName || item[^2].Kind is Tok.String or Tok.Number)
            && !item[^2].IsSym(".")) return (item[^1].Value, type);
        if (item.Count >= 3 && item[0].IsName && item[1].IsSym("=") && item[0].Kind != Tok.Variable) return (item[0].Value, type);
        if (item.Count == 1 && item[0].IsSym("*")) return ("*", null);
        if (item.All(x => x.IsName || x.IsSym(".")) && item[^1].IsName) return (item[^1].Value, type);
        if (item[^1].IsSym("*")) return ("*", null);
        return (null, type);
    }

    static void Append(StringBuilder sb, string s)
    {
        if (sb.Length > 0 && sb[^1] != '(' && s != ")" && s != "," && s != "." && sb[^1] != '.') sb.Append(' ');
        sb.Append(s);
    }

    string Param(Translation tr, string name)
    {
        tr.Parameters.Add(name);
        return name;
    }

    /// <summary>@@ROWCOUNT, which LanProfileStore's upsert reads; other globals are not declared here.</summary>
    string Global(string name) => name.Equals("@@ROWCOUNT", StringComparison.OrdinalIgnoreCase)
        ? _s.RowCount.ToString()
        : throw new SqlError(137, 15, $"Must declare the scalar variable \"{name}\".");

    string Name(Translation tr, List<Token> parts)
    {
        var names = parts.Select(p => p.Value).ToList();
        // sys.X (optionally db.sys.X) -> the materialised view sys_X
        int sys = names.FindIndex(n => n.Equals("sys", StringComparison.OrdinalIgnoreCase) || n.Equals("INFORMATION_SCHEMA", StringComparison.OrdinalIgnoreCase));
        if (sys >= 0 && sys == names.Count - 2)
        {
            string view = (names[sys].Equals("sys", StringComparison.OrdinalIgnoreCase) ? "sys_" : "information_schema_") + names[^1].ToLowerInvariant();
            // Reaching sys or INFORMATION_SCHEMA through a database other than the current one or
            // master raises 40515, whereas an on-premises SQL Server instance resolves a name such
            // as other.sys.tables against that database.
            if (sys == 1 && !names[0].Equals(_s.Database.Name, StringComparison.OrdinalIgnoreCase) && !names[0].Equals("master", StringComparison.OrdinalIgnoreCase))
                throw new SqlError(40515, 16, "Reference to database and/or server name in '" + string.Join(".", names) + "' is not supported by this server.");
            if (!SysViews.Known(view)) throw new SqlError(208, 16, $"Invalid object name '{string.Join(".", names)}'.");
            tr.SysViews.Add(view);
            return view;
        }
        if (names.Count >= 3)
        {
            if (!names[^3].Equals(_s.Database.Name, StringComparison.OrdinalIgnoreCase))
                return Quote(_s.AttachFor(names[^3])) + "." + Quote(names[^1]);
            return Quote(names[^1]);
        }
        if (names.Count == 2 && names[0].Equals("dbo", StringComparison.OrdinalIgnoreCase)) return Quote(names[1]);
        // alias.column
        return string.Join(".", names.Select(Quote));
    }

    static string Quote(string name) => "\"" + name.Replace("\"", "\"\"") + "\"";

    int Cast(List<Token> t, int i, StringBuilder sb, Translation tr)
    {
        int close = Close(t, i + 1);
        int asAt = -1, depth = 0;
        for (int k = i + 2; k < close; k++)
        {
            if (t[k].IsSym("(")) depth++;
            if (t[k].IsSym(")")) depth--;
            if (depth == 0 && t[k].Is("AS")) asAt = k;
        }
        if (asAt < 0) throw SqlError.Syntax(t[close].Text);
        var inner = Translate(t.GetRange(i + 2, asAt - i - 2));
        foreach (var p in inner.Parameters) tr.Parameters.Add(p);
        foreach (var v in inner.SysViews) tr.SysViews.Add(v);
        // Only the type word reaches SQLite, as an affinity. The length in CAST(x AS NVARCHAR(3))
        // is skipped with the rest of the parentheses, so 'abcdef' stays whole here, while SQL
        // Server returns 'abc'.
        Append(sb, "CAST(" + inner.Sql + " AS " + Affinity(t[asAt + 1].Text) + ")");
        return close;
    }

    public static string Affinity(string type)
    {
        string u = type.ToUpperInvariant();
        if (u.Contains("INT") || u == "BIT") return "INTEGER";
        if (u is "FLOAT" or "REAL") return "REAL";
        if (u is "DECIMAL" or "NUMERIC" or "MONEY" or "SMALLMONEY") return "NUMERIC";
        if (u.Contains("BINARY") || u == "IMAGE") return "BLOB";
        return "TEXT";
    }

    static int Close(List<Token> t, int open)
    {
        int depth = 0;
        for (int k = open; k < t.Count; k++)
        {
            if (t[k].IsSym("(")) depth++;
            if (t[k].IsSym(")") && --depth == 0) return k;
        }
        throw new SqlError(102, 15, "Incorrect syntax near '" + t[^1].Text + "'.");
    }

    static readonly HashSet<string> TypeNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "INT", "BIGINT", "SMALLINT", "TINYINT", "BIT", "FLOAT", "REAL", "DECIMAL", "NUMERIC", "MONEY", "SMALLMONEY",
        "CHAR", "VARCHAR", "NCHAR", "NVARCHAR", "TEXT", "NTEXT", "SYSNAME", "XML", "DATE", "TIME", "DATETIME", "DATETIME2",
        "SMALLDATETIME", "DATETIMEOFFSET", "UNIQUEIDENTIFIER", "BINARY", "VARBINARY", "IMAGE", "ROWVERSION", "TIMESTAMP"
    };

    static bool IsTypeName(Token t) => t.Kind is Tok.Word or Tok.Quoted && TypeNames.Contains(t.Value);

    /// <summary>Column type in CREATE TABLE: kept as declared (so results report it), (MAX) as (-1), text columns case-insensitive like SQL Server's default collation.</summary>
    static int ColumnType(List<Token> t, int i, StringBuilder sb, string table, string column)
    {
        string type = t[i].Value.ToUpperInvariant();
        string args = "";
        if (i + 1 < t.Count && t[i + 1].IsSym("("))
        {
            int close = Close(t, i + 1);
            args = "(" + string.Join(",", t.Skip(i + 2).Take(close - i - 2).Where(x => !x.IsSym(",")).Select(x => x.Is("MAX") ? "-1" : x.Text)) + ")";
            i = close;
        }
        bool identity = i + 1 < t.Count && t[i + 1].Is("IDENTITY");
        if (identity) Append(sb, "INTEGER");
        else Append(sb, type + args);
        // SQLite's NOCASE folds only ASCII letters, so 'É' and 'é' differ here, though SQL
        // Server's default case-insensitive collation treats them as equal.
        if (!identity && (type.Contains("CHAR") || type is "TEXT" or "NTEXT" or "SYSNAME")) Append(sb, "COLLATE NOCASE");
        // SQL Server refuses a value longer than the column (error 2628); the constraint's name tells which column.
        var length = System.Text.RegularExpressions.Regex.Match(type + args, @"^(?:N?VAR)?N?CHAR\((\d+)\)$|^(?:VAR)?BINARY\((\d+)\)$|^SYSNAME$");
        if (!identity && length.Success && table != null)
        {
            string n = length.Groups[1].Success ? length.Groups[1].Value : length.Groups[2].Success ? length.Groups[2].Value : "128";
            Append(sb, $"CONSTRAINT \"{LengthCheck}{table}{LengthCheck}{column}\" CHECK (length({Quote(column)}) <= {n})");
        }
        return i;
    }

    public const string LengthCheck = "__length__";

    static bool IdentityColumn(List<Token> t, int i)
    {
        int depth = 0;
        for (int k = i - 1; k >= 0; k--)
        {
            if (t[k].IsSym(")")) depth++;
            else if (t[k].IsSym("(") && depth-- == 0) return false;
            else if (t[k].IsSym(",") && depth == 0) return false;
            else if (t[k].Is("IDENTITY")) return true;
        }
        return false;
    }

    static readonly HashSet<string> Keywords = new(StringComparer.OrdinalIgnoreCase)
    {
        "SELECT", "FROM", "WHERE", "AND", "OR", "NOT", "NULL", "IS", "IN", "EXISTS", "AS", "ON", "JOIN", "INNER", "LEFT", "RIGHT",
        "OUTER", "CROSS", "FULL", "GROUP", "BY", "ORDER", "HAVING", "ASC", "DESC", "DISTINCT", "UNION", "ALL", "INSERT", "INTO",
        "VALUES", "UPDATE", "SET", "DELETE", "CREATE", "TABLE", "DROP", "ALTER", "ADD", "COLUMN", "PRIMARY", "KEY", "CONSTRAINT",
        "DEFAULT", "UNIQUE", "CHECK", "FOREIGN", "REFERENCES", "CASE", "WHEN", "THEN", "ELSE", "END", "LIKE", "BETWEEN",
        "INDEX", "COLLATE", "CASCADE", "EXCEPT", "INTERSECT", "ESCAPE", "IF", "OVER", "PARTITION", "WITH", "LIMIT", "OFFSET",
        "ROWS", "FETCH", "NEXT", "ONLY", "AUTOINCREMENT", "COUNT", "MAX", "MIN", "SUM", "AVG", "ABS", "ROUND", "COALESCE",
        "NULLIF", "IIF", "REPLACE", "LENGTH", "TRIM"
    };

    static bool IsKeyword(string word) => Keywords.Contains(word) || Renamed.ContainsKey(word) || Functions.Names.Contains(word);
}
