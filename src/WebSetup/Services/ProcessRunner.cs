namespace ElraTro.WebSetup.Services;

using System.Diagnostics;

/// <summary>Runs an external program with logging and a watchdog.</summary>
internal static class ProcessRunner
{
    /// <summary>Runs and waits, returning the exit code. Output is not captured.</summary>
    public static async Task<int> RunAsync(string file, string arguments, string? workingDirectory = null, bool logArguments = true)
    {
        // Arguments can be kept out of the log by passing logArguments false.
        SetupLog.Info($"Run: \"{file}\" {(logArguments ? arguments : "(arguments hidden)")}");
        var started = DateTime.UtcNow;
        var psi = new ProcessStartInfo(file, arguments)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            WorkingDirectory = workingDirectory ?? Path.GetDirectoryName(file) ?? Environment.CurrentDirectory
        };

        using var process = Process.Start(psi) ?? throw new InvalidOperationException($"Could not start {file}");
        // The blocking wait runs on a pool thread so the caller is not blocked.
        await Task.Run(process.WaitForExit).ConfigureAwait(false);
        SetupLog.Info($"Exit code {process.ExitCode} after {(DateTime.UtcNow - started).TotalSeconds:0}s: {Path.GetFileName(file)}");
        return process.ExitCode;
    }

    /// <summary>
    /// Runs a long installer while the UI shows its progress: instead of a finite wait, the setup watches it.
    /// The installer normally exits on its own; if <paramref name="stallProbe"/> stops changing for the whole <paramref name="stallAfter"/>
    /// window, it is assumed stuck, stopped, and null is returned.
    /// </summary>
    public static async Task<int?> RunWatchedAsync(string file, string arguments, Action<TimeSpan> tick, Func<long>? stallProbe = null, TimeSpan? stallAfter = null, string? workingDirectory = null)
    {
        SetupLog.Info($"Run (watched): \"{file}\" {arguments}");
        var started = DateTime.UtcNow;
        var psi = new ProcessStartInfo(file, arguments)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            WorkingDirectory = workingDirectory ?? Path.GetDirectoryName(file) ?? Environment.CurrentDirectory
        };
        using var process = Process.Start(psi) ?? throw new InvalidOperationException($"Could not start {file}");
        long last = -1;
        var lastChange = DateTime.UtcNow;
        // The loop polls every 2 s. An exception thrown by the progress callback is only logged.
        while (!process.WaitForExit(0))
        {
            await Task.Delay(2000).ConfigureAwait(false);
            try { tick(DateTime.UtcNow - started); }
            catch (Exception ex) { SetupLog.Warn($"Progress: {ex.Message}"); }
            if (stallProbe is null || stallAfter is null) continue;
            long size;
            // A probe that throws counts as no change.
            try { size = stallProbe(); } catch (Exception) { size = last; }
            // The first reading always counts as a change, because last starts at -1.
            if (size != last) { last = size; lastChange = DateTime.UtcNow; continue; }
            // With stallAfter at 10 minutes, the installer is killed about 10 minutes after the
            // probe last changed, give or take the 2 s poll.
            if (DateTime.UtcNow - lastChange < stallAfter.Value) continue;
            SetupLog.Warn($"{Path.GetFileName(file)}: no progress for {stallAfter.Value.TotalMinutes:0} min - stopped.");
            try { process.Kill(); process.WaitForExit(15000); }
            catch (Exception ex) { SetupLog.Warn($"Stop: {ex.Message}"); }
            return null;
        }
        // The exit code is read only after this final full wait.
        process.WaitForExit();
        SetupLog.Info($"Exit code {process.ExitCode} after {(DateTime.UtcNow - started).TotalSeconds:0}s: {Path.GetFileName(file)}");
        return process.ExitCode;
    }

    /// <summary>Exit codes treated as success: 0, 3010 (restart needed), 1641 (reboot initiated), 1638 (an equal or newer version is already installed).</summary>
    public static bool IsSuccess(int code, out bool rebootNeeded)
    {
        // 1641 and 3010 both mean a restart is still due. 1638 does not.
        rebootNeeded = code is 1641 or 3010;
        return code is 0 or 1638 or 1641 or 3010;
    }
}
