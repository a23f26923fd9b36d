namespace ElraTro.WebSetup.Services;

internal static class SetupLog
{
    /// <summary>
    /// Gate serializes appends and the copy, so a copy never catches a half-written line.
    /// </summary>
    static readonly object Gate = new();

    /// <summary>
    /// One log file per run, in the temp folder, named after the time the process started.
    /// </summary>
    public static string FilePath { get; } = Path.Combine(Path.GetTempPath(), $"ElraTro-Setup-{DateTime.Now:yyyyMMdd-HHmmss}.log");

    public static void Info(string message) => Write("INFO ", message);

    public static void Warn(string message) => Write("WARN ", message);

    public static void Error(string message, Exception? ex = null) => Write("ERROR", ex is null ? message : $"{message}{Environment.NewLine}{ex}");

    static void Write(string level, string message)
    {
        try
        {
            // Every failure is swallowed, so an unwritable temp folder never stops setup.
            lock (Gate) File.AppendAllText(FilePath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {level} {message}{Environment.NewLine}", System.Text.Encoding.UTF8);
        }
        catch { /* logging failure must not break the setup */ }
    }

    /// <summary>Keeps a copy next to the installed application, so a later repair can still see what happened.</summary>
    public static void CopyTo(string folder)
    {
        try
        {
            Directory.CreateDirectory(folder);
            lock (Gate) File.Copy(FilePath, Path.Combine(folder, Path.GetFileName(FilePath)), overwrite: true);
        }
        catch { /* logging failure must not break the setup */ }
    }
}
