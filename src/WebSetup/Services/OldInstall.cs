/*
 * Makes a safety copy of an existing installation's data and then removes its program files.
 * BackupAsync walks the given SQL Server instances and collects the company databases plus their
 * matching _SyncCenter databases. It backs each one up and verifies it, copies the settings
 * folders, and writes a READ-ME into a timestamped folder. Instances the old setup recorded or the
 * user chose must be reachable, and any database that fails to back up throws, so nothing goes
 * further. UninstallAsync closes the app's processes, runs the old uninstaller silently with a
 * log, and then polls until the program file and its uninstall registry entry are gone.
 */
namespace ElraTro.WebSetup.Services;

using System.Data.SqlClient;
using System.Linq;

using ElraTro.Licensing;

using Microsoft.Win32;

/// <summary>
/// Safety net used when setup reinstalls over an existing version:
/// backs up the company data before anything is removed, and removes the
/// old program files by using its own uninstaller.
/// </summary>
internal static class OldInstall
{
    /// <summary>
    /// Process names as GetProcessesByName expects them, without the ".exe" extension;
    /// UninstallAsync closes every running instance of each.
    /// </summary>
    internal static readonly string[] AppProcesses = new[] { "ElraTro.Desktop.App", "ElraTro.Desktop.SyncCenter", "ElraTro.Desktop.Host" };

    /// <summary>
    /// The timestamp has one-second resolution, so two calls in the same second give the same
    /// folder and Directory.CreateDirectory simply reuses it.
    /// </summary>
    public static string NewBackupFolder() => Path.Combine(MachineSetup.DataFolder, "Backups", $"Before-reinstall-{DateTime.Now:yyyy-MM-dd-HHmmss}");

    /// <summary>
    /// Backs up the ElraTro company databases (*_SyncCenter pairs) and its settings before anything is removed.
    /// If a database cannot be backed up the whole thing stops - nothing is uninstalled without a safety net.
    /// </summary>
    public static async Task<SafetyBackup> BackupAsync(IReadOnlyList<SqlInstance> instances, SqlInstance chosen, SqlLogin chosenLogin, Action<string> status, CancellationToken ct)
    {
        // Notes and database lines collected in this object end up in the READ-ME written at the
        // end.
        var backup = new SafetyBackup { Folder = NewBackupFolder() };
        Directory.CreateDirectory(backup.Folder);

        // Null when the setup file is missing or unreadable; then oldServer is null and only the
        // chosen instance counts as important.
        var setup = ReadSetupInfo();
        var oldServer = setup?.SqlServer;

        foreach (var instance in instances)
        {
            // Cancelling between instances leaves the backups already made in the folder but
            // writes no READ-ME.
            ct.ThrowIfCancellationRequested();

            // The instance the old installation used and the one the user chose must be backed up; any other one is optional.
            var important = string.Equals(instance.ServerName, oldServer, StringComparison.OrdinalIgnoreCase)
                || string.Equals(instance.Name, chosen?.Name, StringComparison.OrdinalIgnoreCase);

            // The chosen instance is opened with the login entered above, every other one with Windows sign-in.
            var login = chosen != null && chosenLogin != null && instance.Name.Equals(chosen.Name, StringComparison.OrdinalIgnoreCase)
                ? chosenLogin
                : SqlLogin.Windows(instance.ServerName);

            List<string> candidates;
            try
            {
                if (important)
                {
                    // Starting the service is synchronous, so it runs on the thread pool; an
                    // instance that cannot be started lands in the catch below and stops the
                    // backup.
                    await Task.Run(() => SqlServerSetup.EnsureRunning(instance));
                }
                else if (!instance.ServiceStatus.Equals("running", StringComparison.OrdinalIgnoreCase))
                {
                    // Stopped instances that neither the old setup nor the user pointed at are
                    // never started, only noted.
                    backup.Notes.Add($"{instance.ServerName}: not running - skipped (ElraTro did not use it).");
                    continue;
                }

                // Windows sign-in failures on optional instances surface here and are skipped in
                // the catch below.
                candidates = await ErpDatabasesAsync(login);
            }
            catch (Exception ex)
            {
                if (important)
                {
                    // The database reported as ElraTro's is not reachable now: stop before anything is removed.
                    throw new InvalidOperationException($"Your data on {instance.ServerName} could not be backed up ({ex.Message}). Nothing was uninstalled. Check that SQL Server is running and try again.", ex);
                }

                SetupLog.Warn($"Safety backup: {instance.ServerName} skipped: {ex.Message}");
                backup.Notes.Add($"{instance.ServerName}: could not be opened with Windows sign-in - skipped ({ex.Message}).");
                continue;
            }

            // No matching databases means no Databases folder is created for this instance.
            if (candidates.Count == 0) continue;

            // One Databases folder is shared by every instance; file names carry the database name
            // and a timestamp.
            var folder = Path.Combine(backup.Folder, "Databases");
            Directory.CreateDirectory(folder);
            try
            {
                // A failed grant is only logged, because BackupDatabaseAsync falls back to SQL
                // Server's default backup folder when the write is refused.
                DataFolder.GrantServiceAccess(folder, instance);
            }
            catch (Exception ex)
            {
                SetupLog.Warn($"Backup folder access for SQL Server not granted: {ex.Message}");
            }

            foreach (var database in candidates)
            {
                ct.ThrowIfCancellationRequested();
                status($"Backing up '{database}' on {instance.ServerName}...");
                try
                {
                    // Unlike the connection step, this throws for every instance, important or
                    // not, so one unreadable database on any reachable instance stops the whole
                    // backup.
                    backup.Databases.Add(await BackupDatabaseAsync(login, database, folder, instance));
                }
                catch (Exception ex)
                {
                    throw new InvalidOperationException($"The company database '{database}' on {instance.ServerName} could not be backed up: {ex.Message}. Nothing was uninstalled - fix this (free disk space, SQL Server running) and click Retry.", ex);
                }
            }
        }

        // The settings (LAN, setup choices, licence state) that were left behind.
        status("Copying ElraTro's settings and licence...");
        // Skip entries match only top-level subfolders, for example "Backups\…", so earlier safety
        // backups and logs are not copied into the new one.
        CopyFolder(MachineSetup.DataFolder, Path.Combine(backup.Folder, "ProgramData"), new[] { "Backups", "Setup", "Logs" }, backup);

        var userSettings = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ElraTro Pro");
        CopyFolder(userSettings, Path.Combine(backup.Folder, "AppData"), new[] { "Logs", "Cache", "Updates" }, backup);

        // UTF-8 without a byte-order mark.
        File.WriteAllText(Path.Combine(backup.Folder, "READ-ME.txt"), ReadMe(backup), new System.Text.UTF8Encoding(false));
        SetupLog.Info($"Safety backup in {backup.Folder}: {backup.Databases.Count} database(s)");
        return backup;
    }

