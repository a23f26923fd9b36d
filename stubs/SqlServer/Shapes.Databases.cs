// A stand-in for SQL Server: shapes of database statements - CREATE / DROP / ALTER DATABASE, BACKUP DATABASE,
// RESTORE HEADERONLY / FILELISTONLY / VERIFYONLY / DATABASE - on the databases' SQLite files.
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace ElraTro.Stubs.SqlServer;

static partial class Engine
{
    const string FileSpec = @"\( (?:[^()']|'(?:[^']|'')*')+ \)";

    static void DatabaseShapes()
    {
        Add("CREATE DATABASE", $@"CREATE DATABASE (?<db>{{N}})(?: ON(?: PRIMARY)? (?<data>{FileSpec})(?: , (?<more>{FileSpec}))*)?(?: LOG ON (?<log>{FileSpec}))?(?<attach> FOR (?:ATTACH|ATTACH_REBUILD_LOG))?", CreateDatabase);
        Add("DROP DATABASE", @"DROP DATABASE (?<db>{N})", DropDatabase);
        // SQL Server accepts many more SET options, such as MULTI_USER and RESTRICTED_USER, and
        // the terminations ROLLBACK AFTER n and NO_WAIT. This pattern matches only SINGLE_USER,
        // OFFLINE or ONLINE, optionally with WITH ROLLBACK IMMEDIATE.
        Add("ALTER DATABASE SET SINGLE_USER / OFFLINE / ONLINE", @"ALTER DATABASE (?<db>{N}) SET (?<opt>SINGLE_USER|OFFLINE|ONLINE)(?: WITH (?<term>ROLLBACK IMMEDIATE))?", AlterDatabaseState);
        Add("ALTER DATABASE MODIFY NAME", @"ALTER DATABASE (?<db>{N}) MODIFY NAME = (?<new>{N})", c =>
        {
            var db = AlterableDatabase(c);
            string name = c.Name("new");
            lock (c.State.Sync)
            {
                if (c.State.FindDatabase(name) != null) throw new SqlError(1801, 16, $"Database '{name}' already exists. Choose a different database name.");
                db.Name = name;
                c.State.Save();
            }
            c.Info($"The database name '{name}' has been set.");
            c.Done();
        });
        Add("EXEC xp_fileexist", @"EXEC(?:UTE)? (?:master \. )?(?:dbo \. |sys \. )?xp_fileexist (?<path>{V})", c =>
        {
            // The path as this server's machine sees it: file exists, is a directory, parent directory exists.
            string path = c.Value(c.M.Groups["path"]) ?? "";
            string parent = Path.GetDirectoryName(path);
            var rs = new ResultSet();
            rs.Columns.AddRange(new[] { new Column("File Exists", SqlType.Int), new Column("File is a Directory", SqlType.Int), new Column("Parent Directory Exists", SqlType.Int) });
            rs.Rows.Add(new object[] { File.Exists(path) ? 1 : 0, Directory.Exists(path) ? 1 : 0, !string.IsNullOrEmpty(parent) && Directory.Exists(parent) ? 1 : 0 });
            c.Results(rs);
        });
        Add("BACKUP DATABASE", @"BACKUP DATABASE (?<db>{N}) TO DISK = (?<file>{V})(?: WITH (?<opts>.+))?", BackupDatabase);
        Add("RESTORE HEADERONLY / FILELISTONLY / VERIFYONLY", @"RESTORE (?<kind>HEADERONLY|FILELISTONLY|VERIFYONLY) FROM DISK = (?<file>{V})(?: WITH (?<opts>.+))?", RestoreInfo);
        Add("RESTORE DATABASE", @"RESTORE DATABASE (?<db>{N}) FROM DISK = (?<file>{V})(?: WITH (?<opts>.+))?", RestoreDatabase);
    }

    /// <summary>Items of a WITH list, split at the commas outside parentheses; each as its tokens' text.</summary>
    static List<List<Token>> WithOptions(Ctx c)
    {
        var result = new List<List<Token>>();
        int at = c.Tokens.FindIndex(t => t.Is("WITH"));
        if (at < 0) return result;
        var current = new List<Token>();
        for (int i = at + 1; i < c.Tokens.Count; i++)
        {
            if (c.Tokens[i].IsSym(",")) { result.Add(current); current = new List<Token>(); }
            else current.Add(c.Tokens[i]);
        }
        result.Add(current);
        return result;
    }

