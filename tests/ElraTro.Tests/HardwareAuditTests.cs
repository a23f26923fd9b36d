/*
 * Checks HardwareAudit.Run, HardwareAudit.Summary and MachineFingerprint.Collect on the machine
 * that runs the tests. Run returns an ordered list of AuditItem lines, and its Required texts
 * depend on needsLocalSql. Summary folds that list into a dictionary from Check to Found. Collect
 * must give the same name and hashes on every call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ElraTro.Licensing;
using Xunit;

namespace ElraTro.Tests
{
    public class HardwareAuditTests
    {
        [Fact]
        public void The_audit_reports_this_machine_in_its_fixed_order()
        {
            var items = HardwareAudit.Run("C:\\ElraTro", needsLocalSql: false);

            // The free-space line is matched by its first word because its full Check text varies.
            // The other five must match exactly and in this order, so items[1] is the processor,
            // items[2] memory, items[3] disk and items[4] the computer.
            Assert.Equal(new[] { "Windows version", "Processor", "Memory (RAM)", "Free disk space", "Computer", "Network" },
                items.Select(i => i.Check.Split(' ')[0] == "Free" ? "Free disk space" : i.Check));
            Assert.StartsWith(Environment.ProcessorCount + " cores - ", items[1].Found);
            // Processor thresholds: 4 or more cores is Ok, 2 or 3 warns and 1 fails. For example,
            // 8 cores gives Ok and 2 cores gives Warn.
            Assert.Equal(Environment.ProcessorCount >= 4 ? AuditLevel.Ok : Environment.ProcessorCount >= 2 ? AuditLevel.Warn : AuditLevel.Fail, items[1].Level);
            Assert.Equal("Computer", items[4].Check);
            Assert.Equal(AuditLevel.Info, items[4].Level);
            // No WMI here: nothing names the maker, so the line is the machine name alone, and the
            // memory cannot be read, which only warns.
            Assert.Equal(Environment.MachineName, items[4].Found);
            Assert.Equal("Unknown", items[2].Found);
            Assert.Equal(AuditLevel.Warn, items[2].Level);

            var summary = HardwareAudit.Summary(items);
            Assert.Equal(items[4].Found, summary["Computer"]);
            // Equal counts show that no two checks in a real run share a Check name, since Summary
            // keeps one entry per name.
            Assert.Equal(items.Count, summary.Count);
        }

        [Fact]
        public void A_local_database_raises_the_memory_and_disk_needs()
        {
            var plain = HardwareAudit.Run("C", needsLocalSql: false);
            var withSql = HardwareAudit.Run("C", needsLocalSql: true);

            // Without a local database, memory needs 4 GB. With one it asks 8 GB but accepts 4 GB
            // as the minimum, and disk rises from 6 GB to 10 GB.
            Assert.Equal("4 GB", plain[2].Required);
            Assert.Equal("8 GB (4 GB min.)", withSql[2].Required);
            Assert.StartsWith("6 GB", plain[3].Required);
            Assert.StartsWith("10 GB", withSql[3].Required);
        }

        [Fact]
        public void The_summary_keeps_the_first_line_of_a_repeated_check()
        {
            var summary = HardwareAudit.Summary(new List<AuditItem>
            {
                new AuditItem { Check = "Network", Found = "Connected" },
                new AuditItem { Check = "Network", Found = "No network connection" },
                new AuditItem { Check = "Processor", Found = "4 cores" },
            });

            // The later "Network" line is dropped rather than overwriting the first, so the first
            // Found text wins.
            Assert.Equal(new Dictionary<string, string> { ["Network"] = "Connected", ["Processor"] = "4 cores" }, summary);
        }

        [Fact]
        public void Without_hardware_values_the_machine_name_is_the_identity()
        {
            var identity = MachineFingerprint.Collect();

            Assert.Equal(Environment.MachineName, identity.Name);
            // Only the machine name feeds the identity. The upper-cased name is put after a fixed
            // prefix and hashed with SHA-256, and the first 32 hex characters become the single
            // hash.
            Assert.Equal(new[] { LicenseCodec.Sha256Hex("ElraTro-machine-v1|name|" + Environment.MachineName.ToUpperInvariant()).Substring(0, 32) },
                identity.Hashes);
            // A second Collect gives the same hashes, so the identity is stable from one call to
            // the next.
            Assert.Equal(identity.Hashes, MachineFingerprint.Collect().Hashes);
        }
    }
}
