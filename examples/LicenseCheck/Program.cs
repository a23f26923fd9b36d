using System;
using System.Threading;
using System.Threading.Tasks;
using ElraTro.Licensing;

namespace ElraTro.Examples.LicenseCheck
{
    /// <summary>
    /// What a desktop program does with ElraTro.Licensing at start: read and check the licence file
    /// on this PC (no network), then check in with the licence server and decide whether it may run.
    /// The server is the one ELRATRO_LICENSE_SERVER names; without that variable this example does
    /// not run, so that it never calls the real licence server.
    /// </summary>
    internal static class Program
    {
        private static async Task<int> Main()
        {
            var server = Environment.GetEnvironmentVariable("ELRATRO_LICENSE_SERVER");
            if (string.IsNullOrEmpty(server))
            {
                Console.Error.WriteLine("Set ELRATRO_LICENSE_SERVER to the licence server to ask (e.g. the stand-in, http://127.0.0.1:5080/).");
                return 2;
            }

            var monitor = new LicenseMonitor("LicenseCheck", "1.0.0");
            Console.WriteLine("Licence server:  " + LicenseEndpoints.LicenseServer + (LicenseEndpoints.UsesTestServer(server) ? " (a test server)" : ""));

            var local = monitor.CheckLocal();
            Console.WriteLine("Local licence:   " + local.State + " - " + local.Message);

            using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30)))
            {
                if (await monitor.CheckInAsync("Starting", force: true, ct: cts.Token))
                    Console.WriteLine("Server answered: ok=" + monitor.Server.Ok + ", status=" + monitor.Server.Status + " - " + monitor.Server.Message);
                else if (monitor.LastNetworkError != null)
                    Console.WriteLine("No answer:       " + monitor.LastNetworkError);
                else
                    Console.WriteLine("Not checked in:  there is no licence file to check in with.");
            }

            Console.WriteLine("Summary:         " + monitor.Summary);
            Console.WriteLine("May run:         " + (monitor.IsUsable ? "yes" : "no"));
            return monitor.IsUsable ? 0 : 1;
        }
    }
}
