using System.Collections.Generic;
using System.Runtime.Serialization;

namespace ElraTro.WebSetup.Services
{
    /// <summary>
    /// installer.json of the download feed: the latest ElraTro (Version, Installer), the earlier
    /// versions still offered, and what setup may have to download besides the program itself.
    /// Read with LicenseJson, so the names below are the keys in the file.
    /// </summary>
    [DataContract]
    internal sealed class InstallerManifest
    {
        [DataMember(Name = "version")] public string Version { get; set; }
        [DataMember(Name = "releaseDate", EmitDefaultValue = false)] public string ReleaseDate { get; set; }
        [DataMember(Name = "releaseNotes", EmitDefaultValue = false)] public string ReleaseNotes { get; set; }

        /// <summary>The last database migration this version applies (Feed.VersionForMigration).</summary>
        [DataMember(Name = "lastMigration", EmitDefaultValue = false)] public string LastMigration { get; set; }

        [DataMember(Name = "installer")] public DownloadItem Installer { get; set; }

        /// <summary>Earlier versions, each with its own installer. Null when the file lists none.</summary>
        [DataMember(Name = "versions", EmitDefaultValue = false)] public List<VersionEntry> Versions { get; set; }

        /// <summary>Null or empty: Feed.DefaultPrerequisites apply.</summary>
        [DataMember(Name = "prerequisites", EmitDefaultValue = false)] public List<Prerequisite> Prerequisites { get; set; }

        /// <summary>Microsoft's SQL Server Express downloader (SSEI). Null: Feed.DefaultSqlExpress.</summary>
        [DataMember(Name = "sqlExpress", EmitDefaultValue = false)] public DownloadItem SqlExpress { get; set; }

        /// <summary>The SQL Server Express package itself (SQLEXPR_x64_ENU.exe), when the feed carries it.</summary>
        [DataMember(Name = "sqlExpressMedia", EmitDefaultValue = false)] public DownloadItem SqlExpressMedia { get; set; }
    }
}
