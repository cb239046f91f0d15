using System.Text.Json;

namespace AllaVan.Launcher;

/// <summary>
/// Set of profiles holding a licensed Microsoft account, compared between two reads of the account
/// file.
/// </summary>
public sealed class PrismAccountSnapshot
{
    private readonly HashSet<string> eligibleProfiles;

    public static PrismAccountSnapshot Empty { get; } = new([]);

    public bool HasLicensedMicrosoftAccount => eligibleProfiles.Count > 0;

    private PrismAccountSnapshot(HashSet<string> eligibleProfiles)
        => this.eligibleProfiles = eligibleProfiles;

    /// <summary>
    /// True only when a profile appears that was absent before; removed profiles do not count.
    /// </summary>
    public bool HasNewLicensedProfileComparedTo(PrismAccountSnapshot before)
        => eligibleProfiles.Except(before.eligibleProfiles).Any();

    internal bool SameProfiles(PrismAccountSnapshot other)
        => eligibleProfiles.SetEquals(other.eligibleProfiles);

    /// <summary>
    /// Missing or non-string values report false and leave text empty, so callers never receive
    /// null.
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

    private static bool TrueField(JsonElement value, string name)
        => value.TryGetProperty(name, out var property)
           && property.ValueKind == JsonValueKind.True;
}