    /// <summary>
    /// Opens master with a 30-second connect timeout and returns the line written into the READ-ME,
    /// such as "Sales (PC\SQLEXPRESS) -&gt; …\Sales_…bak".
    /// </summary>
    static async Task<string> BackupDatabaseAsync(SqlLogin login, string database, string folder, SqlInstance instance)
    {
        using var c = await login.OpenAsync("master", 30);
        var file = Path.Combine(folder, $"{Safe(database)}_{DateTime.Now:yyyyMMdd_HHmmss}.bak");
        try
        {
            await BackupToAsync(c, database, file);
        }
        catch (SqlException ex)
        {
            // The instance account may not be allowed to write to this particular folder:
            // fall back to SQL Server's own Backup folder, which it can always write to.
            SetupLog.Warn($"Backup of {database} into {folder} refused ({ex.Message}) - using SQL Server's Backup folder.");
            // Only a SqlException triggers the fallback; other errors propagate to BackupAsync.
            using var q = new SqlCommand("SELECT CAST(SERVERPROPERTY('InstanceDefaultBackupPath') AS NVARCHAR(4000))", c);
            var sqlFolder = await q.ExecuteScalarAsync() as string;
            // With no default path reported, the original SqlException is rethrown unchanged.
            if (string.IsNullOrWhiteSpace(sqlFolder)) throw;
            // The file then lives outside the safety folder; the returned line and the READ-ME
            // point to this path.
            file = Path.Combine(sqlFolder, $"{Safe(database)}_before-reinstall_{DateTime.Now:yyyyMMdd_HHmmss}.bak");
            await BackupToAsync(c, database, file);
        }

        // Verify the file SQL Server just wrote - the owner needs it to restore.
        using (var v = new SqlCommand("RESTORE VERIFYONLY FROM DISK = @f WITH CHECKSUM", c) { CommandTimeout = 0 })
        {
            // CommandTimeout 0 means no time limit, since verifying a large backup can take long.
            v.Parameters.AddWithValue("@f", file);
            await v.ExecuteNonQueryAsync();
        }

        SetupLog.Info($"Backed up and verified {database} ({instance.ServerName}) -> {file}");
        return $"{database} ({instance.ServerName}) -> {file}";
    }

