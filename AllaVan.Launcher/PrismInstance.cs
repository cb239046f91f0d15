/*
 * Turns a pack release into the Prism instance files. It checks the version strings and the PC's
 * memory capacity before writing anything. It then writes Prism's global options, mmc-pack.json
 * with the Minecraft and NeoForge components, and instance.cfg with the memory limit and a
 * pre-launch command that calls the launcher back. ReadSettings and WriteSettings form a small
 * reader and writer for the [General] section, with a quoting scheme that ReadSettings reverses.
 * StartInfo builds the Prism command line that points at PrismRoot.
 */
using System.Diagnostics;
using System.Text.Json;
using System.Text.RegularExpressions;
using AllaVan.Contracts;

namespace AllaVan.Launcher;

/// <summary>
/// Writes the pack's Prism instance and the Prism settings that the launch needs. Prism reads its
/// .cfg files as Qt INI files, whose values are quoted and escaped here.
/// </summary>
public static partial class PrismInstance
{
    public const string InstanceId = "AllaVan";

    /// <summary>
    /// The pattern is digits in two or more dot-separated parts, anchored with \A and \z: "1.21.1"
    /// matches, while "21", "1.21-beta" and "1.21.1\n" do not.
    /// </summary>
    [GeneratedRegex(@"\A[0-9]+(\.[0-9]+)+\z")]
    private static partial Regex PlainVersion();

    public static void ValidateRuntime(PackRelease release)
    {
        if (!PlainVersion().IsMatch(release.MinecraftVersion) || !PlainVersion().IsMatch(release.NeoForgeVersion))
            throw new InvalidDataException("The release names a Minecraft or NeoForge version that AllaVan can't use.");
    }

    public static void Configure(LauncherPaths paths, LauncherSettings settings, PackRelease release,
        string launcherExecutable, MachineMemory machine)
    {
        // Both checks come first, so a release with a bad version or a PC without enough memory
        // leaves every file untouched.
        ValidateRuntime(release);
        var memory = ClientMemory.Resolve(settings, machine);
        memory.RequireLaunchCapacity();
        ConfigureLogin(paths);
        Directory.CreateDirectory(paths.GameRoot);
        AtomicFile.Write(Path.Combine(paths.InstanceRoot, "mmc-pack.json"), JsonSerializer.Serialize(new
        {
            components = new object[]
            {
                new { uid = "net.minecraft", version = release.MinecraftVersion, important = true },
                new { uid = "net.neoforged", version = release.NeoForgeVersion },
            },
            formatVersion = 1,
        }, new JsonSerializerOptions { WriteIndented = true }));
        // Prism runs the launcher's --prepare-game check before every start of the game.
        WriteSettings(Path.Combine(paths.InstanceRoot, "instance.cfg"), new Dictionary<string, string>
        {
            ["InstanceType"] = "OneSix",
            ["name"] = "AllaVan",
            ["OverrideMemory"] = "true",
            ["MaxMemAlloc"] = memory.MaximumMiB.ToString(),
            ["OverrideCommands"] = "true",
            ["PreLaunchCommand"] = $"\"{launcherExecutable}\" --prepare-game --install-root \"{paths.Root}\"",
        });
    }

    /// <summary>
    /// An instance.cfg with no MaxMemAlloc passes. A value that is not an integer, or one above
    /// CapacityLimitMiB, throws: for example, a saved 12288 against a limit of 8192.
    /// </summary>
    public static void ValidateMemorySelection(LauncherPaths paths, ClientMemoryPlan plan)
    {
        plan.RequireLaunchCapacity();
        if (ReadSettings(Path.Combine(paths.InstanceRoot, "instance.cfg")).TryGetValue("MaxMemAlloc", out var saved) &&
            (!int.TryParse(saved, out var maximum) || maximum > plan.CapacityLimitMiB))
            throw new IOException("The pack's saved memory limit is above what this PC can give Minecraft. Click Check updates to apply a safe limit.");
    }

