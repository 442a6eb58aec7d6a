/*
 * Finds, starts and watches the game client process. The name check can detect a copy already
 * running, StartClient launches the client from its own folder, and WaitForMainWindowAsync polls
 * until the client shows a window.
 */
using System.Diagnostics;
using System.IO;

namespace OTClientLauncher;

public static class ClientProcessService
{
    /// <summary>
    /// Matches any running process whose name equals the file name without extension, wherever it
    /// runs from. An empty name or any lookup failure reads as not running.
    /// </summary>
    public static bool IsClientRunning(string clientExecutable)
    {
        var processName = Path.GetFileNameWithoutExtension(clientExecutable);
        if (string.IsNullOrWhiteSpace(processName))
        {
            return false;
        }

        try
        {
            return Process.GetProcessesByName(processName).Any();
        }
        catch
        {
            return false;
        }
    }

    public static Process StartClient(string executablePath, string arguments, LauncherLogger logger)
    {
        var startInfo = new ProcessStartInfo
        {
            FileName = executablePath,
            Arguments = arguments,
            WorkingDirectory = Path.GetDirectoryName(executablePath) ?? Environment.CurrentDirectory,
            UseShellExecute = false,
            CreateNoWindow = true
        };

        logger.Info($"Client launch command: \"{startInfo.FileName}\" {startInfo.Arguments}");
        return Process.Start(startInfo) ?? throw new InvalidOperationException("Windows did not start the game client process.");
    }

    public static async Task<bool> WaitForMainWindowAsync(Process process, TimeSpan timeout, CancellationToken cancellationToken)
    {
        var startedAt = DateTime.UtcNow;
        // Polls every 120 ms, and Refresh is needed because Process caches MainWindowHandle.
        // Returns false on exit, on timeout or when the process can no longer be queried, while
        // cancellation throws.
        while (DateTime.UtcNow - startedAt < timeout)
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                if (process.HasExited)
                {
                    return false;
                }

                process.Refresh();
                if (process.MainWindowHandle != IntPtr.Zero)
                {
                    return true;
                }
            }
            catch (InvalidOperationException)
            {
                return false;
            }

            await Task.Delay(120, cancellationToken);
        }

        return false;
    }
}
