// A stand-in for SQL Server: shapes of the plain table statements the project sends (SELECT, INSERT, UPDATE,
// CREATE TABLE), translated to SQLite.
namespace ElraTro.Stubs.SqlServer;

static partial class Engine
{
    static void TableShapes()
    {
        Add("SELECT", @"SELECT .+", c =>
        {
            CheckTables(c, "SELECT", "db_datareader");
            var rs = Query(c.S, c.Tokens);
            c.R.Statement(new[] { rs }, rs.Rows.Count, 0xC1);
        });
        Add("INSERT", @"INSERT (?:INTO )?{QN} .+", c => { CheckTables(c, "INSERT", "db_datawriter"); c.Done(Execute(c.S, c.Tokens), 0xC3); });
        Add("UPDATE", @"UPDATE {QN} SET .+", c => { CheckTables(c, "UPDATE", "db_datawriter"); c.Done(Execute(c.S, c.Tokens), 0xC5); });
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
    }

    /// <summary>DML on user tables needs the matching fixed database role (or db_owner); the catalog views are open to all.</summary>
    static void CheckTables(Ctx c, string permission, string role)
    {
        var st = c.State;
        // Only fixed role membership allows access here; SQL Server also honours GRANTs on the
        // object itself, which this stub never consults, and the message below always names schema
        // 'dbo'.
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
