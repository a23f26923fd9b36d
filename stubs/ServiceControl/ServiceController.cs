// A stand-in for Windows' service control manager, as System.ServiceProcess's ServiceController, for runs under
// Mono on Linux (where Mono's own ServiceController throws NotImplementedException). Only the members that the
// setup calls. The services are those that the stand-ins registered (stubs/SqlServer registers its instance's
// service and SQLBrowser): one record file per service in the folder "services" beside Mono's machine registry
// (MONO_REGISTRY_PATH, else Mono's default registry folder), written by the service itself when it is ready:
//   line 1: its process id ("starting PID" while this stand-in starts it), line 2: its working folder,
//   lines 3 on: the program and its arguments, one per line.
// A service is Running while that process runs, Stopped after Stop (which ends the process) until Start,
// which starts it again as it was started, without a console (its output goes to NAME.log beside the record). A name that no stand-in registered throws
// InvalidOperationException, as Windows does for a missing service.
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;

namespace System.ServiceProcess
{
    public enum ServiceControllerStatus
    {
        Stopped = 1,
        StartPending = 2,
        StopPending = 3,
        Running = 4,
    }

    public class ServiceController : IDisposable
    {
        private readonly string _name;

        public ServiceController(string name) { _name = name; }

        /// <summary>The folder of the service records: "services" beside Mono's machine registry.</summary>
        internal static string RecordFolder
        {
            get
            {
                var registry = Environment.GetEnvironmentVariable("MONO_REGISTRY_PATH");
                if (string.IsNullOrEmpty(registry))
                    registry = Path.Combine(Path.GetDirectoryName(Path.GetDirectoryName(RuntimeEnvironment.SystemConfigurationFile)), "registry");
                return Path.Combine(registry, "services");
            }
        }

        private string RecordFile => Path.Combine(RecordFolder, _name.ToLowerInvariant());

        private string[] Record()
        {
            if (!File.Exists(RecordFile))
                throw new InvalidOperationException($"Service {_name} was not found on computer '.'.");
            return File.ReadAllLines(RecordFile);
        }

        public ServiceControllerStatus Status
        {
            get
            {
                var first = Record()[0];
                if (!IsRunning(Pid(first))) return ServiceControllerStatus.Stopped;
                return first.StartsWith("starting ", StringComparison.Ordinal) ? ServiceControllerStatus.StartPending : ServiceControllerStatus.Running;
            }
        }

        /// <summary>Starts the service's program again, as it was started, in its own folder.</summary>
        public void Start()
        {
            var record = Record();
            if (Status != ServiceControllerStatus.Stopped)
                throw new InvalidOperationException($"An instance of the service {_name} is already running.");
            // As a service: no console of the caller's; what it writes goes to NAME.log beside its record.
            var command = new[] { "-c", "log=$1; shift; exec \"$@\" </dev/null >>\"$log\" 2>&1", "sh", RecordFile + ".log" }.Concat(record.Skip(2));
            var arguments = string.Join(" ", command.Select(a => "'" + a.Replace("'", @"'\''") + "'"));
            using (var process = Process.Start(new ProcessStartInfo("/bin/sh", arguments) { UseShellExecute = false, WorkingDirectory = record[1] }))
            {
                record[0] = "starting " + process.Id;
                File.WriteAllLines(RecordFile, record);
            }
        }

        /// <summary>Ends the service's process (SIGTERM, as a service is asked to stop).</summary>
        public void Stop()
        {
            var pid = Pid(Record()[0]);
            if (!IsRunning(pid) || kill(pid, 15) != 0)
                throw new InvalidOperationException($"Cannot stop {_name} service on computer '.'.");
        }

        public void WaitForStatus(ServiceControllerStatus desiredStatus, TimeSpan timeout)
        {
            var until = DateTime.UtcNow + timeout;
            while (Status != desiredStatus)
            {
                if (DateTime.UtcNow > until) throw new TimeoutException($"Time out has expired and the operation has not been completed ({_name}: {desiredStatus}).");
                Thread.Sleep(100);
            }
        }

        public void Dispose() { }

        /// <summary>The process id in a record's first line, "PID" or "starting PID".</summary>
        private static int Pid(string first) => int.Parse(first.Replace("starting ", ""));

        /// <summary>A process that exists and has not ended (a zombie has).</summary>
        private static bool IsRunning(int pid)
        {
            try
            {
                // /proc/PID/stat: "PID (name) STATE ..."
                var state = pid > 0 ? File.ReadAllText($"/proc/{pid}/stat").Split(')').Last().Trim().Split(' ')[0] : "X";
                return state != "Z" && state != "X";
            }
            catch (IOException) { return false; }
        }

        [DllImport("libc", SetLastError = true)]
        private static extern int kill(int pid, int sig);
    }
}