    static bool CanCreateDatabases(Ctx c) => c.State.InServerRole(c.S.Login, "dbcreator");

    static bool OwnsOrCreates(Ctx c, Database db) =>
        CanCreateDatabases(c) || string.Equals(db.OwnerSid, c.S.Login.Sid, StringComparison.OrdinalIgnoreCase);

    static Database AlterableDatabase(Ctx c)
    {
        string name = c.Name("db");
        var db = c.State.FindDatabase(name);
        if (db == null || !OwnsOrCreates(c, db))
            throw new SqlError(5011, 14, $"User does not have permission to alter database '{name}', the database does not exist, or the database is not in a state that allows access checks.")
                { Next = new SqlError(5069, 16, "ALTER DATABASE statement failed.") };
        return db;
    }

    /// <summary>The path as this machine sees it; a file SQL Server cannot place fails as it does on a missing folder.</summary>
    static void CheckFolder(string path, SqlError next)
    {
        string dir = Path.GetDirectoryName(path);
        if (string.IsNullOrEmpty(dir) || !Path.IsPathRooted(path) || !Directory.Exists(dir))
            throw new SqlError(5133, 16, $"Directory lookup for the file \"{path}\" failed with the operating system error 2(The system cannot find the file specified.).") { Next = next };
    }

    static Dictionary<string, string> Spec(Ctx c, string spec)
    {
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (Match m in Regex.Matches(spec, $@"(?<k>\w+) = (?<v>{V}|{N})", RegexOptions.IgnoreCase))
        {
            string v = m.Groups["v"].Value;
            result[m.Groups["k"].Value] = v.StartsWith("'") || v.StartsWith("N'", StringComparison.OrdinalIgnoreCase) || v.StartsWith("@") ? c.Value(v) : Unquote(v);
        }
        return result;
    }

