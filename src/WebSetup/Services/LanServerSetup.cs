namespace ElraTro.WebSetup.Services;

using System.Data.SqlClient;
using System.Linq;
using System.Security.Cryptography;
using System.ServiceProcess;
using System.Text;

using ElraTro.Desktop.Setup;
using ElraTro.Licensing;

using Microsoft.Win32;

/// <summary>
/// Shares this PC's company database with the other PCs of the office: SQL Server reachable over
/// the network and with SQL sign-in, the firewall open for the local network, and an elratro_lan
/// login whose password is the connection key that client PCs are given. What it set up is kept
/// in server.lan (and for people in LAN-Connection.txt), so running setup again keeps the key.
/// </summary>
internal static class LanServerSetup
{
    public const string LanLogin = "elratro_lan";

    /// <summary>Key characters: no I, L, O, 0 or 1, which are easily misread from a screen or note.</summary>
    private const string KeyAlphabet = "ABCDEFGHJKMNPQRSTUVWXYZ23456789";
    private const int KeyLength = 16;

    /// <summary>ProgramData\ElraTro Pro\server.lan: LanServerInfo as JSON.</summary>
    public static string InfoFile => Path.Combine(MachineSetup.DataFolder, "server.lan");

    /// <summary>ProgramData\ElraTro Pro\LAN-Connection.txt: the server and key for whoever sets up a client.</summary>
    public static string ConnectionFile => Path.Combine(MachineSetup.DataFolder, "LAN-Connection.txt");

    /// <summary>
    /// The key as the login's password: upper case, letters and digits only, in groups of four
    /// joined by dashes - so "abcd efgh-jkmn pqrs" and "ABCD-EFGH-JKMN-PQRS" are the same key.
    /// </summary>
    public static string NormalizeKey(string text)
    {
        var chars = (text ?? string.Empty).ToUpperInvariant().Where(c => c is >= 'A' and <= 'Z' or >= '0' and <= '9').ToArray();
        var groups = new List<string>();
        for (var i = 0; i < chars.Length; i += 4)
            groups.Add(new string(chars, i, Math.Min(4, chars.Length - i)));
        return string.Join("-", groups);
    }

    /// <summary>A strong sa password for a new SQL Server Express (no quotes or spaces: it goes on setup's command line).</summary>
    public static string NewSaPassword()
    {
        var bytes = new byte[18];
        using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(bytes);
        // 18 bytes give 24 Base64 characters; "Sa#" and "4k" add a symbol, a digit and both cases.
        return "Sa#" + Convert.ToBase64String(bytes).Replace('+', 'x').Replace('/', 'y').TrimEnd('=') + "4k";
    }

