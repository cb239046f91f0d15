using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace AllaVan.Contracts;

/// <summary>
/// Canonical JSON is used for signatures. The serializer does not add whitespace.
/// </summary>
public static class ReleaseJson
{
    public static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = false
    };

    public static byte[] Serialize(PackRelease release)
    {
        return JsonSerializer.SerializeToUtf8Bytes(release, Options);
    }

    /// <summary>
    /// Returns the canonical release bytes with the optional compatibility
    /// small-file bundle manifest removed.
    /// </summary>
    public static byte[] SerializeInstallationIdentity(PackRelease release)
    {
        // The bundle is cleared on a copy made with "with", so the same release yields the same
        // identity bytes whether or not it carries a bundle.
        return Serialize(release with { SmallFileBundle = null });
    }

    public static SignedRelease Sign(PackRelease release, ECDsa key)
    {
        // The signature covers these exact bytes, and Verify checks them before deserializing, so
        // a payload whose signature fails is never parsed.
        var payload = Serialize(release);
        return new SignedRelease(
            Convert.ToBase64String(payload),
            Convert.ToBase64String(key.SignData(payload, HashAlgorithmName.SHA256)));
    }

    public static PackRelease Verify(SignedRelease signed, string publicKeyPem)
    {
        if (signed.Algorithm != "ECDSA-P256-SHA256")
            throw new InvalidDataException("Unsupported release signature.");
        var payload = Convert.FromBase64String(signed.PayloadBase64);
        // Size is checked after base64 decoding and before the signature check and parsing. A
        // payload of 16 MiB plus one byte is rejected.
        if (payload.Length > 16 * 1024 * 1024)
            throw new InvalidDataException("Release manifest is too large.");
        using var key = ECDsa.Create();
        key.ImportFromPem(publicKeyPem);
        if (!key.VerifyData(payload, Convert.FromBase64String(signed.SignatureBase64), HashAlgorithmName.SHA256))
            throw new InvalidDataException("The update signature could not be verified.");
        var release = JsonSerializer.Deserialize<PackRelease>(payload, Options)
            ?? throw new InvalidDataException("Empty manifest.");
        Validate(release);
        return release;
    }

    public static void Validate(PackRelease release)
    {
        // Only schema version 1 of the "allavan" pack is accepted, and Sequence must be 1 or more,
        // so a release with a zero or negative sequence is rejected before any of its files are
        // read.
        if (release.SchemaVersion != 1 || release.PackId != "allavan" || release.Sequence < 1 || string.IsNullOrWhiteSpace(release.ReleaseId))
            throw new InvalidDataException("Invalid AllaVan release.");
        if (release.Files.Count > 50_000)
            throw new InvalidDataException("Too many release files.");
        // Paths are compared case-insensitively, so "Data/a.txt" and "data/A.txt" count as a
        // duplicate even on file systems that would keep them apart.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var file in release.Files)
        {
            PackPaths.Validate(file.Path, allowDirectories: true);
            if (!seen.Add(file.Path))
                throw new InvalidDataException("Duplicate file path.");
            // The upper size limit is 4 GiB, which is 4,294,967,296 bytes and is still allowed.
            if (!IsHash(file.Sha256) || file.Size < 0 || file.Size > 4L * 1024 * 1024 * 1024)
                throw new InvalidDataException("Invalid file checksum or size.");
            if (file.Policy is not ("authoritative" or "merge" or "default"))
                throw new InvalidDataException("Unknown update policy.");
            if (file.SourceSha256 is not null && !IsHash(file.SourceSha256))
                throw new InvalidDataException("Invalid source checksum.");
            foreach (var replacement in file.ZipReplacements)
                PackPaths.Validate(replacement.Path, allowDirectories: false);
        }

        // An optional compatibility manifest can contain only approved hosted
        // blobs that are already individually present. It never authorizes an
        // arbitrary content hash, an external URL or a generated zip member.
        var bundle = release.SmallFileBundle;
        if (bundle is not null &&
            (!IsHash(bundle.Sha256) || bundle.Size is <= 0 or > 16 * 1024 * 1024 ||
             bundle.ContentHashes is null || bundle.ContentHashes.Count is < 1 or > 10_000))
            throw new InvalidDataException("Invalid small-file bundle checksum, size or entry count.");
        if (bundle is not null)
        {
            // Hosted small files are indexed by hash. Several entries may share one hash, and the
            // first entry's size is kept; each entry is at most 16 KiB.
            var files = release.Files
                .Where(file => file.Size <= 16 * 1024 &&
                               file.Url == "/api/blobs/" + file.Sha256 &&
                               file.SourceSha256 is null &&
                               file.ZipReplacements.Count == 0)
                .GroupBy(file => file.Sha256, StringComparer.Ordinal)
                .ToDictionary(group => group.Key, group => group.First().Size, StringComparer.Ordinal);
            var uniqueHashes = new HashSet<string>(StringComparer.Ordinal);
            long expandedBytes = 0;
            // Every listed hash must be a lowercase hex SHA-256, must appear only once, and must
            // match a hosted small file. Each accepted hash adds its file size to the expanded
            // total, which stops at 64 MiB. For example, 4,096 files of 16 KiB each reach exactly
            // 64 MiB and still pass.
            foreach (var hash in bundle.ContentHashes)
            {
                if (hash is null || !IsHash(hash) ||
                    !uniqueHashes.Add(hash) || !files.TryGetValue(hash, out var size))
                    throw new InvalidDataException(
                        "A small-file bundle may only contain unique approved hosted small-file hashes.");
                expandedBytes += size;
                if (expandedBytes > 64L * 1024 * 1024)
                    throw new InvalidDataException("Small-file bundle expanded contents are too large.");
            }
        }
    }

    /// <summary>
    /// Only lowercase hex of exactly 64 characters counts as a hash, so uppercase digests are
    /// rejected.
    /// </summary>
    public static bool IsHash(string value) =>
        value.Length == 64 && value.All(c => c is >= '0' and <= '9' or >= 'a' and <= 'f');
}

