using AllaVan.Contracts;

namespace AllaVan.Launcher;

/// <summary>
/// Waits while the player signs in through Prism's window, then closes it and hands on to the
/// pack update, which can't run while Prism is open.
/// </summary>
public sealed class LoginHandoff(LauncherPaths paths)
{
    public PrismAccountSnapshot ReadAccount() => PrismAccountSnapshot.Read(paths);

    /// <summary>
    /// A Prism window left open after a sign-in that already finished is closed. A Prism that is
    /// running this installation's game is not a sign-in window, and is left alone.
    /// </summary>
    public async Task CloseCompletedExistingAsync(LauncherPaths paths, IProgress<UpdateProgress>? progress,
        CancellationToken cancellationToken)
    {
        var windows = await PrismSignInWindow.FindExistingAsync(paths, cancellationToken);
        try
        {
            if (windows.Count == 0 || !PrismAccountSnapshot.Read(paths).HasLicensedMicrosoftAccount ||
                await new GameProcessGuard(paths).IsGameRunningAsync(cancellationToken)) return;
            progress?.Report(new UpdateProgress("Finishing Microsoft sign-in", "Closing the finished sign-in window", 0, 0));
            foreach (var window in windows) await window.CloseAsync(cancellationToken);
        }
        finally
        {
            foreach (var window in windows) window.Dispose();
        }
    }

    public async Task FinishAsync(IPrismSignInWindow window, PrismAccountSnapshot before, Func<CancellationToken, Task> update,
        IProgress<UpdateProgress>? progress, CancellationToken cancellationToken)
    {
        progress?.Report(new UpdateProgress("Microsoft sign-in", "Sign in with the Microsoft account that owns Minecraft: Java Edition in the window that opened.", 0, 0));
        while (true)
        {
            // The window's state is read before the accounts file, so an account that Prism saved
            // as it closed still counts.
            var exited = window.HasExited;
            if (ReadAccount().HasNewLicensedProfileComparedTo(before)) break;
            if (exited)
                throw new IOException("The sign-in window closed before an account that owns Minecraft was added. Click Microsoft sign-in to try again.");
            await Task.Delay(TimeSpan.FromSeconds(1), cancellationToken);
        }
        progress?.Report(new UpdateProgress("Finishing Microsoft sign-in", "Closing the sign-in window and checking your pack", 0, 0));
        await window.CloseAsync(cancellationToken);
        await update(cancellationToken);
    }
}
