/*
 * Serializable record of one client PC, stored as JSON under the client's key in the LAN server
 * profile by RegisterAsync.
 */
using System.Runtime.Serialization;

namespace ElraTro.WebSetup.Services
{
    /// <summary>A client PC registered in the LAN server profile.</summary>
    [DataContract]
    internal sealed class LanClientRecord
    {
        [DataMember(Name = "machine")] public string Machine { get; set; } = string.Empty;
        [DataMember(Name = "version")] public string Version { get; set; } = string.Empty;
        /// <summary>
        /// Written with the round-trip "o" format, so it stays an ISO 8601 UTC text.
        /// </summary>
        [DataMember(Name = "installedAtUtc")] public string InstalledAtUtc { get; set; } = string.Empty;
    }
}
