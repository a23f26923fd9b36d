using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Threading;
using System.Threading.Tasks;

namespace ElraTro.Desktop.Setup
{
    /// <summary>
    /// Puts everyone on the office LAN on one set of rules. The machine that hosts the database
    /// publishes its settings (server + shared parameters + the version that wrote them) in a tiny
    /// table on the same server; every other computer reads them.
    /// </summary>
    public static class LanProfileStore
    {
        public const string ServerVersionKey = "ServerVersion";
        public const string AppVersionKey = "AppVersion";
        public const string ServerMachineKey = "ServerMachine";
        public const string SqlServerKey = "SqlServer";
        public const string SharedSettingsKey = "SharedSettings";
        public const string UpdatedAtKey = "UpdatedAtUtc";

        /// <summary>Prefix of the keys that belong to one computer.</summary>
        public const string ClientKeyPrefix = "Client:";

        /// <summary>
        /// The existence guard makes this safe to run before every write. The primary key on [Key]
        /// keeps one row per key.
        /// </summary>
        const string EnsureTableSql = @"
IF OBJECT_ID(N'dbo.ElraTroLanProfile', N'U') IS NULL
    CREATE TABLE dbo.ElraTroLanProfile (
        [Key] NVARCHAR(200) NOT NULL CONSTRAINT PK_ElraTroLanProfile PRIMARY KEY,
        [Value] NVARCHAR(MAX) NULL,
        UpdatedAtUtc DATETIME2 NOT NULL CONSTRAINT DF_ElraTroLanProfile_UpdatedAtUtc DEFAULT SYSUTCDATETIME());";

        /// <summary>
        /// Update first and insert only when no row matched, so repeated publishes overwrite values
        /// instead of adding rows.
        /// </summary>
        const string UpsertSql = @"
UPDATE dbo.ElraTroLanProfile SET [Value] = @value, UpdatedAtUtc = SYSUTCDATETIME() WHERE [Key] = @key;
IF @@ROWCOUNT = 0 INSERT dbo.ElraTroLanProfile ([Key], [Value]) VALUES (@key, @value);";

        /// <summary>Writes (or updates) the keys in one go. Called by the computer that hosts the database.</summary>
        public static async Task WriteAsync(string connectionString, IDictionary<string, string> values, CancellationToken ct = default)
        {
            using (SqlConnection connection = new SqlConnection(connectionString))
            {
                await connection.OpenAsync(ct).ConfigureAwait(false);
                // The table is created outside the transaction, so the very first publish works on
                // a server that has never had it.
                using (SqlCommand ensure = new SqlCommand(EnsureTableSql, connection))
                    await ensure.ExecuteNonQueryAsync(ct).ConfigureAwait(false);

                // Every key lands together or none do. If an upsert throws, the transaction is
                // disposed without Commit and rolls back.
                using (SqlTransaction tx = connection.BeginTransaction())
                {
                    foreach (KeyValuePair<string, string> entry in values)
                    using (SqlCommand command = new SqlCommand(UpsertSql, connection, tx))
                    {
                        command.Parameters.AddWithValue("@key", entry.Key);
                        // A null value is stored as SQL NULL. ReadAsync hands it back as an empty
                        // string, so null and "" read the same.
                        command.Parameters.AddWithValue("@value", (object)entry.Value ?? DBNull.Value);
                        await command.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
                    }
                    tx.Commit();
                }
            }
        }

        /// <summary>Reads every key. An empty dictionary means nothing has been published yet.</summary>
        public static async Task<Dictionary<string, string>> ReadAsync(string connectionString, CancellationToken ct = default)
        {
            Dictionary<string, string> result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            using (SqlConnection connection = new SqlConnection(connectionString))
            {
                await connection.OpenAsync(ct).ConfigureAwait(false);
                using (SqlCommand check = new SqlCommand("SELECT OBJECT_ID(N'dbo.ElraTroLanProfile', N'U')", connection))
                {
                    object found = await check.ExecuteScalarAsync(ct).ConfigureAwait(false);
                    // Reading never creates the table. A server nobody has published to gives an
                    // empty dictionary, not an error.
                    if (found == null || found is DBNull) return result;
                }
                using (SqlCommand read = new SqlCommand("SELECT [Key], [Value] FROM dbo.ElraTroLanProfile", connection))
                using (SqlDataReader reader = await read.ExecuteReaderAsync(ct).ConfigureAwait(false))
                    while (await reader.ReadAsync(ct).ConfigureAwait(false))
                        result[reader.GetString(0)] = reader.IsDBNull(1) ? string.Empty : reader.GetString(1);
            }
            return result;
        }

        /// <summary>
        /// Compares two dotted versions. Returns a positive number when the first is newer, negative when the
        /// second is newer, zero when they match - and <c>null</c> when either cannot be read, in which case
        /// the caller must not make a decision from it.
        /// </summary>
        public static int? CompareVersions(string a, string b)
        {
            if (!TryParse(a, out Version left) || !TryParse(b, out Version right)) return null;
            return left.CompareTo(right);
        }

        static bool TryParse(string text, out Version version)
        {
            version = new Version(0, 0, 0);
            if (string.IsNullOrWhiteSpace(text)) return false;
            // A leading "v" is dropped, so "v5.2" reads as "5.2". A bare "5" still fails to parse,
            // because Version needs at least major.minor.
            string trimmed = text.Trim().TrimStart('v', 'V');
            // Drop any pre-release / build suffix, so 5.2.0-beta1 reads as 5.2.0.
            if (!Version.TryParse(trimmed.Split('-', '+', ' ')[0], out Version parsed)) return false;
            version = new Version(parsed.Major, Math.Max(0, parsed.Minor), Math.Max(0, parsed.Build));
            return true;
        }
    }
}
