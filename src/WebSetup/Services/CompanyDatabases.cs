namespace ElraTro.WebSetup.Services;

using System.Data.SqlClient;
using System.Linq;

using ElraTro.Desktop.Setup;

/// <summary>
/// The ElraTro company databases on a SQL Server, and the rules for a new database's name.
/// </summary>
internal static class CompanyDatabases
{
    /// <summary>
    /// The desktop program's company table. No file of this setup names the desktop program's
    /// tables, so the plain name is used here (DatabaseRestore reads the same dbo.Companies).
    /// A database that has it is an ElraTro company database.
    /// </summary>
    public const string CompanyTable = "dbo.Companies";

    /// <summary>
    /// Every online user database on the server that holds the company table, by name, with its
    /// company count, the version that last opened it and its last migration. A database this
    /// login cannot open is left out; a failure to reach the server itself is thrown.
    /// </summary>
    public static async Task<List<CompanyDatabase>> ListAsync(SqlLogin login)
    {
        var names = new List<string>();
        using (var master = await login.OpenAsync("master", 15))
        using (var command = new SqlCommand("SELECT name FROM sys.databases WHERE database_id > 4 AND state = 0", master))
        using (var reader = await command.ExecuteReaderAsync())
        {
            while (await reader.ReadAsync()) names.Add(reader.GetString(0));
        }

        var found = new List<CompanyDatabase>();
        foreach (var name in names.OrderBy(n => n, StringComparer.OrdinalIgnoreCase))
        {
            try
            {
                var database = await DescribeAsync(login, name);
                if (database is not null) found.Add(database);
            }
            catch (Exception ex)
            {
                SetupLog.Warn($"Database {name} on {login.Server} not read: {ex.Message}");
            }
        }
        SetupLog.Info($"ElraTro databases on {login.Server}: " + (found.Count == 0 ? "none" : string.Join(", ", found.Select(d => d.Name))));
        return found;
    }

    /// <summary>
    /// One database described as a company database, or null when it has no company table. The
    /// version comes from the LAN profile's AppVersion and the migration from EF's history table,
    /// read the way LanClientConnect reads them from a LAN server.
    /// </summary>
    public static async Task<CompanyDatabase?> DescribeAsync(SqlLogin login, string database)
    {
        var result = new CompanyDatabase { Name = database };
        using (var connection = await login.OpenAsync(database, 15))
        {
            using (var check = new SqlCommand("SELECT OBJECT_ID(N'" + CompanyTable + "', N'U')", connection))
            {
                var id = await check.ExecuteScalarAsync();
                if (id is null or DBNull) return null;
            }
            using (var count = new SqlCommand("SELECT COUNT(*) FROM " + CompanyTable, connection))
                result.Companies = Convert.ToInt32(await count.ExecuteScalarAsync());
            // The IF guard gives no result set when the table is missing, so the scalar is null.
            using (var migration = new SqlCommand(
                "IF OBJECT_ID(N'dbo.__EFMigrationsHistory') IS NOT NULL " +
                "SELECT MAX(MigrationId) FROM dbo.__EFMigrationsHistory", connection))
                result.LastMigration = await migration.ExecuteScalarAsync() as string;
        }
        var profile = await LanProfileStore.ReadAsync(login.ConnectionString(database, 15));
        result.AppVersion = profile.TryGetValue(LanProfileStore.AppVersionKey, out var version) && !string.IsNullOrWhiteSpace(version)
            ? version : null;
        return result;
    }

    /// <summary>
    /// Letters, digits, _ and - only, not starting with a digit, and no longer than a SQL Server
    /// name (128). The name is used bracket-quoted in DDL and in file names.
    /// </summary>
    public static bool IsValidName(string? name)
    {
        if (string.IsNullOrEmpty(name) || name!.Length > 128 || char.IsDigit(name[0])) return false;
        return name.All(c => c is >= 'A' and <= 'Z' or >= 'a' and <= 'z' or >= '0' and <= '9' or '_' or '-');
    }

    /// <summary>
    /// wanted when no taken name matches it (ignoring case), else wanted2, wanted3 ... - the first
    /// free one, the way SqlServerSetup numbers a new instance name.
    /// </summary>
    public static string FreeName(IEnumerable<string> taken, string wanted)
    {
        var names = new HashSet<string>(taken, StringComparer.OrdinalIgnoreCase);
        if (!names.Contains(wanted)) return wanted;
        for (var n = 2; ; n++)
            if (!names.Contains(wanted + n)) return wanted + n;
    }
}
