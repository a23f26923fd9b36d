/*
 * Holds the details a user enters to reach the LAN server, the facts TestAsync learns about that
 * server, and the SQL connection string built from them.
 */
using System.Data.SqlClient;

namespace ElraTro.WebSetup.Services
{
    /// <summary>
    /// The LAN server a client PC connects to, and what the connection test
    /// learned about it.
    /// </summary>
    internal sealed class LanConnection
    {
        public string Server { get; set; } = string.Empty;
        public string User { get; set; } = string.Empty;
        public string Password { get; set; } = string.Empty;
        public string Database { get; set; } = "ElraTro";
        public string ClientName { get; set; } = string.Empty;

        /// <summary>
        /// Not entered by the user: TestAsync fills these from the server profile and its version
        /// choice.
        /// </summary>
        public string ServerVersion { get; set; }
        public string ServerMachine { get; set; }
        public string SharedSettings { get; set; }
        public VersionEntry InstallVersion { get; set; }
        public int SharedSettingsCount { get; set; }

        /// <summary>
        /// Passing no database targets Database; TestAsync passes "master" to check the server
        /// before the ElraTro database is known to exist. The connect timeout is 12 seconds.
        /// </summary>
        public string ConnectionString(string database = null)
            => new SqlConnectionStringBuilder
            {
                DataSource = Server,
                InitialCatalog = database ?? Database,
                UserID = User,
                Password = Password,
                ConnectTimeout = 12,
                ApplicationName = "ElraTro Setup"
            }.ConnectionString;
    }
}
