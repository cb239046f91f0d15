/*
 * Exposes the running launcher's version from its informational version attribute and compares
 * offered update versions against it.
 */
using System.Reflection;

namespace AllaVan.Launcher;

public static class LauncherVersion
{
    public static string Current { get; } = ReadCurrent();

    private static string ReadCurrent()
    {
        string raw = typeof(LauncherVersion).Assembly
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ??
            "0.0.0";
        // Build metadata after '+' is dropped: 1.4.2+abc becomes 1.4.2, which Version can parse.
        int separator = raw.IndexOf('+');
        return separator < 0 ? raw : raw[..separator];
    }

    /// <summary>
    /// Unparseable text becomes 0.0, so a malformed update version never counts as newer.
    /// </summary>
    public static Version Parse(string text) =>
        Version.TryParse(text, out Version? value) ? value : new Version(0, 0);
}

public sealed record LauncherUpdateInfo(string Version, string Sha256, long Size)
{
    public bool IsNewerThanCurrent =>
        LauncherVersion.Parse(Version) > LauncherVersion.Parse(LauncherVersion.Current);
}
