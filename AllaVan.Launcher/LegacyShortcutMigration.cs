/*
 * Deletes an older per-user desktop shortcut after the launcher runs from Program Files and an
 * all-users desktop shortcut for it already exists. Both shortcut files are checked for symbolic
 * links and junctions and for size, and are read through the WScript.Shell COM object. The legacy
 * file is deleted only if its bytes still match the hash taken before inspection. Any exception is
 * logged and swallowed, and the COM objects are released at the end.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace AllaVan.Launcher;

public static partial class LegacyShortcutMigration
{
    /// <summary>
    /// A relative Program Files path is refused, because GetFullPath would resolve it against the
    /// current directory.
    /// </summary>
    public static bool IsProgramFilesLauncher(string executable, string programFiles) =>
        Path.IsPathFullyQualified(programFiles) &&
        SamePath(executable, Path.Combine(programFiles, "AllaVan", "AllaVan.Launcher.exe"));

    /// <summary>
    /// The shortcut must start the per-user launcher copy from its own folder with no arguments.
    /// </summary>
    public static bool IsOwnedLegacyShortcut(
        string target,
        string workingDirectory,
        string arguments,
        string localAppData) =>
        Path.IsPathFullyQualified(localAppData) &&
        string.IsNullOrWhiteSpace(arguments) &&
        SamePath(target, Path.Combine(localAppData, "AllaVan", "launcher", "AllaVan.Launcher.exe")) &&
        SamePath(workingDirectory, Path.Combine(localAppData, "AllaVan", "launcher"));

    /// <summary>
    /// The same full path, ignoring case and a trailing separator; an empty path matches nothing.
    /// </summary>
    public static bool SamePath(string a, string? b) =>
        !string.IsNullOrWhiteSpace(a) && !string.IsNullOrWhiteSpace(b) &&
        string.Equals(Path.TrimEndingDirectorySeparator(Path.GetFullPath(a)),
            Path.TrimEndingDirectorySeparator(Path.GetFullPath(b)), StringComparison.OrdinalIgnoreCase);

    public static void RetireOwnedShortcut(LauncherPaths paths)
    {
        // ProcessPath can be null, and then nothing is migrated.
        var executable = Environment.ProcessPath;
        if (executable is null || !IsProgramFilesLauncher(
            executable,
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles)))
            return;
        object? shell = null;
        object? legacyShortcut = null;
        object? currentShortcut = null;
        try
        {
            var legacy = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "AllaVan.lnk");
            var current = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory), "AllaVan Launcher.lnk");
            // Both shortcuts must exist, so the user is never left without a desktop shortcut.
            if (!File.Exists(legacy) || !File.Exists(current)) return;
            CheckNoLinks(legacy);
            CheckNoLinks(current);
            // Shortcut files larger than 1 MiB are skipped before being read fully into memory.
            if (new FileInfo(legacy).Length > 1024 * 1024 || new FileInfo(current).Length > 1024 * 1024)
                return;
            var expectedDigest = SHA256.HashData(File.ReadAllBytes(legacy));
            // A missing ProgID or failed activation throws IOException, which the catch below
            // logs.
            shell = Activator.CreateInstance(
                Type.GetTypeFromProgID("WScript.Shell") ?? throw new IOException("Windows shortcut inspection is unavailable."))
                ?? throw new IOException("Windows shortcut inspection could not start.");
            currentShortcut = ((dynamic)shell).CreateShortcut(current);
            dynamic currentLink = currentShortcut;
            // The new shortcut must start this exact executable from its own directory with no
            // arguments.
            if (!SamePath((string)currentLink.TargetPath, executable) ||
                !SamePath((string)currentLink.WorkingDirectory, Path.GetDirectoryName(executable)) ||
                !string.IsNullOrWhiteSpace((string)currentLink.Arguments))
                return;
            legacyShortcut = ((dynamic)shell).CreateShortcut(legacy);
            dynamic legacyLink = legacyShortcut;
            string target = legacyLink.TargetPath;
            string workingDirectory = legacyLink.WorkingDirectory;
            string arguments = legacyLink.Arguments;
            if (!IsOwnedLegacyShortcut(
                    target,
                    workingDirectory,
                    arguments,
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)))
                return;
            // Checked again just before deleting, in case a link appeared during inspection.
            CheckNoLinks(legacy);
            if (expectedDigest.AsSpan().SequenceEqual(SHA256.HashData(File.ReadAllBytes(legacy))))
                File.Delete(legacy);
        }
        catch (Exception exception)
        {
            // A logging failure is also swallowed, so the migration never throws to its caller.
            try { LauncherLog.Write(paths, $"Legacy shortcut migration skipped: {LauncherLog.SafeMessage(exception)}"); }
            catch (Exception) { }
        }
        finally
        {
            // Objects are released in reverse order of creation, with the shell last. Null entries
            // from an early return are skipped.
            Release(legacyShortcut);
            Release(currentShortcut);
            Release(shell);
        }

        static void Release(object? comObject)
        {
            if (comObject is null) return;
            try { Marshal.FinalReleaseComObject(comObject); }
            catch (Exception) { }
        }
    }

    /// <summary>
    /// Walks from the full path up to the root, e.g. the file, then Desktop, then each parent
    /// folder. Any existing part marked as a reparse point throws.
    /// </summary>
    static void CheckNoLinks(string path)
    {
        for (var current = Path.GetFullPath(path); current is not null; current = Path.GetDirectoryName(current))
        {
            if ((File.Exists(current) || Directory.Exists(current)) &&
                (File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                throw new IOException("Desktop shortcut paths cannot contain a junction or symbolic link.");
        }
    }
}
