namespace ElraTro.WebSetup.Services;

using System.Data.SqlClient;
using System.Globalization;
using System.IO.Compression;
using System.Linq;

using ElraTro.Desktop.Setup;

/// <summary>
/// Reinstall from a backup: the chosen file (.bak, .mdf with its .ldf, or a .zip of either) is
/// opened by SQL Server under an ElraTro_Preview_ name and measured, then either renamed to the
/// confirmed name or dropped. Nothing in the data is changed.
/// </summary>
internal static class DatabaseRestore
{
    public const string PreviewPrefix = "ElraTro_Preview_";

    /// <summary>
    /// The log file beside a database file: "X_log.ldf" (SQL Server's own naming), then "X.ldf",
    /// then the only .ldf in the folder. Names are compared without case. Null when none is there.
    /// </summary>
    public static string? FindLogFile(string mdf)
    {
        var folder = Path.GetDirectoryName(Path.GetFullPath(mdf));
        if (folder is null || !Directory.Exists(folder)) return null;
        var logs = Directory.GetFiles(folder).Where(f => f.EndsWith(".ldf", StringComparison.OrdinalIgnoreCase)).ToList();
        return LogFor(logs, Path.GetFileNameWithoutExtension(mdf), f => Path.GetFileName(f));
    }

    /// <summary>FindLogFile's rule over any list of log files, each named by name.</summary>
    static T? LogFor<T>(List<T> logs, string stem, Func<T, string> name) where T : class
        => logs.FirstOrDefault(l => name(l).Equals(stem + "_log.ldf", StringComparison.OrdinalIgnoreCase))
           ?? logs.FirstOrDefault(l => name(l).Equals(stem + ".ldf", StringComparison.OrdinalIgnoreCase))
           ?? (logs.Count == 1 ? logs[0] : null);

    /// <summary>
    /// Opens the backup under a new preview name and measures it. The preview's files go into
    /// dataFolder, or SQL Server's own data folder when it is null. If anything fails after the
    /// preview database exists, it is dropped again and the error passed on.
    /// </summary>
    public static async Task<BackupPreview> PreviewAsync(SqlLogin login, string file, string? log, Func<string, string> nameFor, string? dataFolder, Action<string> status)
    {
        var preview = new BackupPreview
        {
            Source = file,
            SizeBytes = new FileInfo(file).Length + (log != null && File.Exists(log) ? new FileInfo(log).Length : 0),
            DataFolder = dataFolder,
            PreviewDatabase = PreviewPrefix + DateTime.Now.ToString("yyyyMMdd_HHmmss") + "_" + Guid.NewGuid().ToString("N").Substring(0, 6)
        };
        // Files unpacked from a .zip are only inputs: they go once the server has opened them.
        var unpacked = new List<string>();
        var opened = false;
        try
        {
            using (var c = await login.OpenAsync("master", 30))
            {
                var folder = dataFolder ?? await DefaultDataPathAsync(c)
                    ?? throw new InvalidOperationException($"SQL Server on {login.Server} did not say where its data folder is.");
                Directory.CreateDirectory(folder);

                string? bak = null, mdf = null;
                var inZip = file.EndsWith(".zip", StringComparison.OrdinalIgnoreCase);
                if (inZip)
                {
                    status($"Unpacking {Path.GetFileName(file)}...");
                    (bak, mdf, log) = Unzip(file, folder, preview.PreviewDatabase, unpacked);
                }
                else if (file.EndsWith(".mdf", StringComparison.OrdinalIgnoreCase)) mdf = file;
                else bak = file;

                if (bak != null)
                {
                    preview.Kind = "SQL Server backup" + (inZip ? " (zip)" : string.Empty);
                    status($"Reading the backup {Path.GetFileName(file)}...");
                    await ReadHeaderAsync(c, bak, preview);
                    var files = await FileListAsync(c, bak);
                    status($"Opening the backup on {login.Server}...");
                    opened = true;
                    await RestoreAsync(c, bak, folder, files, preview);
                }
                else
                {
                    preview.Kind = (log != null ? "Database files" : "Database file without its log") + (inZip ? " (zip)" : string.Empty);
                    // "Acme.mdf" came from the database Acme (an unpacked one carries the preview name after it).
                    var stem = Path.GetFileNameWithoutExtension(mdf!);
                    preview.SourceDatabase = inZip ? stem.Substring(0, stem.Length - preview.PreviewDatabase.Length - 1) : stem;
                    status($"Opening {Path.GetFileName(mdf)} on {login.Server}...");
                    opened = true;
                    await AttachAsync(c, mdf!, log, folder, preview);
                }
            }

            status("Measuring what is in the backup...");
            await MeasureAsync(login, preview);
            preview.SuggestedName = nameFor(preview.SourceDatabase!);
            SetupLog.Info($"Backup preview {preview.Source} -> {preview.PreviewDatabase}: {preview.Data.Companies} companies, version {preview.Data.AppVersion ?? "?"} / {preview.Data.LastMigration ?? "?"}");
            return preview;
        }
        catch
        {
            try
            {
                if (opened) await DiscardAsync(login, preview);
                // Files of a restore or attach that did not finish are not the server's.
                foreach (var f in preview.Files) Downloader.TryDelete(f);
            }
            catch (Exception ex) { SetupLog.Warn($"Preview {preview.PreviewDatabase} not dropped: {ex.Message}"); }
            throw;
        }
        finally
        {
            foreach (var f in unpacked) Downloader.TryDelete(f);
        }
    }

