using System;
using System.IO;

namespace ElraTro.Licensing
{
    /// <summary>
    /// Where the licence server and download feed live. The defaults are the shipped production
    /// domains; the environment variables override them so a test bench can point a copy at a
    /// local licence server / local feed without editing anything under the install folder.
    /// </summary>
    public static class LicenseEndpoints
    {
        // Default licence server. Overridable per-machine via ELRATRO_LICENSE_SERVER so a test
        // bench can point at a test licence server without rebuilding.
        public const string DefaultLicenseServer = "https://license.melmenix.in";

        public static string LicenseServer
        {
            get
            {
                var overrideUrl = Environment.GetEnvironmentVariable("ELRATRO_LICENSE_SERVER");
                // An empty variable counts as unset.
                return string.IsNullOrEmpty(overrideUrl) ? DefaultLicenseServer : overrideUrl;
            }
        }

        /// <summary>
        /// Any server other than the default counts as a test server. The comparison ignores case
        /// and trailing slashes, so the client's base address, which always ends in '/', still
        /// matches the default. A null or blank URL is never a test server.
        /// </summary>
        public static bool UsesTestServer(string serverUrl) =>
            !string.IsNullOrWhiteSpace(serverUrl) &&
            !string.Equals(serverUrl.TrimEnd('/'), DefaultLicenseServer, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// A note to append to a network-error message, but only when the server being called is not
        /// the default one, telling the user how to start the test server or go back to the real one.
        /// </summary>
        public static string UnreachableHint(string serverUrl)
        {
            if (!UsesTestServer(serverUrl))
                return string.Empty;

            return $" This PC is set to use the TEST licence server {serverUrl.TrimEnd('/')} (ELRATRO_LICENSE_SERVER, set by Start-Test-License-Server.bat): start Start-Test-License-Server.bat and keep it open, or run Stop-Test-License-Server.bat to go back to the real licence server (a licence made by the test server works only with the test server).";
        }

        /// <summary>
        /// The download feed. ELRATRO_DOWNLOAD_FEED points it at a local feed on a dev machine.
        /// </summary>
        public const string DefaultDownloadFeed = "https://www.melmenix.in/Download";

        public static string DownloadFeed
        {
            get
            {
                var overrideUrl = Environment.GetEnvironmentVariable("ELRATRO_DOWNLOAD_FEED");
                return string.IsNullOrEmpty(overrideUrl) ? DefaultDownloadFeed : overrideUrl;
            }
        }

        /// <summary>
        /// The file lives in the all-users application data folder, so every account on the machine
        /// shares one licence file.
        /// </summary>
        public static string LicenseFilePath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "ElraTro Pro", "license.lic");

        /// <summary>
        /// The setup file sits in the same folder as the licence file.
        /// </summary>
        public static string SetupFilePath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "ElraTro Pro", "setup.json");
    }
}
