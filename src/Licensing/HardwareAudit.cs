using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;

namespace ElraTro.Licensing
{
    /// <summary>
    /// One result line: what we looked at, what we found, what we need and how it scored
    /// against that.
    /// </summary>
    public sealed class AuditItem
    {
        /// <summary>What was looked at.</summary>
        public string Check { get; set; } = string.Empty;
        /// <summary>What was found.</summary>
        public string Found { get; set; } = string.Empty;
        /// <summary>What is needed.</summary>
        public string Required { get; set; } = string.Empty;
        /// <summary>How it scored.</summary>
        public AuditLevel Level { get; set; }
        /// <summary>Whether the install may go on despite this line.</summary>
        public bool CanOverride { get; set; }
    }

    /// <summary>
    /// Builds the pre-install report in a fixed line order: Windows, processor, memory, disk,
    /// computer, network.
    /// </summary>
    public static class HardwareAudit
    {
        /// <summary>Least RAM for the app.</summary>
        public const double MinRamGb = 4;
        /// <summary>The comfortable figure, and the bar where a local database is involved.</summary>
        public const double RecommendedRamGb = 8;
        /// <summary>Least free disk space; a local database needs 4 GB more.</summary>
        public const double MinFreeDiskGb = 6;
        /// <summary>Free space at which the disk line is fully green.</summary>
        public const double RecommendedFreeDiskGb = 20;
        /// <summary>Fewest processor cores.</summary>
        public const int MinCores = 2;

