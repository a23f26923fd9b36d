namespace ElraTro.WebSetup.Services;

using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;

/// <summary>
/// Fetches feed files: from an http(s) URL or from a file path (a local folder, memory stick or
/// network share). Downloads go to "target.part" first and take the target's name only when
/// complete and, where a SHA-256 is given, checked.
/// </summary>
internal static class Downloader
{
    /// <summary>Progress is reported at most this often, plus once at the end.</summary>
    static readonly TimeSpan ReportEvery = TimeSpan.FromMilliseconds(250);

    /// <summary>A small text file (installer.json). The timeout covers the whole request.</summary>
    public static async Task<string> GetStringAsync(string url, TimeSpan timeout, CancellationToken ct)
    {
        using var http = new HttpClient { Timeout = timeout };
        using var response = await http.GetAsync(url, HttpCompletionOption.ResponseContentRead, ct).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadAsStringAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Downloads (or copies) url to target. When sha256 is given, a file that does not match it is
    /// deleted and the download fails. A failed or cancelled download leaves no file behind.
    /// </summary>
    public static async Task DownloadAsync(string url, string target, string? sha256, IProgress<DownloadProgress>? progress, CancellationToken ct)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        var part = target + ".part";
        SetupLog.Info($"Download {url} -> {target}");
        try
        {
            if (Feed.IsWeb(url))
            {
                // Only the headers have to arrive within the timeout; the body may take as long as
                // it needs and is stopped only through ct.
                using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(60) };
                using var response = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
                response.EnsureSuccessStatusCode();
                using var source = await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
                await CopyAsync(source, part, response.Content.Headers.ContentLength ?? -1, progress, ct).ConfigureAwait(false);
            }
            else
            {
                using var source = new FileStream(url, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, useAsync: true);
                await CopyAsync(source, part, source.Length, progress, ct).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            TryDelete(part);
            throw;
        }
        catch (Exception ex)
        {
            TryDelete(part);
            SetupLog.Warn($"Download {url} failed: {ex}");
            throw new InvalidOperationException($"{Path.GetFileName(target)} could not be downloaded from {url} ({Describe(ex)}).", ex);
        }

        if (!string.IsNullOrWhiteSpace(sha256))
        {
            var actual = Sha256Of(part);
            if (!actual.Equals(sha256!.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                TryDelete(part);
                SetupLog.Warn($"SHA-256 of {url}: {actual}, expected {sha256}");
                throw new InvalidOperationException($"{Path.GetFileName(target)} from {url} is damaged or not the published file (its SHA-256 checksum does not match). It was deleted - click Retry to download it again.");
            }
        }

        TryDelete(target);
        File.Move(part, target);
        SetupLog.Info($"Downloaded {target} ({new FileInfo(target).Length:N0} bytes{(string.IsNullOrWhiteSpace(sha256) ? ", no checksum" : ", SHA-256 checked")})");
    }

    /// <summary>
    /// Tries url, then fallbackUrl (both joined to baseLocation when relative). Cancellation is not
    /// a failure: it stops at once. When both fail, the fallback's error is thrown.
    /// </summary>
    public static async Task DownloadWithFallbackAsync(string baseLocation, string url, string? fallbackUrl, string target, string? sha256, IProgress<DownloadProgress>? progress, CancellationToken ct)
    {
        try
        {
            await DownloadAsync(Feed.Resolve(baseLocation, url), target, sha256, progress, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (!ct.IsCancellationRequested && !string.IsNullOrWhiteSpace(fallbackUrl))
        {
            SetupLog.Warn($"{ex.Message} - trying {fallbackUrl}");
            await DownloadAsync(Feed.Resolve(baseLocation, fallbackUrl!), target, sha256, progress, ct).ConfigureAwait(false);
        }
    }

    /// <summary>Deletes a file if it is there; a file that cannot be deleted is only logged.</summary>
    public static void TryDelete(string file)
    {
        try
        {
            if (File.Exists(file)) File.Delete(file);
        }
        catch (Exception ex)
        {
            SetupLog.Warn($"Could not delete {file}: {ex.Message}");
        }
    }

    /// <summary>
    /// A short reason for the user, from the innermost exception that says something: "the server
    /// name was not found", "timed out", "HTTP 404 Not Found", or the exception's own message.
    /// </summary>
    public static string Describe(Exception ex)
    {
        for (var e = ex; e is not null; e = e.InnerException)
        {
            switch (e)
            {
                case WebException { Status: WebExceptionStatus.NameResolutionFailure }:
                case SocketException { SocketErrorCode: SocketError.HostNotFound or SocketError.NoData }:
                    return "the server name was not found - check the internet connection";
                case WebException { Status: WebExceptionStatus.ConnectFailure }:
                case SocketException { SocketErrorCode: SocketError.ConnectionRefused or SocketError.NetworkUnreachable or SocketError.HostUnreachable }:
                    return "no connection to the server";
                case WebException { Status: WebExceptionStatus.Timeout }:
                case TimeoutException:
                case TaskCanceledException:
                    return "timed out";
                case WebException { Status: WebExceptionStatus.TrustFailure or WebExceptionStatus.SecureChannelFailure }:
                case System.Security.Authentication.AuthenticationException:
                    return "the secure connection failed - check the PC's date and time";
                case WebException { Response: HttpWebResponse response }:
                    return $"HTTP {(int)response.StatusCode} {response.StatusDescription}";
                case FileNotFoundException or DirectoryNotFoundException:
                    return e.Message.TrimEnd('.');
            }

            // The innermost exception's own text: HttpRequestException wraps the transport error,
            // so its text is used only when there is nothing inside (a status code from
            // EnsureSuccessStatusCode); an AggregateException's text says nothing.
            if (e.InnerException is null && e is not AggregateException) return e.Message.TrimEnd('.');
        }
        return ex.Message.TrimEnd('.');
    }

    static async Task CopyAsync(Stream source, string part, long total, IProgress<DownloadProgress>? progress, CancellationToken ct)
    {
        var started = DateTime.UtcNow;
        var lastReport = DateTime.MinValue;
        long bytes = 0;
        var buffer = new byte[81920];
        using (var output = new FileStream(part, FileMode.Create, FileAccess.Write, FileShare.None, buffer.Length, useAsync: true))
        {
            int read;
            while ((read = await source.ReadAsync(buffer, 0, buffer.Length, ct).ConfigureAwait(false)) > 0)
            {
                // Checked here too, because a network stream may finish a read it began before ct was cancelled.
                ct.ThrowIfCancellationRequested();
                await output.WriteAsync(buffer, 0, read, ct).ConfigureAwait(false);
                bytes += read;
                if (progress is not null && DateTime.UtcNow - lastReport >= ReportEvery)
                {
                    lastReport = DateTime.UtcNow;
                    progress.Report(new DownloadProgress(bytes, total, Rate(bytes, started)));
                }
            }
        }
        progress?.Report(new DownloadProgress(bytes, total > 0 ? total : bytes, Rate(bytes, started)));
    }

    static double Rate(long bytes, DateTime started)
    {
        var seconds = (DateTime.UtcNow - started).TotalSeconds;
        return seconds > 0.5 ? bytes / seconds : 0;
    }

    static string Sha256Of(string file)
    {
        using var sha = SHA256.Create();
        using var stream = File.OpenRead(file);
        return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", string.Empty);
    }
}
