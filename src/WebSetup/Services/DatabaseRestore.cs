namespace ElraTro.WebSetup.Services;

using System.Data.SqlClient;
using System.Linq;

/// <summary>
/// Reinstall from a backup: the chosen file is opened under an ElraTro_Preview_ name and measured,
/// then either restored under the confirmed name or dropped.
/// </summary>
internal static class DatabaseRestore
{
    public const string PreviewPrefix = "ElraTro_Preview_";

    public static string? FindLogFile(string mdf) => throw new NotImplementedException();

    public static Task<BackupPreview> PreviewAsync(SqlLogin login, string file, string? log, Func<string, string> nameFor, string? dataFolder, Action<string> status)
        => throw new NotImplementedException();

    public static Task DiscardAsync(SqlLogin login, BackupPreview preview) => throw new NotImplementedException();

    public static Task<CompanyDatabase> FinalizeAsync(SqlLogin admin, BackupPreview preview, string name, Action<string> status)
        => throw new NotImplementedException();

    public static (VersionEntry version, string problem) VersionForData(InstallerManifest manifest, CompanyDatabase data, ExistingInstall existing)
        => throw new NotImplementedException();
}
