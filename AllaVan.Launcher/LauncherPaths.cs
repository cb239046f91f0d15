namespace AllaVan.Launcher;

/// <summary>
/// One AllaVan installation: its settings, logs, Prism Launcher's data folder, and the pack's
/// Prism instance, whose game folder holds the pack's files.
/// </summary>
public sealed class LauncherPaths
{
    public LauncherPaths()
        : this(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AllaVan"))
    {
    }

    public LauncherPaths(string root) => Root = root;

    public string Root { get; }
    public string SettingsPath => Path.Combine(Root, "settings.json");
    public string LogRoot => Path.Combine(Root, "logs");
    public string PrismRoot => Path.Combine(Root, "prism");
    public string InstanceRoot => Path.Combine(PrismRoot, "instances", PrismInstance.InstanceId);
    public string GameRoot => Path.Combine(InstanceRoot, "minecraft");

    public void EnsureSafe()
    {
        if (!Path.IsPathFullyQualified(Root))
            throw new IOException("The AllaVan installation folder must be a full path.");
        // Walks from the root up to the drive, so no folder on the way can redirect the
        // installation's writes through a link.
        for (var current = Path.GetFullPath(Root); current != null; current = Path.GetDirectoryName(current))
            if ((File.Exists(current) || Directory.Exists(current)) && (File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                throw new IOException("The AllaVan installation folder cannot be reached through a junction or symbolic link.");
    }
}
