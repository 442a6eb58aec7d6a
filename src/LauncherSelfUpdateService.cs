/*
 * Keeps the launcher's own executable current by comparing the SHA-256 of the running executable
 * with a published digest. When the two differ, it downloads and verifies a replacement into the
 * launcher state root. It then hands the swap to a batch script. CheckAsync must run first,
 * because its result carries the downloaded and running paths that StartUpdateAndRestart writes
 * into the script. The script waits for this process to end before copying, so the launcher file
 * is replaced only after the launcher has stopped.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;

namespace OTClientLauncher;

public sealed class LauncherSelfUpdateService
{
    private const string DownloadFileName = "launcher_update.exe";
    private const string ScriptFileName = "launcher_update.cmd";
    private readonly HttpClient _httpClient;
    private readonly LauncherConfig _config;
    private readonly LauncherLogger _logger;

    public LauncherSelfUpdateService(HttpClient httpClient, LauncherConfig config, LauncherLogger logger)
    {
        _httpClient = httpClient;
        _config = config;
        _logger = logger;
    }

    public async Task<LauncherSelfUpdateCheck> CheckAsync(CancellationToken cancellationToken)
    {
        var hashUri = PathSecurity.ValidateDownloadUrl(_config.LauncherHashUrl, "launcherHashUrl", _config.AllowInsecureHttp);
        var launcherUri = PathSecurity.ValidateDownloadUrl(_config.LauncherUrl, "launcherUrl", _config.AllowInsecureHttp);

        // The hash file is written as sha256sum writes it: the hex digest, then the file name.
        var hashText = await _httpClient.GetStringAsync(hashUri, cancellationToken);
        // Splitting with a null separator array splits on any whitespace, so for text like
        // "<digest>  launcher.exe" the first token is the digest. Empty or blank text gives "",
        // which then fails the length check below.
        var expectedSha256 = hashText.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? "";
        // A SHA-256 digest is exactly 64 hex characters (32 bytes); either letter case passes here
        // and in the comparison below.
        if (expectedSha256.Length != 64 || !expectedSha256.All(Uri.IsHexDigit))
            throw new InvalidDataException($"launcherHashUrl does not hold a SHA-256: {hashUri}");

        var launcherPath = Environment.ProcessPath
            ?? throw new InvalidOperationException("The running launcher's path is unknown.");
        var currentSha256 = await UpdateService.HashFileAsync(launcherPath, cancellationToken);
        // HashFileAsync returns upper-case hex while hash files are often lower-case, hence the
        // case-insensitive comparison.
        if (string.Equals(currentSha256, expectedSha256, StringComparison.OrdinalIgnoreCase))
        {
            _logger.Info("Launcher is up to date.");
            return new LauncherSelfUpdateCheck { LauncherPath = launcherPath };
        }

        var downloadPath = Path.Combine(LauncherConfigService.GetLauncherStateRoot(), DownloadFileName);
        _logger.Info($"Launcher update found. Downloading: {launcherUri}");
        // No expected size is passed, so only the digest is checked; on a mismatch the download is
        // deleted and InvalidDataException is thrown.
        await UpdateService.DownloadVerifiedAsync(_httpClient, launcherUri, downloadPath, null, expectedSha256, null, cancellationToken);
        _logger.Info($"Launcher update downloaded and verified: {downloadPath}");
        return new LauncherSelfUpdateCheck { UpdateAvailable = true, DownloadedPath = downloadPath, LauncherPath = launcherPath };
    }

    public void StartUpdateAndRestart(LauncherSelfUpdateCheck check)
    {
        var processId = Environment.ProcessId;
        var scriptPath = Path.Combine(LauncherConfigService.GetLauncherStateRoot(), ScriptFileName);
        // The script polls once a second while a task with this process id is still listed, then
        // copies the download over the launcher, starts it with --skip-self-update-once and
        // deletes the download. The paths are written into the script quoted but otherwise as they
        // stand.
        File.WriteAllText(scriptPath, string.Join("\r\n",
            "@echo off",
            ":wait",
            $"tasklist /NH /FI \"PID eq {processId}\" | find \"{processId}\" >NUL",
            "if not errorlevel 1 (",
            "  timeout /t 1 /nobreak >NUL",
            "  goto wait",
            ")",
            $"copy /Y \"{check.DownloadedPath}\" \"{check.LauncherPath}\" >NUL",
            $"start \"\" \"{check.LauncherPath}\" --skip-self-update-once",
            $"del \"{check.DownloadedPath}\"",
            ""));
        _logger.Info($"Launcher self-update script written: {scriptPath}");

        // cmd runs without a window as a separate process, so it keeps waiting after the launcher
        // exits.
        Process.Start(new ProcessStartInfo("cmd.exe", $"/c \"{scriptPath}\"")
        {
            UseShellExecute = false,
            CreateNoWindow = true
        });
        _logger.Info($"Launcher self-update script started: once process {processId} exits, it copies {check.DownloadedPath} over {check.LauncherPath}, restarts it with --skip-self-update-once and deletes the download.");
    }
}
