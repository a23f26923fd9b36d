/*
 * Builds a machine identity from hardware identifiers read through WMI: system UUID, baseboard
 * serial, system disk serial and processor id. Each usable value is prefixed with the salt and its
 * kind, upper-cased, SHA-256 hashed and cut to 32 hex characters, so the identity holds hashes
 * rather than the raw serials. Blank, short or placeholder values are skipped; if none remain, a
 * hash of the computer name is used so the list is never empty. LicenseValidator later counts how
 * many of these hashes appear in the license.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;

namespace ElraTro.Licensing
{
    public static class MachineFingerprint
    {
        private const string Salt = "ElraTro-machine-v1|";

        public static MachineIdentity Collect()
        {
            var parts = new List<string>();

            Add(parts, "uuid", Wmi("SELECT UUID FROM Win32_ComputerSystemProduct", "UUID"));
            Add(parts, "board", Wmi("SELECT SerialNumber FROM Win32_BaseBoard", "SerialNumber"));
            Add(parts, "disk", SystemDiskSerial());
            Add(parts, "cpu", Wmi("SELECT ProcessorId FROM Win32_Processor", "ProcessorId"));

            if (parts.Count == 0)
                parts.Add(LicenseCodec.Sha256Hex(Salt + "name|" + Environment.MachineName.ToUpperInvariant()).Substring(0, 32));

            // Distinct removes duplicate hashes before they are compared with the license.
            return new MachineIdentity
            {
                Hashes = parts.Distinct().ToList(),
                Name = Environment.MachineName,
            };
        }

        private static bool IsPlaceholder(string v)
        {
            var u = v.ToUpperInvariant();
            // Rejects firmware filler text, and the Trim test rejects values made only of 0, F and
            // dashes, such as an all-zero UUID; any value containing NONE is rejected too.
            return u.Contains("TO BE FILLED") || u.Contains("DEFAULT STRING") || u.Contains("NONE")
                   || u == "0" || u.Trim('0', 'F', '-') == string.Empty
                   || u.Contains("SYSTEM SERIAL") || u.Contains("NOT APPLICABLE");
        }

        /// <summary>Reads one WMI property, or null.</summary>
        internal static string Wmi(string query, string property)
        {
            try
            {
                using (var searcher = new ManagementObjectSearcher(query))
                    foreach (ManagementObject mo in searcher.Get())
                        using (mo)
                        {
                            // The first non-blank value across the returned objects is used.
                            var value = mo[property]?.ToString();
                            if (!string.IsNullOrWhiteSpace(value))
                                return value;
                        }
            }
            catch { /* WMI unavailable - fall back to the next source */ }

            return null;
        }

        private static string SystemDiskSerial()
        {
            try
            {
                // Follows logical disk to partition to physical drive to read the serial of the
                // drive that holds the system volume.
                var systemDrive = (Environment.GetEnvironmentVariable("SystemDrive") ?? "C:").TrimEnd('\\');

                using (var link = new ManagementObjectSearcher($"ASSOCIATORS OF {{Win32_LogicalDisk.DeviceID='{systemDrive}'}} WHERE AssocClass=Win32_LogicalDiskToPartition"))
                    foreach (ManagementObject partition in link.Get())
                        using (partition)
                        using (var disk = new ManagementObjectSearcher($"ASSOCIATORS OF {{Win32_DiskPartition.DeviceID='{partition["DeviceID"]}'}} WHERE AssocClass=Win32_DiskDriveToDiskPartition"))
                            foreach (ManagementObject drive in disk.Get())
                                using (drive)
                                {
                                    var serial = drive["SerialNumber"]?.ToString();
                                    if (!string.IsNullOrWhiteSpace(serial))
                                        return serial;
                                }
            }
            catch { /* try the volume serial below */ }

            // Reached when no drive serial was found or WMI threw; uses the volume serial of drive
            // C: instead.
            return Wmi("SELECT VolumeSerialNumber FROM Win32_LogicalDisk WHERE DeviceID='C:'", "VolumeSerialNumber");
        }

        private static void Add(List<string> parts, string kind, string value)
        {
            var clean = (value ?? string.Empty).Trim();
            // Values shorter than 3 characters after trimming are ignored.
            if (clean.Length < 3 || IsPlaceholder(clean))
                return;

            // The kind is part of the hashed text, so the same string read as cpu and as board
            // yields two different hashes.
            parts.Add(LicenseCodec.Sha256Hex(Salt + kind + "|" + clean.ToUpperInvariant()).Substring(0, 32));
        }
    }
}
