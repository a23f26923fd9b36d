// A stand-in for SQL Server: its backup file. One file holds one or more backup sets (WITH INIT starts it anew,
// otherwise a set is appended); each set is a JSON header (what RESTORE HEADERONLY / FILELISTONLY report) followed
// by the database's SQLite file. Only this stand-in reads these files.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace ElraTro.Stubs.SqlServer;

sealed class BackupSet
{
    public int Position { get; set; }
    public string BackupName { get; set; }
    public string DatabaseName { get; set; }
    public string ServerName { get; set; }
    public DateTime BackupStart { get; set; }
    public DateTime BackupFinish { get; set; }
    public DateTime DatabaseCreated { get; set; }
    public string Recovery { get; set; }
    public int CompatibilityLevel { get; set; }
    public string LogicalData { get; set; }
    public string LogicalLog { get; set; }
    public string DataFile { get; set; }
    public string LogFile { get; set; }
    public bool CopyOnly { get; set; }
    public bool HasChecksum { get; set; }
    public string Sha256 { get; set; }
    public string OwnerSid { get; set; }
    public List<DbUser> Users { get; set; } = new();

    [System.Text.Json.Serialization.JsonIgnore] public byte[] Data { get; set; }
}

static class BackupFile
{
    static readonly byte[] Magic = Encoding.ASCII.GetBytes("SQLSERVER-STAND-IN BACKUP 1\n");

    /// <summary>Writes a backup set; with init the file holds only it, otherwise it is appended as the next position.</summary>
    public static BackupSet Write(string path, BackupSet set, byte[] data, bool init)
    {
        var existing = !init && File.Exists(path) ? Read(path, withData: true, "BACKUP DATABASE") : new List<BackupSet>();
        set.Position = existing.Count + 1;
        set.Sha256 = Convert.ToHexString(SHA256.HashData(data));
        string tmp = path + ".tmp";
        using (var f = new FileStream(tmp, FileMode.Create, FileAccess.Write))
        {
            f.Write(Magic);
            foreach (var s in existing) WriteSet(f, s, s.Data);
            WriteSet(f, set, data);
        }
        File.Move(tmp, path, true);
        return set;
    }

    static void WriteSet(Stream f, BackupSet set, byte[] data)
    {
        var header = JsonSerializer.SerializeToUtf8Bytes(set);
        f.Write(BitConverter.GetBytes(header.Length));
        f.Write(header);
        f.Write(BitConverter.GetBytes((long)data.Length));
        f.Write(data);
    }

    /// <summary>The sets in a backup file; a file that is not one of these is reported as SQL Server reports a bad media family.</summary>
    public static List<BackupSet> Read(string path, bool withData, string operation)
    {
        byte[] all;
        try { all = File.ReadAllBytes(path); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            throw CannotOpen(path, e, operation);
        }
        if (all.Length < Magic.Length || !all.AsSpan(0, Magic.Length).SequenceEqual(Magic)) throw BadMedia(path, operation);
        var sets = new List<BackupSet>();
        int pos = Magic.Length;
        try
        {
            while (pos < all.Length)
            {
                int headerLength = BitConverter.ToInt32(all, pos); pos += 4;
                var set = JsonSerializer.Deserialize<BackupSet>(all.AsSpan(pos, headerLength)); pos += headerLength;
                long dataLength = BitConverter.ToInt64(all, pos); pos += 8;
                if (pos + dataLength > all.Length) throw BadMedia(path, operation);
                if (withData) set.Data = all.AsSpan(pos, (int)dataLength).ToArray();
                pos += (int)dataLength;
                sets.Add(set);
            }
        }
        catch (Exception e) when (e is JsonException or ArgumentException)
        {
            throw BadMedia(path, operation);
        }
        return sets;
    }

    public static SqlError CannotOpen(string path, Exception e, string operation) =>
        new(3201, 16, $"Cannot open backup device '{path}'. Operating system error {(e is UnauthorizedAccessException ? "5(Access is denied.)" : e is DirectoryNotFoundException ? "3(The system cannot find the path specified.)" : "2(The system cannot find the file specified.)")}.")
        { Next = Terminating(operation) };

    public static SqlError BadMedia(string path, string operation) =>
        new(3241, 16, $"The media family on device '{path}' is incorrectly formed. SQL Server cannot process this media family.")
        { Next = Terminating(operation) };

    public static SqlError Terminating(string operation) =>
        new(3013, 16, $"{operation} is terminating abnormally.");
}
