namespace ElraTro.WebSetup.Services
{
    /// <summary>
    /// What Feed.LoadAsync found: the manifest and the location its relative URLs are joined to,
    /// or only Error when no feed and no package beside setup could be read.
    /// </summary>
    internal sealed class FeedResult
    {
        public InstallerManifest Manifest { get; set; }
        public string BaseLocation { get; set; }
        public string Error { get; set; }

        /// <summary>True when the manifest or installer came from beside setup.exe, not from the feed.</summary>
        public bool FromLocalPackage { get; set; }
    }
}
