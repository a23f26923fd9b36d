// A stand-in for SQL Server: splits T-SQL text into tokens and batches into statements (IF / ELSE, BEGIN ... END).
using System.Text;

namespace ElraTro.Stubs.SqlServer;

enum Tok { Word, Quoted, String, Number, Variable, Symbol }

sealed class Token
{
    public Tok Kind;
    public string Text;   // as written
    public string Value;  // identifier without brackets, string without quotes
    public override string ToString() => Text;
    public bool Is(string word) => Kind == Tok.Word && Text.Equals(word, StringComparison.OrdinalIgnoreCase);
    public bool IsSym(string s) => Kind == Tok.Symbol && Text == s;
    public bool IsName => Kind is Tok.Word or Tok.Quoted;
}

static class Lexer
{
    public static List<Token> Tokenize(string sql)
    {
        var list = new List<Token>();
        int i = 0;
        while (i < sql.Length)
        {
            char c = sql[i];
            if (char.IsWhiteSpace(c)) { i++; continue; }
            if (c == '-' && At(sql, i + 1) == '-') { while (i < sql.Length && sql[i] != '\n') i++; continue; }
            if (c == '/' && At(sql, i + 1) == '*')
            {
                int end = sql.IndexOf("*/", i + 2, StringComparison.Ordinal);
                i = end < 0 ? sql.Length : end + 2;
                continue;
            }
            int start = i;
            if ((c == 'N' || c == 'n') && At(sql, i + 1) == '\'')
            {
                var s = ReadQuoted(sql, i + 1, '\'', '\'', out i);
                list.Add(new Token { Kind = Tok.String, Text = sql[start..i], Value = s });
            }
            else if (c == '\'')
            {
                var s = ReadQuoted(sql, i, '\'', '\'', out i);
                list.Add(new Token { Kind = Tok.String, Text = sql[start..i], Value = s });
            }
            else if (c == '[')
            {
                var s = ReadQuoted(sql, i, '[', ']', out i);
                list.Add(new Token { Kind = Tok.Quoted, Text = sql[start..i], Value = s });
            }
            else if (c == '"')
            {
                var s = ReadQuoted(sql, i, '"', '"', out i);
                list.Add(new Token { Kind = Tok.Quoted, Text = sql[start..i], Value = s });
            }
            else if (c == '@')
            {
                i++;
                while (i < sql.Length && (char.IsLetterOrDigit(sql[i]) || sql[i] is '_' or '@' or '#' or '$')) i++;
                list.Add(new Token { Kind = Tok.Variable, Text = sql[start..i], Value = sql[start..i] });
            }
            else if (char.IsDigit(c) || c == '.' && char.IsDigit(At(sql, i + 1)))
            {
                if (c == '0' && (At(sql, i + 1) is 'x' or 'X'))
                {
                    i += 2;
                    while (i < sql.Length && Uri.IsHexDigit(sql[i])) i++;
                }
                else
                {
                    while (i < sql.Length && (char.IsDigit(sql[i]) || sql[i] == '.')) i++;
                    if (i < sql.Length && (sql[i] is 'e' or 'E') && (char.IsDigit(At(sql, i + 1)) || At(sql, i + 1) is '+' or '-'))
                    {
                        i += 2;
                        while (i < sql.Length && char.IsDigit(sql[i])) i++;
                    }
                }
                list.Add(new Token { Kind = Tok.Number, Text = sql[start..i], Value = sql[start..i] });
            }
            else if (char.IsLetter(c) || c is '_' or '#')
            {
                while (i < sql.Length && (char.IsLetterOrDigit(sql[i]) || sql[i] is '_' or '#' or '$' or '@')) i++;
                list.Add(new Token { Kind = Tok.Word, Text = sql[start..i], Value = sql[start..i] });
            }
            else
            {
                string two = i + 1 < sql.Length ? sql.Substring(i, 2) : "";
                // The T-SQL compound operators %=, &=, |= and ^= are not joined here and become
                // two single-character symbols.
                if (two is "<>" or "!=" or ">=" or "<=" or "!<" or "!>" or "+=" or "-=" or "*=" or "/=" or "||") { i += 2; list.Add(new Token { Kind = Tok.Symbol, Text = two, Value = two }); }
                else { i++; list.Add(new Token { Kind = Tok.Symbol, Text = c.ToString(), Value = c.ToString() }); }
            }
        }
        return list;
    }

    static char At(string s, int i) => i < s.Length ? s[i] : '\0';

    static string ReadQuoted(string sql, int i, char open, char close, out int end)
    {
        var sb = new StringBuilder();
        i++;
        while (true)
        {
            if (i >= sql.Length)
                throw open == '\''
                    ? new SqlError(105, 15, "Unclosed quotation mark after the character string '" + sb + "'.")
                    : new SqlError(1038, 15, "An object or column name is missing or empty.");
            if (sql[i] == close)
            {
                if (At(sql, i + 1) == close) { sb.Append(close); i += 2; continue; }
                end = i + 1;
                return sb.ToString();
            }
            sb.Append(sql[i++]);
        }
    }
}

abstract class Stmt { }
sealed class SimpleStmt : Stmt { public List<Token> Tokens; public override string ToString() => string.Join(" ", Tokens); }
sealed class IfStmt : Stmt { public List<Token> Condition; public Stmt Then, Else; }
sealed class BlockStmt : Stmt { public List<Stmt> Body = new(); }

