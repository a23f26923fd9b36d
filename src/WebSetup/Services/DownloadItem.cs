using System.Runtime.Serialization;

namespace ElraTro.WebSetup.Services
{
    /// <summary>
    /// A file of the feed. Url may be relative to the feed (Feed.Resolve); FallbackUrl is tried when
    /// Url fails; Sha256 (hex) is checked after the download when given; Size is only shown.
    /// </summary>
    [DataContract]
    internal sealed class DownloadItem
    {
        [DataMember(Name = "url")] public string Url { get; set; }
        [DataMember(Name = "fallbackUrl", EmitDefaultValue = false)] public string FallbackUrl { get; set; }
        [DataMember(Name = "fileName", EmitDefaultValue = false)] public string FileName { get; set; }
        [DataMember(Name = "sha256", EmitDefaultValue = false)] public string Sha256 { get; set; }
        [DataMember(Name = "size", EmitDefaultValue = false)] public long Size { get; set; }
    }
}
