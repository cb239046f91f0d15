using System.Diagnostics;

namespace AllaVan.Launcher;

public interface IManagedProcessProbe
{
    Task<bool> IsGameRunningAsync(CancellationToken cancellationToken);
    Task<bool> IsPrismRunningAsync(CancellationToken cancellationToken);
}

/// <summary>
/// One reading of this installation's processes: the game's Java, Prism, and whether the game
/// has its window yet.
/// </summary>
public readonly record struct GameProcessStatus(bool GameRunning, bool Tracked, bool ExistingGameWindowPresent)
{
    public void Deconstruct(out bool gameRunning, out bool tracked) => (gameRunning, tracked) = (GameRunning, Tracked);

    public static implicit operator (bool Game, bool Prism)(GameProcessStatus status) => (status.GameRunning, status.Tracked);
}

/// <summary>
/// Only this installation's processes count: Prism running from its executable under PrismRoot,
/// and the game's Java, which Prism runs from the runtimes it keeps under that same folder.
/// </summary>
public sealed class GameProcessGuard(LauncherPaths paths) : IManagedProcessProbe
{
    public async Task<bool> IsGameRunningAsync(CancellationToken cancellationToken) =>
        (await ReadStatusAsync(cancellationToken)).GameRunning;

    public async Task<bool> IsPrismRunningAsync(CancellationToken cancellationToken) =>
        (await ReadStatusAsync(cancellationToken)).Tracked;

    public Task<GameProcessStatus> ReadStatusAsync(CancellationToken cancellationToken) => Task.Run(() =>
    {
        bool game = false, prism = false, window = false;
        foreach (var (process, isGame) in Owned(cancellationToken))
            using (process)
            {
                game |= isGame;
                prism |= !isGame;
                window |= isGame && process.MainWindowHandle != IntPtr.Zero;
            }
        return new GameProcessStatus(game, prism, window);
    }, cancellationToken);

    public async Task<Process?> FindOwnedGameAsync(CancellationToken cancellationToken)
    {
        var games = await FindOwnedAsync(game: true, cancellationToken);
        foreach (var extra in games.Skip(1)) extra.Dispose();
        return games.FirstOrDefault();
    }

    internal Task<List<Process>> FindOwnedAsync(bool game, CancellationToken cancellationToken) => Task.Run(() =>
    {
        var found = new List<Process>();
        foreach (var (process, isGame) in Owned(cancellationToken))
            if (isGame == game) found.Add(process);
            else process.Dispose();
        return found;
    }, cancellationToken);

    private IEnumerable<(Process Process, bool IsGame)> Owned(CancellationToken cancellationToken)
    {
        var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(paths.PrismRoot)) + Path.DirectorySeparatorChar;
        foreach (var process in Process.GetProcesses())
        {
            cancellationToken.ThrowIfCancellationRequested();
            string? executable = null;
            // Another user's or a protected process cannot be read, and is not ours.
            try { executable = process.MainModule?.FileName; }
            catch (Exception error) when (error is System.ComponentModel.Win32Exception or InvalidOperationException or NotSupportedException) { }
            if (executable is null || !executable.StartsWith(root, StringComparison.OrdinalIgnoreCase))
            {
                process.Dispose();
                continue;
            }
            yield return (process, Path.GetFileNameWithoutExtension(executable).ToLowerInvariant() is "java" or "javaw");
        }
    }
}
