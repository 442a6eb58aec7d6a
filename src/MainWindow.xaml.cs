/*
 * Drives the launcher window. On load it reads the config, opens the log, may hand off to a
 * launcher self-update, then builds an UpdateService and runs a check that decides whether the
 * single primary button reads Install, Update or Play. Check, update, repair and install all run
 * the service on the thread pool under one _busy flag and report through a throttled progress
 * callback. Each of them records the last verified manifest and whether this session verified the
 * client. Play launches only after a successful check, may repeat that check, refuses when the
 * client is already running, and waits up to 15 seconds for the game window. Button states are
 * recomputed whenever _busy, _launching or the primary action changes.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace OTClientLauncher
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// A single client is shared by the self-update service and the update service for the
        /// window's lifetime.
        /// </summary>
        private readonly HttpClient _httpClient = new();
        /// <summary>
        /// Stays null until InitializeAndRunAsync assigns it; that is why every handler checks
        /// these fields for null before doing anything.
        /// </summary>
        private LauncherConfig _config = null!;
        private LauncherLogger _logger = null!;
        private UpdateService? _updateService;
        /// <summary>
        /// Set by the last successful check, update or install and cleared on any failure of those.
        /// Play takes the executable name and launch arguments from it.
        /// </summary>
        private Manifest? _lastVerifiedManifest;
        /// <summary>
        /// Decides both the button label, through ToString, and which branch PlayButton_Click
        /// takes.
        /// </summary>
        private LauncherPrimaryAction _primaryAction = LauncherPrimaryAction.Checking;
        /// <summary>
        /// True only after a check found nothing missing or an update or install completed. While
        /// false, CanUsePrimaryAction keeps Play disabled.
        /// </summary>
        private bool _verifiedThisSession;
        private bool _busy;
        private bool _launching;
        /// <summary>
        /// Throttle state for CreateProgress. MinValue makes the first report after ResetProgress
        /// always draw.
        /// </summary>
        private DateTime _lastProgressUiUpdate = DateTime.MinValue;
        private string _lastProgressStatus = "";

        public MainWindow()
        {
            InitializeComponent();
            Loaded += MainWindow_Loaded;
        }

        private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // Hands control back to the dispatcher, so the Loaded handler returns before the
            // startup work begins.
            await Task.Yield();
            await InitializeAndRunAsync();
        }

        private async Task InitializeAndRunAsync()
        {
            try
            {
                // The logger is created before the self-update attempt because
                // TryRunLauncherSelfUpdateAsync does nothing while _logger is null.
                _config = LauncherConfigService.LoadOrCreate();

                string launcherRoot = LauncherConfigService.GetLauncherStateRoot();
                Directory.CreateDirectory(launcherRoot);

                _logger = new LauncherLogger(Path.Combine(launcherRoot, "launcher.log"));

                _logger.Info("Launcher start.");
                _logger.Info("Manifest URL: " + _config.ManifestUrl);
                _logger.Info("Launcher URL: " + _config.LauncherUrl);
                _logger.Info($"Launcher self-update: {_config.AllowLauncherSelfUpdate}");

                // True means a replacement launcher was started and shutdown was requested, so no
                // update service is built.
                if (await TryRunLauncherSelfUpdateAsync())
                    return;

                _updateService = new UpdateService(
                    _httpClient,
                    _config,
                    _logger,
                    AppContext.BaseDirectory);

                Directory.CreateDirectory(_updateService.ClientRoot);

                ConfigText.Text = "Client : " + _updateService.ClientRoot;
                // Picks the label from what is on disk before any network call. No manifest is
                // known yet, so this tests the default executable name.
                SetPrimaryAction(HasKnownClientExecutable()
                    ? LauncherPrimaryAction.Play
                    : LauncherPrimaryAction.Install);

                await RunCheckAsync("Checking for updates...");
            }
            catch (Exception ex)
            {
                // The null-conditional call is needed because the failure may occur before the
                // logger exists.
                _logger?.Error("Launcher initialization failed.", ex);
                ShowFailure(ex.Message);
            }
        }

        /// <summary>
        /// Returns true only after the update was handed off and Application shutdown was
        /// requested. Any exception from the check or the hand-off is logged as a warning and
        /// startup continues normally.
        /// </summary>
        private async Task<bool> TryRunLauncherSelfUpdateAsync()
        {
            if (_config == null || _logger == null)
                return false;

            if (!_config.AllowLauncherSelfUpdate)
                return false;

            if (App.SkipLauncherSelfUpdateOnce)
            {
                _logger.Info("Launcher self-update skipped for this recovery restart.");
                return false;
            }

            try
            {
                StatusText.Text = "Checking launcher update...";

                LauncherSelfUpdateService selfUpdateService = new(
                    _httpClient,
                    _config,
                    _logger);

                LauncherSelfUpdateCheck updateCheck = await selfUpdateService.CheckAsync(CancellationToken.None);

                if (!updateCheck.UpdateAvailable)
                    return false;

                StatusText.Text = "Updating launcher...";
                ErrorText.Text = "A launcher update is ready. The launcher will restart automatically.";

                _logger.Info("Launcher self-update accepted. Restarting launcher.");

                // The modal box blocks until the user presses OK, so the restart only begins after
                // that.
                MessageBox.Show(
                    this,
                    "A Rennovia Launcher update is ready.\n\nThe launcher will restart now.",
                    "Rennovia Launcher Update",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);

                selfUpdateService.StartUpdateAndRestart(updateCheck);
                Application.Current.Shutdown();

                return true;
            }
            catch (Exception exception)
            {
                _logger.Warning("Launcher self-update skipped: " + exception.Message);

                // Clears the notice that may already have been written above, in case the failure
                // happened after it was shown.
                ErrorText.Text = "";
                return false;
            }
        }

        /// <summary>
        /// Does nothing while another run holds _busy. Example: the service reports the executable
        /// present with 3 files changed, giving the Update action and "3 file(s) need to be
        /// updated.". An absent executable always gives Install, even when the count is 0. On
        /// failure, ShowFailure chooses the label, and because _verifiedThisSession is cleared,
        /// Play stays disabled until a check succeeds.
        /// </summary>
        private async Task RunCheckAsync(string startStatus)
        {
            if (_busy || _updateService == null || _logger == null)
                return;

            SetBusy(true);
            ResetProgress(startStatus);

            try
            {
                // Created here on the UI thread, so Progress<T> posts its callbacks back to the UI
                // thread even though the service runs inside Task.Run.
                IProgress<UpdateProgress> progress = CreateProgress();

                UpdatePlanResult check = await Task.Run(
                    async () => await _updateService.CheckAsync(
                        progress,
                        CancellationToken.None));

                _lastVerifiedManifest = check.Manifest;
                VersionText.Text = check.Manifest.Version;
                CurrentFileText.Text = "";

                if (!check.ClientExecutableExists)
                {
                    _verifiedThisSession = false;
                    SetPrimaryAction(LauncherPrimaryAction.Install);
                    StatusText.Text = "Client is not installed.";
                    ErrorText.Text = $"{check.MissingOrChangedFiles} file(s) will be downloaded.";
                }
                else if (check.MissingOrChangedFiles > 0)
                {
                    _verifiedThisSession = false;
                    SetPrimaryAction(LauncherPrimaryAction.Update);
                    StatusText.Text = "Update available.";
                    ErrorText.Text = $"{check.MissingOrChangedFiles} file(s) need to be updated.";
                }
                else
                {
                    _verifiedThisSession = true;
                    SetPrimaryAction(LauncherPrimaryAction.Play);
                    StatusText.Text = "Ready to play.";
                    ErrorText.Text = "";
                }

                _logger.Info($"Update check succeeded. Checked: {check.CheckedFiles}, missing/changed: {check.MissingOrChangedFiles}");
            }
            catch (Exception ex)
            {
                _lastVerifiedManifest = null;
                _verifiedThisSession = false;
                _logger.Error("Update/check failed.", ex);
                ShowFailure(ex.Message);
            }
            finally
            {
                SetBusy(false);
            }
        }

        /// <summary>
        /// The repair flag is passed straight to CheckAndUpdateAsync. Any successful return marks
        /// the session verified and switches to Play without a further check.
        /// </summary>
        private async Task RunUpdateAsync(string startStatus, bool repair)
        {
            if (_busy || _updateService == null || _logger == null)
                return;

            SetBusy(true);
            ResetProgress(startStatus);

            try
            {
                if (repair)
                    _logger.Info("Repair started.");

                IProgress<UpdateProgress> progress = CreateProgress();

                UpdateResult result = await Task.Run(async () =>
                    await _updateService.CheckAndUpdateAsync(
                        progress,
                        CancellationToken.None,
                        repair));

                _lastVerifiedManifest = result.Manifest;
                _verifiedThisSession = true;
                SetPrimaryAction(LauncherPrimaryAction.Play);
                VersionText.Text = result.Manifest.Version;
                // Reports "up to date" only when nothing was downloaded and nothing was removed.
                StatusText.Text = result.DownloadedFiles == 0 && result.DeletedObsoletePaths == 0
                    ? "Client is up to date."
                    : $"Update complete. Downloaded {result.DownloadedFiles} file(s), removed {result.DeletedObsoletePaths} old path(s).";

                CurrentFileText.Text = "";
                ErrorText.Text = "";

                _logger.Info($"Update/check succeeded. Checked: {result.CheckedFiles}, downloaded: {result.DownloadedFiles}, removed obsolete: {result.DeletedObsoletePaths}");
            }
            catch (Exception ex)
            {
                _lastVerifiedManifest = null;
                _verifiedThisSession = false;
                _logger.Error("Update/check failed.", ex);
                ShowFailure(ex.Message);
            }
            finally
            {
                SetBusy(false);
            }
        }

        /// <summary>
        /// Installs from the full package and then verifies. InstalledFromPackage false means the
        /// service finished the install through per-file updates instead.
        /// </summary>
        private async Task RunInstallAsync()
        {
            if (_busy || _updateService == null || _logger == null)
                return;

            SetBusy(true);
            ResetProgress("Installing client...");

            try
            {
                _logger.Info("Package install started.");
                IProgress<UpdateProgress> progress = CreateProgress();

                UpdateResult result = await Task.Run(async () =>
                    await _updateService.InstallFromPackageAndVerifyAsync(
                        progress,
                        CancellationToken.None));

                _lastVerifiedManifest = result.Manifest;
                _verifiedThisSession = true;
                SetPrimaryAction(LauncherPrimaryAction.Play);
                VersionText.Text = result.Manifest.Version;
                StatusText.Text = result.InstalledFromPackage
                    ? "Install complete. Ready to play."
                    : "Install complete through file update. Ready to play.";

                CurrentFileText.Text = "";
                // A count of repaired files takes precedence; the removed-path count is shown only
                // when nothing was repaired.
                ErrorText.Text = result.DownloadedFiles > 0
                    ? $"Package installed. Repaired {result.DownloadedFiles} file(s) after verification."
                    : result.DeletedObsoletePaths > 0
                        ? $"Package installed. Removed {result.DeletedObsoletePaths} old path(s)."
                        : "";

                _logger.Info($"Package install/check succeeded. Checked: {result.CheckedFiles}, repaired after package: {result.DownloadedFiles}, removed obsolete: {result.DeletedObsoletePaths}");
            }
            catch (Exception ex)
            {
                _lastVerifiedManifest = null;
                _verifiedThisSession = false;
                _logger.Error("Package install failed.", ex);
                ShowFailure(ex.Message);
            }
            finally
            {
                SetBusy(false);
            }
        }

        /// <summary>
        /// Throttles UI updates to about one every 100 ms. Example, with the same status and under
        /// 100%: reports at 0, 40, 90 and 130 ms draw at 0, skip 40 and 90, and draw at 130. A
        /// status change or a finishing report always draws.
        /// </summary>
        private IProgress<UpdateProgress> CreateProgress()
        {
            return new Progress<UpdateProgress>(progress =>
            {
                var now = DateTime.UtcNow;
                bool statusChanged = !string.Equals(_lastProgressStatus, progress.Status, StringComparison.Ordinal);
                bool finished = progress.TotalPercent >= 100.0;

                // Keep status/completion immediate, but avoid per-chunk UI invalidation.
                if (!statusChanged && !finished && (now - _lastProgressUiUpdate).TotalMilliseconds < 100.0)
                    return;

                _lastProgressUiUpdate = now;
                _lastProgressStatus = progress.Status;

                if (!string.IsNullOrWhiteSpace(progress.Status))
                    StatusText.Text = progress.Status;

                double totalPercent = Math.Clamp(progress.TotalPercent, 0.0, 100.0);

                // Both bars show the overall percentage.
                FileProgressBar.Value = totalPercent;
                TotalProgressBar.Value = totalPercent;
                TotalProgressText.Text = $"{totalPercent:0}%";

                // Keeps the last speed visible when a report carries none, but always overwrites
                // it on the finishing report, even with an empty string.
                if (!string.IsNullOrWhiteSpace(progress.SpeedText) || finished)
                    SpeedText.Text = progress.SpeedText;
            });
        }

        /// <summary>
        /// Install and Update delegate to their runs and return. Play first requires a verified
        /// check, running one if needed and stopping unless it still ends on Play. It then refuses
        /// if the client is already running, optionally rechecks, and tests again for a running
        /// client. Only then does it start the process and wait for its window.
        /// </summary>
        private async void PlayButton_Click(object sender, RoutedEventArgs e)
        {
            if (_busy || _launching || _config == null || _updateService == null || _logger == null)
                return;

            _logger.Info($"{_primaryAction} clicked.");

            if (_primaryAction == LauncherPrimaryAction.Install)
            {
                await RunInstallAsync();
                return;
            }

            if (_primaryAction == LauncherPrimaryAction.Update)
            {
                await RunUpdateAsync("Updating client...", repair: false);
                return;
            }

            try
            {
                if (!_verifiedThisSession || _lastVerifiedManifest == null)
                {
                    // RunCheckAsync reports failure only through state, so the outcome is read
                    // back from _primaryAction, _verifiedThisSession and _lastVerifiedManifest.
                    await RunCheckAsync("Checking before launch...");

                    if (_primaryAction != LauncherPrimaryAction.Play ||
                        !_verifiedThisSession ||
                        _lastVerifiedManifest == null)
                    {
                        return;
                    }
                }

                string executablePath = PathSecurity.ResolveSafeExecutable(
                    _updateService.ClientRoot,
                    _lastVerifiedManifest.ClientExecutable);

                // Testing before the recheck avoids a network round trip when the game is already
                // open.
                if (ClientProcessService.IsClientRunning(executablePath))
                {
                    _logger.Warning("Game client is already running.");
                    StatusText.Text = "Game client is already running.";
                    ErrorText.Text = "Game client is already running.";
                    return;
                }

                if (_config.AllowManifestRecheckOnPlay)
                {
                    _logger.Info("Manifest recheck before Play.");
                    await RunCheckAsync("Rechecking before launch...");

                    if (_primaryAction != LauncherPrimaryAction.Play ||
                        !_verifiedThisSession ||
                        _lastVerifiedManifest == null)
                    {
                        return;
                    }

                    // Re-resolved because the recheck may have loaded a manifest naming a
                    // different executable.
                    executablePath = PathSecurity.ResolveSafeExecutable(
                        _updateService.ClientRoot,
                        _lastVerifiedManifest.ClientExecutable);
                }
                if (ClientProcessService.IsClientRunning(executablePath))
                {
                    _logger.Warning("Game client is already running.");
                    StatusText.Text = "Game client is already running.";
                    ErrorText.Text = "Game client is already running.";
                    return;
                }

                // Turns on the spinner and "Starting..." label. The finally block turns them off
                // on every exit from the try, including early returns.
                SetLaunching(true);
                StatusText.Text = "Starting game client...";
                ErrorText.Text = "";

                // Let WPF render the launch state before starting the client.
                await Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.Render);

                using Process clientProcess = ClientProcessService.StartClient(
                    executablePath,
                    _lastVerifiedManifest.LaunchArguments,
                    _logger);

                // Disposing the Process at the end of the using scope only releases the handle;
                // the game keeps running.
                bool gameWindowVisible = await ClientProcessService.WaitForMainWindowAsync(
                    clientProcess,
                    TimeSpan.FromSeconds(15),
                    CancellationToken.None);

                // A process that exits within the wait window is reported as a failure, whether or
                // not its window appeared.
                if (clientProcess.HasExited)
                {
                    ShowFailure("Game client closed before showing its window.");
                    return;
                }

                StatusText.Text = gameWindowVisible
                    ? "Game client started."
                    : "Game client is starting.";

                return;
            }
            catch (Exception ex)
            {
                _logger.Error("Client launch failed.", ex);
                ShowFailure(ex.Message);
            }
            finally
            {
                SetLaunching(false);
            }
        }

        private async void RepairButton_Click(object sender, RoutedEventArgs e)
        {
            await RunUpdateAsync("Repairing client...", repair: true);
        }

        private async void RetryButton_Click(object sender, RoutedEventArgs e)
        {
            await RunCheckAsync("Retrying update check...");
        }

        /// <summary>
        /// Shows a read-only summary of the settings; nothing is changed here.
        /// </summary>
        private void SettingsButton_Click(object sender, RoutedEventArgs e)
        {
            if (_config == null || _updateService == null || _logger == null)
                return;

            string message =
                $"Config file: {LauncherConfigService.GetConfigPath()}{Environment.NewLine}" +
                $"Manifest URL: {_config.ManifestUrl}{Environment.NewLine}" +
                $"Launcher URL: {_config.LauncherUrl}{Environment.NewLine}" +
                $"Launcher self-update: {_config.AllowLauncherSelfUpdate}{Environment.NewLine}" +
                $"Client root: {_updateService.ClientRoot}{Environment.NewLine}" +
                $"Recheck on Play: {_config.AllowManifestRecheckOnPlay}{Environment.NewLine}" +
                $"Log file: {_logger.Path}";

            MessageBox.Show(this, message, "Launcher Settings", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void SetBusy(bool busy)
        {
            _busy = busy;
            RefreshButtons();
        }

        /// <summary>
        /// Picks Play or Install from what is on disk. Whether Play can then be clicked depends on
        /// _verifiedThisSession, which the check, update and install failure paths clear before
        /// calling this.
        /// </summary>
        private void ShowFailure(string message)
        {
            StatusText.Text = "Update failed.";
            ErrorText.Text = message;
            SetPrimaryAction(HasKnownClientExecutable()
                ? LauncherPrimaryAction.Play
                : LauncherPrimaryAction.Install);
        }

        private void ResetProgress(string status)
        {
            ErrorText.Text = "";
            StatusText.Text = status;
            CurrentFileText.Text = "";
            SpeedText.Text = "";
            FileProgressBar.Value = 0;
            TotalProgressBar.Value = 0;
            TotalProgressText.Text = "0%";
            // Resetting the throttle ensures the new run's first progress report draws
            // immediately.
            _lastProgressUiUpdate = DateTime.MinValue;
            _lastProgressStatus = "";
        }

        private void SetPrimaryAction(LauncherPrimaryAction action)
        {
            _primaryAction = action;
            UpdatePlayButtonContent();
            RefreshButtons();
        }

        /// <summary>
        /// Updates the button content before enablement so the spinner and label change together
        /// with the disabled state.
        /// </summary>
        private void SetLaunching(bool launching)
        {
            _launching = launching;
            UpdatePlayButtonContent();
            RefreshButtons();
        }

        private void UpdatePlayButtonContent()
        {
            PlaySpinner.Visibility = _launching ? Visibility.Visible : Visibility.Collapsed;
            PlayButtonText.Text = _launching ? "Starting..." : _primaryAction.ToString();
        }

        /// <summary>
        /// &amp;&amp; binds tighter than ||, so Play stays enabled while launching under the Play
        /// action. Hit testing and focus are turned off at the same time, so it looks active but
        /// cannot be clicked. Example: during a check with Install showing, idle is false and
        /// launching is false, so Play is disabled.
        /// </summary>
        private void RefreshButtons()
        {
            bool idle = !_busy && !_launching;

            PlayButton.IsEnabled = _launching && _primaryAction == LauncherPrimaryAction.Play ||
                idle && CanUsePrimaryAction();
            PlayButton.IsHitTestVisible = !_launching;
            PlayButton.Focusable = !_launching;
            RepairButton.IsEnabled = idle && _updateService != null;
            RetryButton.IsEnabled = idle && _updateService != null;
            SettingsButton.IsEnabled = idle && _config != null;
        }

        /// <summary>
        /// Install and Update are usable whenever the service exists; Play additionally needs a
        /// check verified in this session.
        /// </summary>
        private bool CanUsePrimaryAction()
        {
            if (_updateService == null)
                return false;

            return _primaryAction != LauncherPrimaryAction.Play || _verifiedThisSession;
        }

        /// <summary>
        /// Uses the verified manifest's executable name, or the default name when there is none. If
        /// resolving the path throws, it falls back to checking the default name directly under the
        /// client root. It returns false before the update service exists.
        /// </summary>
        private bool HasKnownClientExecutable()
        {
            if (_updateService == null)
                return false;

            string? executable = _lastVerifiedManifest?.ClientExecutable;
            if (string.IsNullOrWhiteSpace(executable))
                executable = "rennovia-client.exe";

            try
            {
                string path = PathSecurity.ResolveSafeExecutable(
                    _updateService.ClientRoot,
                    executable);

                return File.Exists(path);
            }
            catch
            {
                return File.Exists(Path.Combine(_updateService.ClientRoot, "rennovia-client.exe"));
            }
        }
    }
}
