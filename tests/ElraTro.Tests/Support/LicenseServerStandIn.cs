using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace ElraTro.Tests.Support
{
    /// <summary>
    /// Runs the licence server stand-in (stubs/LicenseServer, built by ./test.sh with the solution)
    /// on a free loopback port for as long as this object lives. It refuses every request.
    /// Use it as an xunit fixture (<c>IClassFixture&lt;LicenseServerStandIn&gt;</c>) or in a
    /// <c>using</c> block; <see cref="Url"/> is what ELRATRO_LICENSE_SERVER or --license-server takes.
    /// Dispose stops the process.
    /// </summary>
    public sealed class LicenseServerStandIn : IDisposable
    {
        private static readonly string Program = Repo.File("stubs", "LicenseServer", "bin", "Debug", "net10.0", "LicenseServer.dll");

        private readonly Process _process;

        /// <summary>The server's base address, "http://127.0.0.1:PORT/".</summary>
        public string Url { get; }

        public LicenseServerStandIn()
        {
            if (!File.Exists(Program))
                throw new InvalidOperationException("The licence server stand-in is not built: " + Program);

            // A port just freed can be taken by someone else before the stand-in binds it, so try a few.
            for (var attempt = 0; ; attempt++)
            {
                var port = FreePort();
                var ready = new ManualResetEventSlim();
                var process = new Process
                {
                    StartInfo = new ProcessStartInfo("dotnet", "\"" + Program + "\" " + port)
                    {
                        UseShellExecute = false,
                        RedirectStandardOutput = true,
                        RedirectStandardError = true,
                    },
                };
                // Keep reading its log so that the pipe never fills up.
                process.OutputDataReceived += (s, e) => { if (e.Data != null && e.Data.Contains("listening on")) ready.Set(); };
                process.ErrorDataReceived += (s, e) => { };
                process.Start();
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();

                var clock = Stopwatch.StartNew();
                while (!ready.Wait(100) && !process.HasExited && clock.Elapsed < TimeSpan.FromSeconds(20)) { }
                if (ready.IsSet)
                {
                    _process = process;
                    Url = "http://127.0.0.1:" + port + "/";
                    return;
                }

                if (!process.HasExited) process.Kill();
                process.Dispose();
                if (attempt == 2)
                    throw new InvalidOperationException("The licence server stand-in did not start.");
            }
        }

        /// <summary>A loopback port that nothing listens on right now.</summary>
        public static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        public void Dispose()
        {
            try
            {
                if (!_process.HasExited)
                {
                    _process.Kill();
                    _process.WaitForExit(5000);
                }
            }
            catch (InvalidOperationException) { /* already gone */ }
            _process.Dispose();
        }
    }
}
