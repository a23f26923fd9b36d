using System.Runtime.Serialization;

namespace ElraTro.WebSetup.Services
{
    /// <summary>
    /// A runtime ElraTro needs (see Feed.DefaultPrerequisites). It counts as installed when
    /// dotnet\shared\Framework holds a version starting with VersionPrefix (Prerequisites).
    /// </summary>
    [DataContract]
    internal sealed class Prerequisite
    {
        [DataMember(Name = "id")] public string Id { get; set; }
        [DataMember(Name = "name")] public string Name { get; set; }
        [DataMember(Name = "url")] public string Url { get; set; }
        [DataMember(Name = "fallbackUrl", EmitDefaultValue = false)] public string FallbackUrl { get; set; }
        [DataMember(Name = "fileName", EmitDefaultValue = false)] public string FileName { get; set; }

        /// <summary>The installer's silent arguments; empty means "/install /quiet /norestart".</summary>
        [DataMember(Name = "args", EmitDefaultValue = false)] public string Args { get; set; }

        [DataMember(Name = "framework")] public string Framework { get; set; }
        [DataMember(Name = "versionPrefix")] public string VersionPrefix { get; set; }
        [DataMember(Name = "size", EmitDefaultValue = false)] public long Size { get; set; }
    }
}
