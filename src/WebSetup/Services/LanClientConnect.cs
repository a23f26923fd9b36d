/*
 * Checks that a client PC can use the LAN server's database and decides which ElraTro version the
 * client must install. TestAsync opens master to confirm the server answers and the database
 * exists, then reads the server profile through LanProfileStore. It rejects a client name
 * registered by another machine, then picks the version. It uses the version the server reported,
 * or else the version that last opened the database, or else the one matching the database's
 * newest EF migration, or finally the newest feed version with a warning. Its findings are written
 * onto the LanConnection it receives, notably InstallVersion, ServerVersion and the shared
 * settings. RegisterAsync separately records this PC under its client name in the profile.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Threading.Tasks;
using ElraTro.Desktop.Setup;
using ElraTro.Licensing;

namespace ElraTro.WebSetup.Services
{
    /// <summary>
    /// Tests that this PC can reach the LAN server's database and pairs it
    /// with the server: the server's version is what this PC is installed
    /// with (a different version cannot share the database), the server's
    /// shared column / printing settings are read for this PC, and the
    /// client is registered in the server profile.
    /// </summary>
    internal static class LanClientConnect
    {
        /// <summary>
        /// Outcome shown to the user: Ok false means pairing cannot go on; Ok with Warning means it
        /// can, but the version was inferred or guessed rather than reported by the server.
        /// </summary>
        public sealed class Result
        {
            public bool Ok { get; set; }
            /// <summary>Something the user should know that is not an error.</summary>
            public bool Warning { get; set; }
            public string Title { get; set; } = string.Empty;
            public string Detail { get; set; } = string.Empty;
        }

        /// <summary>
        /// Returns at the first failure; c is changed only by the steps that have run, so a failed
        /// result can still leave server fields set from the profile.
        /// </summary>
        public static async Task<Result> TestAsync(LanConnection c, InstallerManifest manifest)
        {
            // Reachable and the database exists?
            try
            {
                // Opens master, so a missing ElraTro database is reported by the DB_ID check
                // instead of as a failed connection.
                using (var master = new SqlConnection(c.ConnectionString("master")))
                {
                    await master.OpenAsync();
                    using (var hasDb = new SqlCommand("SELECT DB_ID(@db)", master))
                    {
                        hasDb.Parameters.AddWithValue("@db", c.Database);
                        var id = await hasDb.ExecuteScalarAsync();
                        // DB_ID yields NULL for an unknown database name, and that NULL arrives
                        // here as DBNull.
                        if (id == null || id is DBNull)
                            return Fail("The server has no ElraTro database yet",
                                "Finish the installation on the server PC first (open ElraTro there once so it creates '" + c.Database + "'), then try again.");
                    }
                }
            }
            catch (Exception ex)
            {
                // Non-SQL exceptions count as number 0. SQL Server reports a rejected login as
                // 18456, which here means the key is wrong; every other failure is reported as the
                // server being unreachable.
                var errorNumber = (ex as SqlException)?.Number ?? 0;
                SetupLog.Warn(string.Format("LAN connect {0} failed: {1} {2}", c.Server, errorNumber, ex.Message));
                return errorNumber == 18456
                    ? Fail("The server refused the connection key",
                        "Check the key shown on the server PC (Setup finish page, or ProgramData\\ElraTro Pro\\LAN-Connection.txt there).")
                    : Fail("Cannot reach " + c.Server,
                        "Check that the server PC is switched on and on the same network, its name is right (try its IP address, e.g. 192.168.1.10\\SQLEXPRESS), and that ElraTro Setup was run there as 'LAN Server' (it opens the firewall).  Details: " + ex.Message);
            }

            // The server profile: its version + its shared settings.
            Dictionary<string, string> profile;
            try
            {
                profile = await LanProfileStore.ReadAsync(c.ConnectionString());
            }
            catch (Exception ex)
            {
                SetupLog.Warn("LAN profile: " + ex.Message);
                // An unreadable profile is treated as empty, so the test goes on as if the server
                // had reported nothing and falls into the inference chain below.
                profile = new Dictionary<string, string>();
            }
            profile.TryGetValue(LanProfileStore.ServerVersionKey, out var serverVersion);
            profile.TryGetValue(LanProfileStore.ServerMachineKey, out var serverMachine);
            profile.TryGetValue(LanProfileStore.SharedSettingsKey, out var shared);
            c.ServerVersion = serverVersion;
            c.ServerMachine = serverMachine;
            c.SharedSettings = shared;
            c.SharedSettingsCount = CountSettings(shared);

            // Client name already used by another PC?
            if (profile.TryGetValue(LanProfileStore.ClientKeyPrefix + c.ClientName, out var clientJson))
            {
                // Only a record that parses and names a different machine blocks the name; the
                // same PC running setup again, or a record that cannot be read, passes.
                var who = SafeRead(clientJson);
                if (who != null && !string.Equals(who.Machine, Environment.MachineName, StringComparison.OrdinalIgnoreCase))
                    return Fail("The client name '" + c.ClientName + "' is already used",
                        "PC '" + who.Machine + "' is registered with that name. Choose another name, e.g. Counter-2.");
            }

            // The version THIS SERVER is running. Only clients on that same
            // version may pair.
            var latest = Feed.AllVersions(manifest).FirstOrDefault();
            if (string.IsNullOrEmpty(serverVersion))
            {
                // The server did not report its version. If it reported the
                // version that last opened the database and the feed knows
                // it, match it; otherwise use the database's last applied
                // migration, and only then fall back to the newest feed
                // version.
                if (profile.TryGetValue(LanProfileStore.AppVersionKey, out var appVersion))
                {
                    var byVersion = Feed.FindVersion(manifest, appVersion);
                    if (byVersion != null)
                        return SameAs(c, byVersion,
                            "ElraTro " + byVersion.Version + " last opened the server's database - this PC gets the same version.");
                }

                // Read the database's last migration and match the version
                // that applied it.
                var migration = await LastMigrationAsync(c);
                // Null when the history table is missing or the query fails; both cases fall
                // through to the newest-version fallback.
                if (migration != null)
                {
                    var byDb = Feed.VersionForMigration(manifest, migration);
                    if (byDb != null)
                        return SameAs(c, byDb,
                            "The server's database belongs to ElraTro " + byDb.Version +
                            " - this PC gets the same version. Make sure the server PC runs it too (open ElraTro there once so it reports its version).");
                }

                // Stored even when null, so a caller can see that no version could be chosen.
                c.InstallVersion = latest;
                return new Result
                {
                    Ok = true,
                    Warning = true,
                    Title = "Connected to " + c.Server,
                    Detail = "The server has not reported its ElraTro version (it runs an older ElraTro, or ElraTro was not opened there yet). This PC will get " + (latest?.Version ?? "the latest version") +
                             " - make sure the server runs the same version."
                };
            }

            // The server's version must be one the feed still offers, as CompareVersions judges
            // equality; otherwise this client cannot be installed at the matching version.
            c.InstallVersion = Feed.FindVersion(manifest, serverVersion);
            if (c.InstallVersion == null)
            {
                // The server runs a version the feed no longer offers - point
                // at the server PC instead of missing media.
                return LanProfileStore.CompareVersions(serverVersion, latest?.Version) > 0
                    ? Fail("The server runs ElraTro " + serverVersion + " - newer than this setup knows",
                        "Download the latest ElraTro Setup and run it on this PC.")
                    : Fail("ElraTro " + serverVersion + " (the server's version) is no longer on the download server",
                        "Update the LAN server to " + latest?.Version + " first (on the server PC: Settings > Software Update, or run this setup there), then install this client.");
            }

            return new Result
            {
                Ok = true,
                Title = "Connected to " + c.Server,
                Detail = "Server PC " + (serverMachine ?? c.Server) + " runs ElraTro " + serverVersion +
                         " - this PC gets the same version. " +
                         (c.SharedSettingsCount > 0
                             ? string.Format("{0} column / printing settings will be copied from the server.", c.SharedSettingsCount)
                             : "The server has no custom column / printing settings yet.")
            };
        }

        private static Result SameAs(LanConnection c, VersionEntry version, string detail)
        {
            c.InstallVersion = version;
            // ServerVersion is overwritten with the inferred version, so anything reading c
            // afterwards sees the version this PC will get even though the server never reported
            // one.
            c.ServerVersion = version.Version;
            return new Result
            {
                Ok = true,
                Warning = true,
                Title = "Connected to " + c.Server,
                Detail = detail + (c.SharedSettingsCount > 0
                    ? string.Format(" {0} column / printing settings will be copied from the server.", c.SharedSettingsCount)
                    : string.Empty)
            };
        }

        private static async Task<string> LastMigrationAsync(LanConnection c)
        {
            try
            {
                using (var db = new SqlConnection(c.ConnectionString()))
                {
                    await db.OpenAsync();
                    // If the database was never migrated by EF, the IF returns no result set and
                    // ExecuteScalarAsync gives null. MAX picks the newest id because EF ids sort
                    // by their timestamp prefix.
                    using (var cmd = new SqlCommand(
                        "IF OBJECT_ID(N'dbo.__EFMigrationsHistory') IS NOT NULL " +
                        "SELECT MAX(MigrationId) FROM dbo.__EFMigrationsHistory", db))
                        return await cmd.ExecuteScalarAsync() as string;
                }
            }
            catch (Exception ex)
            {
                SetupLog.Warn("LAN server migration not read: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Writes one profile entry keyed by the client name; TestAsync's duplicate check reads
        /// that same key and compares its Machine field.
        /// </summary>
        public static async Task RegisterAsync(LanConnection c, string version)
        {
            var cs = c.ConnectionString();
            var entries = new Dictionary<string, string>
            {
                [LanProfileStore.ClientKeyPrefix + c.ClientName] = LicenseJson.Serialize(new LanClientRecord
                {
                    Machine = Environment.MachineName,
                    Version = version,
                    InstalledAtUtc = DateTime.UtcNow.ToString("o")
                })
            };
            await LanProfileStore.WriteAsync(cs, entries);
            SetupLog.Info("Registered client '" + c.ClientName + "' (" + Environment.MachineName + ") with " + c.Server);
        }

        private static int CountSettings(string json)
        {
            // Counts only the top-level keys of the shared settings JSON object; e.g. an object
            // with three keys gives 3. Blank, malformed or non-object JSON gives 0, so a bad value
            // never stops the test.
            if (string.IsNullOrWhiteSpace(json)) return 0;
            try
            {
                var dict = new System.Web.Script.Serialization.JavaScriptSerializer()
                    .Deserialize<Dictionary<string, object>>(json);
                return dict?.Count ?? 0;
            }
            catch { return 0; }
        }

        private static LanClientRecord SafeRead(string json)
        {
            // Returns null for unreadable JSON, so a damaged client record is ignored instead of
            // failing the test.
            try { return LicenseJson.Deserialize<LanClientRecord>(json); }
            catch { return null; }
        }

        private static Result Fail(string title, string detail)
            => new Result { Ok = false, Title = title, Detail = detail };
    }
}