    // The backup itself runs as SQL Server's service account, so it needs write access to the folder.
    static async Task BackupToAsync(SqlConnection c, string database, string file)
    {
        // The database name cannot be a parameter, so it is bracket-quoted with ] doubled, e.g.
        // a]b becomes [a]]b]. COPY_ONLY keeps this backup outside the database's regular backup
        // sequence, and INIT overwrites any earlier backup sets in the file.
        var sql = $"BACKUP DATABASE [{database.Replace("]", "]]")}] TO DISK = @f WITH COPY_ONLY, INIT, CHECKSUM, NAME = @n";
        using var cmd = new SqlCommand(sql, c) { CommandTimeout = 0 };
        cmd.Parameters.AddWithValue("@f", file);
        cmd.Parameters.AddWithValue("@n", $"ElraTro safety backup before reinstall {DateTime.Now:dd-MMM-yyyy HH:mm}");
        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Files that are in use (IOException) are noted and skipped one by one. Any other exception,
    /// such as access denied, ends the copy of the rest of the folder with a single note.
    /// </summary>
    static void CopyFolder(string from, string to, string[] skip, SafetyBackup backup)
    {
        if (!Directory.Exists(from)) return;
        try
        {
            foreach (var file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
            {
                var relative = file.Substring(from.Length).TrimStart(Path.DirectorySeparatorChar);
                if (skip.Any(s => relative.StartsWith(s + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))) continue;
                var target = Path.Combine(to, relative);
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                try
                {
                    File.Copy(file, target, overwrite: true);
                }
                catch (IOException ex)
                {
                    backup.Notes.Add($"Not copied (in use): {file} - {ex.Message}");
                }
            }
        }
        catch (Exception ex)
        {
            backup.Notes.Add($"{from} not fully copied: {ex.Message}");
            SetupLog.Warn($"Copy {from}: {ex.Message}");
        }
    }

    /// <summary>
    /// Builds the text of READ-ME.txt from the collected database lines and notes.
    /// </summary>
    static string ReadMe(SafetyBackup backup)
    {
        var sb = new System.Text.StringBuilder();
        sb.AppendLine($"ElraTro safety backup - made by ElraTro Setup on {DateTime.Now:dd-MMM-yyyy HH:mm} before removing the old version.");
        sb.AppendLine("Nothing was deleted: your company databases and settings are still in place. This folder is an extra copy.");
        sb.AppendLine();
        sb.AppendLine("Company databases (SQL Server backups - restore them with ElraTro Setup > Reinstallation, or SQL Server Management Studio):");
        if (backup.Databases.Count == 0) sb.AppendLine("  (no ElraTro database on this PC - e.g. a LAN client or an online / VPS installation)");
        foreach (var d in backup.Databases) sb.AppendLine($"  {d}");
        sb.AppendLine();
        sb.AppendLine("ProgramData  = licence, setup choices and LAN settings (C:\\ProgramData\\ElraTro Pro)");
        sb.AppendLine("AppData      = this Windows user's ElraTro settings (AppData\\Local\\ElraTro Pro)");
        if (backup.Notes.Count > 0)
        {
            sb.AppendLine();
            sb.AppendLine("Notes:");
            foreach (var n in backup.Notes) sb.AppendLine($"  {n}");
        }
        return sb.ToString();
    }

    /// <summary>
    /// Removes the old program through its own uninstaller, so its entry and version values are cleared too. Company databases are never touched.
    /// Stops with an error if the uninstaller is missing, fails, or leaves the program installed.
    /// </summary>
    public static async Task UninstallAsync(ExistingInstall existing, Action<string> status)
    {
        // A missing uninstaller stops here, before any ElraTro process is closed.
        var uninstaller = existing.Uninstaller;
        // Checked before any process is closed, so a missing uninstaller leaves the running app
        // alone.
        if (string.IsNullOrWhiteSpace(uninstaller) || !File.Exists(uninstaller))
        {
            throw new InvalidOperationException($"The uninstaller of ElraTro {existing.Version} was not found in {existing.Folder}. Remove it from Windows Settings > Apps, then click Retry. (Your data was backed up and is not affected.)");
        }

        status("Closing ElraTro...");
        foreach (var name in AppProcesses)
        foreach (var p in System.Diagnostics.Process.GetProcessesByName(name))
        {
            try
            {
                // CloseMainWindow returns false for processes without a main window, which are
                // then killed at once. Windowed ones get 5 seconds to exit before the kill, and
                // the kill gets up to 10 seconds.
                if (!p.CloseMainWindow() || !p.WaitForExit(5000)) { p.Kill(); p.WaitForExit(10000); }
            }
            catch (Exception ex) { SetupLog.Warn($"Could not close {name}: {ex.Message}"); }
            finally { p.Dispose(); }
        }

        status($"Uninstalling ElraTro {existing.Version} (program files only - your data stays)...");
        MachineSetup.EnsureDataFolder();
        // The uninstaller's own log goes to the setup log folder, and its path is quoted in the
        // error message below.
        var log = Path.Combine(MachineSetup.LogFolder, $"ElraTro-Uninstall-{DateTime.Now:yyyyMMdd-HHmmss}.log");
        Directory.CreateDirectory(MachineSetup.LogFolder);
        // Runs from the uninstaller's own folder with its arguments logged.
        var code = await ProcessRunner.RunAsync(uninstaller, $"/VERYSILENT /SUPPRESSMSGBOXES /NORESTART /LOG=\"{log}\"", Path.GetDirectoryName(uninstaller), true);

        // Any non-zero exit code counts as failure here; ProcessRunner.IsSuccess is not used.
        if (code != 0)
        {
            throw new InvalidOperationException($"The uninstaller of ElraTro {existing.Version} stopped (exit code {code}). Close ElraTro if it is open and click Retry. Your data was backed up and is not affected. Details: {log}");
        }

        // Inno Setup returns before Windows has finished removing the folder's contents.
        for (var i = 0; i < 240 && StillInstalled(existing); i++)
        {
            // At most 240 × 500 ms, which is 2 minutes, of waiting.
            await Task.Delay(500);
        }

        // Checked once more after the loop, so a timeout and a finished removal are told apart.
        if (StillInstalled(existing))
        {
            throw new InvalidOperationException($"ElraTro {existing.Version} is still installed after its uninstaller ran. Remove it from Windows Settings > Apps, then click Retry. Your data was backed up and is not affected.");
        }

        SetupLog.Info($"Uninstalled ElraTro {existing.Version} from {existing.Folder}");
    }

    static bool StillInstalled(ExistingInstall existing)
    {
        // The program executable still in its folder counts as installed, whatever the registry
        // says.
        if (File.Exists(Path.Combine(existing.Folder, AppInstaller.AppExe))) return true;
        try
        {
            // Per-user installs are looked up in HKCU's default view; machine-wide ones in HKLM's
            // 64-bit view first, then its 32-bit view.
            using var baseKey = RegistryKey.OpenBaseKey(existing.PerUser ? RegistryHive.CurrentUser : RegistryHive.LocalMachine, existing.PerUser ? RegistryView.Default : RegistryView.Registry64);
            using var entry = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{E6805D97-4B52-474F-A162-8E303B718131}_is1");
            if (entry is not null) return true;
            // A per-user install has no HKLM entry to check.
            if (existing.PerUser) return false;

            using var baseKey32 = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);
            using var entry32 = baseKey32.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{E6805D97-4B52-474F-A162-8E303B718131}_is1");
            return entry32 is not null;
        }
        catch { return false; }
    }

    /// <summary>
    /// Returns the company databases except those with the preview prefix, plus each online user
    /// database named company + "_SyncCenter". For example, Acme and Acme_SyncCenter are both kept,
    /// while Other_SyncCenter without Other is left out.
    /// </summary>
    static async Task<List<string>> ErpDatabasesAsync(SqlLogin login)
    {
        var databases = await CompanyDatabases.ListAsync(login);
        var erp = databases.Select(d => d.Name).Where(n => !n.StartsWith(DatabaseRestore.PreviewPrefix, StringComparison.OrdinalIgnoreCase)).ToList();

        // plus the background-sync databases of those companies (name_SyncCenter)
        var all = new List<string>();
        using (var c = await login.OpenAsync("master", 15))
        {
            // database_id > 4 leaves out the system databases; state 0 keeps only online ones.
            using var cmd = new SqlCommand("SELECT name FROM sys.databases WHERE database_id > 4 AND state = 0", c);
            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync()) all.Add(r.GetString(0));
        }
        var sync = all.Where(n => n.EndsWith("_SyncCenter", StringComparison.OrdinalIgnoreCase)
            && erp.Contains(n.Substring(0, n.Length - "_SyncCenter".Length), StringComparer.OrdinalIgnoreCase));

        // Distinct ignores case, so a name listed by both queries appears once.
        return erp.Concat(sync).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }

    static SetupInfo? ReadSetupInfo()
    {
        try
        {
            // Any read or parse error gives null, the same as a missing file.
            return File.Exists(LicenseEndpoints.SetupFilePath) ? LicenseJson.Deserialize<SetupInfo>(File.ReadAllText(LicenseEndpoints.SetupFilePath)) : null;
        }
        catch { return null; }
    }

    /// <summary>
    /// Keeps letters, digits, '-' and '_' and turns everything else into '_', e.g. "My Co.2"
    /// becomes "My_Co_2".
    /// </summary>
    static string Safe(string name) => new(name.Select(ch => char.IsLetterOrDigit(ch) || ch is '-' or '_' ? ch : '_').ToArray());
}
