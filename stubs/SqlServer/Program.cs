// A stand-in for SQL Server: the program. Arguments: PORT INSTANCE DATA_FOLDER SA_PASSWORD [--browser-any]
// [--exit-on-stdin-close] [--verbose]. When ready it records its instance and services (Registration.cs), then prints one line.
using ElraTro.Stubs.SqlServer;

if (args.Length < 4 || !int.TryParse(args[0], out int port))
{
    Console.Error.WriteLine("usage: SqlServerStandIn PORT INSTANCE DATA_FOLDER SA_PASSWORD [--browser-any] [--exit-on-stdin-close] [--verbose]");
    Console.Error.WriteLine("  PORT 0 picks a free port. The SQL Server Browser answers on UDP 1434 (127.0.0.1; all addresses with --browser-any).");
    return 2;
}
string instance = args[1], folder = Path.GetFullPath(args[2]), saPassword = args[3];
var flags = new HashSet<string>(args.Skip(4), StringComparer.OrdinalIgnoreCase);

// Each start resets sa's password to this argument; SQL Server keeps the one set at setup until it
// is changed.
var state = ServerState.Open(folder, instance, saPassword);
Directory.CreateDirectory(state.DefaultBackupPath);
var server = new Server(state, instance) { Verbose = flags.Contains("--verbose") };
using var stop = new CancellationTokenSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Cancel(); };
AppDomain.CurrentDomain.ProcessExit += (_, _) => stop.Cancel();

string browserNote;
Task browser = Task.CompletedTask;
try
{
    var udp = Browser.Bind(flags.Contains("--browser-any"));
    browser = new Browser(server).RunAsync(udp, stop.Token);
    browserNote = "browser on udp 1434";
}
catch (System.Net.Sockets.SocketException e)
{
    browserNote = "no browser: udp 1434 " + e.SocketErrorCode;
}

server.Ready += () =>
{
    Registration.Record(instance, server.Port, browserNote.StartsWith("browser"), args);
    Console.WriteLine($"SQL Server stand-in {instance} ready on 127.0.0.1,{server.Port} ({browserNote}; data in {folder})");
};

if (flags.Contains("--exit-on-stdin-close"))
    _ = Task.Run(() =>
    {
        try { while (Console.In.ReadLine() != null) { } } catch (IOException) { }
        stop.Cancel();
    });

await server.RunAsync(port, stop.Token);
return 0;
