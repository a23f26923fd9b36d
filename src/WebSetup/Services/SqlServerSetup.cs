/*
 * Finds SQL Server instances in the 64-bit registry along with their Windows service states, picks
 * a free instance name, and installs SQL Server Express when no matching version-16 instance is
 * present. InstallExpressAsync runs a fixed sequence: a reuse check, a disk sector check, a wait
 * for Windows Installer, then it obtains a signed package (the feed item first, then the SSEI
 * downloader with up to two watched attempts), unpacks it, runs setup, detects the instance again
 * and starts its service. Progress goes out through the status callback and IProgress; download
 * size is measured from the media folder, and the install phase is inferred from setup's bootstrap
 * log. workFolder holds the media and the extracted files and is deleted only on the success path,
 * so a rerun after a failure reuses whatever is already there.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace ElraTro.WebSetup.Services
{
    /// <summary>
    /// SQL Server detection and installation.
    ///
    /// Install path: the SQL Server 2022 Express package from the download site (Microsoft
    /// signature checked). If that item is absent or its download fails, fall back to the
    /// official Microsoft SSEI (SHA-256 and signature verified), which downloads the media itself.
    ///
    /// Setup options:
    /// - UPDATEENABLED=False plus SKIPRULES=RebootRequiredCheck so a pending reboot never
    ///   blocks the install
    /// - TCP enabled on request; SA password only in mixed mode
    /// </summary>
    internal static class SqlServerSetup
    {
        /// <summary>Express default instance name.</summary>
        public const string ExpressInstanceName = "SQLEXPRESS";

        /// <summary>~257 MB expected (MB = 2^20 bytes).</summary>
        private const long ExpressCoreBytes = 270000000L;

        /// <summary>
        /// Picks the first free name in a fixed order: SQLEXPRESS, then ELRATRO, then ELRATRO2,
        /// ELRATRO3 and so on. The loop has no upper bound and ends at the first unused number. For
        /// example, with SQLEXPRESS and ELRATRO taken, the result is ELRATRO2.
        /// </summary>
        public static string NewInstanceName(IEnumerable<SqlInstance> existing)
        {
            // The set is case-insensitive, so an instance registered as "sqlexpress" still blocks
            // the name SQLEXPRESS.
            var names = new HashSet<string>(existing.Select(i => i.Name), StringComparer.OrdinalIgnoreCase);
            if (!names.Contains(ExpressInstanceName)) return ExpressInstanceName;
            if (!names.Contains("ELRATRO")) return "ELRATRO";
            // Numbering starts at 2 because the plain ELRATRO name is checked just above.
            for (var n = 2; ; n++)
                if (!names.Contains("ELRATRO" + n)) return "ELRATRO" + n;
        }

        /// <summary>Registry enumeration plus each instance's service status.</summary>
        public static List<SqlInstance> DetectInstances()
        {
            var found = new List<SqlInstance>();
            try
            {
                // The Registry64 view means even a 32-bit process reads the native 64-bit SQL
                // Server keys rather than the redirected 32-bit copy.
                using (var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (var names = hklm.OpenSubKey(@"SOFTWARE\Microsoft\Microsoft SQL Server\Instance Names\SQL"))
                {
                    // Without the Instance Names\SQL key no database engine instance is
                    // registered, and the empty list is returned before the summary log line below
                    // runs.
                    if (names == null) return found;
                    // Each value name is an instance name, and its data is the instance ID that
                    // locates that instance's own Setup key.
                    foreach (var logical in names.GetValueNames())
                    {
                        // A missing or non-string ID skips the Setup lookup, so this instance gets
                        // no edition or version from here.
                        var id = names.GetValue(logical) as string;
                        var inst = new SqlInstance { Name = logical };
                        if (id != null)
                        {
                            using (var setup = hklm.OpenSubKey(@"SOFTWARE\Microsoft\Microsoft SQL Server\" + id + @"\Setup"))
                            {
                                // Both suffixes are stripped for display, so "Express Edition
                                // (64-bit)" becomes "Express (64-bit)" and then "Express".
                                inst.Edition = (setup?.GetValue("Edition") as string ?? string.Empty)
                                    .Replace(" Edition", string.Empty).Replace(" (64-bit)", string.Empty);
                                // InstallExpressAsync compares the "16." prefix of this version
                                // string to decide whether an instance can be reused.
                                inst.Version = setup?.GetValue("Version") as string ?? string.Empty;
                            }
                        }
                        // The status is a text label, either "running" or the reason it is not,
                        // and it is used for logging and stored on the instance.
                        inst.ServiceStatus = ServiceStatus(inst.ServiceName);
                        found.Add(inst);
                    }
                }
            }
            catch (Exception ex) { SetupLog.Warn("SQL Server detection failed: " + ex.Message); }
            // Each instance is logged as name, version, edition and bracketed status, which shows
            // at a glance why an instance was or was not reused.
            SetupLog.Info("SQL Server instances: " + (found.Count == 0
                ? "none"
                : string.Join(", ", found.Select(i => i.Name + " " + i.Version + " " + i.Edition + " [" + i.ServiceStatus + "]"))));
            return found;
        }

        /// <summary>
        /// Returns "running", any other state lower-cased (for example "stopped" or
        /// "startpending"), or "service not found" whenever the controller throws, including when
        /// no such service exists.
        /// </summary>
        private static string ServiceStatus(string serviceName)
        {
            try
            {
                using (var controller = new ServiceController(serviceName))
                    return controller.Status != ServiceControllerStatus.Running
                        ? controller.Status.ToString().ToLowerInvariant()
                        : "running";
            }
            catch { return "service not found"; }
        }

        /// <summary>
        /// Ensure the instance's service is running. Installing SQL Server registers
        /// automatic services but may leave them stopped (service dependencies, slow
        /// first start), which then looks like "can't connect". Silent no-op when the
        /// service is already running.
        /// </summary>
        public static void EnsureRunning(SqlInstance instance)
        {
            try
            {
                using (var controller = new ServiceController(instance.ServiceName))
                {
                    // Returns early when the service is already running, without logging or
                    // waiting.
                    if (controller.Status == ServiceControllerStatus.Running) return;
                    SetupLog.Info("Starting " + instance.ServiceName);
                    controller.Start();
                    // If the service is not running within 60 seconds, WaitForStatus throws a
                    // timeout, which the catch below treats the same way as a failed Start.
                    controller.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(60));
                }
            }
            catch (Exception ex)
            {
                // Every failure, whether from Start, the timeout or opening the controller, is
                // logged and then rethrown with the server name, so the caller shows one uniform
                // message that keeps the original error only as text.
                SetupLog.Warn("Could not start " + instance.ServiceName + ": " + ex.Message);
                throw new InvalidOperationException("SQL Server (" + instance.ServerName
                    + ") is installed but its service could not be started: " + ex.Message);
            }
        }

        /// <summary>Express installer with fallback. Returns the installed instance.</summary>
        public static async Task<SqlInstance> InstallExpressAsync(
            DownloadItem ssei,
            DownloadItem media,
            string workFolder,
            string baseLocation,
            string instanceName,
            IEnumerable<string> sysAdmins,
            bool enableTcp,
            string saPassword,
            IProgress<DownloadProgress> progress,
            Action<string> status,
            CancellationToken ct)
        {
            // The instance name is matched case-insensitively against a fresh detection, so the
            // result reflects the registry as it is now.
            var existing = DetectInstances().FirstOrDefault(i => i.Name.Equals(instanceName, StringComparison.OrdinalIgnoreCase));
            // Only a SQL Server 2022 install counts here - a leftover SQLEXPRESS instance from
            // an older version must never be treated as the 2022 setup's instance.
            if (existing != null && existing.Version.StartsWith("16.", StringComparison.Ordinal))
            {
                SetupLog.Info("SQL Server Express " + instanceName + " is already installed - using it.");
                // A reused instance still gets its service started, because an installed but
                // stopped instance would fail later at connection time.
                EnsureRunning(existing);
                return existing;
            }
            // Any other version under the same name stops the install here rather than having
            // setup run against an existing instance.
            if (existing != null)
                throw new InvalidOperationException("This PC already has a SQL Server instance named " + instanceName
                    + " (version " + existing.Version + "). Go back and choose 'Use SQL Server already installed on this PC'.");

            // This runs before any download: on a disk with large sectors it writes the registry
            // value and throws, so the user restarts before spending time on a large download.
            CheckDiskSectorSize(status);
            // Waits at most 30 minutes for another MSI transaction to finish, then continues even
            // if it is still running.
            await WaitForWindowsInstallerAsync(status, ct).ConfigureAwait(false);
            Directory.CreateDirectory(workFolder);
            var mediaFolder = Path.Combine(workFolder, "media");
            // A package left in the media folder by an earlier run is reused, which skips both
            // download routes.
            var package = FindPackage(mediaFolder);
            if (package == null && media != null)
            {
                // The default file name begins with SQLEXPR, so FindPackage can find the file on a
                // later run.
                var target = Path.Combine(mediaFolder, string.IsNullOrWhiteSpace(media.FileName) ? "SQLEXPR_x64_ENU.exe" : media.FileName);
                try
                {
                    status("Downloading SQL Server 2022 Express (about 250 MB - this can take several minutes)...");
                    await Downloader.DownloadAsync(Feed.Resolve(baseLocation, media.Url), target, media.Sha256, progress, ct).ConfigureAwait(false);
                    // The signer's organization must be exactly Microsoft Corporation; otherwise
                    // the file is deleted and the throw lands in the catch below, which switches
                    // to the SSEI route.
                    if (!Trust.IsSignedBy(target, "Microsoft Corporation", out var detail))
                    {
                        Downloader.TryDelete(target);
                        throw new InvalidOperationException("not a genuine Microsoft file (" + detail + ")");
                    }
                    package = target;
                }
                catch (Exception ex) when (!ct.IsCancellationRequested)
                {
                    // Any failure of the feed download or its signature check ends up here; when
                    // cancellation is requested the filter is false and the exception propagates
                    // instead.
                    SetupLog.Warn("SQL Express package from the download site failed (" + ex.Message + ") - using Microsoft's installer instead.");
                    // The partial or rejected file is removed so that FindPackage cannot pick it
                    // up on this run or a later one.
                    Downloader.TryDelete(target);
                    package = null;
                }
            }
            if (package == null)
            {
                // Fallback: Microsoft's downloader (trusted publisher + SHA-256 checked).
                // "Core" media type = the engine only.
                var ssePath = Path.Combine(workFolder, string.IsNullOrWhiteSpace(ssei.FileName) ? "SQL2022-SSEI-Expr.exe" : ssei.FileName);
                status("Downloading the Microsoft SQL Server Express installer...");
                // The SSEI item has a fallback URL, which is handed to the downloader along with
                // its hash.
                await Downloader.DownloadWithFallbackAsync(baseLocation, ssei.Url, ssei.FallbackUrl, ssePath, ssei.Sha256, progress, ct).ConfigureAwait(false);
                // Unlike the feed package, an unsigned SSEI ends the install with an error,
                // because no other route is left.
                if (!Trust.IsSignedBy(ssePath, "Microsoft Corporation", out var ssDetail))
                {
                    Downloader.TryDelete(ssePath);
                    throw new InvalidOperationException("The SQL Server installer is not a genuine Microsoft file (" + ssDetail + "). Setup stopped for your safety.");
                }
                // The error text below reads a null result as a download that stopped moving and a
                // number as the downloader's exit code.
                int? mediaRc = null;
                // At most two runs, and the loop stops as soon as a package appears in the media
                // folder.
                for (var attempt = 1; attempt <= 2 && package == null; attempt++)
                {
                    ct.ThrowIfCancellationRequested();
                    status(attempt == 1 ? "Downloading SQL Server 2022 Express from Microsoft (about 260 MB)..."
                        : "The download from Microsoft stopped moving - trying once more...");
                    Directory.CreateDirectory(mediaFolder);
                    // The folder-size probe and the 10-minute span are passed together with the
                    // tick callback; according to the null-result message below, that span is how
                    // long the folder may go without growing.
                    mediaRc = await ProcessRunner.RunWatchedAsync(ssePath,
                        "/ACTION=Download /MEDIAPATH=\"" + mediaFolder + "\" /MEDIATYPE=Core /QUIET",
                        elapsed =>
                        {
                            // Measured progress (the media dialog stays hidden).
                            var bytes = FolderBytes(mediaFolder);
                            // The rate is bytes divided by elapsed seconds and is reported as 0
                            // during the first second; for example, 100 MB after 50 s gives about
                            // 2 MB/s.
                            progress.Report(new DownloadProgress(bytes, ExpressCoreBytes,
                                elapsed.TotalSeconds > 1 ? bytes / elapsed.TotalSeconds : 0));
                            // Integer division gives whole megabytes, so 134217728 bytes shows as
                            // 128; the 257 matches ExpressCoreBytes divided by 2^20.
                            status(string.Format("Downloading SQL Server 2022 Express from Microsoft: {0} of about {1} MB ({2})...",
                                bytes / 1048576, 257, Minutes(elapsed)));
                        }, () => FolderBytes(mediaFolder), TimeSpan.FromMinutes(10)).ConfigureAwait(false);
                    package = FindPackage(mediaFolder);
                }
                if (package == null)
                    throw new InvalidOperationException(mediaRc == null
                        ? "The download of SQL Server Express from Microsoft did not move for 10 minutes. Check the internet connection (and that download.microsoft.com is not blocked by a firewall or antivirus), then click Retry."
                        : string.Format("SQL Server Express could not be downloaded (exit code {0}). Check the internet connection and click Retry.", mediaRc));
            }
            // The package unpacks into extract, and a setup.exe left by an earlier run skips the
            // unpack step.
            var extract = Path.Combine(workFolder, "extract");
            var setupExe = Path.Combine(extract, "setup.exe");
            if (!File.Exists(setupExe))
            {
                status("Unpacking SQL Server Express...");
                ct.ThrowIfCancellationRequested();
                // Success is judged by setup.exe existing afterwards; the exit code is used only
                // in the error message.
                var unpackRc = await ProcessRunner.RunAsync(package, "/Q /X:\"" + extract + "\"").ConfigureAwait(false);
                if (!File.Exists(setupExe))
                    throw new InvalidOperationException(string.Format("SQL Server Express could not be unpacked (exit code {0}).", unpackRc));
            }
            status("Installing SQL Server 2022 Express (this usually takes 5-15 minutes - please keep the PC on)...");
            ct.ThrowIfCancellationRequested();
            // Blank entries are dropped and duplicates are removed case-insensitively; each
            // account is quoted and the accounts are joined with spaces, so two accounts become
            // "A" "B".
            var admins = string.Join(" ", sysAdmins.Where(a => !string.IsNullOrWhiteSpace(a))
                .Distinct(StringComparer.OrdinalIgnoreCase).Select(a => "\"" + a + "\""));
            // Only the engine feature is installed; the SA password and SQL security mode are
            // added only for a non-empty password, otherwise setup keeps Windows authentication.
            var args =
                "/Q /HIDECONSOLE /ACTION=Install /IACCEPTSQLSERVERLICENSETERMS" +
                " /FEATURES=SQLENGINE" +
                " /INSTANCENAME=" + instanceName +
                " /SQLSYSADMINACCOUNTS=" + admins +
                " /SQLSVCSTARTUPTYPE=Automatic" +
                " /BROWSERSVCSTARTUPTYPE=Automatic" +
                " /UPDATEENABLED=False" +
                " /SKIPRULES=RebootRequiredCheck" +
                (enableTcp ? " /TCPENABLED=1" : " /TCPENABLED=0") +
                (string.IsNullOrEmpty(saPassword) ? string.Empty : " /SECURITYMODE=SQL /SAPWD=\"" + saPassword + "\"");
            // The password is replaced by asterisks before logging, so it never appears in the
            // setup log.
            SetupLog.Info("SQL setup arguments: " + (string.IsNullOrEmpty(saPassword) ? args : args.Replace(saPassword, "********")));
            // Setup writes its per-run log folders under the version 160 bootstrap path, and
            // SetupPhase reads them to name the current phase.
            var bootstrapLog = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                @"Microsoft SQL Server\160\Setup Bootstrap\Log");
            // No stall timeout is passed here, unlike the media download; a null result becomes
            // -1.
            var rc = (await ProcessRunner.RunWatchedAsync(setupExe, args,
                elapsed => status("Installing SQL Server 2022 Express - " + Minutes(elapsed) + " so far"
                    + (SetupPhase(bootstrapLog) is string phase ? " (" + phase + ")" : string.Empty)
                    + (elapsed > TimeSpan.FromMinutes(20)
                        ? ". This PC is slow or busy (Windows Update?) - please wait, do not restart."
                        : ". Usually 5-15 minutes - please keep the PC on.")),
                workingDirectory: extract).ConfigureAwait(false)).GetValueOrDefault(-1);
            // IsSuccess decides which exit codes count as success, and its out value is not used
            // here.
            if (!ProcessRunner.IsSuccess(rc, out _))
            {
                var summaryPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                    @"Microsoft SQL Server\160\Setup Bootstrap\Log\Summary.txt");
                var reason = SetupFailureReason(summaryPath);
                if (reason != null) SetupLog.Warn("SQL Server setup said: " + reason);
                // Negative codes are also shown in hex, so the -1 from a null result prints as
                // 0xFFFFFFFF.
                throw new InvalidOperationException(string.Format("SQL Server Express setup failed (exit code {0}", rc)
                    + (rc < 0 ? string.Format(", 0x{0:X8}", rc) : string.Empty) + ")."
                    + (reason != null ? Environment.NewLine + "SQL Server says: " + reason : string.Empty)
                    + Environment.NewLine + "Details: " + summaryPath);
            }
            status("Finishing SQL Server setup...");
            // A fresh detection confirms that setup actually registered the instance before it is
            // returned.
            var instance = DetectInstances().FirstOrDefault(i => i.Name.Equals(instanceName, StringComparison.OrdinalIgnoreCase))
                ?? throw new InvalidOperationException("SQL Server Express reported success but the " + instanceName +
                    " instance is missing. Restart the PC and run setup again.");
            EnsureRunning(instance);
            // If the media folder cannot be removed, this is only logged, and the installed
            // instance is still returned.
            try { Directory.Delete(workFolder, true); }
            catch (Exception ex) { SetupLog.Warn("Could not remove SQL media: " + ex.Message); }
            return instance;
        }

        private static string Minutes(TimeSpan t)
        {
            // Under one minute it shows seconds, otherwise whole minutes rounded down, so 90
            // seconds shows as "1 min".
            return t.TotalMinutes < 1 ? string.Format("{0} s", t.Seconds) : string.Format("{0} min", (int)t.TotalMinutes);
        }

        /// <summary>Bytes in a folder tree (measures the download progress).</summary>
        private static long FolderBytes(string folder)
        {
            try
            {
                // A file whose length cannot be read counts as 0, so files changing during the
                // download do not break the running total.
                return Directory.Exists(folder)
                    ? new DirectoryInfo(folder).EnumerateFiles("*", SearchOption.AllDirectories).Sum(f => { try { return f.Length; } catch (IOException) { return 0L; } })
                    : 0L;
            }
            catch (Exception) { return 0L; }
        }

        /// <summary>
        /// What SQL Server setup is doing right now, read from its own log and only counted
        /// when written in the last two hours (bootstrap-log folders accumulate over years).
        /// </summary>
        private static string SetupPhase(string bootstrapLog)
        {
            try
            {
                // The newest log folder by creation time is taken as the current setup run.
                var recent = new DirectoryInfo(bootstrapLog).EnumerateDirectories()
                    .OrderByDescending(d => d.CreationTimeUtc)
                    .FirstOrDefault();
                // Returns null when there is no folder or the newest one is older than two hours,
                // and the status line then shows no phase.
                if (recent == null || DateTime.UtcNow - recent.CreationTimeUtc > TimeSpan.FromHours(2)) return null;
                var names = recent.EnumerateFiles("*", SearchOption.AllDirectories).Select(f => f.Name).ToList();
                // The checks run in order and the first match wins; configuration-check logs with
                // fewer than 6 files mean setup is still at its early checks.
                if (names.Any(n => n.StartsWith("SystemConfigurationCheck", StringComparison.OrdinalIgnoreCase)) && names.Count < 6)
                    return "checking the PC";
                if (names.Any(n => n.IndexOf("sql_engine_core_inst", StringComparison.OrdinalIgnoreCase) >= 0))
                    return "installing the database engine";
                if (names.Any(n => n.IndexOf("_Cpu64_", StringComparison.OrdinalIgnoreCase) >= 0 || n.EndsWith(".msi.log", StringComparison.OrdinalIgnoreCase)))
                    return "installing components";
                return "preparing";
            }
            catch (Exception) { return null; }
        }

        private static async Task WaitForWindowsInstallerAsync(Action<string> status, CancellationToken ct)
        {
            var started = DateTime.UtcNow;
            // Polls every 5 seconds for at most 30 minutes from the start of the wait.
            while (IsWindowsInstallerBusy() && DateTime.UtcNow - started < TimeSpan.FromMinutes(30))
            {
                status("Waiting for another installation (often Windows Update) to finish - " + Minutes(DateTime.UtcNow - started) + "...");
                // Cancelling the token ends the delay with an exception, which stops the whole
                // install.
                await Task.Delay(5000, ct).ConfigureAwait(false);
            }
            // The wait is logged only when it lasted more than 5 seconds.
            if (DateTime.UtcNow - started > TimeSpan.FromSeconds(5))
                SetupLog.Info("Windows Installer was busy for " + Minutes(DateTime.UtcNow - started) + ".");
        }

        /// <summary>True when another MSI transaction is running (MSI's system-wide mutex).</summary>
        private static bool IsWindowsInstallerBusy()
        {
            try
            {
                // Opening the mutex with Synchronize rights is enough to prove it exists; the
                // handle is closed right away because only its existence matters.
                if (!Mutex.TryOpenExisting(@"Global\_MSIExecute", System.Security.AccessControl.MutexRights.Synchronize, out var mutex))
                    return false;
                mutex.Dispose();
                return true;
            }
            catch (UnauthorizedAccessException) { return true; } // exists, owned by another user
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Disks that report a physical sector larger than 4 KB stop SQL Server setup cold.
        /// Microsoft's documented fix is the ForcedPhysicalSectorSizeInBytes registry value
        /// (applies after a restart). Safe no-op on any other disk.
        /// </summary>
        private static void CheckDiskSectorSize(Action<string> status)
        {
            // Uses the Windows system drive, for example "C:\" trimmed to "C:", which is the form
            // fsutil is given below.
            var drive = (Path.GetPathRoot(Environment.SystemDirectory) ?? "C:").TrimEnd('\\');
            var bytes = PhysicalSectorBytes(drive);
            // A result of 0 (unknown) or anything up to 4096 returns without touching the
            // registry.
            if (bytes <= 4096) return;
            using (var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            using (var device = hklm.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\stornvme\Parameters\Device"))
            {
                var current = device?.GetValue("ForcedPhysicalSectorSizeInBytes") as string[];
                // A value of "* 4095" already present means the setting was applied before, so
                // setup continues and does not throw.
                if (current != null && current.Any(v => v.Trim() == "* 4095"))
                {
                    // The fix is already set but the PC was never restarted.
                    SetupLog.Warn(string.Format("Disk {0} reports {1}-byte sectors; the 4 KB fix is set (needs a restart to work) - continuing.", drive, bytes));
                    return;
                }
                status("This PC's disk needs a Windows setting for SQL Server...");
                // Writes the multi-string value, then falls through to the throw, which makes the
                // user restart before setup goes on.
                using (var write = hklm.CreateSubKey(@"SYSTEM\CurrentControlSet\Services\stornvme\Parameters\Device", true))
                    write.SetValue("ForcedPhysicalSectorSizeInBytes", new[] { "* 4095" }, RegistryValueKind.MultiString);
            }
            SetupLog.Warn(string.Format("Disk {0} reports {1}-byte sectors - Microsoft's 4 KB fix (ForcedPhysicalSectorSizeInBytes) set; restart needed.", drive, bytes));
            // The size is shown in KB with integer division, so 8192-byte sectors read as 8 KB.
            throw new InvalidOperationException(
                string.Format("This PC's disk reports {0} KB sectors, which SQL Server cannot use until Windows is restarted with Microsoft's fix ", bytes / 1024) +
                "(setup has just applied it)." + Environment.NewLine +
                "Restart the PC, then run ElraTro setup again - it continues from here.");
        }

        /// <summary>Physical sector size via fsutil - 0 when unknown (never blocks anything).</summary>
        private static int PhysicalSectorBytes(string drive)
        {
            try
            {
                // Runs fsutil from the system directory with, for example, "fsinfo sectorinfo C:",
                // hidden and with its output captured.
                var psi = new System.Diagnostics.ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "fsutil.exe"),
                    "fsinfo sectorinfo " + drive)
                { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true };
                using (var p = System.Diagnostics.Process.Start(psi))
                {
                    if (p == null) return 0;
                    // Reading all output before waiting lets the process finish even if its output
                    // would fill the pipe buffer.
                    var output = p.StandardOutput.ReadToEnd();
                    p.WaitForExit(10000);
                    var largest = 0;
                    // Several PhysicalBytesPerSectorFor lines may appear; the digits after each
                    // colon are parsed and the largest is kept, so "...: 4096" gives 4096.
                    foreach (var line in output.Split('\n'))
                        if (line.IndexOf("PhysicalBytesPerSectorFor", StringComparison.OrdinalIgnoreCase) >= 0
                            && int.TryParse(new string(line.Substring(line.IndexOf(':') + 1).Trim().TakeWhile(char.IsDigit).ToArray()), out var v))
                            largest = Math.Max(largest, v);
                    return largest;
                }
            }
            catch (Exception ex) { SetupLog.Warn("Sector size check failed: " + ex.Message); return 0; }
        }

        /// <summary>The setup's own stated reason for the newest failure ("Exit message: ...").</summary>
        private static string SetupFailureReason(string summaryPath)
        {
            try
            {
                if (!File.Exists(summaryPath)) return null;
                // Only the first 60 lines are searched, and the first "Exit message:" line found
                // wins.
                foreach (var line in File.ReadLines(summaryPath).Take(60))
                {
                    var trimmed = line.Trim();
                    if (trimmed.StartsWith("Exit message:", StringComparison.OrdinalIgnoreCase))
                        return trimmed.Substring("Exit message:".Length).Trim();
                }
            }
            catch (Exception ex) { SetupLog.Warn("Could not read SQL setup summary: " + ex.Message); }
            return null;
        }

        private static string FindPackage(string mediaFolder)
        {
            if (!Directory.Exists(mediaFolder)) return null;
            // Searches subfolders as well and returns the first SQLEXPR*.exe found, or null if
            // there is none.
            return Directory.GetFiles(mediaFolder, "SQLEXPR*.exe", SearchOption.AllDirectories).FirstOrDefault();
        }
    }
}