    static void CreateDatabase(Ctx c)
    {
        string name = c.Name("db");
        if (!CanCreateDatabases(c)) throw new SqlError(262, 14, "CREATE DATABASE permission denied in database 'master'.");
        var failed = new SqlError(1802, 16, "CREATE DATABASE failed. Some file names listed could not be created. Check related errors.");
        var data = c.Has("data") ? Spec(c, c.M.Groups["data"].Value) : new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var log = c.Has("log") ? Spec(c, c.M.Groups["log"].Value) : new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        bool attach = c.Has("attach");
        // Further files in the ON list: a log file (.ldf) listed there is the log, as when attaching an .mdf with its .ldf.
        foreach (Capture more in c.M.Groups["more"].Captures)
        {
            var spec = Spec(c, more.Value);
            // SQL Server accepts several data files and filegroups in the ON list. This stub keeps
            // one data file and one log file, so any further ON file that is not the first .ldf
            // throws 5009.
            if (spec.TryGetValue("FILENAME", out var f) && f.EndsWith(".ldf", StringComparison.OrdinalIgnoreCase) && !log.ContainsKey("FILENAME")) log = spec;
            else throw new SqlError(5009, 16, "This server keeps a database in one data file and one log file; list one data file and one log file.") { Next = failed };
        }
        string dataFile = data.GetValueOrDefault("FILENAME") ?? Path.Combine(c.State.Folder, name + ".mdf");
        string logFile = log.GetValueOrDefault("FILENAME") ?? (attach && data.ContainsKey("FILENAME")
            ? Path.Combine(Path.GetDirectoryName(dataFile) ?? "", Path.GetFileNameWithoutExtension(dataFile) + "_log.ldf")
            : Path.Combine(c.State.Folder, name + "_log.ldf"));
        if (attach && !data.ContainsKey("FILENAME")) throw new SqlError(1828, 16, "The FOR ATTACH option requires that at least the primary file be specified.");
        lock (c.State.Sync)
        {
            if (c.State.FindDatabase(name) != null) throw new SqlError(1801, 16, $"Database '{name}' already exists. Choose a different database name.");
            CheckFolder(dataFile, failed);
            CheckFolder(logFile, failed);
            foreach (var other in c.State.Databases)
                foreach (var f in new[] { other.DataFile, other.LogFile })
                    if (string.Equals(Path.GetFullPath(f), Path.GetFullPath(dataFile), StringComparison.Ordinal) || string.Equals(Path.GetFullPath(f), Path.GetFullPath(logFile), StringComparison.Ordinal))
                        throw new SqlError(1834, 16, $"The file '{f}' cannot be overwritten.  It is being used by database '{other.Name}'.") { Next = failed };
            var db = new Database
            {
                Name = name, Id = c.State.NextDatabaseId++, DataFile = dataFile, LogFile = logFile,
                LogicalData = data.GetValueOrDefault("NAME") ?? name, LogicalLog = log.GetValueOrDefault("NAME") ?? name + "_log",
                OwnerSid = c.S.Login.Sid
            };
            if (attach)
            {
                if (!File.Exists(dataFile))
                    throw new SqlError(5120, 16, $"Unable to open the physical file \"{dataFile}\". Operating system error 2: \"2(The system cannot find the file specified.)\".") { Next = failed };
                var header = new byte[16];
                using (var f = File.OpenRead(dataFile)) f.ReadExactly(header, 0, Math.Min(16, (int)f.Length));
                // The attached data file must begin with the 16-byte SQLite header. SQL Server
                // instead expects its own primary data file format, so a real .mdf is rejected
                // here with 5172.
                if (System.Text.Encoding.ASCII.GetString(header) != "SQLite format 3\0")
                    throw new SqlError(5172, 16, $"The header for file '{dataFile}' is not a valid database file header. The FILE SIZE property is incorrect.") { Next = failed };
                try { CheckReadable(dataFile); }
                catch (SqliteException)
                {
                    throw new SqlError(5172, 16, $"The header for file '{dataFile}' is not a valid database file header. The FILE SIZE property is incorrect.") { Next = failed };
                }
                if (!File.Exists(logFile))
                {
                    WriteLog(logFile, name);
                    c.Info($"New log file '{logFile}' was created.", 5007);
                }
            }
            else
            {
                foreach (var f in new[] { dataFile, logFile })
                    if (File.Exists(f))
                        throw new SqlError(5170, 16, $"Cannot create file '{f}' because it already exists. Change the file path or the file name, and retry the operation.") { Next = failed };
                Server.CreateFile(dataFile);
                WriteLog(logFile, name);
            }
            c.State.Databases.Add(db);
            c.State.Save();
        }
        c.Done();
    }

