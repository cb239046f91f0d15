using System.Text;
using AllaVan.Core;

namespace AllaVan.Launcher;

public static class LauncherLog
{
    public static void Write(LauncherPaths paths, string message)
    {
        Directory.CreateDirectory(paths.LogRoot);
        var line = Encoding.UTF8.GetBytes(DateTimeOffset.UtcNow.ToString("O") + " " + message + Environment.NewLine);
        // The window and the --prepare-game run append to one file: each opens it alone, so two
        // lines never interleave, and waits briefly while the other writes.
        for (var attempt = 1; ; attempt++)
        {
            try
            {
                using var stream = new FileStream(Path.Combine(paths.LogRoot, "launcher.log"), FileMode.Append, FileAccess.Write, FileShare.Read);
                stream.Write(line);
                return;
            }
            catch (IOException) when (attempt < 50) { Thread.Sleep(20); }
        }
    }

    /// <summary>
    /// The launcher's own errors carry messages written for the player; anything else gets a
    /// plain sentence, and its details go to the log through Describe.
    /// </summary>
    public static string SafeMessage(Exception exception) => exception switch
    {
        OperationCanceledException => "The operation was stopped.",
        IOException or InvalidDataException or UnauthorizedAccessException => exception.Message,
        _ => "Something unexpected went wrong. Open logs for details.",
    };

    public static string Describe(Exception exception)
    {
        var text = new StringBuilder();
        for (Exception? current = exception; current != null; current = current.InnerException)
        {
            if (text.Length > 0) text.Append(" -> ");
            text.Append(current.GetType().Name).Append(": ").Append(current.Message);
            if (current is NetworkFailureException failure)
                text.Append($" [stage: {failure.Stage}; server: {failure.Server}; attempts: {failure.Attempts}; reason: {failure.Reason}]");
        }
        return text.ToString();
    }
}