public sealed record SignedRelease(string PayloadBase64, string SignatureBase64)
{
    public string Algorithm { get; init; } = "ECDSA-P256-SHA256";
}

public sealed record UpdateProgress(
    string Status,
    string Detail = "",
    long CompletedBytes = 0,
    long TotalBytes = 0);

public sealed record ZipReplacement(string Path, string ContentBase64, List<BinaryEdit>? Edits = null);

/// <summary>
/// Optional checksum-pinned manifest of a bundle that holds approved hosted
/// small files, listed by content hash.
/// </summary>
public sealed record SmallFileBundle
{
    public required string Sha256 { get; init; }
    public long Size { get; init; }
    public List<string> ContentHashes { get; init; } = [];
}

public sealed record PackRelease
{
    public int SchemaVersion { get; init; }
    public string PackId { get; init; } = "";
    public long Sequence { get; init; }
    public string ReleaseId { get; init; } = "";
    public string MinecraftVersion { get; init; } = "";
    public string NeoForgeVersion { get; init; } = "";
    public List<PackFile> Files { get; init => field = value ?? []; } = [];
    public SmallFileBundle? SmallFileBundle { get; init; }
}

/// <summary>
/// One managed path of a release. A path ending in "/" is a folder; a file with SourceSha256 is
/// built from that source archive with ZipReplacements.
/// </summary>
public sealed record PackFile
{
    public required string Path { get; init; }
    public required string Sha256 { get; init; }
    public long Size { get; init; }
    public string Policy { get; init; } = "authoritative";
    public string Url { get; init; } = "";
    public string? SourceSha256 { get; init; }
    public List<ZipReplacement> ZipReplacements { get; init => field = value ?? []; } = [];
}

public sealed record BinaryEdit(int Offset, string ExpectedBase64, string ReplacementBase64);

public static class PackPaths
{
    private static readonly HashSet<string> ReservedNames = new(
        ["CON", "PRN", "AUX", "NUL", .. Enumerable.Range(1, 9).SelectMany(n => new[] { "COM" + n, "LPT" + n })],
        StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Accepts only a relative "/"-separated path that stays inside the folder it is joined to and
    /// names the same file on every file system, so a release can neither escape the game folder
    /// nor reach one file under two spellings.
    /// </summary>
    public static void Validate(string path, bool allowDirectories)
    {
        if (string.IsNullOrEmpty(path) || path.Contains('\\') || path.StartsWith('/') || Path.IsPathRooted(path))
            throw new InvalidDataException("Invalid pack path.");
        // A trailing slash marks a folder, which only release entries may name.
        if (path.EndsWith('/'))
        {
            if (!allowDirectories) throw new InvalidDataException("Invalid pack path.");
            path = path[..^1];
        }
        foreach (var segment in path.Split('/'))
        {
            // Windows drops a trailing dot or space and ignores the extension of a device name,
            // so those segments would alias another file or a device.
            if (segment.Length == 0 || segment is "." or ".." || segment.EndsWith('.') || segment.EndsWith(' ') ||
                segment.Any(c => c < 32 || c is '<' or '>' or ':' or '"' or '|' or '?' or '*') ||
                ReservedNames.Contains(segment.Split('.')[0]))
                throw new InvalidDataException("Invalid pack path.");
        }
    }
}