/// <summary>Turns a batch's tokens into statements the way SQL Server separates them (semicolons are optional).</summary>
static class Parser
{
    static readonly HashSet<string> Starters = new(StringComparer.OrdinalIgnoreCase)
    {
        "SELECT", "INSERT", "UPDATE", "DELETE", "CREATE", "ALTER", "DROP", "IF", "BEGIN", "EXEC", "EXECUTE", "PRINT",
        "RAISERROR", "THROW", "USE", "BACKUP", "RESTORE", "SET", "DECLARE", "RETURN", "COMMIT", "ROLLBACK", "WHILE",
        "TRUNCATE", "GRANT", "DENY", "REVOKE", "MERGE", "ELSE", "END", "DBCC", "CHECKPOINT", "SAVE"
    };

    public static List<Stmt> ParseBatch(List<Token> tokens)
    {
        int i = 0;
        var list = new List<Stmt>();
        while (true)
        {
            while (i < tokens.Count && tokens[i].IsSym(";")) i++;
            if (i >= tokens.Count) break;
            if (tokens[i].Is("END") || tokens[i].Is("ELSE")) throw SqlError.Syntax(tokens[i].Text);
            list.Add(ParseStatement(tokens, ref i));
        }
        return list;
    }

    static Stmt ParseStatement(List<Token> t, ref int i)
    {
        while (i < t.Count && t[i].IsSym(";")) i++;
        if (i >= t.Count) throw new SqlError(102, 15, "Incorrect syntax near the end of the batch.");
        if (t[i].Is("IF"))
        {
            i++;
            var cond = new List<Token>();
            int depth = 0;
            while (i < t.Count && !(depth == 0 && t[i].Kind == Tok.Word && Starters.Contains(t[i].Text) && cond.Count > 0 && !t[i].Is("END")))
            {
                if (t[i].IsSym("(")) depth++;
                if (t[i].IsSym(")")) depth--;
                cond.Add(t[i++]);
            }
            if (cond.Count == 0 || i >= t.Count) throw new SqlError(102, 15, "Incorrect syntax near '" + (cond.LastOrDefault()?.Text ?? "IF") + "'.");
            var stmt = new IfStmt { Condition = cond, Then = ParseStatement(t, ref i) };
            int save = i;
            while (i < t.Count && t[i].IsSym(";")) i++;
            if (i < t.Count && t[i].Is("ELSE")) { i++; stmt.Else = ParseStatement(t, ref i); }
            else i = save;
            return stmt;
        }
        if (t[i].Is("BEGIN") && !(i + 1 < t.Count && (t[i + 1].Is("TRAN") || t[i + 1].Is("TRANSACTION") || t[i + 1].Is("TRY") || t[i + 1].Is("CATCH"))))
        {
            i++;
            var block = new BlockStmt();
            while (true)
            {
                while (i < t.Count && t[i].IsSym(";")) i++;
                if (i >= t.Count) throw new SqlError(102, 15, "Incorrect syntax near the end of the batch.");
                if (t[i].Is("END")) { i++; return block; }
                block.Body.Add(ParseStatement(t, ref i));
            }
        }
        var tokens = new List<Token> { t[i++] };
        string first = tokens[0].Text.ToUpperInvariant();
        string second = i < t.Count ? t[i].Text.ToUpperInvariant() : "";
        int d = 0, caseDepth = 0;
        while (i < t.Count)
        {
            var tok = t[i];
            if (d == 0 && tok.IsSym(";")) break;
            if (tok.IsSym("(")) d++;
            if (tok.IsSym(")")) d--;
            if (tok.Is("CASE")) caseDepth++;
            // Statements without semicolons are split by this keyword list and the exceptions
            // below, not by the full T-SQL grammar. For example, CREATE PROCEDURE p AS SELECT 1
            // breaks before SELECT, since none of the exceptions covers SELECT after CREATE, while
            // SQL Server keeps SELECT as the procedure body.
            if (d == 0 && tok.Kind == Tok.Word && Starters.Contains(tok.Text))
            {
                string w = tok.Text.ToUpperInvariant();
                var prev = tokens[^1];
                bool continues =
                    (w is "END" or "ELSE") && caseDepth > 0 ||
                    w == "SELECT" && (first == "INSERT" || prev.Is("UNION") || prev.Is("ALL") || prev.Is("EXCEPT") || prev.Is("INTERSECT") || first == "WITH") ||
                    w == "SET" && (first == "UPDATE" || first == "ALTER") ||
                    w == "ROLLBACK" && first == "ALTER" ||
                    (w is "DELETE" or "UPDATE") && prev.Is("ON") ||
                    (w is "DROP" or "ALTER") && first == "ALTER" && second == "TABLE" ||
                    (w is "SELECT" or "INSERT" or "UPDATE" or "DELETE" or "EXEC" or "EXECUTE" or "ALTER" or "CREATE" or "DROP" or "BACKUP" or "RESTORE") &&
                        (first is "GRANT" or "DENY" or "REVOKE" || prev.IsSym(",") && first is "GRANT" or "DENY" or "REVOKE");
                if (w == "END" && caseDepth > 0) caseDepth--;
                if (!continues) break;
            }
            tokens.Add(tok);
            i++;
        }
        return new SimpleStmt { Tokens = tokens };
    }
}
