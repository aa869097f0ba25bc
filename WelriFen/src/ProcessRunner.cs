using System;
using System.Diagnostics;
using System.Threading.Tasks;

namespace WelriFen;

/// <summary>
/// Runs a subprocess and captures stdout with a hard timeout so a broken `sysctl`/`system_profiler`
/// cannot stall the GUI. Returns null on timeout, missing binary or any error.
/// Stderr is left unredirected so no task is needed and nothing is discarded.
/// </summary>
public static class ProcessRunner
{
    public static string? Run(string fileName, string arguments, int timeoutMs)
    {
        Process? process = null;
        var clock = Stopwatch.StartNew();
        try
        {
            process = new Process
            {
                StartInfo =
                {
                    FileName = fileName,
                    Arguments = arguments,
                    RedirectStandardOutput = true,
                    RedirectStandardError = false,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                },
                EnableRaisingEvents = true,
            };
            if (!process.Start()) return null;

            // Stdout is drained on its own task before waiting. Otherwise a child that fills the
            // pipe buffer would block and always hit the timeout.
            var reader = Task.Run(() => process.StandardOutput.ReadToEnd());
            // On timeout the child is killed and null is returned, even if some output was already
            // read.
            if (!process.WaitForExit(timeoutMs)) { TryKill(process); return null; }
            // Wait for stdout up to the whole remaining budget.
            var remaining = timeoutMs - (int)clock.ElapsedMilliseconds;
            // The read wait shares the budget measured from the start. With a 2000 ms timeout and
            // exit at 1500 ms, 500 ms remain. A zero wait succeeds only if the read has already
            // completed.
            return reader.Wait(remaining > 0 ? remaining : 0) ? reader.Result : null;
        }
        catch (Exception) { return null; }
        finally
        {
            try { process?.Dispose(); } catch (Exception) { /* best effort */ }
        }
    }

    private static void TryKill(Process process)
    {
        // Kill throws when the process exited after the timeout check, and that race is ignored.
        try { process.Kill(); }
        catch (Exception) { /* already exited */ }
    }
}