    /// <summary>Protected for this machine (DPAPI, machine scope), Base64 - setup.json and server.lan keep passwords so.</summary>
    public static string Protect(string text)
        => Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(text), null, DataProtectionScope.LocalMachine));

    private static string Unprotect(string protectedText)
        => Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(protectedText), null, DataProtectionScope.LocalMachine));

    /// <summary>What the last LAN server setup on this PC left in server.lan, or null when there is none or it cannot be read.</summary>
    public static LanServerInfo? Load()
    {
        try
        {
            return File.Exists(InfoFile) ? LicenseJson.Deserialize<LanServerInfo>(File.ReadAllText(InfoFile)) : null;
        }
        catch (Exception ex)
        {
            SetupLog.Warn($"server.lan unreadable: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Makes this PC the LAN server of the database and returns the connection key. An earlier
    /// key (server.lan) is kept, so clients set up before still connect. The Windows settings
    /// (network access, SQL sign-in, SQL Server Browser, firewall) are set where they are found and
    /// otherwise logged; the login, the profile and the files must succeed.
    /// </summary>
    public static async Task<string> ConfigureAsync(SqlInstance instance, SqlLogin admin, string database, string version, string? saPassword, Action<string> status)
    {
        var previous = Load();
        var key = PreviousKey(previous) ?? NewKey();
        // Client PCs reach a named instance as PC\INSTANCE, the default one by the PC's name.
        var serverName = instance.Name.Equals("MSSQLSERVER", StringComparison.OrdinalIgnoreCase)
            ? Environment.MachineName : Environment.MachineName + "\\" + instance.Name;

        status("Turning on network access and SQL sign-in for " + instance.ServerName + "...");
        var changed = EnableNetworkAndSqlSignIn(instance);
        StartBrowser();
        if (changed)
        {
            status("Restarting SQL Server (" + instance.ServerName + ") so the new settings apply...");
            await Task.Run(() => Restart(instance));
        }

        status("Opening the firewall for the local network...");
        await OpenFirewallAsync(instance);

        status("Creating the ElraTro LAN login...");
        // The key is its password; its user owns the database, with the database as its default.
        await SqlAccess.GrantOwnerAsync(admin, database, LanLogin, windowsLogin: false, password: key, dbCreator: false);
        SetupLog.Info($"{LanLogin} owns {database} on {admin.Server}");

        status("Publishing the server's details for client PCs...");
        var profile = new Dictionary<string, string>
        {
            [LanProfileStore.ServerMachineKey] = Environment.MachineName,
            [LanProfileStore.SqlServerKey] = serverName,
            [LanProfileStore.UpdatedAtKey] = DateTime.UtcNow.ToString("o"),
        };
        // An unknown version is left out rather than blanking the one published before.
        if (!string.IsNullOrWhiteSpace(version)) profile[LanProfileStore.ServerVersionKey] = version;
        await LanProfileStore.WriteAsync(admin.ConnectionString(database), profile);

        var info = new LanServerInfo
        {
            SqlServer = serverName,
            Login = LanLogin,
            KeyProtected = Protect(key),
            SaProtected = !string.IsNullOrEmpty(saPassword) ? Protect(saPassword!) : previous?.SaProtected,
            DatabaseName = database,
            CreatedAtUtc = string.IsNullOrEmpty(previous?.CreatedAtUtc) ? DateTime.UtcNow.ToString("o") : previous!.CreatedAtUtc,
        };
        MachineSetup.Write(InfoFile, LicenseJson.Serialize(info, indented: true));
        MachineSetup.Write(ConnectionFile,
            "ElraTro LAN server" + Environment.NewLine +
            "Server:          " + serverName + Environment.NewLine +
            "Database:        " + database + Environment.NewLine +
            "Connection key:  " + key + Environment.NewLine + Environment.NewLine +
            "On each client PC run ElraTro Setup, choose 'LAN Client' and enter the server and this key." + Environment.NewLine +
            "Written by ElraTro Setup on " + DateTime.Now.ToString("dd-MMM-yyyy HH:mm") + "." + Environment.NewLine);
        SetupLog.Info($"LAN server {serverName}: {LanLogin} owns {database}; details in {InfoFile}");
        return key;
    }

    /// <summary>The key kept in server.lan, or null when there is none or it cannot be read back.</summary>
    private static string? PreviousKey(LanServerInfo? previous)
    {
        if (previous is null || string.IsNullOrEmpty(previous.KeyProtected)) return null;
        try
        {
            var key = NormalizeKey(Unprotect(previous.KeyProtected));
            return key.Length == KeyLength + KeyLength / 4 - 1 ? key : null;
        }
        catch (Exception ex)
        {
            SetupLog.Warn($"The earlier LAN key could not be read ({ex.Message}) - a new key is made.");
            return null;
        }
    }

    private static string NewKey()
    {
        var chars = new char[KeyLength];
        var buffer = new byte[1];
        using (var rng = RandomNumberGenerator.Create())
        {
            // Bytes at or above the largest multiple of the alphabet's size are drawn again, so
            // every character is equally likely.
            var limit = 256 - 256 % KeyAlphabet.Length;
            for (var i = 0; i < chars.Length;)
            {
                rng.GetBytes(buffer);
                if (buffer[0] < limit) chars[i++] = KeyAlphabet[buffer[0] % KeyAlphabet.Length];
            }
        }
        return NormalizeKey(new string(chars));
    }

    /// <summary>
    /// TCP/IP on and mixed sign-in (LoginMode 2) in the instance's registry settings. True when a
    /// value was changed, which SQL Server reads only when it starts. An instance whose settings
    /// are not found is logged and left as it is.
    /// </summary>
    private static bool EnableNetworkAndSqlSignIn(SqlInstance instance)
    {
        try
        {
            using var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            string? id;
            using (var names = hklm.OpenSubKey(@"SOFTWARE\Microsoft\Microsoft SQL Server\Instance Names\SQL"))
                id = names?.GetValue(instance.Name) as string;
            if (id is null)
            {
                SetupLog.Warn($"Settings of SQL Server {instance.Name} not found - turn on TCP/IP and SQL Server authentication in SQL Server Configuration Manager.");
                return false;
            }
            var changed = false;
            using (var server = hklm.OpenSubKey($@"SOFTWARE\Microsoft\Microsoft SQL Server\{id}\MSSQLServer", true))
            {
                if (server is not null && !Equals(server.GetValue("LoginMode"), 2))
                {
                    server.SetValue("LoginMode", 2, RegistryValueKind.DWord);
                    changed = true;
                }
            }
            using (var tcp = hklm.OpenSubKey($@"SOFTWARE\Microsoft\Microsoft SQL Server\{id}\MSSQLServer\SuperSocketNetLib\Tcp", true))
            {
                if (tcp is not null && !Equals(tcp.GetValue("Enabled"), 1))
                {
                    tcp.SetValue("Enabled", 1, RegistryValueKind.DWord);
                    changed = true;
                }
            }
            SetupLog.Info($"SQL Server {instance.Name} ({id}): TCP/IP and SQL sign-in " + (changed ? "turned on" : "already on"));
            return changed;
        }
        catch (Exception ex)
        {
            SetupLog.Warn($"Network settings of SQL Server {instance.Name} not changed: {ex.Message}");
            return false;
        }
    }

    /// <summary>SQL Server Browser tells clients the port of a named instance: automatic start, and started now.</summary>
    private static void StartBrowser()
    {
        try
        {
            using (var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            using (var service = hklm.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\SQLBrowser", true))
                service?.SetValue("Start", 2, RegistryValueKind.DWord);
            using var browser = new ServiceController("SQLBrowser");
            if (browser.Status != ServiceControllerStatus.Running)
            {
                browser.Start();
                browser.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(30));
            }
        }
        catch (Exception ex)
        {
            SetupLog.Warn($"SQL Server Browser not started: {ex.Message} - clients then need the server's port.");
        }
    }

    private static void Restart(SqlInstance instance)
    {
        try
        {
            using var controller = new ServiceController(instance.ServiceName);
            if (controller.Status != ServiceControllerStatus.Stopped)
            {
                SetupLog.Info("Restarting " + instance.ServiceName);
                controller.Stop();
                controller.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(60));
                // The pooled connections ended with it; the next steps open new ones.
                SqlConnection.ClearAllPools();
            }
        }
        catch (Exception ex)
        {
            SetupLog.Warn($"Could not stop {instance.ServiceName}: {ex.Message}");
        }
        // Starts it again, or says why it cannot be started.
        SqlServerSetup.EnsureRunning(instance);
    }

    /// <summary>
    /// Inbound rules for the local subnet: the instance's service (any TCP port, as a named
    /// instance's port is dynamic) and SQL Server Browser's UDP 1434. An earlier rule of the same
    /// name is replaced. A failure is logged: another firewall may be in charge.
    /// </summary>
    private static async Task OpenFirewallAsync(SqlInstance instance)
    {
        var netsh = Path.Combine(Environment.SystemDirectory, "netsh.exe");
        var rules = new[]
        {
            ("ElraTro SQL Server (" + instance.Name + ")",
                "dir=in action=allow protocol=TCP service=\"" + instance.ServiceName + "\" remoteip=localsubnet profile=any enable=yes"),
            ("ElraTro SQL Server Browser",
                "dir=in action=allow protocol=UDP localport=1434 remoteip=localsubnet profile=any enable=yes"),
        };
        foreach (var (name, rule) in rules)
        {
            try
            {
                await ProcessRunner.RunAsync(netsh, "advfirewall firewall delete rule name=\"" + name + "\"");
                var code = await ProcessRunner.RunAsync(netsh, "advfirewall firewall add rule name=\"" + name + "\" " + rule);
                if (code != 0) SetupLog.Warn($"Firewall rule '{name}' not added (exit code {code}).");
            }
            catch (Exception ex)
            {
                SetupLog.Warn($"Firewall rule '{name}' not added: {ex.Message}");
            }
        }
    }
}