        /// <summary>
        /// What this machine looks like, with free space judged on the install drive.
        /// </summary>
        public static List<AuditItem> Run(string installDrive, bool needsLocalSql)
        {
            List<AuditItem> items = new List<AuditItem>();

            // Windows. OSVersion is wrong on modern Windows unless the app manifest declares
            // compatibility, so ask WMI for the caption and build, and fall back to it only if WMI is unavailable.
            string caption = MachineFingerprint.Wmi("SELECT Caption FROM Win32_OperatingSystem", "Caption")
                ?? Environment.OSVersion.VersionString;
            // The WMI build number is used when it parses; otherwise the OSVersion build is used.
            int build = int.TryParse(MachineFingerprint.Wmi(
                "SELECT BuildNumber FROM Win32_OperatingSystem", "BuildNumber"), out int wmiBuild)
                ? wmiBuild : Environment.OSVersion.Version.Build;
            bool x64 = Environment.Is64BitOperatingSystem;
            // A 32-bit OS always fails and cannot be overridden. On 64-bit, build 17763 or above
            // is Ok, 14393 to 17762 is Warn, and lower is Fail.
            items.Add(new AuditItem
            {
                Check = "Windows version",
                Found = $"{caption.Replace("Microsoft ", string.Empty)} (build {build}, {(x64 ? "64-bit" : "32-bit")})",
                Required = "Windows 10/11, 64-bit",
                Level = !x64 ? AuditLevel.Fail : build >= 17763 ? AuditLevel.Ok : build >= 14393 ? AuditLevel.Warn : AuditLevel.Fail,
                CanOverride = x64, // A 32-bit OS cannot be overridden.
            });

            // Processor.
            string cpu = (MachineFingerprint.Wmi("SELECT Name FROM Win32_Processor", "Name") ?? "Unknown processor").Trim();
            // ProcessorCount counts logical processors, so two cores with hyper-threading report 4
            // and score Ok.
            int cores = Environment.ProcessorCount;
            items.Add(new AuditItem
            {
                Check = "Processor",
                Found = $"{cores} cores - {cpu.Replace("(R)", string.Empty).Replace("(TM)", string.Empty).Replace(" CPU", string.Empty)}",
                Required = $"{MinCores}+ cores (4+ best)",
                Level = cores >= 4 ? AuditLevel.Ok : cores >= MinCores ? AuditLevel.Warn : AuditLevel.Fail,
                CanOverride = true,
            });

            // Memory.
            double ramGb = Math.Round((double.TryParse(MachineFingerprint.Wmi(
                "SELECT TotalPhysicalMemory FROM Win32_ComputerSystem", "TotalPhysicalMemory"), out double totalBytes) ? totalBytes : 0)
                / 1024 / 1024 / 1024, 1, MidpointRounding.AwayFromZero);
            // With a local database the Ok bar is 8 GB, otherwise 4 GB, each with 0.3 GB slack.
            // With local SQL, 7.8 GB is Ok, 7.6 GB is Warn (at least 3.7) and 3.6 GB is Fail.
            // Unreadable RAM reads as 0 and only warns.
            double minNeeded = needsLocalSql ? RecommendedRamGb : MinRamGb;
            items.Add(new AuditItem
            {
                Check = "Memory (RAM)",
                Found = ramGb > 0 ? $"{ramGb:0.#} GB" : "Unknown",
                Required = needsLocalSql ? $"{RecommendedRamGb:0} GB ({MinRamGb:0} GB min.)" : $"{MinRamGb:0} GB",
                Level = ramGb == 0 ? AuditLevel.Warn
                    : ramGb >= minNeeded - 0.3 ? AuditLevel.Ok
                    : ramGb >= MinRamGb - 0.3 ? AuditLevel.Warn : AuditLevel.Fail,
                CanOverride = true,
            });

            // Free space on the install drive.
            double needDisk = needsLocalSql ? MinFreeDiskGb + 4 : MinFreeDiskGb;
            // Any failure reading the drive yields a Fail line. CanOverride is left false here and
            // on the success line.
            try
            {
                // Only the first character is used, so "D:\Apps" checks drive D. An empty value
                // checks C.
                DriveInfo drive = new DriveInfo(string.IsNullOrEmpty(installDrive) ? "C" : installDrive.Substring(0, 1));
                // With a local database 10 GB is needed, otherwise 6 GB. 25 GB free is Ok, 12 GB
                // is Warn and 9 GB is Fail when local SQL is needed.
                double freeGb = Math.Round(drive.AvailableFreeSpace / 1024d / 1024 / 1024, 1, MidpointRounding.AwayFromZero);
                items.Add(new AuditItem
                {
                    Check = $"Free disk space ({drive.Name.TrimEnd('\\')})",
                    Found = $"{freeGb:0.#} GB free of {drive.TotalSize / 1024d / 1024 / 1024:0} GB",
                    Required = $"{needDisk:0} GB ({RecommendedFreeDiskGb:0} GB best)",
                    Level = freeGb >= RecommendedFreeDiskGb ? AuditLevel.Ok : freeGb >= needDisk ? AuditLevel.Warn : AuditLevel.Fail,
                });
            }
            catch
            {
                items.Add(new AuditItem { Check = "Free disk space", Found = "Could not read the drive", Required = $"{needDisk:0} GB", Level = AuditLevel.Fail });
            }

            // What the machine is, for whoever is reading the report later.
            string maker = MachineFingerprint.Wmi("SELECT Manufacturer FROM Win32_ComputerSystem", "Manufacturer");
            string model = MachineFingerprint.Wmi("SELECT Model FROM Win32_ComputerSystem", "Model");
            // Trimming removes the dangling separator when maker and model are missing: "PC - "
            // becomes "PC".
            items.Add(new AuditItem { Check = "Computer", Found = $"{Environment.MachineName} - {maker} {model}".Trim(' ', '-'), Required = "-", Level = AuditLevel.Info });

            // Network - the licence check and activation both need it.
            bool online = NetworkInterface.GetIsNetworkAvailable();
            // GetIsNetworkAvailable reports whether any network interface is up, not whether the
            // internet can be reached.
            items.Add(new AuditItem { Check = "Network", Found = online ? "Connected" : "No network connection", Required = "Internet", Level = online ? AuditLevel.Ok : AuditLevel.Fail });

            return items;
        }

        /// <summary>
        /// What the audit found, keyed by check name; the first line wins for a repeated check.
        /// </summary>
        public static Dictionary<string, string> Summary(IEnumerable<AuditItem> items) =>
            items.GroupBy(i => i.Check).ToDictionary(g => g.Key, g => g.First().Found);
    }
}
