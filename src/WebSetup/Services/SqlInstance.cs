/*
 * Describes one local SQL Server instance and derives, from its instance name alone, both the name
 * used to connect and the Windows service name, treating MSSQLSERVER as the default instance.
 */
using System;

namespace ElraTro.WebSetup.Services
{
    internal sealed class SqlInstance
    {
        public string Name { get; set; } = string.Empty;
        public string Edition { get; set; } = string.Empty;
        public string Version { get; set; } = string.Empty;
        public string ServiceStatus { get; set; } = string.Empty;

        /// <summary>Name the connection uri and any tooling uses.</summary>
        public string ServerName
        {
            // Any casing of MSSQLSERVER is reached as plain localhost, while a named instance such
            // as SQLEXPRESS becomes localhost\SQLEXPRESS.
            get { return Name.Equals("MSSQLSERVER", StringComparison.OrdinalIgnoreCase)
                ? "localhost" : "localhost\\" + Name; }
        }

        /// <summary>Windows service that runs this instance.</summary>
        public string ServiceName
        {
            get { return Name.Equals("MSSQLSERVER", StringComparison.OrdinalIgnoreCase)
                ? "MSSQLSERVER" : "MSSQL$" + Name; }
        }

        public override string ToString()
        {
            // TrimEnd removes the trailing spaces left when the edition is blank, before the
            // optional status suffix is appended.
            return (ServerName + "   -   SQL Server " + FriendlyVersion + " " + Edition).TrimEnd()
                   + (string.IsNullOrEmpty(ServiceStatus) ? string.Empty : "   (" + ServiceStatus + ")");
        }

        private string FriendlyVersion
        {
            get
            {
                // Only the part before the first dot counts, so "16.0.1000.6" gives 16 and shows
                // as 2022; an unlisted major version falls back to the raw Version text.
                switch (Version.Split('.')[0])
                {
                    case "17": return "2025";
                    case "16": return "2022";
                    case "15": return "2019";
                    case "14": return "2017";
                    case "13": return "2016";
                    case "12": return "2014";
                    case "11": return "2012";
                    default: return Version;
                }
            }
        }
    }
}
