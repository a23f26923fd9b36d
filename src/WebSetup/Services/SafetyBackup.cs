namespace ElraTro.WebSetup.Services;

/// <summary>
/// What OldInstall.BackupAsync made before the old version was removed: its folder, one line per
/// backed-up database ("name (server) -> file"), and notes on what was skipped.
/// </summary>
internal sealed class SafetyBackup
{
    public string Folder { get; set; } = string.Empty;
    public List<string> Databases { get; } = new();
    public List<string> Notes { get; } = new();
}
