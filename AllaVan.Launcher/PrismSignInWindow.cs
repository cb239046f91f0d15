/*
 * Wraps a Prism process, either started for sign-in or found already running, behind
 * IPrismSignInWindow. HasExited refreshes the process before every read. CloseAsync asks the
 * window to close and waits up to ten seconds, then kills the process tree. Dispose releases only
 * the Process object.
 */
using System.Diagnostics;

namespace AllaVan.Launcher;

public interface IPrismSignInWindow : IDisposable
{
    bool HasExited { get; }
    Task CloseAsync(CancellationToken cancellationToken);
}

/// <summary>
/// A Prism Launcher process of this installation, opened for Microsoft sign-in.
/// </summary>
public sealed class PrismSignInWindow : IPrismSignInWindow
{
    private readonly Process process;

    private PrismSignInWindow(Process process) => this.process = process;

    /// <summary>
    /// Each process that FindOwnedAsync returns with game: false becomes a window, and the caller
    /// must dispose every one.
    /// </summary>
    public static async Task<IReadOnlyList<IPrismSignInWindow>> FindExistingAsync(LauncherPaths paths, CancellationToken cancellationToken) =>
        (await new GameProcessGuard(paths).FindOwnedAsync(game: false, cancellationToken))
        .Select(process => (IPrismSignInWindow)new PrismSignInWindow(process)).ToList();

    public static IPrismSignInWindow Start(ProcessStartInfo start, LauncherPaths paths)
    {
        var process = Process.Start(start) ?? throw new IOException("The Microsoft sign-in window could not start.");
        LauncherLog.Write(paths, "Microsoft sign-in window started.");
        return new PrismSignInWindow(process);
    }

    public bool HasExited
    {
        get
        {
            process.Refresh();
            return process.HasExited;
        }
    }

    public async Task CloseAsync(CancellationToken cancellationToken)
    {
        if (HasExited) return;
        // Prism is asked to close first so it saves its files; one that stays open is stopped.
        if (process.CloseMainWindow())
        {
            using var graceful = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            graceful.CancelAfter(TimeSpan.FromSeconds(10));
            // The 10-second timeout is swallowed, but cancellation by the caller's own token is
            // rethrown.
            try { await process.WaitForExitAsync(graceful.Token); }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested) { }
        }
        if (HasExited) return;
        // This is also reached when CloseMainWindow returns false, for example when the process
        // has no main window.
        process.Kill(entireProcessTree: true);
        await process.WaitForExitAsync(cancellationToken);
    }

    public void Dispose() => process.Dispose();
}