    /// <summary>
    /// Drops the preview database (and with it its files). Only a name with the preview prefix is
    /// ever dropped; one that is already gone is fine.
    /// </summary>
    public static async Task DiscardAsync(SqlLogin login, BackupPreview preview)
    {
        var name = preview.PreviewDatabase;
        if (!name.StartsWith(PreviewPrefix, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException($"'{name}' is not a preview database.");
        SqlConnection.ClearAllPools();
        using var c = await login.OpenAsync("master", 30);
        if (!await ExistsAsync(c, name)) return;
        // Sessions still using it are ended, so the drop is not blocked.
        await SqlAccess.ExecAsync(c, $"ALTER DATABASE {SqlAccess.Quote(name)} SET SINGLE_USER WITH ROLLBACK IMMEDIATE", 0);
        await SqlAccess.ExecAsync(c, $"DROP DATABASE {SqlAccess.Quote(name)}", 0);
        SetupLog.Info($"Preview {name} dropped");
    }

    /// <summary>
    /// Gives the preview database the confirmed name: the data stays exactly as it was previewed.
    /// The files keep their place in the preview's data folder.
    /// </summary>
    public static async Task<CompanyDatabase> FinalizeAsync(SqlLogin admin, BackupPreview preview, string name, Action<string> status)
    {
        status($"Restoring your data as '{name}'...");
        SqlConnection.ClearAllPools();
        using (var c = await admin.OpenAsync("master", 30))
        {
            if (!await ExistsAsync(c, preview.PreviewDatabase))
                throw new InvalidOperationException($"The backup is no longer open on {admin.Server} (preview '{preview.PreviewDatabase}' is gone). Go back to 'Your data' and choose it again.");
            if (await ExistsAsync(c, name))
                throw new InvalidOperationException($"A database named '{name}' already exists on {admin.Server}. Go back to 'Your data' and choose another name.");
            await SqlAccess.ExecAsync(c, $"ALTER DATABASE {SqlAccess.Quote(preview.PreviewDatabase)} MODIFY NAME = {SqlAccess.Quote(name)}", 0);
        }

        var data = await CompanyDatabases.DescribeAsync(admin, name)
            ?? throw new InvalidOperationException($"'{name}' on {admin.Server} is not an ElraTro database.");
        SetupLog.Info($"Restored {preview.Source} as {name} on {admin.Server}");
        status($"Your data is restored as '{name}'.");
        return data;
    }

    /// <summary>
    /// The feed's version that opens the data: the one equal to the data's AppVersion, else the
    /// oldest that has applied its last migration, else the latest (null = latest when the data
    /// records neither). The problem is set, and the version null, when the data was made by an
    /// ElraTro newer than every version the feed offers.
    /// </summary>
    public static (VersionEntry version, string problem) VersionForData(InstallerManifest manifest, CompanyDatabase data, ExistingInstall existing)
    {
        var all = Feed.AllVersions(manifest);
        var latest = all.FirstOrDefault();
        if (data == null || (data.AppVersion == null && data.LastMigration == null)) return (null, null);

        if (data.AppVersion != null)
        {
            var same = Feed.FindVersion(manifest, data.AppVersion);
            if (same != null) return (same, null);
            if (latest != null && LanProfileStore.CompareVersions(data.AppVersion, latest.Version) > 0)
                return (null, Newer("ElraTro " + data.AppVersion, latest, existing));
        }

        if (data.LastMigration != null)
        {
            var byMigration = Feed.VersionForMigration(manifest, data.LastMigration);
            if (byMigration != null) return (byMigration, null);
            // Past every migration the feed names: only a newer ElraTro knows this database.
            if (all.Any(v => !string.IsNullOrWhiteSpace(v.LastMigration)))
                return (null, Newer("a newer ElraTro (database " + data.LastMigration + ")", latest, existing));
        }

        return (latest, null);
    }

    static string Newer(string madeWith, VersionEntry latest, ExistingInstall existing)
        => $"This data was made with {madeWith}, newer than the newest version this setup offers ({latest?.Version ?? "none"})."
           + (existing != null ? $" ElraTro {existing.Version} is installed on this PC now." : string.Empty)
           + " Download the latest ElraTro Setup and run it again.";

    /// <summary>Null when the server does not report it (DBNull reads as null).</summary>
    static async Task<string?> DefaultDataPathAsync(SqlConnection c)
    {
        using var cmd = new SqlCommand("SELECT CAST(SERVERPROPERTY('InstanceDefaultDataPath') AS NVARCHAR(4000))", c);
        var path = await cmd.ExecuteScalarAsync() as string;
        return string.IsNullOrWhiteSpace(path) ? null : path;
    }

    /// <summary>
    /// Unpacks the first .bak in the zip, else its first .mdf with the log that FindLogFile would
    /// pick, into folder under the preview's name. Returns (bak, mdf, log); the unused ones are null.
    /// </summary>
    static (string? bak, string? mdf, string? log) Unzip(string zip, string folder, string stem, List<string> made)
    {
        using var archive = ZipFile.OpenRead(zip);
        var entries = archive.Entries.Where(e => e.Length > 0).ToList();
        string Extract(ZipArchiveEntry entry, string target)
        {
            made.Add(target);
            entry.ExtractToFile(target, overwrite: true);
            return target;
        }

        var bak = entries.FirstOrDefault(e => e.Name.EndsWith(".bak", StringComparison.OrdinalIgnoreCase));
        if (bak != null) return (Extract(bak, Path.Combine(folder, stem + ".bak")), null, null);

        var mdf = entries.FirstOrDefault(e => e.Name.EndsWith(".mdf", StringComparison.OrdinalIgnoreCase))
            ?? throw new InvalidOperationException($"{Path.GetFileName(zip)} holds no .bak or .mdf file.");
        var logs = entries.Where(e => e.Name.EndsWith(".ldf", StringComparison.OrdinalIgnoreCase)).ToList();
        var mdfStem = Path.GetFileNameWithoutExtension(mdf.Name);
        var log = LogFor(logs, mdfStem, e => e.Name);
        return (null, Extract(mdf, Path.Combine(folder, mdfStem + "_" + stem + ".mdf")),
            log == null ? null : Extract(log, Path.Combine(folder, mdfStem + "_" + stem + "_log.ldf")));
    }

    /// <summary>The first backup set's database, server and date (RESTORE reads the first set too).</summary>
    static async Task ReadHeaderAsync(SqlConnection c, string bak, BackupPreview preview)
    {
        using var cmd = new SqlCommand("RESTORE HEADERONLY FROM DISK = @f", c) { CommandTimeout = 0 };
        cmd.Parameters.AddWithValue("@f", bak);
        using var r = await cmd.ExecuteReaderAsync();
        if (!await r.ReadAsync()) throw new InvalidOperationException($"{Path.GetFileName(bak)} holds no backup.");
        preview.SourceDatabase = Text(r["DatabaseName"]);
        preview.SourceServer = Text(r["ServerName"]);
        preview.BackupDate = Date(r["BackupFinishDate"]) ?? Date(r["BackupStartDate"]);
    }

    static async Task<List<(string Logical, string Type)>> FileListAsync(SqlConnection c, string bak)
    {
        var files = new List<(string, string)>();
        using var cmd = new SqlCommand("RESTORE FILELISTONLY FROM DISK = @f", c) { CommandTimeout = 0 };
        cmd.Parameters.AddWithValue("@f", bak);
        using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync()) files.Add(((string)r["LogicalName"], (string)r["Type"]));
        if (files.Count == 0) throw new InvalidOperationException($"{Path.GetFileName(bak)} lists no database files.");
        return files;
    }

    /// <summary>
    /// Restores the backup under the preview name, every file moved into folder: the first data
    /// file as name.mdf, further ones as name_2.ndf..., logs as name_log.ldf, name_log2.ldf...
    /// </summary>
    static async Task RestoreAsync(SqlConnection c, string bak, string folder, List<(string Logical, string Type)> files, BackupPreview preview)
    {
        using var cmd = new SqlCommand { Connection = c, CommandTimeout = 0 };
        cmd.Parameters.AddWithValue("@f", bak);
        var moves = new List<string>();
        int data = 0, logs = 0;
        for (var i = 0; i < files.Count; i++)
        {
            var isLog = files[i].Type.Trim().Equals("L", StringComparison.OrdinalIgnoreCase);
            var target = Path.Combine(folder, preview.PreviewDatabase + (isLog
                ? "_log" + (++logs > 1 ? logs.ToString(CultureInfo.InvariantCulture) : string.Empty) + ".ldf"
                : (++data > 1 ? "_" + data.ToString(CultureInfo.InvariantCulture) + ".ndf" : ".mdf")));
            moves.Add($"MOVE @l{i} TO @p{i}");
            cmd.Parameters.AddWithValue("@l" + i, files[i].Logical);
            cmd.Parameters.AddWithValue("@p" + i, target);
            preview.Files.Add(target);
        }
        cmd.CommandText = $"RESTORE DATABASE {SqlAccess.Quote(preview.PreviewDatabase)} FROM DISK = @f WITH {string.Join(", ", moves)}, RECOVERY";
        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Copies the database files into folder under the preview's name and attaches the copies, so
    /// the chosen files themselves are never changed. Without a log file SQL Server makes a new one.
    /// </summary>
    static async Task AttachAsync(SqlConnection c, string mdf, string? log, string folder, BackupPreview preview)
    {
        var mdfCopy = Path.Combine(folder, preview.PreviewDatabase + ".mdf");
        preview.Files.Add(mdfCopy);
        File.Copy(mdf, mdfCopy);
        var on = $"(FILENAME = N'{SqlAccess.EscapeLiteral(mdfCopy)}')";
        if (log != null)
        {
            var logCopy = Path.Combine(folder, preview.PreviewDatabase + "_log.ldf");
            preview.Files.Add(logCopy);
            File.Copy(log, logCopy);
            on += $", (FILENAME = N'{SqlAccess.EscapeLiteral(logCopy)}')";
        }

        await SqlAccess.ExecAsync(c, $"CREATE DATABASE {SqlAccess.Quote(preview.PreviewDatabase)} ON {on} FOR {(log != null ? "ATTACH" : "ATTACH_REBUILD_LOG")}", 0);
    }

    /// <summary>
    /// Counts what the preview holds. The company data lives in the desktop program's own tables;
    /// no file of setup names them, so these are the plain names (as in CompanyDatabases.CompanyTable): dbo.Companies (Id, Name, Gstin,
    /// State, FinancialYearFrom), dbo.Vouchers (CompanyId, VoucherDate, CreatedAt), dbo.Ledgers,
    /// dbo.StockItems and dbo.Users (IsActive). A table that is missing leaves its figure null.
    /// </summary>
    static async Task MeasureAsync(SqlLogin login, BackupPreview preview)
    {
        preview.Data = await CompanyDatabases.DescribeAsync(login, preview.PreviewDatabase)
            ?? throw new InvalidOperationException($"{Path.GetFileName(preview.Source)} is not an ElraTro database: it has no company table.");
        using var c = await login.OpenAsync(preview.PreviewDatabase, 30);
        try
        {
            var perCompany = new Dictionary<long, (int Count, DateTime? Last)>();
            if (await HasTableAsync(c, "dbo.Vouchers"))
            {
                using (var r = await ReaderAsync(c, "SELECT COUNT(*), MAX(VoucherDate), MAX(CreatedAt) FROM dbo.Vouchers"))
                {
                    await r.ReadAsync();
                    preview.Vouchers = Convert.ToInt32(r.GetValue(0), CultureInfo.InvariantCulture);
                    preview.LastVoucherDate = Date(r.GetValue(1));
                    preview.LastEnteredAt = Date(r.GetValue(2));
                }
                using (var r = await ReaderAsync(c, "SELECT CompanyId, COUNT(*), MAX(VoucherDate) FROM dbo.Vouchers GROUP BY CompanyId"))
                {
                    while (await r.ReadAsync())
                        if (!r.IsDBNull(0)) perCompany[Convert.ToInt64(r.GetValue(0), CultureInfo.InvariantCulture)] = (Convert.ToInt32(r.GetValue(1), CultureInfo.InvariantCulture), Date(r.GetValue(2)));
                }
            }

            // DescribeAsync found the company table, or the preview was refused above.
            using (var r = await ReaderAsync(c, "SELECT Id, Name, Gstin, State, FinancialYearFrom FROM dbo.Companies ORDER BY Name"))
            {
                while (await r.ReadAsync())
                {
                    var id = Convert.ToInt64(r.GetValue(0), CultureInfo.InvariantCulture);
                    var known = perCompany.TryGetValue(id, out var vouchers);
                    preview.Companies.Add(new PreviewCompany
                    {
                        Name = Text(r.GetValue(1)) ?? string.Empty,
                        Gstin = Text(r.GetValue(2)),
                        State = Text(r.GetValue(3)),
                        FinancialYearFrom = Date(r.GetValue(4)),
                        // No voucher table: unknown; a company without vouchers: 0.
                        Vouchers = preview.Vouchers == null ? null : known ? vouchers.Count : 0,
                        LastVoucherDate = known ? vouchers.Last : null
                    });
                }
            }

            preview.Ledgers = await CountAsync(c, "dbo.Ledgers", "SELECT COUNT(*) FROM dbo.Ledgers");
            preview.StockItems = await CountAsync(c, "dbo.StockItems", "SELECT COUNT(*) FROM dbo.StockItems");
            preview.Users = await CountAsync(c, "dbo.Users", "SELECT COUNT(*) FROM dbo.Users WHERE IsActive = 1");
        }
        finally
        {
            // A pooled connection would keep the preview in use and block its rename or drop.
            SqlConnection.ClearPool(c);
        }
    }

    static async Task<int?> CountAsync(SqlConnection c, string table, string sql)
    {
        if (!await HasTableAsync(c, table)) return null;
        using var cmd = new SqlCommand(sql, c);
        return Convert.ToInt32(await cmd.ExecuteScalarAsync(), CultureInfo.InvariantCulture);
    }

    static async Task<bool> HasTableAsync(SqlConnection c, string table)
    {
        using var cmd = new SqlCommand("SELECT OBJECT_ID(@t, N'U')", c);
        cmd.Parameters.AddWithValue("@t", table);
        var id = await cmd.ExecuteScalarAsync();
        return id != null && id is not DBNull;
    }

    static async Task<SqlDataReader> ReaderAsync(SqlConnection c, string sql)
    {
        using var cmd = new SqlCommand(sql, c);
        return await cmd.ExecuteReaderAsync();
    }

    static async Task<bool> ExistsAsync(SqlConnection c, string database)
    {
        using var cmd = new SqlCommand("SELECT DB_ID(@n)", c);
        cmd.Parameters.AddWithValue("@n", database);
        var id = await cmd.ExecuteScalarAsync();
        return id != null && id is not DBNull;
    }

    static string? Text(object value) => value is null or DBNull ? null : Convert.ToString(value, CultureInfo.InvariantCulture);

    static DateTime? Date(object value) => value is null or DBNull ? null : Convert.ToDateTime(value, CultureInfo.InvariantCulture);
}
