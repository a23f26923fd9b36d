using System;
using System.IO;
using ElraTro.Licensing;

namespace ElraTro.Tests.Support
{
    /// <summary>
    /// Points the per-user application data folder (Mono reads XDG_DATA_HOME on every call) at a
    /// fresh temporary folder while it lives, so LicenseMonitor.UserLicenseFilePath lands there and
    /// nothing is left behind. The all-users licence file (LicenseEndpoints.LicenseFilePath,
    /// /usr/share/ElraTro Pro/license.lic under Mono) is not touched: it must not exist in a test run.
    /// </summary>
    public sealed class UserDataFolder : IDisposable
    {
        private readonly string _previous = Environment.GetEnvironmentVariable("XDG_DATA_HOME");

        public string Root { get; } = Path.Combine(Path.GetTempPath(), "elratro-user-" + Guid.NewGuid().ToString("N"));

        public UserDataFolder()
        {
            Directory.CreateDirectory(Root);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Root);
        }

        /// <summary>Writes the per-user licence file with this text.</summary>
        public void WriteLicense(string text)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(LicenseMonitor.UserLicenseFilePath));
            File.WriteAllText(LicenseMonitor.UserLicenseFilePath, text);
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", _previous);
            try { Directory.Delete(Root, true); } catch (IOException) { }
        }
    }
}
