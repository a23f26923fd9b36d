using System.Runtime.Serialization;

namespace ElraTro.WebSetup.Services
{
    /// <summary>
    /// setup.json (LicenseEndpoints.SetupFilePath): what this setup chose, for the desktop program's
    /// first start and for a later setup run (OldInstall reads SqlServer back). The names below are
    /// the keys in the file.
    /// </summary>
    [DataContract]
    internal sealed class SetupInfo
    {
        /// <summary>The run mode for the desktop program (SetupContext.RunModeForApp).</summary>
        [DataMember(Name = "runMode")] public string RunMode { get; set; }
        [DataMember(Name = "sqlServer", EmitDefaultValue = false)] public string SqlServer { get; set; }
        [DataMember(Name = "databaseName", EmitDefaultValue = false)] public string DatabaseName { get; set; }
        [DataMember(Name = "sqlUser", EmitDefaultValue = false)] public string SqlUser { get; set; }

        /// <summary>The SQL password protected with LanServerSetup.Protect; never the plain password.</summary>
        [DataMember(Name = "sqlPasswordProtected", EmitDefaultValue = false)] public string SqlPasswordProtected { get; set; }

        [DataMember(Name = "clientName", EmitDefaultValue = false)] public string ClientName { get; set; }
        [DataMember(Name = "lanServerMachine", EmitDefaultValue = false)] public string LanServerMachine { get; set; }
        [DataMember(Name = "installedVersion")] public string InstalledVersion { get; set; }
        [DataMember(Name = "installFolder")] public string InstallFolder { get; set; }

        /// <summary>ISO 8601 ("o") in UTC.</summary>
        [DataMember(Name = "installedAtUtc")] public string InstalledAtUtc { get; set; }
        [DataMember(Name = "setupVersion", EmitDefaultValue = false)] public string SetupVersion { get; set; }
    }
}
