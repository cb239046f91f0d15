/*
 * Main launcher window: it runs pack updates, repairs, Microsoft sign-in and game launch, and
 * allows only one such operation at a time. The nullable operation token source marks a running
 * operation. BeginOperation creates it and EndOperation disposes and clears it, while buttons,
 * timers and progress callbacks check it. Work runs through Task.Run, and progress comes back to
 * the UI thread through Progress objects built in UiProgress. After Play, a polling loop follows
 * startup until LauncherStartupMonitor reports a finished state. A close requested during an
 * operation is deferred: the token is cancelled, and EndOperation closes the window.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using AllaVan.Core;
using AllaVan.Contracts;

namespace AllaVan.Launcher;

public partial class MainWindow : Window
{
    private readonly LauncherPaths paths;
    /// <summary>
    /// Restarted by BeginOperation and stopped by EndOperation; its elapsed time is passed with
    /// each report to downloadDisplay.
    /// </summary>
    private readonly Stopwatch downloadClock = new();
    private readonly DownloadProgressDisplay downloadDisplay = new();
    private readonly OverallProgressDisplay overallDisplay = new();
    /// <summary>
    /// Replaced in Configure when settings change and disposed when the window closes.
    /// </summary>
    private HttpClient client;
    private LauncherSettings settings;
    /// <summary>
    /// Created lazily by Service() and cleared in Configure, so the next use is built with the new
    /// client and settings.
    /// </summary>
    private LauncherService? launcherService;
    private readonly bool forceConfigure;
    private readonly bool preview;
    /// <summary>
    /// Non-null only while an operation runs; UiProgress also compares its identity to drop reports
    /// from an operation that has ended.
    /// </summary>
    private CancellationTokenSource? operation;
    /// <summary>
    /// Set when the window is closed mid-operation; it suppresses further progress display and
    /// makes EndOperation close the window.
    /// </summary>
    private bool pendingClose;
    /// <summary>
    /// Redraws the download line every second between reports, so its time-based text keeps
    /// changing.
    /// </summary>
    private readonly DispatcherTimer downloadTimer;
    /// <summary>
    /// Re-reads the account snapshot every two seconds while idle, so the sign-in and Play buttons
    /// follow account changes.
    /// </summary>
    private readonly DispatcherTimer accountTimer;
    /// <summary>
    /// One of the conditions for enabling Play; set after a successful update, the preview state,
    /// or the end of a watched game session.
    /// </summary>
    private bool playAvailable;
    private UpdateProgress? latestProgress;
    /// <summary>
    /// Incremented by each BeginOperation and each DiagnoseConnection; a diagnosis writes to the UI
    /// only if its serial is still the latest.
    /// </summary>
    private int errorSerial;
    private LauncherUpdateInfo? launcherUpdate;
    /// <summary>
    /// While true, RefreshSignInButton keeps sign-in and Play disabled.
    /// </summary>
    private bool launcherUpdating;

    public MainWindow(LauncherPaths paths, bool forceConfigure = false, bool preview = false)
    {
        InitializeComponent();
        this.paths = paths;
        this.forceConfigure = forceConfigure;
        this.preview = preview;
        // Settings are loaded before the client is built, because the client is created from them.
        settings = LauncherSettings.Load(paths);
        client = LauncherService.CreateHttpClient(settings);
        downloadTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        downloadTimer.Tick += (_, _) =>
        {
            // Redraws only during a live, non-closing operation whose last report was a download.
            if (operation is not null && !pendingClose &&
                latestProgress?.Status == "Downloading")
            {
                ShowDownloadProgress(latestProgress);
            }
        };
        SetMemoryLabel();
        accountTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
        accountTimer.Tick += (_, _) =>
        {
            // Skipped during an operation, when RefreshSignInButton would leave both buttons
            // disabled anyway.
            if (operation is null)
                RefreshSignInButton();
        };
        Activated += (_, _) => RefreshSignInButton();
        RefreshSignInButton();
        // Preview shows a fixed ready state, and Window_Loaded returns early, so no configuration,
        // network check or account polling runs.
        if (preview)
            SetPreviewState();
        Loaded += Window_Loaded;
        Closing += Window_Closing;
        // downloadTimer is stopped by EndOperation; only the account timer and client need release
        // here.
        Closed += (_, _) =>
        {
            accountTimer.Stop();
            client.Dispose();
        };
    }

    private async void Window_Loaded(object sender, RoutedEventArgs e)
    {
        if (preview)
            return;
        accountTimer.Start();
        // On first run or forced setup, the settings dialog opens; if it is cancelled, the window
        // stays idle with no update.
        if (!settings.Configured || forceConfigure)
        {
            StatusText.Text = "Connect to your pack";
            DetailText.Text = "Use the update address and public key supplied by the pack owner.";
            if (!Configure())
                return;
        }
        // RunUpdateAsync catches its own errors, so the self-update check still runs after a
        // failed pack check.
        await RunUpdateAsync(false, quick: true);
        await CheckLauncherUpdateQuietlyAsync();
    }

    private async Task CheckLauncherUpdateQuietlyAsync()
    {
        try
        {
            // Two-minute cap with its own token, so the Cancel button does not reach this check.
            using var timeout = new CancellationTokenSource(TimeSpan.FromMinutes(2));
            var update = await LauncherUpdate.CheckAsync(client, settings.ServiceUri(), timeout.Token);
            // Only a newer version shows the update button.
            if (update.IsNewerThanCurrent)
            {
                launcherUpdate = update;
                LauncherUpdateButton.Content = $"Launcher {update.Version} available · Update";
                LauncherUpdateButton.Visibility = Visibility.Visible;
                LauncherLog.Write(paths, $"Launcher update available: {LauncherVersion.Current} -> {update.Version}.");
            }
        }
        catch (Exception error)
        {
            // A connectivity or metadata problem must never prevent playing the
            // existing pack.
            LauncherLog.Write(paths, "Launcher update check skipped: " + LauncherLog.Describe(error));
        }
    }

    private async void LauncherUpdate_Click(object sender, RoutedEventArgs e)
    {
        // Ignored while a pack operation holds the window.
        if (operation is not null)
            return;
        LauncherUpdateButton.IsEnabled = false;
        UpdateButton.IsEnabled = false;
        PlayButton.IsEnabled = false;
        SignInButton.IsEnabled = false;
        launcherUpdating = true;
        try
        {
            // Interim progress text is written to MemoryNotice, and the returned message replaces
            // it; CancellationToken.None leaves this step uncancellable from the window.
            MemoryNotice.Text = await LauncherUpdate.CheckAndOfferAsync(
                this, settings, paths, new Progress<string>(text => MemoryNotice.Text = text),
                CancellationToken.None);
        }
        catch (Exception error)
        {
            LauncherLog.Write(paths, "Launcher update failed: " + LauncherLog.Describe(error));
            MemoryNotice.Text = LauncherLog.SafeMessage(error);
        }
        finally
        {
            LauncherUpdateButton.IsEnabled = true;
            launcherUpdating = false;
            // Update is re-enabled only if no pack operation holds it; RefreshSignInButton then
            // recomputes sign-in and Play now that launcherUpdating is false.
            UpdateButton.IsEnabled = operation is null;
            RefreshSignInButton();
        }
    }

    private void SetPreviewState()
    {
        StatusText.Text = "Ready to play";
        DetailText.Text = "Your AllaVan pack is current. Let's make something good.";
        ReleaseText.Text = "allavan-3.0.0  •  Latest release current";
        overallDisplay.Complete();
        ShowOverallProgress();
        playAvailable = true;
        RefreshSignInButton();
    }

    private LauncherService Service() => launcherService ??= new LauncherService(client, paths, settings);

    private void RefreshSignInButton()
    {
        // Read fresh on each call rather than cached.
        var signedIn = PrismAccountSnapshot.Read(paths).HasLicensedMicrosoftAccount;
        SignInButton.Content = signedIn ? "Signed in" : "Microsoft sign-in";
        // A launcher self-update keeps sign-in and Play locked, as a pack operation does.
        SignInButton.IsEnabled = operation is null && !launcherUpdating && !signedIn;
        // Play needs all four: a current pack, no operation, no self-update and a licensed
        // account.
        PlayButton.IsEnabled = playAvailable && operation is null && !launcherUpdating && signedIn;
        PlayButton.ToolTip = signedIn
            ? null
            : "Sign in with Microsoft before playing.";
        // Status is rewritten only when it already shows one of the two ready texts, so an error
        // or "Minecraft closed" message is not replaced.
        if (playAvailable && operation is null &&
            (StatusText.Text == "Ready to play" || StatusText.Text == "Sign-in required"))
        {
            StatusText.Text = signedIn ? "Ready to play" : "Sign-in required";
            DetailText.Text = signedIn
                ? "Your AllaVan pack is current. Let's make something good."
                : "Your pack is ready. Click Microsoft sign-in to unlock Play.";
        }
    }

    private IProgress<UpdateProgress> UiProgress()
    {
        // Captured at creation; a late report from a finished or replaced operation fails the
        // ReferenceEquals check and is dropped. For example, a report posted after EndOperation
        // cleared the field is ignored.
        var currentOperation = operation;
        return new Progress<UpdateProgress>(value =>
        {
            if (ReferenceEquals(currentOperation, operation) && operation is not null && !pendingClose)
                DisplayProgress(value);
        });
    }

    private void DisplayProgress(UpdateProgress value)
    {
        // Kept so the one-second timer can redraw the download line without a new report.
        latestProgress = value;
        StatusText.Text = value.Status;
        DetailText.Text = value.Detail;
        DetailText.ToolTip = value.Detail;
        // Download details stay on one line, with the full text in the tooltip.
        DetailText.TextWrapping = value.Status == "Downloading" ? TextWrapping.NoWrap : TextWrapping.Wrap;
        overallDisplay.Update(value);
        ShowOverallProgress();
        ShowDownloadProgress(value);
    }

    /// <summary>
    /// The state prefix changes only the label, e.g. "Overall progress paused · 40%"; the file
    /// count is hidden when absent.
    /// </summary>
    private void ShowOverallProgress(string state = "Overall progress")
    {
        OverallText.Text = $"{state} · {overallDisplay.Percentage}%";
        PhaseCountText.Text = overallDisplay.FileCount ?? string.Empty;
        PhaseCountText.Visibility = overallDisplay.FileCount is null
            ? Visibility.Collapsed : Visibility.Visible;
        Progress.IsIndeterminate = false;
        Progress.Value = overallDisplay.Percentage;
    }

    private void ShowDownloadProgress(UpdateProgress value)
    {
        var text = downloadDisplay.Update(value, downloadClock.Elapsed);
        // A null text from downloadDisplay hides the download line entirely.
        DownloadText.Text = text ?? string.Empty;
        DownloadText.Visibility = text is null ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// One entry point for play, quick startup, manual update and repair, guarded so a second call
    /// during an operation returns at once.
    /// </summary>
    private async Task RunUpdateAsync(bool play, bool quick = false, bool repair = false)
    {
        if (operation is not null)
            return;
        // Play is refused before any work if no licensed Microsoft account is recorded.
        if (play && !PrismAccountSnapshot.Read(paths).HasLicensedMicrosoftAccount)
        {
            RefreshSignInButton();
            StatusText.Text = "Sign-in required";
            DetailText.Text = "Click Microsoft sign-in before playing.";
            return;
        }
        // An unconfigured launcher opens the settings dialog; if it is cancelled, nothing starts.
        if (!settings.Configured && !Configure())
            return;
        BeginOperation();
        try
        {
            var service = Service();
            var progress = UiProgress();
            var token = operation!.Token;
            // A completed sign-in helper is closed before any other step.
            await Task.Run(() => new LoginHandoff(paths)
                .CloseCompletedExistingAsync(paths, progress, token), token);
            if (quick)
            {
                var gameState = await new GameProcessGuard(paths).ReadStatusAsync(token);
                // On quick startup, if a game window exists, or a tracked game exists with a
                // licensed account, no update runs and the running session is watched instead,
                // with no launcher process.
                if (gameState.ExistingGameWindowPresent ||
                    (gameState.Tracked && PrismAccountSnapshot.Read(paths).HasLicensedMicrosoftAccount))
                {
                    await MonitorStartupAsync(null, DateTimeOffset.UtcNow, token);
                    return;
                }
            }
            if (play)
            {
                var launch = await Task.Run(() => service.PreparePlayAsync(progress, token), token);
                // The timestamp is taken before the process starts and is passed to the monitor
                // for reading the verification stage.
                var started = DateTimeOffset.UtcNow;
                // A null Process becomes an error; the using block disposes only the handle after
                // monitoring and does not end the launcher.
                using var prism = Process.Start(launch)
                    ?? throw new IOException("The official launcher could not start.");
                await MonitorStartupAsync(prism, started, token);
            }
            else
                ShowReady(await Task.Run(() => repair ? service.RepairAsync(progress, token)
                    : quick ? service.PrepareStartupAsync(progress, token)
                    : service.UpdateAsync(progress, token), token));
        }
        catch (Exception error)
        {
            // Cancellation also arrives here, and ShowOperationError treats it differently from
            // failure.
            ShowOperationError(error);
        }
        finally { EndOperation(); }
    }

    /// <summary>
    /// Marks the pack current and unlocks Play, subject to the sign-in checks in
    /// RefreshSignInButton.
    /// </summary>
    private void ShowReady(PackRelease release)
    {
        StatusText.Text = "Ready to play";
        DetailText.Text = "Your AllaVan pack is current. Let's make something good.";
        ReleaseText.Text = $"{release.ReleaseId}  •  Latest release current";
        overallDisplay.Complete();
        ShowOverallProgress();
        playAvailable = true;
        RefreshSignInButton();
    }

    /// <summary>
    /// A null process means the monitor attached to a game that was already running, and no
    /// launcher exit can be observed.
    /// </summary>
    private async Task MonitorStartupAsync(
        Process? prism, DateTimeOffset launchStarted, CancellationToken cancellationToken)
    {
        var monitor = new LauncherStartupMonitor();
        var elapsed = Stopwatch.StartNew();
        var probe = new GameProcessGuard(paths);
        Process? game = null;
        bool gameRunning = false;
        // Declared outside the loop because the values from the last poll decide the closing steps
        // and logs.
        bool tracked;
        int? processExitCode = null;
        bool launcherExited;
        int launcherExitCode;
        LauncherStartupUpdate startup;

        // This button stops watching, not installing. Startup must continue
        // until LauncherStartupMonitor establishes a terminal state.
        CancelButton.Content = "Stop waiting";
        CancelButton.ToolTip = "Stop watching startup. Minecraft and its launcher keep running.";
        try
        {
            while (true)
            {
                // Cancel_Click ends watching here or in the delay below, raising
                // OperationCanceledException to RunUpdateAsync.
                cancellationToken.ThrowIfCancellationRequested();
                (gameRunning, tracked) = await Task.Run(() =>
                    probe.ReadStatusAsync(cancellationToken), cancellationToken);
                // The game process is searched for once after it is first seen running, then
                // reused.
                if (gameRunning && game is null)
                    game = await probe.FindOwnedGameAsync(cancellationToken);
                // Refresh is needed for HasExited and MainWindowHandle to show current values.
                game?.Refresh();
                processExitCode = game is { HasExited: true } ? game.ExitCode : null;
                var gameWindow = game is { HasExited: false } &&
                    game.MainWindowHandle != IntPtr.Zero;
                prism?.Refresh();
                // With no launcher process, prism?.HasExited is null, which is not false, so the
                // launcher counts as exited whenever the game is not tracked.
                launcherExited = !tracked && prism?.HasExited != false;
                // Reports 0 while the launcher runs or when there is no launcher process.
                launcherExitCode = prism is { HasExited: true } ? prism.ExitCode : 0;
                startup = monitor.Observe(
                    elapsed.Elapsed, gameRunning, launcherExited, launcherExitCode,
                    LauncherStartupMonitor.ReadVerificationStage(paths, launchStarted),
                    processExitCode, gameWindow);
                // Zero sizes: startup reports carry status text only.
                DisplayProgress(new UpdateProgress(startup.Status, startup.Detail, 0, 0));
                if (!startup.Finished)
                {
                    // Startup has no installation-size percentage, so an
                    // indeterminate bar shows that work continues.
                    Progress.IsIndeterminate = true;
                    OverallText.Text = gameRunning
                        ? gameWindow ? "Minecraft window open · pack loading may continue"
                            : "Minecraft started · waiting for its window"
                        : "Game startup in progress";
                }
                if (startup.Finished)
                    break;
                // Five-second poll interval; cancellation here throws like the check at the top of
                // the loop.
                await Task.Delay(TimeSpan.FromSeconds(5), cancellationToken);
            }

            // If the game is not running but the launcher window is still open, the launcher is
            // asked to close and given three seconds to exit. Only the three-second timeout is
            // swallowed; a cancellation of the outer token still propagates.
            if (!gameRunning && prism is { HasExited: false } && prism.CloseMainWindow())
            {
                using var graceful = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                graceful.CancelAfter(TimeSpan.FromSeconds(3));
                try { await prism.WaitForExitAsync(graceful.Token); }
                catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
                {
                }
            }
            Progress.IsIndeterminate = false;
            OverallText.Text = startup.Failed
                ? "Launch ended · open logs for details"
                : "Minecraft session ended";
            // The exit code is known only if the game process was found and has exited.
            if (processExitCode is int processExit)
                LauncherLog.Write(paths, $"Minecraft process exited with code {processExit}.");
            // Both outcomes leave playAvailable true, so EndOperation's refresh can re-enable
            // Play; a failure also relabels it "Try again".
            if (startup.Failed)
            {
                StatusText.Text = startup.Status;
                PlayButton.Content = "Try again";
                playAvailable = true;
                LauncherLog.Write(paths, $"Minecraft startup ended; launcher exit code {launcherExitCode}.");
            }
            else
            {
                StatusText.Text = "Minecraft closed";
                DetailText.Text = startup.Detail;
                playAvailable = true;
            }
        }
        finally
        {
            // Only the game handle is disposed here; the launcher handle belongs to the caller's
            // using block.
            game?.Dispose();
        }
    }

    private void BeginOperation()
    {
        // Bumping the serial discards any connection diagnosis still pending from an earlier
        // error.
        errorSerial++;
        operation = new CancellationTokenSource();
        playAvailable = false;
        downloadDisplay.Reset();
        overallDisplay.Reset();
        downloadClock.Restart();
        latestProgress = null;
        DownloadText.Visibility = Visibility.Collapsed;
        // Draws the freshly reset overall bar before the first report arrives.
        ShowOverallProgress();
        downloadTimer.Start();
        PlayButton.IsEnabled = false;
        // Clears a "Try again" label left by a failed launch.
        PlayButton.Content = "Play";
        UpdateButton.IsEnabled = false;
        SignInButton.IsEnabled = false;
        SettingsButton.IsEnabled = false;
        CancelButton.Visibility = Visibility.Visible;
    }

    private void EndOperation()
    {
        // After this, UiProgress callbacks from the finished operation are ignored.
        operation?.Dispose();
        operation = null;
        downloadTimer.Stop();
        downloadClock.Stop();
        latestProgress = null;
        downloadDisplay.Reset();
        DownloadText.Visibility = Visibility.Collapsed;
        UpdateButton.IsEnabled = true;
        // Play and sign-in are left to RefreshSignInButton, which reapplies all its conditions.
        RefreshSignInButton();
        SettingsButton.IsEnabled = true;
        CancelButton.Visibility = Visibility.Collapsed;
        // ShowOperationError reads this label before EndOperation restores it, because it runs
        // first in the catch.
        CancelButton.Content = "Cancel";
        CancelButton.ToolTip = null;
        Progress.IsIndeterminate = false;
        // A deferred close now proceeds, because Window_Closing sees no operation.
        if (pendingClose)
            Close();
    }

    private void ShowOperationError(Exception error)
    {
        playAvailable = false;
        PlayButton.IsEnabled = false;
        StatusText.Text = error is OperationCanceledException ? "Update paused" : "Play is locked";
        // A cancellation while the button reads "Stop waiting" means only watching stopped, so
        // Play stays available.
        var stoppedMonitoring = error is OperationCanceledException &&
            Equals(CancelButton.Content, "Stop waiting");
        if (stoppedMonitoring)
        {
            StatusText.Text = "Watching stopped";
            playAvailable = true;
        }
        DetailText.Text = stoppedMonitoring
            ? "Stopped watching startup. Minecraft and its launcher keep running."
            : LauncherLog.SafeMessage(error);
        DetailText.TextWrapping = TextWrapping.Wrap;
        DetailText.ToolTip = null;
        // The short message is always logged; full details only for real failures, not
        // cancellation.
        LauncherLog.Write(paths, "Operation failed: " + LauncherLog.SafeMessage(error));
        if (error is not OperationCanceledException)
            LauncherLog.Write(paths, "Details: " + LauncherLog.Describe(error));
        ShowOverallProgress(error is OperationCanceledException
            ? "Overall progress paused" : "Overall progress stopped");
        // A network failure found in the exception chain replaces the message and starts a
        // background diagnosis that is not awaited.
        if (ConnectionDiagnostics.FindFailure(error) is { } failure)
        {
            StatusText.Text = "Connection problem";
            DetailText.Text = ConnectionDiagnostics.FirstMessage(failure);
            DiagnoseConnection(failure);
        }
    }

    // Diagnostics may consume a few seconds, but they may only replace an
    // already-reported error if this operation is still current.
    private async void DiagnoseConnection(NetworkFailureException failure)
    {
        // Takes a new serial; any later BeginOperation or diagnosis makes this result stale.
        var serial = ++errorSerial;
        try
        {
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(45));
            var report = await ConnectionDiagnostics.DiagnoseAsync(settings, failure, timeout.Token);
            // Findings are logged even when the result is too stale to show.
            foreach (var finding in report.Findings)
                LauncherLog.Write(paths, "Connection check: " + finding);
            if (serial == errorSerial && operation is null && !pendingClose)
            {
                StatusText.Text = report.Status;
                DetailText.Text = report.Detail;
                DetailText.ToolTip = string.Join(Environment.NewLine, report.Findings);
            }
        }
        catch (Exception diagnosticError)
        {
            LauncherLog.Write(paths, "Connection check failed: " + LauncherLog.Describe(diagnosticError));
            // Falls back to the original failure text, but only if this diagnosis is still
            // current.
            if (serial == errorSerial && operation is null && !pendingClose)
                DetailText.Text = LauncherLog.SafeMessage(failure) + " Click Check updates to try again.";
        }
    }

    private bool Configure() => Configure(out _);

    private bool Configure(out bool repairRequested)
    {
        var dialog = new SettingsWindow(settings, null, paths) { Owner = this };
        var accepted = dialog.ShowDialog() == true;
        // The repair request is read even when the dialog was cancelled.
        repairRequested = dialog.RepairRequested;
        RefreshSignInButton();
        // A sign-out in the dialog is reported whether or not the settings were accepted.
        if (dialog.SignedOut)
        {
            StatusText.Text = "Signed out";
            DetailText.Text = "Click Microsoft sign-in to choose another account. Your pack and worlds are still here.";
        }
        if (!accepted)
            return false;
        try
        {
            settings = dialog.Result;
            settings.Save(paths);
            // The old client is disposed and the service cleared, so Service() rebuilds with the
            // new settings.
            client.Dispose();
            client = LauncherService.CreateHttpClient(settings);
            launcherService = null;
            SetMemoryLabel();
            // Play stays locked until the next update succeeds under the new settings.
            playAvailable = false;
            PlayButton.IsEnabled = false;
            return true;
        }
        catch (Exception error)
        {
            ShowOperationError(error);
            return false;
        }
    }

    private void SetMemoryLabel() =>
        DisplayMemoryPlan(ClientMemory.Resolve(settings, MachineMemory.Read()));

    private void DisplayMemoryPlan(ClientMemoryPlan memory)
    {
        MemoryText.Text = memory.Label;
        MemoryText.ToolTip = memory.Description;
        // A blocking reason takes precedence over a warning, and either over the default notice.
        MemoryNotice.Text = memory.BlockingReason ??
            memory.Warning ?? "Worlds and personal settings stay yours.";
    }

    private async void Update_Click(object sender, RoutedEventArgs e) =>
        await RunUpdateAsync(false);
    private async void Play_Click(object sender, RoutedEventArgs e) => await RunUpdateAsync(true);
    private async void Settings_Click(object sender, RoutedEventArgs e)
    {
        // Repair wins over a plain save; a cancelled dialog without a repair request starts
        // nothing.
        var saved = Configure(out var repairRequested);
        if (repairRequested)
            await RunUpdateAsync(false, repair: true);
        else if (saved)
            await RunUpdateAsync(false);
    }

    private async void SignIn_Click(object sender, RoutedEventArgs e)
    {
        // If a previous Prism run already completed Microsoft sign-in, close
        // only that completed helper and update the pack.
        if (operation is not null) return;
        BeginOperation();
        try
        {
            var service = Service();
            var progress = UiProgress();
            var token = operation!.Token;
            PackRelease? release = null;
            // The whole sign-in flow runs off the UI thread; release is filled through the
            // closure.
            await Task.Run(async () =>
            {
                var handoff = new LoginHandoff(paths);
                var before = handoff.ReadAccount();
                // With a licensed account already present, only the helper is closed and the pack
                // updated.
                if (before.HasLicensedMicrosoftAccount)
                {
                    progress.Report(new UpdateProgress(
                        "Already signed in", "Checking your pack automatically…", 0, 0));
                    await handoff.CloseCompletedExistingAsync(paths, progress, token);
                    release = await service.UpdateAsync(progress, token);
                    return;
                }
                // Sign-in is refused while the game runs.
                if (await new GameProcessGuard(paths).IsGameRunningAsync(token))
                    throw new IOException("Close AllaVan Minecraft before signing in.");
                var existing = await PrismSignInWindow.FindExistingAsync(paths, token);
                try
                {
                    // Only one open sign-in window can be adopted; two or more stop the flow.
                    if (existing.Count > 1)
                        throw new IOException(
                            "More than one AllaVan sign-in window is open. Close the extra window before continuing.");
                    if (existing.Count == 1)
                    {
                        // The open window is handed to FinishAsync with the account state read
                        // before, and the pack update runs as its callback.
                        await handoff.FinishAsync(existing[0], before, async cancellationToken =>
                            release = await service.UpdateAsync(progress, cancellationToken), progress, token);
                        return;
                    }
                }
                finally
                {
                    // Every window found is disposed, whether it was adopted, rejected or none was
                    // used.
                    foreach (IPrismSignInWindow window in existing)
                        window.Dispose();
                }
                var launchInfo = await service.PrepareSignInAsync(progress, token);
                // The account is re-read just before the new window starts, so FinishAsync
                // compares against the latest state.
                before = handoff.ReadAccount();
                using var signIn = PrismSignInWindow.Start(launchInfo, paths);
                await handoff.FinishAsync(signIn, before, async cancellationToken =>
                    release = await service.UpdateAsync(progress, cancellationToken), progress, token);
            }, token);
            // A flow that ends without a release is reported as an error.
            ShowReady(release ?? throw new IOException("The pack update did not complete after sign-in."));
        }
        catch (Exception error)
        {
            ShowOperationError(error);
        }
        finally { EndOperation(); }
    }

    /// <summary>
    /// During startup watching this only stops the loop; otherwise it cancels the running work.
    /// </summary>
    private void Cancel_Click(object sender, RoutedEventArgs e) => operation?.Cancel();

    private void Logs_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            paths.EnsureSafe();
            Directory.CreateDirectory(paths.LogRoot);
            // ArgumentList passes the log folder to Explorer as one argument.
            Process.Start(new ProcessStartInfo("explorer.exe")
            {
                UseShellExecute = true,
                ArgumentList = { paths.LogRoot }
            });
        }
        catch (Exception error) { ShowOperationError(error); }
    }

    private void Window_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        // With no operation, the close proceeds at once.
        if (operation is null)
            return;
        // The close is refused for now, and EndOperation closes the window once the cancelled work
        // unwinds.
        e.Cancel = true;
        pendingClose = true;
        StatusText.Text = "Finishing safely";
        DetailText.Text = "Stopping the current operation before closing.";
        operation.Cancel();
    }
}
