using System.Runtime.Serialization;

namespace ElraTro.WebSetup.Services
{
    /// <summary>One ElraTro version of the feed, with its own installer.</summary>
    [DataContract]
    internal sealed class VersionEntry
    {
        [DataMember(Name = "version")] public string Version { get; set; }
        [DataMember(Name = "releaseDate", EmitDefaultValue = false)] public string ReleaseDate { get; set; }
        [DataMember(Name = "releaseNotes", EmitDefaultValue = false)] public string ReleaseNotes { get; set; }
        [DataMember(Name = "lastMigration", EmitDefaultValue = false)] public string LastMigration { get; set; }
        [DataMember(Name = "installer")] public DownloadItem Installer { get; set; }

        /// <summary>Set by LocationPage for its list ("latest", "earlier version", ...); not part of the feed.</summary>
        public string Note { get; set; }

        /// <summary>The version list shows the entry itself, e.g. "2.4.1  (latest)".</summary>
        public override string ToString() => string.IsNullOrWhiteSpace(Note) ? Version : Version + "  (" + Note + ")";
    }
}
