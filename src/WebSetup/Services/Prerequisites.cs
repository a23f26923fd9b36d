/*
 * Finds installed .NET shared runtimes by scanning the dotnet\shared folders under Program Files,
 * and installs a missing one. InstallAsync downloads the installer and rejects it unless it is
 * signed by Microsoft Corporation. It then runs it silently, accepts the restart exit codes
 * through ProcessRunner.IsSuccess, and finally checks through InstalledVersion that the runtime is
 * really present.
 */
namespace ElraTro.WebSetup.Services;

using System.Linq;

/// <summary>Detects .NET prerequisites and installs them if they are missing.</summary>
internal static class Prerequisites
{
    /// <summary>
    /// Resolved through the Program Files folder of the running process.
    /// </summary>
    static string DotnetShared => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "dotnet", "shared");

    /// <summary>The installed version matching the prerequisite's family, or null when it is missing (newest runtime wins).</summary>
    public static string? InstalledVersion(Prerequisite p)
    {
        try
        {
            // Layout: shared\<framework>\<version>\<framework>.deps.json.
            var dir = Path.Combine(DotnetShared, p.Framework);
            if (!Directory.Exists(dir)) return null;
            // For prefix "8.0." with folders 8.0.2 and 8.0.10, both parse as versions and 8.0.10
            // wins; plain string ordering would pick 8.0.2. A suffix after '-' is dropped before
            // parsing, and folders without a parsable version or without deps.json are ignored.
            return Directory.GetDirectories(dir)
                .Select(Path.GetFileName)
                .Where(v => v!.StartsWith(p.VersionPrefix, StringComparison.Ordinal)
                    && File.Exists(Path.Combine(dir, v!, p.Framework + ".deps.json")))
                .Select(v => new { Text = v!, Version = Version.TryParse(v!.Split('-')[0], out var parsed) ? parsed : null })
                .Where(x => x.Version is not null)
                .OrderByDescending(x => x.Version)
                .Select(x => x.Text)
                .FirstOrDefault();
        }
        catch (Exception ex)
        {
            // A failed check counts as missing, so the caller goes on to install.
            SetupLog.Warn($"Could not check {p.Name}: {ex.Message}");
            return null;
        }
    }

    /// <summary>Downloads the runtime installer, checks the signature and runs it silently.</summary>
    public static async Task InstallAsync(Prerequisite p, string downloadFolder, string baseLocation, IProgress<DownloadProgress> progress, Action<string> status, CancellationToken ct)
    {
        // Defaults to "<Id>.exe" when no file name is given.
        var file = Path.Combine(downloadFolder, string.IsNullOrWhiteSpace(p.FileName) ? p.Id + ".exe" : p.FileName);
        status($"Downloading {p.Name}...");
        await Downloader.DownloadWithFallbackAsync(baseLocation, p.Url, p.FallbackUrl, file, null, progress, ct).ConfigureAwait(false);

        // The downloaded file is deleted before throwing, so it cannot be run later.
        if (!Trust.IsSignedBy(file, "Microsoft Corporation", out var detail))
        {
            Downloader.TryDelete(file);
            throw new InvalidOperationException($"{p.Name}: the downloaded file is not a genuine Microsoft installer ({detail}). Setup stopped for your safety.");
        }

        status($"Installing {p.Name}...");
        // Default silent arguments apply when the prerequisite has none.
        var code = await ProcessRunner.RunAsync(file, string.IsNullOrWhiteSpace(p.Args) ? "/install /quiet /norestart" : p.Args).ConfigureAwait(false);

        // Restart-needed codes pass; the reboot flag is discarded here.
        if (!ProcessRunner.IsSuccess(code, out _))
        {
            throw new InvalidOperationException($"{p.Name} could not be installed (exit code {code}). Install it from https://dotnet.microsoft.com/download/dotnet/8.0 and run setup again.");
        }

        // Guards against an installer that reports success without the runtime folder appearing.
        if (InstalledVersion(p) is null)
            throw new InvalidOperationException($"{p.Name} reported success but is not present. Restart the PC and run setup again.");

        // The installer is deleted only after a confirmed install; failures after the signature
        // check leave it in the download folder.
        Downloader.TryDelete(file);
    }
}
