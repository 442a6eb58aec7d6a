/*
 * Appends timestamped, levelled lines to a text log and rotates the log once when the logger is
 * created. Rotation runs only in the constructor, so a single run can push the file past the size
 * limit. The next logger created then moves it aside.
 */
using System.IO;

namespace OTClientLauncher;

public sealed class LauncherLogger
{
    private const long MaxLogBytes = 2 * 1024 * 1024;
    private const int MaxRotatedLogs = 3;
    private readonly string _path;
    private readonly object _gate = new();

    public LauncherLogger(string logPath)
    {
        _path = logPath;
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(_path)!);
        RotateIfNeeded();
    }

    public string Path => _path;

    public void Info(string message)
    {
        Write("info", message);
    }

    public void Warning(string message)
    {
        Write("warning", message);
    }

    public void Error(string message, Exception? exception = null)
    {
        Write("error", exception is null ? message : $"{message}{Environment.NewLine}{exception}");
    }

    /// <summary>
    /// The lock serializes writes from threads that share this instance, but it does not coordinate
    /// other processes.
    /// </summary>
    private void Write(string level, string message)
    {
        var line = $"[{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss.fff zzz}] [{level}] {message}{Environment.NewLine}";
        lock (_gate)
        {
            File.AppendAllText(_path, line);
        }
    }

    private void RotateIfNeeded()
    {
        try
        {
            if (!File.Exists(_path) || new FileInfo(_path).Length < MaxLogBytes)
            {
                return;
            }

            // With three kept files, .2 moves to .3 and .1 to .2 before the current log becomes
            // .1. The old .3 is overwritten and lost.
            for (var index = MaxRotatedLogs - 1; index >= 1; index--)
            {
                var source = $"{_path}.{index}";
                var destination = $"{_path}.{index + 1}";
                if (File.Exists(source))
                {
                    File.Move(source, destination, true);
                }
            }

            File.Move(_path, _path + ".1", true);
        }
        catch
        {
            // Logging must never block the launcher.
        }
    }
}
