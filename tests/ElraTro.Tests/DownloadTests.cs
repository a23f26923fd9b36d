/*
 * Checks the downloader against a local feed folder and against FeedHttpServer, which serves that
 * folder over HTTP. It covers checksum checks, the fallback URL, progress reports and
 * cancellation. Every test writes into its own temporary folder, which Dispose removes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ElraTro.Tests.Support;
using ElraTro.WebSetup.Services;
using Xunit;

namespace ElraTro.Tests
{
    /// <summary>Downloading ElraTro from the feed: folder and http, checksum, fallback, progress, cancellation.</summary>
    public class DownloadTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets a separate folder.
        /// </summary>
        private readonly string _temp = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "elratro-dl-" + Guid.NewGuid().ToString("N"))).FullName;

        public void Dispose() => Directory.Delete(_temp, true);

        private sealed class Reports : IProgress<DownloadProgress>
        {
            public readonly List<DownloadProgress> All = new List<DownloadProgress>();
            public event Action<DownloadProgress> Seen;
            /// <summary>
            /// The list is locked because progress may be reported from another thread. Seen fires
            /// after the value is stored, so a handler can rely on it being in All.
            /// </summary>
            public void Report(DownloadProgress value) { lock (All) All.Add(value); Seen?.Invoke(value); }
        }

        /// <summary>ProgressPage's download step: the latest version's installer, resolved against the feed and checked.</summary>
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public async Task DownloadsTheLatestInstaller(bool overHttp)
        {
            using (var server = new FeedHttpServer(SetupSandbox.FeedFolder))
            {
                // The theory runs this once from the folder and once over HTTP, and both must
                // produce the same bytes.
                var feed = await Feed.LoadAsync(overHttp ? server.Url : SetupSandbox.FeedFolder, CancellationToken.None);
                // AllVersions lists the newest version first, so this is the latest installer.
                var installer = Feed.AllVersions(feed.Manifest).First().Installer;
                var target = Path.Combine(_temp, installer.FileName);
                var progress = new Reports();

                await Downloader.DownloadAsync(Feed.Resolve(feed.BaseLocation, installer.Url), target, installer.Sha256, progress, CancellationToken.None);

                Assert.Equal(File.ReadAllBytes(Path.Combine(SetupSandbox.FeedFolder, "ElraTro-Setup-2.4.1.exe")), File.ReadAllBytes(target));
                Assert.Equal(100, progress.All.Last().Percent);
                Assert.Contains("(100%)", progress.All.Last().ToString());
                // After success no temporary .part file is left beside the target.
                Assert.False(File.Exists(target + ".part"));
            }
        }

        /// <summary>
        /// A wrong SHA-256 deletes the file and says so; a failing URL falls back to FallbackUrl; when
        /// both fail, the error says why.
        /// </summary>
        [Fact]
        public async Task ChecksumAndFallback()
        {
            using (var server = new FeedHttpServer(SetupSandbox.FeedFolder))
            {
                var target = Path.Combine(_temp, "ElraTro-Setup.exe");
                // The test expects this checksum to differ from the file's, so the download must
                // fail.
                var wrong = await Assert.ThrowsAsync<InvalidOperationException>(() =>
                    Downloader.DownloadAsync(server.Url + "ElraTro-Setup-2.4.1.exe", target, new string('0', 64), null, CancellationToken.None));
                Assert.Contains("SHA-256 checksum does not match", wrong.Message);
                // The folder is empty, so the mismatching file was deleted, not left behind.
                Assert.Empty(Directory.GetFiles(_temp));

                var manifest = (await Feed.LoadAsync(server.Url, CancellationToken.None)).Manifest;
                // The primary path under gone/ fails, so the fallback name must supply the file;
                // its length is checked against the manifest.
                await Downloader.DownloadWithFallbackAsync(server.Url, "gone/ElraTro-Setup-2.4.1.exe", "ElraTro-Setup-2.4.1.exe", target, manifest.Installer.Sha256, null, CancellationToken.None);
                Assert.Equal(manifest.Installer.Size, new FileInfo(target).Length);

                var both = await Assert.ThrowsAsync<InvalidOperationException>(() =>
                    Downloader.DownloadWithFallbackAsync(SetupSandbox.FeedFolder, "gone.exe", server.Url + "gone.exe", target, null, null, CancellationToken.None));
                Assert.Contains("404", both.Message);
            }
        }

        /// <summary>Cancelling mid-way stops the download and leaves no file; an unreachable feed is described.</summary>
        [Fact]
        public async Task CancellationAndUnreachableFeed()
        {
            var big = Directory.CreateDirectory(Path.Combine(_temp, "feed")).FullName;
            // 1 << 20 is 1,048,576 bytes, enough to still be downloading when the first progress
            // arrives.
            File.WriteAllBytes(Path.Combine(big, "big.exe"), new byte[1 << 20]);
            var target = Path.Combine(_temp, "out", "big.exe");
            using (var server = new FeedHttpServer(big))
            using (var cancel = new CancellationTokenSource())
            {
                var progress = new Reports();
                // The first report that carries bytes cancels the token and sets server.Release,
                // so cancellation lands mid-download.
                progress.Seen += p => { if (p.Bytes > 0) { cancel.Cancel(); server.Release.Set(); } };
                await Assert.ThrowsAnyAsync<OperationCanceledException>(() =>
                    Downloader.DownloadAsync(server.Url + "slow/big.exe", target, null, progress, cancel.Token));
                // GetFiles would throw if out did not exist, so this also shows the downloader
                // created the target's folder.
                Assert.Empty(Directory.GetFiles(Path.GetDirectoryName(target)));
            }

            // Nothing listens on the free port, so loading fails; it must be reported through
            // Error rather than thrown.
            var closed = "http://127.0.0.1:" + LicenseServerStandIn.FreePort() + "/feed";
            var feed = await Feed.LoadAsync(closed, CancellationToken.None);
            Assert.Null(feed.Manifest);
            Assert.Equal("Could not reach the download server (no connection to the server).", feed.Error);
        }
    }
}