    /// <summary>Reads the file's schema: a damaged SQLite file fails here, before it is attached.</summary>
    static void CheckReadable(string dataFile)
    {
        using var conn = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = dataFile, Mode = SqliteOpenMode.ReadOnly, Pooling = false }.ToString());
        conn.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT COUNT(*) FROM sqlite_master";
        cmd.ExecuteScalar();
    }

    /// <summary>
    /// The log file this stub writes holds one line of text and no transaction records. A SQL
    /// Server log file is a binary transaction log.
    /// </summary>
    static void WriteLog(string path, string database) =>
        File.WriteAllText(path, $"Transaction log of the SQL Server stand-in for database '{database}' (the data lives in the SQLite data file).\n");

    static void DropDatabase(Ctx c)
    {
        string name = c.Name("db");
        lock (c.State.Sync)
        {
            var db = c.State.FindDatabase(name);
            if (db == null || !OwnsOrCreates(c, db))
                throw new SqlError(3701, 11, $"Cannot drop the database '{name}', because it does not exist or you do not have permission.");
            if (db.IsSystem) throw new SqlError(3708, 16, $"Cannot drop the database '{db.Name}' because it is a system database.");
            if (c.S.Database == db || !c.S.Server.FreeOf(db, c.S))
                throw new SqlError(3702, 16, $"Cannot drop database \"{db.Name}\" because it is currently in use.");
            c.State.Databases.Remove(db);
            c.State.Save();
            SqliteConnection.ClearAllPools();
            foreach (var f in new[] { db.DataFile, db.LogFile })
                try { File.Delete(f); } catch (IOException) { }
        }
        c.Done();
    }

    static void AlterDatabaseState(Ctx c)
    {
        var db = AlterableDatabase(c);
        string opt = c.M.Groups["opt"].Value.ToUpperInvariant();
        string term = c.M.Groups["term"].Value.ToUpperInvariant();
        if (db.IsSystem) throw new SqlError(5058, 16, $"Option '{opt}' cannot be set in database '{db.Name}'.") { Next = new SqlError(5069, 16, "ALTER DATABASE statement failed.") };
        // Every option but ONLINE needs the other sessions out of the database.
        if (opt != "ONLINE") c.S.Server.FreeOf(db, c.S);
        var others = c.S.Server.SessionsIn(db, c.S);
        if (opt != "ONLINE" && others.Count > 0)
        {
            if (!term.StartsWith("ROLLBACK"))
                throw new SqlError(5061, 16, $"ALTER DATABASE failed because a lock could not be placed on database '{db.Name}'. Try again later.") { Next = new SqlError(5069, 16, "ALTER DATABASE statement failed.") };
            foreach (var s in others) c.S.Server.Kill(s);
            c.Info($"Nonqualified transactions are being rolled back. Estimated rollback completion: 100%.", 5060);
        }
        lock (c.State.Sync)
        {
            switch (opt)
            {
                case "SINGLE_USER": db.SingleUser = true; break;
                case "OFFLINE":
                    if (c.S.Database == db) throw new SqlError(5064, 16, $"Changes to the state or options of database '{db.Name}' cannot be made at this time. The database is in single-user mode, and a user is currently connected to it.");
                    db.Offline = true; break;
                case "ONLINE": db.Offline = false; break;
            }
            c.State.Save();
        }
        c.Done();
    }

    static void BackupDatabase(Ctx c)
    {
        string name = c.Name("db");
        string path = c.Value(c.M.Groups["file"]);
        var terminating = BackupFile.Terminating("BACKUP DATABASE");
        var db = c.State.FindDatabase(name)
            ?? throw new SqlError(911, 16, $"Database '{name}' does not exist. Make sure that the name is entered correctly.") { Next = terminating };
        if (db.Name.Equals("tempdb", StringComparison.OrdinalIgnoreCase)) throw new SqlError(3147, 16, "Backup and restore operations are not allowed on database tempdb.") { Next = terminating };
        if (!c.State.IsSysAdmin(c.S.Login) && !c.State.InDatabaseRole(db, c.S.Login, "db_owner") && !c.State.InDatabaseRole(db, c.S.Login, "db_backupoperator"))
            throw new SqlError(262, 14, $"BACKUP DATABASE permission denied in database '{db.Name}'.") { Next = terminating };
        if (c.S.Server.IsOffline(db)) throw new SqlError(942, 14, $"Database '{db.Name}' cannot be opened because it is offline.") { Next = terminating };
        bool init = false, copyOnly = false, checksum = false;
        string backupName = null;
        foreach (var o in WithOptions(c))
        {
            string key = o[0].Text.ToUpperInvariant();
            switch (key)
            {
                case "INIT": init = true; break;
                case "COPY_ONLY": copyOnly = true; break;
                case "CHECKSUM": checksum = true; break;
                case "NAME": backupName = c.Value(o[^1].Text); break;
                // SQL Server's BACKUP takes many more WITH options, such as FORMAT, COMPRESSION,
                // STATS and DIFFERENTIAL. Here any option other than INIT, COPY_ONLY, CHECKSUM and
                // NAME is a syntax error.
                default: throw SqlError.Syntax(o[0].Text);
            }
        }
        if (string.IsNullOrEmpty(path) || !Path.IsPathRooted(path) || !Directory.Exists(Path.GetDirectoryName(path)))
            throw BackupFile.CannotOpen(path ?? "", new DirectoryNotFoundException(), "BACKUP DATABASE");
        byte[] data;
        try { data = Snapshot(db); }
        catch (SqliteException) { throw new SqlError(945, 14, Server.Inaccessible(db).Message) { Next = terminating }; }
        var start = DateTime.Now;
        var set = new BackupSet
        {
            BackupName = backupName, DatabaseName = db.Name, ServerName = c.S.Server.ServerName,
            BackupStart = start, BackupFinish = DateTime.Now, DatabaseCreated = db.Created, Recovery = db.Recovery,
            CompatibilityLevel = db.CompatibilityLevel, LogicalData = db.LogicalData, LogicalLog = db.LogicalLog,
            DataFile = db.DataFile, LogFile = db.LogFile, CopyOnly = copyOnly, HasChecksum = checksum, OwnerSid = db.OwnerSid, Users = db.Users
        };
        try { set = BackupFile.Write(path, set, data, init); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            throw BackupFile.CannotOpen(path, e, "BACKUP DATABASE");
        }
        // These figures are derived, not measured as SQL Server's are. The data page count is the
        // byte length divided by 8192, plus one; for example, 20000 bytes gives 3 pages. The log
        // always counts as 1 page, and the elapsed time is fixed at 0.010 seconds.
        int pages = data.Length / 8192 + 1;
        c.Info($"Processed {pages} pages for database '{db.Name}', file '{db.LogicalData}' on file {set.Position}.", 4035);
        c.Info($"Processed 1 pages for database '{db.Name}', file '{db.LogicalLog}' on file {set.Position}.", 4035);
        c.Info($"BACKUP DATABASE successfully processed {pages + 1} pages in 0.010 seconds ({data.Length / 1048576.0 / 0.01:0.000} MB/sec).", 3014);
        c.Done();
    }

    /// <summary>A consistent copy of a database's SQLite file, taken with SQLite's online backup.</summary>
    static byte[] Snapshot(Database db)
    {
        string tmp = Path.Combine(Path.GetTempPath(), "sqlstandin-" + Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            using (var src = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = db.DataFile, Mode = SqliteOpenMode.ReadOnly, Pooling = false }.ToString()))
            using (var dst = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = tmp, Pooling = false }.ToString()))
            {
                src.Open(); dst.Open();
                src.BackupDatabase(dst);
            }
            return File.ReadAllBytes(tmp);
        }
        finally { try { File.Delete(tmp); } catch (IOException) { } }
    }

    /// <summary>The first backup set in the file, as RESTORE reads it when no FILE = n is given.</summary>
    static BackupSet ReadSet(string path, string operation, bool withData) => BackupFile.Read(path, withData, operation)[0];

    static void RestoreInfo(Ctx c)
    {
        string kind = c.M.Groups["kind"].Value.ToUpperInvariant();
        string path = c.Value(c.M.Groups["file"]) ?? "";
        string operation = kind switch { "VERIFYONLY" => "VERIFY DATABASE", "FILELISTONLY" => "RESTORE FILELIST", _ => "RESTORE HEADERONLY" };
        if (!CanCreateDatabases(c) && !c.State.InServerRole(c.S.Login, "sysadmin"))
            throw new SqlError(262, 14, "CREATE DATABASE permission denied in database 'master'.") { Next = BackupFile.Terminating(operation) };
        foreach (var o in WithOptions(c))
            if (!o[0].Is("CHECKSUM"))
                throw SqlError.Syntax(o[0].Text);
        switch (kind)
        {
            case "HEADERONLY":
            {
                var sets = BackupFile.Read(path, withData: false, operation);
                c.Results(Header(sets));
                break;
            }
            case "FILELISTONLY":
            {
                var set = ReadSet(path, operation, withData: false);
                c.Results(FileList(set));
                break;
            }
            case "VERIFYONLY":
            {
                var set = ReadSet(path, operation, withData: true);
                var hash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(set.Data));
                if (!hash.Equals(set.Sha256, StringComparison.OrdinalIgnoreCase))
                    throw new SqlError(3189, 16, $"Damage to the backup set was detected.") { Next = BackupFile.Terminating(operation) };
                c.Info($"The backup set on file {set.Position} is valid.");
                c.Done();
                break;
            }
        }
    }

    /// <summary>RESTORE HEADERONLY: the columns that carry what BACKUP DATABASE recorded (DatabaseRestore reads the names and dates).</summary>
    static ResultSet Header(List<BackupSet> sets)
    {
        var rs = new ResultSet();
        // SQL Server's RESTORE HEADERONLY returns several dozen columns, including BackupType,
        // FirstLSN and DatabaseVersion. This stub returns only these nine.
        rs.Columns.AddRange(new[]
        {
            new Column("BackupName", SqlType.NVarChar), new Column("Position", SqlType.SmallInt), new Column("ServerName", SqlType.NVarChar),
            new Column("DatabaseName", SqlType.NVarChar), new Column("BackupStartDate", SqlType.DateTime), new Column("BackupFinishDate", SqlType.DateTime),
            new Column("HasBackupChecksums", SqlType.Bit), new Column("IsCopyOnly", SqlType.Bit), new Column("RecoveryModel", SqlType.NVarChar),
        });
        foreach (var s in sets)
            rs.Rows.Add(new object[] { s.BackupName, s.Position, s.ServerName, s.DatabaseName, s.BackupStart, s.BackupFinish, s.HasChecksum, s.CopyOnly, s.Recovery });
        return rs;
    }

    /// <summary>RESTORE FILELISTONLY: each file's logical and physical name and type (D data, L log), as RESTORE ... WITH MOVE names them.</summary>
    static ResultSet FileList(BackupSet s)
    {
        var rs = new ResultSet();
        // SQL Server's RESTORE FILELISTONLY also returns columns such as FileGroupName, Size and
        // MaxSize. This stub returns only these four, with FileId fixed at 1 for the data file and
        // 2 for the log file.
        rs.Columns.AddRange(new[] { new Column("LogicalName", SqlType.NVarChar), new Column("PhysicalName", SqlType.NVarChar), new Column("Type", SqlType.NVarChar), new Column("FileId", SqlType.BigInt) });
        rs.Rows.Add(new object[] { s.LogicalData, s.DataFile, "D", 1L });
        rs.Rows.Add(new object[] { s.LogicalLog, s.LogFile, "L", 2L });
        return rs;
    }

    static void RestoreDatabase(Ctx c)
    {
        string name = c.Name("db");
        string path = c.Value(c.M.Groups["file"]) ?? "";
        const string operation = "RESTORE DATABASE";
        var planning = new SqlError(3119, 16, "Problems were identified while planning for the RESTORE statement. Previous messages provide details.") { Next = BackupFile.Terminating(operation) };
        bool replace = false;
        var moves = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var o in WithOptions(c))
        {
            string key = o[0].Text.ToUpperInvariant();
            switch (key)
            {
                case "REPLACE": replace = true; break;
                case "MOVE":
                    if (o.Count != 4 || !o[2].Is("TO")) throw SqlError.Syntax(o[0].Text);
                    moves[c.Value(o[1].Text) ?? ""] = c.Value(o[3].Text);
                    break;
                case "RECOVERY": break;
                // SQL Server's RESTORE DATABASE also accepts options such as NORECOVERY, FILE = n
                // and STATS. Here any option other than REPLACE, MOVE and RECOVERY is a syntax
                // error, and the first backup set is always restored.
                default: throw SqlError.Syntax(o[0].Text);
            }
        }
        var set = ReadSet(path, operation, withData: true);
        lock (c.State.Sync)
        {
            var existing = c.State.FindDatabase(name);
            if (!CanCreateDatabases(c) && !(existing != null && c.State.InDatabaseRole(existing, c.S.Login, "db_owner")))
                throw new SqlError(3110, 14, $"User does not have permission to RESTORE database '{name}'.") { Next = BackupFile.Terminating(operation) };
            if (existing != null)
            {
                if (existing.IsSystem) throw new SqlError(3108, 16, "To restore the master database, the server must be running in single-user mode.") { Next = BackupFile.Terminating(operation) };
                if (!replace && !existing.Name.Equals(set.DatabaseName, StringComparison.OrdinalIgnoreCase))
                    throw new SqlError(3154, 16, $"The backup set holds a backup of a database other than the existing '{existing.Name}' database.") { Next = BackupFile.Terminating(operation) };
                if (c.S.Database == existing)
                    throw new SqlError(3102, 16, $"RESTORE cannot process database '{existing.Name}' because it is in use by this session. It is recommended that the master database be used when performing this operation.") { Next = BackupFile.Terminating(operation) };
                if (!c.S.Server.FreeOf(existing, c.S))
                    throw new SqlError(3101, 16, "Exclusive access could not be obtained because the database is in use.") { Next = BackupFile.Terminating(operation) };
            }
            string dataFile = moves.GetValueOrDefault(set.LogicalData) ?? existing?.DataFile ?? set.DataFile;
            string logFile = moves.GetValueOrDefault(set.LogicalLog) ?? existing?.LogFile ?? set.LogFile;
            foreach (var logical in moves.Keys)
                if (!logical.Equals(set.LogicalData, StringComparison.OrdinalIgnoreCase) && !logical.Equals(set.LogicalLog, StringComparison.OrdinalIgnoreCase))
                    throw new SqlError(3234, 16, $"Logical file '{logical}' is not part of database '{set.DatabaseName}'. Use RESTORE FILELISTONLY to list the logical file names.") { Next = BackupFile.Terminating(operation) };
            foreach (var (logical, file) in new[] { (set.LogicalData, dataFile), (set.LogicalLog, logFile) })
            {
                var cannot = new SqlError(3156, 16, $"File '{logical}' cannot be restored to '{file}'. Use WITH MOVE to identify a valid location for the file.") { Next = planning };
                CheckFolder(file, cannot);
                var holder = c.State.Databases.FirstOrDefault(d => d != existing &&
                    (Same(d.DataFile, file) || Same(d.LogFile, file)));
                if (holder != null)
                    throw new SqlError(1834, 16, $"The file '{file}' cannot be overwritten.  It is being used by database '{holder.Name}'.") { Next = cannot };
                if (existing == null && !replace && File.Exists(file))
                    throw new SqlError(3142, 16, $"File \"{logical}\" cannot be restored over the existing \"{file}\". Reissue the RESTORE statement using WITH REPLACE to overwrite pre-existing files, or WITH MOVE to identify an alternate location.") { Next = planning };
            }
            SqliteConnection.ClearAllPools();
            File.WriteAllBytes(dataFile, set.Data);
            WriteLog(logFile, name);
            if (existing != null && !Same(existing.DataFile, dataFile)) try { File.Delete(existing.DataFile); } catch (IOException) { }
            var db = existing ?? new Database { Name = name, Id = c.State.NextDatabaseId++ };
            db.DataFile = dataFile; db.LogFile = logFile;
            db.LogicalData = set.LogicalData; db.LogicalLog = set.LogicalLog;
            db.OwnerSid = c.S.Login.Sid;
            db.Created = set.DatabaseCreated;
            db.Recovery = set.Recovery ?? "SIMPLE";
            db.CompatibilityLevel = set.CompatibilityLevel == 0 ? 160 : set.CompatibilityLevel;
            db.Users = set.Users ?? new List<DbUser>();
            db.NextPrincipalId = Math.Max(5, db.Users.Select(u => u.PrincipalId + 1).DefaultIfEmpty(5).Max());
            db.SingleUser = false; db.Offline = false;
            if (existing == null) c.State.Databases.Add(db);
            c.State.Save();
        }
        int pages = set.Data.Length / 8192 + 1;
        c.Info($"Processed {pages} pages for database '{name}', file '{set.LogicalData}' on file {set.Position}.", 4035);
        c.Info($"Processed 1 pages for database '{name}', file '{set.LogicalLog}' on file {set.Position}.", 4035);
        // As with BACKUP, the restore time is fixed at 0.010 seconds and the log at 1 page, unlike
        // SQL Server, which reports measured figures.
        c.Info($"RESTORE DATABASE successfully processed {pages + 1} pages in 0.010 seconds ({set.Data.Length / 1048576.0 / 0.01:0.000} MB/sec).", 3014);
        c.Done();
    }

    static bool Same(string a, string b) =>
        a != null && b != null && string.Equals(Path.GetFullPath(a), Path.GetFullPath(b), StringComparison.Ordinal);
}
