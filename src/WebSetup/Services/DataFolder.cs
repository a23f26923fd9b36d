namespace ElraTro.WebSetup.Services;

using System.Data.SqlClient;
using System.Security.AccessControl;
using System.Security.Principal;

using Microsoft.Win32;

/// <summary>
/// The folder the company database's files live in: Data under the install folder, made usable
/// by the SQL Server service (which runs under its own account, not the one running setup).
/// </summary>
internal static class DataFolder
{
    /// <summary>installFolder\Data - LocationPage's note names it.</summary>
    public static string For(string installFolder) => Path.Combine(installFolder, "Data");

    /// <summary>
    /// Creates the data folder, gives the instance's service account access to it and lets SQL
    /// Server confirm it sees the folder. Returns the folder, or null when any of that fails: the
    /// database then goes to SQL Server's own data folder, which always works.
    /// </summary>
    public static async Task<string?> PrepareAsync(SqlLogin admin, SqlInstance instance, string installFolder, Action<string> status)
    {
        var folder = For(installFolder);
        status($"Preparing the data folder {folder}...");
        try
        {
            Directory.CreateDirectory(folder);
            GrantServiceAccess(folder, instance);
        }
        catch (Exception ex)
        {
            SetupLog.Warn($"Data folder {folder} not usable by {instance.ServiceName} ({ex.Message}) - SQL Server's own data folder is used.");
            return null;
        }

        // The service sees its own drives only (a drive mapped in this session is not among them),
        // so SQL Server itself is asked: xp_fileexist looks as the service account.
        try
        {
            using var connection = await admin.OpenAsync("master", 30);
            using var command = new SqlCommand("EXEC master.dbo.xp_fileexist @path", connection);
            command.Parameters.AddWithValue("@path", folder);
            using var reader = await command.ExecuteReaderAsync();
            // Columns: file exists, is a directory, parent directory exists.
            if (await reader.ReadAsync() && Convert.ToInt32(reader.GetValue(1)) == 1)
            {
                SetupLog.Info($"Data folder for {instance.ServerName}: {folder}");
                return folder;
            }
            SetupLog.Warn($"{instance.ServerName} cannot see {folder} - SQL Server's own data folder is used.");
        }
        catch (Exception ex)
        {
            SetupLog.Warn($"{instance.ServerName} could not check {folder} ({ex.Message}) - SQL Server's own data folder is used.");
        }
        return null;
    }

    /// <summary>
    /// Full control of the folder (and what is created in it) for the instance's service: its
    /// service SID (NT SERVICE\MSSQL$NAME) and, when the service runs as another named account, that
    /// account too. Throws when the rule cannot be written.
    /// </summary>
    public static void GrantServiceAccess(string folder, SqlInstance instance)
    {
        var accounts = new List<string> { @"NT SERVICE\" + instance.ServiceName };
        var configured = ServiceAccount(instance.ServiceName);
        if (!string.IsNullOrWhiteSpace(configured)
            && !configured!.Equals("LocalSystem", StringComparison.OrdinalIgnoreCase)
            && !configured.StartsWith(@"NT AUTHORITY\", StringComparison.OrdinalIgnoreCase)
            && !accounts.Contains(configured, StringComparer.OrdinalIgnoreCase))
            accounts.Add(configured);

        var directory = new DirectoryInfo(folder);
        var security = directory.GetAccessControl();
        foreach (var account in accounts)
            security.AddAccessRule(new FileSystemAccessRule(new NTAccount(account), FileSystemRights.FullControl,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None, AccessControlType.Allow));
        directory.SetAccessControl(security);
        SetupLog.Info($"{string.Join(", ", accounts)} may use {folder}");
    }

    /// <summary>The account the service is configured to run as (its ObjectName), or null.</summary>
    private static string? ServiceAccount(string serviceName)
    {
        try
        {
            using var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var service = hklm.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\" + serviceName);
            return service?.GetValue("ObjectName") as string;
        }
        catch (Exception ex)
        {
            SetupLog.Warn($"Service account of {serviceName} not read: {ex.Message}");
            return null;
        }
    }
}
