/*
 * Decides at startup whether to run a command without a window or to show the main window, and for
 * commands runs the whole job and returns a process exit code. OnStartup asks
 * TryGetHeadlessCommand for a command. If one is found, it loads the saved config, lays
 * command-line overrides over it through ApplyHeadlessOverrides and TryReadOptionValue, and hands
 * that config to an update service whose progress is throttled into the log. Otherwise it opens
 * MainWindow, and closing that window ends the app.
 */
using System.IO;
using System.Net.Http;
using System.Windows;

namespace OTClientLauncher;

public partial class App : Application
{
    public static bool SkipLauncherSelfUpdateOnce { get; private set; }

    protected override async void OnStartup(StartupEventArgs e)
    {
        // Set before either path is chosen, so both window and headless runs can read it. Any
        // argument in any position counts, compared case-insensitively.
        SkipLauncherSelfUpdateOnce = e.Args.Any(arg => string.Equals(arg, "--skip-self-update-once", StringComparison.OrdinalIgnoreCase));

        if (TryGetHeadlessCommand(e.Args, out var command))
        {
            // Explicit shutdown keeps the app alive while the awaited work runs with no window
            // open. Shutdown(exitCode) then passes the command's result out as the process exit
            // code.
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            var exitCode = await RunHeadlessAsync(command, e.Args);
            Shutdown(exitCode);
            return;
        }

        base.OnStartup(e);
        ShutdownMode = ShutdownMode.OnMainWindowClose;
        var window = new MainWindow();
        MainWindow = window;
        window.Show();
    }

    /// <summary>
    /// Scans arguments in order, and the first match wins. "--headless" takes the next argument as
    /// the command, or "check" when it is last. "--check", "--install" and "--repair" map to their
    /// names with the dashes cut and, unlike "--headless", match only in lower case. In "--headless
    /// --client-root x", "--client-root" becomes the command, which RunHeadlessAsync rejects as
    /// unknown.
    /// </summary>
    private static bool TryGetHeadlessCommand(string[] args, out string command)
    {
        command = "";
        for (var index = 0; index < args.Length; index++)
        {
            var arg = args[index];
            if (string.Equals(arg, "--headless", StringComparison.OrdinalIgnoreCase))
            {
                command = index + 1 < args.Length ? args[index + 1] : "check";
                return true;
            }

            if (arg is "--check" or "--install" or "--repair")
            {
                command = arg[2..];
                return true;
            }
        }

        return false;
    }

    private static async Task<int> RunHeadlessAsync(string command, string[] args)
    {
        var launcherRoot = LauncherConfigService.GetLauncherStateRoot();
        Directory.CreateDirectory(launcherRoot);
        var logger = new LauncherLogger(Path.Combine(launcherRoot, "launcher.log"));
        try
        {
            var config = LauncherConfigService.LoadOrCreate();
            // Overrides apply after loading and are never written back, so they last for this run
            // only.
            ApplyHeadlessOverrides(config, args);
            logger.Info($"Headless command start: {command}");
            logger.Info($"Manifest URL: {config.ManifestUrl}");
            logger.Info($"Client root: {config.ClientRoot}");

            using var httpClient = new HttpClient();
            var updateService = new UpdateService(httpClient, config, logger, AppContext.BaseDirectory);
            Directory.CreateDirectory(updateService.ClientRoot);
            var lastProgressStatus = "";
            var lastProgressBucket = -1;
            var progress = new Progress<UpdateProgress>(p =>
            {
                // Logs only when the percent enters a new 5% band, or when the status changes to
                // one that is not a per-file message. For example, 37% gives band 7, so 38% and
                // 39% stay quiet until 40% reaches band 8. The captured locals persist between
                // callbacks.
                var bucket = (int)Math.Floor(Math.Clamp(p.TotalPercent, 0, 100) / 5.0);
                var statusChanged = !string.Equals(lastProgressStatus, p.Status, StringComparison.Ordinal);
                var isNoisyPerFileStatus = p.Status is "Checking files..." or "File is up to date." or "Downloading file...";
                if (!string.IsNullOrWhiteSpace(p.Status) && (bucket != lastProgressBucket || (statusChanged && !isNoisyPerFileStatus)))
                {
                    logger.Info($"Headless progress: {p.Status} {p.TotalPercent:0}% {p.CurrentFile}");
                    lastProgressStatus = p.Status;
                    lastProgressBucket = bucket;
                }
            });

            // Exit codes are 0 when done, 2 when a check finds missing or changed files, 64 for an
            // unknown command and 1 for any exception.
            switch (command.ToLowerInvariant())
            {
                case "check":
                    var plan = await updateService.CheckAsync(progress);
                    logger.Info($"Headless check done. Version: {plan.Manifest.Version}, checked: {plan.CheckedFiles}, missing/changed: {plan.MissingOrChangedFiles}");
                    return plan.MissingOrChangedFiles == 0 ? 0 : 2;
                case "install":
                    var installResult = await updateService.InstallFromPackageAndVerifyAsync(progress);
                    logger.Info($"Headless install done. Version: {installResult.Manifest.Version}, checked: {installResult.CheckedFiles}, repaired: {installResult.DownloadedFiles}, removed obsolete: {installResult.DeletedObsoletePaths}");
                    return 0;
                case "repair":
                    var repairResult = await updateService.CheckAndUpdateAsync(progress, repair: true);
                    logger.Info($"Headless repair done. Version: {repairResult.Manifest.Version}, checked: {repairResult.CheckedFiles}, downloaded: {repairResult.DownloadedFiles}, removed obsolete: {repairResult.DeletedObsoletePaths}");
                    return 0;
                default:
                    logger.Error($"Unknown headless command: {command}");
                    return 64;
            }
        }
        catch (Exception ex)
        {
            logger.Error($"Headless command failed: {command}", ex);
            return 1;
        }
    }

    private static void ApplyHeadlessOverrides(LauncherConfig config, string[] args)
    {
        for (var index = 0; index < args.Length; index++)
        {
            var arg = args[index];
            if (TryReadOptionValue(args, ref index, "--manifest-url", arg, out var manifestUrl))
            {
                config.ManifestUrl = manifestUrl;
            }
            else if (TryReadOptionValue(args, ref index, "--client-root", arg, out var clientRoot))
            {
                config.ClientRoot = clientRoot;
            }
            else if (string.Equals(arg, "--no-manifest-recheck-on-play", StringComparison.OrdinalIgnoreCase))
            {
                config.AllowManifestRecheckOnPlay = false;
            }
        }
    }

    /// <summary>
    /// Accepts both "--name=value" and "--name value". In the second form, index is advanced
    /// through ref so the caller's loop skips the consumed value. An option given last with no
    /// value returns false and is ignored.
    /// </summary>
    private static bool TryReadOptionValue(string[] args, ref int index, string optionName, string arg, out string value)
    {
        value = "";
        var prefix = optionName + "=";
        if (arg.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
        {
            value = arg[prefix.Length..];
            return true;
        }

        if (string.Equals(arg, optionName, StringComparison.OrdinalIgnoreCase) && index + 1 < args.Length)
        {
            value = args[++index];
            return true;
        }

        return false;
    }
}
