/*
 * Turns polled launch state into status text and decides when a launch attempt is finished and
 * whether it failed. ReadVerificationStage scans recent timestamped lines of launcher.log for the
 * pre-launch check's progress, and the caller passes that stage with the process state into
 * Observe on each poll. Observe keeps two fields across calls, whether the game was ever seen
 * running and when Prism's exit was first noticed, so the same instance must serve every poll of
 * one launch. Its checks run in order: a reported game exit code, a failed check with no game, a
 * running game, Prism exited, then the verification stage.
 */
namespace AllaVan.Launcher;

public sealed class LauncherStartupMonitor
{
    /// <summary>
    /// Set once the game process is observed running and never cleared, so later stops count as
    /// after launch.
    /// </summary>
    private bool gameSeen;
    /// <summary>
    /// Elapsed time at the first poll that found Prism exited; cleared whenever the game or Prism
    /// is running, so the grace window restarts.
    /// </summary>
    private TimeSpan? exitObserved;

    /// <summary>
    /// The stage of the --prepare-game run that Prism started, from the last of its log lines
    /// written since the launch began.
    /// </summary>
    public static PreLaunchVerification ReadVerificationStage(LauncherPaths paths, DateTimeOffset since)
    {
        var path = Path.Combine(paths.LogRoot, "launcher.log");
        if (!File.Exists(path)) return PreLaunchVerification.Unknown;
        string text;
        // Shared read, write and delete access lets the launcher keep appending to the log while
        // it is read here.
        using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
        {
            // Only the tail can hold this launch's lines, so a long log is not read whole.
            stream.Seek(Math.Max(0, stream.Length - 64 * 1024), SeekOrigin.Begin);
            text = new StreamReader(stream).ReadToEnd();
        }
        var stage = PreLaunchVerification.Unknown;
        foreach (var line in text.Split('\n'))
        {
            var space = line.IndexOf(' ');
            // A line cut mid-way by the seek, or without a leading timestamp, fails to parse and
            // is skipped, as are lines from before this launch.
            if (space < 0 || !DateTimeOffset.TryParse(line[..space], null, System.Globalization.DateTimeStyles.RoundtripKind, out var time) || time < since)
                continue;
            // Unrecognized messages leave the stage unchanged, so only the known messages move it.
            stage = line[(space + 1)..].TrimEnd('\r') switch
            {
                "Pre-launch verification started." => PreLaunchVerification.Checking,
                "Pre-launch repair started." => PreLaunchVerification.Repairing,
                "Pre-launch verification passed." => PreLaunchVerification.Passed,
                "Pre-launch verification failed." => PreLaunchVerification.Failed,
                _ => stage,
            };
        }
        return stage;
    }

    public LauncherStartupUpdate Observe(TimeSpan elapsed, bool gameRunning,
        bool prismExited, int exitCode,
        PreLaunchVerification verification = PreLaunchVerification.Unknown,
        int? gameExitCode = null, bool gameWindowVisible = false)
    {
        // Minutes are not wrapped at an hour: 3725 seconds shows 62:05.
        string clock = $"{Math.Max(0, (int)elapsed.TotalMinutes):0}:{elapsed.Seconds:00}";
        // A reported game exit code ends the attempt before anything else; 0 is a normal close,
        // any other code a failure.
        if (!gameRunning && gameExitCode is int gameCode)
        {
            return new LauncherStartupUpdate(
                gameCode == 0 ? "Minecraft closed" : "Minecraft stopped unexpectedly",
                gameCode == 0
                    ? "Your game session has ended."
                    : $"Minecraft exited with code {gameCode}. Open logs for details. Close any remaining Prism window before trying again.",
                Finished: true,
                Failed: gameCode != 0);
        }

        // A failed check with no game process running is terminal even if Prism is still open.
        if (!gameRunning && verification == PreLaunchVerification.Failed)
            return new LauncherStartupUpdate(
                "Minecraft could not start",
                "The final launch check failed. Open logs for the reason, then try again.",
                Finished: true, Failed: true);

        if (gameRunning)
        {
            gameSeen = true;
            exitObserved = null;
            // Running without a visible window is reported as loading, not as finished.
            if (!gameWindowVisible)
                return new LauncherStartupUpdate(
                    "Minecraft is loading",
                    $"Minecraft is loading in the background. Its window may take several minutes to appear. Keep waiting; you do not need to press Play again. Elapsed {clock}.");
            return new LauncherStartupUpdate(
                "Minecraft is running",
                $"The game window is open. Loading this pack can still take several minutes; the window may briefly say Not responding. Elapsed {clock}.");
        }

        if (prismExited)
        {
            // Prism exiting alone does not end the attempt because the game may still appear, so a
            // 10-second grace runs from the first poll that saw the exit. Exit first seen at 40s:
            // a poll at 45s reports Finishing launch, one at 50s finishes.
            exitObserved ??= elapsed;
            TimeSpan? sinceExit = elapsed - exitObserved;
            if (sinceExit >= TimeSpan.FromSeconds(10))
            {
                // Failure when the game never appeared or Prism returned non-zero; a clean Prism
                // exit after the game ran is a normal close.
                bool launchFailed = !gameSeen || exitCode != 0;
                return new LauncherStartupUpdate(
                    launchFailed
                        ? (gameSeen ? "Minecraft stopped" : "Minecraft did not start")
                        : "Minecraft closed",
                    launchFailed
                        ? "The official launcher stopped. Open logs for details, then try again."
                        : "Ready when you are. Play checks the latest signed release again.",
                    Finished: true,
                    Failed: launchFailed);
            }
            return new LauncherStartupUpdate(
                "Finishing launch",
                $"Waiting for Minecraft to appear. Elapsed {clock}.");
        }

        // Prism is still running here, so any earlier exit observation is discarded.
        exitObserved = null;
        // The game ran earlier but is not running now while Prism is active, so the attempt waits
        // instead of finishing.
        if (gameSeen)
            return new LauncherStartupUpdate(
                "Waiting for Minecraft",
                $"The game process stopped; the official launcher is still active. Checking its launch state. Elapsed {clock}.");
        // Before the game first appears, the log-derived stage picks the message; Unknown and
        // Passed fall to the generic preparing text.
        return verification switch
        {
            PreLaunchVerification.Repairing => new LauncherStartupUpdate(
                "Repairing pack before launch",
                $"Restoring changed pack files automatically. Minecraft starts when this finishes. Elapsed {clock}."),
            PreLaunchVerification.Checking => new LauncherStartupUpdate(
                "Checking release before launch",
                $"Comparing your installed release with the server's verified signed release. Elapsed {clock}."),
            PreLaunchVerification.Failed => new LauncherStartupUpdate(
                "Pack needs repair",
                $"The final pack check did not pass. Waiting for the launcher to finish. Elapsed {clock}."),
            _ => new LauncherStartupUpdate(
                "Preparing Minecraft",
                $"Preparing Java 21, game libraries, and the final launch check. Elapsed {clock}.")
        };
    }
}

/// <summary>
/// Unknown is returned when the log is missing or holds no recognized line since the launch began.
/// </summary>
public enum PreLaunchVerification
{
    Unknown,
    Checking,
    Repairing,
    Passed,
    Failed,
}

/// <summary>
/// Finished marks the final update of an attempt; Failed is only ever set together with Finished.
/// </summary>
public sealed record LauncherStartupUpdate(string Status, string Detail,
    bool Finished = false, bool Failed = false);
