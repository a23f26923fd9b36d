// A stand-in for what SQL Server's setup leaves on a Windows machine, so that the setup's detection and service
// control find this stand-in: its instance in Mono's machine registry (the keys and values that the setup reads
// or writes), and the service records that stubs/ServiceControl (the stand-in for Windows' service control)
// keeps for its instance's service and SQL Server Browser.
// Mono keeps its machine registry in files: MONO_REGISTRY_PATH, else /etc/mono/registry; one folder a key
// (names in lower case, under LocalMachine), its values in values.xml. Values already there are left as they
// are (the setup turns on TCP/IP there, and that stays when the service is started again).
using System.Diagnostics;
using System.Xml.Linq;

namespace ElraTro.Stubs.SqlServer;

public static class Registration
{
    static string Store => Environment.GetEnvironmentVariable("MONO_REGISTRY_PATH") is { Length: > 0 } path ? path : "/etc/mono/registry";

    /// <summary>Records the instance as SQL Server Express's setup does (SQL sign-in, TCP/IP off), and the running services.</summary>
    public static void Record(string instance, int port, bool browser, string[] args)
    {
        string id = "MSSQL" + Server.ProductVersion.Split('.')[0] + "." + instance.ToUpperInvariant();
        string sqlServer = @"SOFTWARE\Microsoft\Microsoft SQL Server\";
        string service = instance.Equals("MSSQLSERVER", StringComparison.OrdinalIgnoreCase) ? "MSSQLSERVER" : "MSSQL$" + instance.ToUpperInvariant();
        Add(sqlServer + @"Instance Names\SQL", (instance.ToUpperInvariant(), id));
        Add(sqlServer + id + @"\Setup", ("Edition", "Express Edition (64-bit)"), ("Version", Server.ProductVersion));
        Add(sqlServer + id + @"\MSSQLServer", ("LoginMode", 2));
        Add(sqlServer + id + @"\MSSQLServer\SuperSocketNetLib\Tcp", ("Enabled", 0));
        Add(@"SYSTEM\CurrentControlSet\Services\" + service, ("ObjectName", @"NT Service\" + service));
        Add(@"SYSTEM\CurrentControlSet\Services\SQLBrowser", ("Start", 4));

        // Started again as it was started now, on the same port (as SQL Server keeps its dynamic port).
        var command = new List<string> { Environment.ProcessPath };
        if (Path.GetFileNameWithoutExtension(Environment.ProcessPath) == "dotnet") command.Add(typeof(Registration).Assembly.Location);
        command.Add(port.ToString());
        command.AddRange(args.Skip(1).Where(a => !a.Equals("--exit-on-stdin-close", StringComparison.OrdinalIgnoreCase)));
        string folder = Directory.CreateDirectory(Path.Combine(Store, "services")).FullName;
        var record = new[] { Environment.ProcessId.ToString(), Environment.CurrentDirectory }.Concat(command).ToArray();
        foreach (var name in browser ? new[] { service, "SQLBrowser" } : new[] { service })
        {
            string file = Path.Combine(folder, name.ToLowerInvariant());
            File.WriteAllLines(file + ".new", record);
            if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(file + ".new", UnixFileMode.UserRead | UnixFileMode.UserWrite);   // it holds the sa password
            File.Move(file + ".new", file, true);
        }
    }

    /// <summary>Adds the values that a key does not hold yet (string or DWORD), creating the key.</summary>
    static void Add(string key, params (string Name, object Value)[] values)
    {
        string folder = Path.Combine(new[] { Store, "LocalMachine" }.Concat(key.ToLowerInvariant().Split('\\')).ToArray());
        string file = Path.Combine(folder, "values.xml");
        var doc = File.Exists(file) ? XElement.Load(file) : new XElement("values");
        bool changed = false;
        foreach (var (name, value) in values)
        {
            if (doc.Elements("value").Any(v => string.Equals((string)v.Attribute("name"), name, StringComparison.OrdinalIgnoreCase))) continue;
            doc.Add(new XElement("value", new XAttribute("name", name), new XAttribute("type", value is int ? "int" : "string"), value));
            changed = true;
        }
        if (!changed) return;
        Directory.CreateDirectory(folder);
        File.WriteAllText(file + ".new", doc.ToString());
        File.Move(file + ".new", file, true);
    }
}
