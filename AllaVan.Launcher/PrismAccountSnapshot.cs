/*
 * Reads Prism's accounts.json into a set of Microsoft profile ids whose entitlement owns the game.
 * The launcher can then check whether a licensed account exists and whether a newer read adds a
 * profile. Reading is lenient: a missing, linked, oversized, unreadable or unexpected file yields
 * Empty, and entries that don't qualify are skipped.
 */
using System.Text.Json;

namespace AllaVan.Launcher;

public sealed class PrismAccountSnapshot
{
    private readonly HashSet<string> eligibleProfiles;

    /// <summary>
    /// No member adds to the set after construction, so one instance can be shared.
    /// </summary>
    public static PrismAccountSnapshot Empty { get; } = new([]);

    public bool HasLicensedMicrosoftAccount => eligibleProfiles.Count > 0;

    private PrismAccountSnapshot(HashSet<string> eligibleProfiles)
        => this.eligibleProfiles = eligibleProfiles;

    /// <summary>
    /// This is a set difference. For example, before {a} and now {a,b} gives true, while now {a}
    /// against before {a,b} gives false, because losing a profile does not count.
    /// </summary>
    public bool HasNewLicensedProfileComparedTo(PrismAccountSnapshot before)
        => eligibleProfiles.Except(before.eligibleProfiles).Any();

    /// <summary>
    /// A profile counts when its account is a Microsoft one with a profile id and an entitlement
    /// that owns the game. A missing, oversized, linked or malformed file reads as Empty.
    /// </summary>
    public static PrismAccountSnapshot Read(LauncherPaths paths)
    {
        var path = Path.Combine(paths.PrismRoot, "accounts.json");
        try
        {
            // File.Exists is false for a folder, so a folder at this path also reads as Empty.
            if (!File.Exists(path) || (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0 ||
                new FileInfo(path).Length > PrismAccountSignOut.MaximumAccountBytes)
                return Empty;
            // Unlike sign-out, this path does not check formatVersion, duplicate names or the
            // number of accounts.
            using var document = JsonDocument.Parse(File.ReadAllBytes(path));
            if (document.RootElement.ValueKind != JsonValueKind.Object ||
                !document.RootElement.TryGetProperty("accounts", out var accounts) || accounts.ValueKind != JsonValueKind.Array)
                return Empty;
            var profiles = new HashSet<string>(StringComparer.Ordinal);
            // Ids are compared ordinally, so an id that appears in several entries counts once.
            foreach (var account in accounts.EnumerateArray())
                if (account.ValueKind == JsonValueKind.Object &&
                    StringField(account, "type", out var type) && type == "MSA" &&
                    account.TryGetProperty("profile", out var profile) && profile.ValueKind == JsonValueKind.Object &&
                    StringField(profile, "id", out var id) && id.Length > 0 &&
                    account.TryGetProperty("entitlement", out var entitlement) && entitlement.ValueKind == JsonValueKind.Object &&
                    TrueField(entitlement, "ownsMinecraft"))
                    profiles.Add(id);
            return new PrismAccountSnapshot(profiles);
        }
        catch (Exception error) when (error is IOException or JsonException or UnauthorizedAccessException)
        {
            // Only these three exception types become Empty; any other exception propagates.
            return Empty;
        }
    }

    /// <summary>
    /// True only when both snapshots hold exactly the same ids, in any order.
    /// </summary>
    internal bool SameProfiles(PrismAccountSnapshot other)
        => eligibleProfiles.SetEquals(other.eligibleProfiles);

    /// <summary>
    /// text stays "" when the field is missing or is not a string.
    /// </summary>
    private static bool StringField(JsonElement value, string name, out string text)
    {
        text = "";
        if (!value.TryGetProperty(name, out var property)
            || property.ValueKind != JsonValueKind.String)
            return false;
        text = property.GetString()!;
        return true;
    }

    /// <summary>
    /// Only a JSON true counts; a string "true" or the number 1 does not.
    /// </summary>
    private static bool TrueField(JsonElement value, string name)
        => value.TryGetProperty(name, out var property)
           && property.ValueKind == JsonValueKind.True;
}