    /// <summary>
    /// Prism's own settings: Java comes from Prism's automatic download, so its setup wizard has
    /// nothing to ask but the Microsoft account, and opens straight to adding one.
    /// </summary>
    public static void ConfigureLogin(LauncherPaths paths)
    {
        var path = Path.Combine(paths.PrismRoot, "prismlauncher.cfg");
        Directory.CreateDirectory(paths.PrismRoot);
        // Language is written only when absent, so a choice already saved is kept. Each
        // WriteSettings call reads and rewrites the whole file.
        if (!ReadSettings(path).ContainsKey("Language"))
            WriteSettings(path, new Dictionary<string, string> { ["Language"] = "en_US" });
        WriteSettings(path, new Dictionary<string, string>
        {
            ["AutomaticJavaDownload"] = "true",
            ["AutomaticJavaSwitch"] = "true",
            ["IgnoreJavaWizard"] = "true",
        });
    }

    /// <summary>
    /// --dir is passed in both cases. The instance id is added after --launch only when
    /// requireMicrosoftAccount is true.
    /// </summary>
    public static ProcessStartInfo StartInfo(string executable, LauncherPaths paths, bool requireMicrosoftAccount)
    {
        var start = new ProcessStartInfo(executable) { UseShellExecute = false, WorkingDirectory = paths.PrismRoot };
        start.ArgumentList.Add("--dir");
        start.ArgumentList.Add(paths.PrismRoot);
        if (requireMicrosoftAccount)
        {
            start.ArgumentList.Add("--launch");
            start.ArgumentList.Add(InstanceId);
        }
        return start;
    }

    /// <summary>
    /// Lines before any header count as [General], and keys in other sections are ignored. A later
    /// duplicate key overwrites an earlier one, and a missing file gives an empty dictionary.
    /// </summary>
    private static Dictionary<string, string> ReadSettings(string path)
    {
        var values = new Dictionary<string, string>(StringComparer.Ordinal);
        if (!File.Exists(path)) return values;
        var section = "General";
        foreach (var line in File.ReadAllLines(path))
        {
            if (line.StartsWith('[')) section = line.Trim('[', ']', ' ');
            else if (section == "General" && line.IndexOf('=') is > 0 and var split)
            {
                var value = line[(split + 1)..].Trim();
                // A quoted value loses its quotes, and each backslash pair gives the following
                // character: "C:\\x" becomes C:\x, undoing the encoding in WriteSettings.
                if (value.Length >= 2 && value.StartsWith('"') && value.EndsWith('"'))
                    value = Regex.Replace(value[1..^1], @"\\(.)", "$1");
                values[line[..split].Trim()] = value;
            }
        }
        return values;
    }

    /// <summary>
    /// Sets the given keys in the [General] section and keeps every other line that Prism wrote.
    /// ConfigVersion 1.2 tells Prism to read the file as Qt writes it.
    /// </summary>
    private static void WriteSettings(string path, IReadOnlyDictionary<string, string> values)
    {
        // Copying the values first means every write also sets ConfigVersion, without changing the
        // caller's dictionary.
        values = new Dictionary<string, string>(values) { ["ConfigVersion"] = "1.2" };
        var lines = File.Exists(path) ? File.ReadAllLines(path).ToList() : [];
        var general = lines.FindIndex(line => line.Trim() == "[General]");
        if (general < 0)
        {
            lines.Insert(0, "[General]");
            general = 0;
        }
        // The section ends at the next header or at the end of the file. end++ below keeps that
        // bound correct as lines are inserted before it.
        var end = lines.FindIndex(general + 1, line => line.StartsWith('['));
        if (end < 0) end = lines.Count;
        foreach (var (key, value) in values)
        {
            // Letters, digits, dots, underscores and hyphens are written bare, and an empty value
            // is too. Anything else is quoted with backslashes and quotes escaped: C:\P\a.exe
            // becomes "C:\\P\\a.exe".
            var encoded = Regex.IsMatch(value, @"\A[A-Za-z0-9._-]*\z") ? value : "\"" + value.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
            // The search covers only lines inside [General] and compares the text before the first
            // '=', so a key of the same name in another section is never replaced.
            var index = lines.FindIndex(general + 1, end - general - 1, line => line.Split('=')[0].Trim() == key);
            if (index >= 0) lines[index] = key + "=" + encoded;
            else lines.Insert(end++, key + "=" + encoded);
        }
        AtomicFile.Write(path, string.Join("\n", lines) + "\n");
    }
}
