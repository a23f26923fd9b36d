using System.Runtime.Serialization;

namespace ElraTro.WebSetup.Services
{
    /// <summary>
    /// What the LAN server setup leaves in server.lan for the web maintenance
    /// (upgrade / repair / add a client / find the server): the SQL server,
    /// the elratro_lan login, and the protected connection key.
    /// </summary>
    [DataContract]
    internal sealed class LanServerInfo
    {
        /// <summary>
        /// These names are the keys in server.lan. Changing them makes files written earlier
        /// unreadable.
        /// </summary>
        [DataMember(Name = "sqlServer")] public string SqlServer { get; set; } = string.Empty;
        [DataMember(Name = "login")] public string Login { get; set; } = "elratro_lan";
        /// <summary>
        /// saProtected below is left out of the file while null, so readers must allow the key to
        /// be absent.
        /// </summary>
        [DataMember(Name = "keyProtected")] public string KeyProtected { get; set; } = string.Empty;
        /// <summary>The protected sa password.</summary>
        [DataMember(Name = "saProtected", EmitDefaultValue = false)] public string SaProtected { get; set; }
        [DataMember(Name = "databaseName")] public string DatabaseName { get; set; } = "ElraTro";
        [DataMember(Name = "createdAtUtc")] public string CreatedAtUtc { get; set; } = string.Empty;
    }
}
