/*
 * Locates and reads installer.json, the manifest that lists which ElraTro installers and
 * prerequisites can be installed, and answers questions about it. LoadAsync tries the given feed
 * first, downloading over HTTP or reading a file. If that fails, it uses a manifest or a loose
 * ElraTro-Setup-x.y.z.exe beside the running setup. It returns a FeedResult holding either the
 * manifest plus the location its relative URLs resolve against, or an error text. Parse turns any
 * JSON failure or missing required field into a FormatException whose message LoadAsync can show
 * as it is. The remaining helpers read a loaded manifest: AllVersions merges the latest entry with
 * older ones, FindVersion and VersionForMigration pick one, and the *Of methods fill in built-in
 * defaults.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using ElraTro.Desktop.Setup;
using ElraTro.Licensing;

namespace ElraTro.WebSetup.Services
{
    /// <summary>
    /// Reads the feed: an http(s) base URL next to setup.exe on a server, or
    /// a local folder on a PC / memory stick.
    /// </summary>
    internal static class Feed
    {
        /// <summary>The last-resort prerequisites when installer.json does not list any.</summary>
        public static readonly Prerequisite[] DefaultPrerequisites =
        {
            new Prerequisite
            {
                Id = "dotnet8",
                Name = "Microsoft .NET 8 Runtime (x64)",
                Url = "https://aka.ms/dotnet/8.0/dotnet-runtime-win-x64.exe",
                FileName = "dotnet-runtime-8-win-x64.exe",
                Args = "/install /quiet /norestart",
                Framework = "Microsoft.NETCore.App",
                VersionPrefix = "8.",
                Size = 28_000_000
            },
            new Prerequisite
            {
                Id = "aspnet8",
                Name = "Microsoft ASP.NET Core 8 Runtime (x64)",
                Url = "https://aka.ms/dotnet/8.0/aspnetcore-runtime-win-x64.exe",
                FileName = "aspnetcore-runtime-8-win-x64.exe",
                Args = "/install /quiet /norestart",
                Framework = "Microsoft.AspNetCore.App",
                VersionPrefix = "8.",
                Size = 10_000_000
            }
        };

        /// <summary>The last-resort SQL Server Express link (SSEI, ~5 MB, Microsoft fwlink).</summary>
        public static readonly DownloadItem DefaultSqlExpress = new DownloadItem
        {
            Url = "https://go.microsoft.com/fwlink/p/?linkid=2216019&clcid=0x409&culture=en-us&country=us",
            FileName = "SQL2022-SSEI-Expr.exe",
            Size = 5_000_000
        };

        /// <summary>
        /// The result has Error set and no manifest only when neither the feed nor the folder of
        /// the running setup yields a package; a cancelled token is the one failure that escapes as
        /// an exception.
        /// </summary>
        public static async Task<FeedResult> LoadAsync(string feed, CancellationToken ct)
        {
            string error = null;
            try
            {
                string text;
                if (IsWeb(feed))
                {
                    // The download is limited to 25 seconds; Combine appends installer.json while
                    // keeping the feed's last path segment.
                    text = await Downloader.GetStringAsync(Combine(feed, "installer.json"), TimeSpan.FromSeconds(25), ct)
                        .ConfigureAwait(false);
                }
                else
                {
                    text = File.ReadAllText(Path.Combine(feed, "installer.json"));
                }

                var manifest = Parse(text);
                SetupLog.Info("Feed " + feed + ": version " + manifest.Version);
                return new FeedResult { Manifest = manifest, BaseLocation = feed };
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Only a cancellation that ct itself requested is rethrown; an
                // OperationCanceledException while ct is not cancelled is handled by the next
                // catch like any other failure and leads on to the offline fallback.
                throw;
            }
            catch (Exception ex)
            {
                // A FormatException comes from Parse and already carries a user-facing message;
                // anything else is shown as a reachability problem worded by Downloader.Describe.
                // The error is kept, not returned, because a local package may still allow the
                // install.
                error = ex is FormatException
                    ? ex.Message
                    : "Could not reach the download server (" + Downloader.Describe(ex) + ").";
                SetupLog.Warn("Feed " + feed + " failed: " + ex.Message);
            }

            // No feed reachable - fall back to a package sitting next to
            // setup.exe on the memory stick / in the update folder.
            var dir = AppDomain.CurrentDomain.BaseDirectory;
            try
            {
                var manifestPath = Path.Combine(dir, "installer.json");
                // A manifest beside setup takes priority over loose installers and gets the same
                // checks as a downloaded one; if it is damaged, Parse throws into the catch below,
                // so the loose installer search is skipped too.
                if (File.Exists(manifestPath))
                {
                    var manifest = Parse(File.ReadAllText(manifestPath));
                    SetupLog.Info("Using the offline package next to setup: version " + manifest.Version);
                    return new FeedResult { Manifest = manifest, BaseLocation = dir, FromLocalPackage = true };
                }

                // Without a manifest, the highest x.y.z in a ElraTro-Setup-*.exe name wins.
                // Version compares numerically, so 2.10.0 beats 2.9.3. Names without x.y.z are
                // skipped.
                var local = Directory.GetFiles(dir, "ElraTro-Setup-*.exe")
                    .Select(f => new { File = f, Version = VersionFromName(f) })
                    .Where(x => x.Version != null)
                    .OrderByDescending(x => x.Version)
                    .FirstOrDefault();
                if (local != null)
                {
                    // The built manifest has only a version and an installer whose Url is the bare
                    // file name, which Resolve later joins with BaseLocation; ToString(3) gives
                    // the x.y.z form, e.g. 2.10.0.
                    SetupLog.Warn("Using " + Path.GetFileName(local.File) + " next to setup (no installer.json, so no checksum).");
                    return new FeedResult
                    {
                        Manifest = new InstallerManifest
                        {
                            Version = local.Version.ToString(3),
                            Installer = new DownloadItem
                            {
                                Url = Path.GetFileName(local.File),
                                FileName = Path.GetFileName(local.File)
                            }
                        },
                        BaseLocation = dir,
                        FromLocalPackage = true
                    };
                }
            }
            catch (Exception ex)
            {
                SetupLog.Warn("Offline package check failed: " + ex.Message);
            }

            // Reached only after the feed attempt failed, so Error always holds the feed's
            // message, even when the offline check also failed.
            return new FeedResult { Error = error };
        }

        /// <summary>
        /// Checks only what the rest of setup cannot do without, a version and an installer URL;
        /// every other manifest field may be missing.
        /// </summary>
        private static InstallerManifest Parse(string text)
        {
            InstallerManifest manifest;
            try
            {
                manifest = LicenseJson.Deserialize<InstallerManifest>(text);
            }
            catch (Exception ex)
            {
                // Wrapping the serializer error as FormatException lets LoadAsync tell a bad
                // manifest apart from a network failure by its type.
                throw new FormatException("The download server sent a damaged installer.json: " + ex.Message);
            }

            if (manifest == null || string.IsNullOrWhiteSpace(manifest.Version) || manifest.Installer == null
                || string.IsNullOrWhiteSpace(manifest.Installer.Url))
            {
                throw new FormatException("installer.json on the download server is incomplete (version / installer missing).");
            }
            return manifest;
        }

        /// <summary>
        /// Every ElraTro version the feed offers - newest first. The
        /// top-level Version / Installer is the latest; Versions lists the
        /// rest (each with its own installer).
        /// </summary>
        public static List<VersionEntry> AllVersions(InstallerManifest m)
        {
            var entries = new List<VersionEntry>();
            if (m == null) return entries;
            if (m.Installer != null)
                entries.Add(new VersionEntry
                {
                    Version = m.Version,
                    ReleaseDate = m.ReleaseDate,
                    ReleaseNotes = m.ReleaseNotes,
                    LastMigration = m.LastMigration,
                    Installer = m.Installer
                });
            // An entry from Versions is added only if it has an installer and a version, and only
            // if no entry already added compares equal to it. So the top-level latest wins over a
            // duplicate in Versions, and of two duplicates in Versions the first is kept.
            foreach (var v in m.Versions ?? new List<VersionEntry>())
                if (v.Installer != null && !string.IsNullOrWhiteSpace(v.Version)
                    && entries.All(x => LanProfileStore.CompareVersions(x.Version, v.Version) != 0))
                    entries.Add(v);
            // Versions that Version.TryParse rejects sort as 0.0, after every parseable one; e.g.
            // 2.10.0, 2.9.3 and a non-numeric version come out in that order.
            return entries.OrderByDescending(v => Version.TryParse(v.Version, out var parsed) ? parsed : new Version(0, 0)).ToList();
        }

        /// <summary>
        /// Matches with LanProfileStore.CompareVersions, the comparison AllVersions deduplicates
        /// with, not string equality; returns null when nothing matches or the manifest is null.
        /// </summary>
        public static VersionEntry FindVersion(InstallerManifest m, string version)
            => AllVersions(m).FirstOrDefault(v => LanProfileStore.CompareVersions(v.Version, version) == 0);

        /// <summary>
        /// Resolve the ElraTro version a running LAN server was built
        /// with from the database's last applied migration: the oldest
        /// version whose last migration is at or past that migration.
        /// </summary>
        public static VersionEntry VersionForMigration(InstallerManifest m, string migrationId)
        {
            // EF migration ids begin with a timestamp, so ordinal order follows the order they
            // were created. Example: versions 2.0, 2.1 and 2.2 with last migrations A, C and E and
            // a database at C; 2.1 and 2.2 qualify and the ascending sort picks 2.1. A database
            // past every listed migration gives null.
            if (string.IsNullOrWhiteSpace(migrationId)) return null;
            return AllVersions(m)
                .Where(v => !string.IsNullOrWhiteSpace(v.LastMigration)
                            && string.CompareOrdinal(v.LastMigration, migrationId) >= 0)
                .OrderBy(v => Version.TryParse(v.Version, out var parsed) ? parsed : new Version(0, 0))
                .FirstOrDefault();
        }

        /// <summary>
        /// A manifest listing at least one prerequisite replaces the defaults entirely; a null
        /// manifest or an empty list gives DefaultPrerequisites.
        /// </summary>
        public static IReadOnlyList<Prerequisite> PrerequisitesOf(InstallerManifest m)
            => m?.Prerequisites is { Count: > 0 } list ? list : DefaultPrerequisites;

        /// <summary>
        /// Unlike SqlExpressOf there is no built-in fallback: null means the manifest offers no
        /// media.
        /// </summary>
        public static DownloadItem SqlExpressMediaOf(InstallerManifest m)
            => m?.SqlExpressMedia is { } x && !string.IsNullOrWhiteSpace(x.Url) ? x : null;

        /// <summary>
        /// An entry without a URL counts as absent, and DefaultSqlExpress is used instead.
        /// </summary>
        public static DownloadItem SqlExpressOf(InstallerManifest m)
            => m?.SqlExpress is { } x && !string.IsNullOrWhiteSpace(x.Url) ? x : DefaultSqlExpress;

        /// <summary>
        /// Only the scheme is checked, ignoring case; anything else, including UNC paths, is
        /// treated as a file-system location.
        /// </summary>
        public static bool IsWeb(string location) =>
            location.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
            location.StartsWith("https://", StringComparison.OrdinalIgnoreCase);

        /// <summary>A manifest item URL or a full URL.</summary>
        public static string Resolve(string baseLocation, string url)
        {
            // Absolute URLs and rooted paths pass through unchanged; a relative item is joined to
            // a folder with Path.Combine or to a web feed with Combine, matching how BaseLocation
            // was loaded.
            if (IsWeb(url) || Path.IsPathRooted(url)) return url;
            if (!IsWeb(baseLocation)) return Path.Combine(baseLocation, url);
            return Combine(baseLocation, url);
        }

        /// <summary>
        /// Trimming and then re-adding a single slash makes the feed act as a directory during Uri
        /// resolution; without the slash, the relative name would replace the feed's last path
        /// segment.
        /// </summary>
        private static string Combine(string feed, string relative)
            => new Uri(new Uri(feed.TrimEnd('/') + "/"), relative).ToString();

        public static Version VersionFromName(string file)
        {
            // Takes the first run of three dot-separated numbers in the file name; a name with
            // only x.y, or no numbers, gives null.
            var m = Regex.Match(Path.GetFileName(file), @"(\d+\.\d+\.\d+)");
            return m.Success && Version.TryParse(m.Groups[1].Value, out var v) ? v : null;
        }

    }
}
