/*
 * Fetches one zip of small content files when enough missing files are in it, verifies it against
 * the signed release, and moves the wanted entries into a content cache where each file is named
 * by its SHA-256 hash. The zip is streamed to a uniquely named file in the cache under a stall
 * guard, with its size and hash checked. Every entry is then hashed, and only the wanted ones are
 * written to a staging directory before being moved into place. The result holds the hashes
 * actually imported, and the finally block removes whatever temporary files remain.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using AllaVan.Contracts;

namespace AllaVan.Core;

internal static class HostedContentBundle
{
    /// <summary>
    /// Returns an empty set when there is no bundle, too few wanted files, or a 404. Any mismatch
    /// throws instead.
    /// </summary>
    public static async Task<HashSet<string>> TryAcquireAsync(
        HttpClient client,
        string cacheDirectory,
        PackRelease release,
        Uri serviceBase,
        IReadOnlyList<PackFile> missing,
        IProgress<UpdateProgress>? progress,
        CancellationToken cancellationToken)
    {
        var imported = new HashSet<string>(StringComparer.Ordinal);
        if (release.SmallFileBundle is not { } bundle) return imported;
        ReleaseJson.Validate(release);
        var included = bundle.ContentHashes.ToHashSet(StringComparer.Ordinal);
        var wanted = missing.Where(file => included.Contains(file.Sha256)).Select(file => file.Sha256).ToHashSet(StringComparer.Ordinal);
        // A bundle holding only 31 of the missing hashes is skipped, so nothing is downloaded.
        if (wanted.Count < 32) return imported;
        // Expected entry sizes are keyed by hash. When several release files share a hash, the
        // first one's size is kept.
        var expected = release.Files.Where(file => included.Contains(file.Sha256))
            .GroupBy(file => file.Sha256, StringComparer.Ordinal)
            .ToDictionary(group => group.Key, group => group.First().Size, StringComparer.Ordinal);

        cacheDirectory = Path.GetFullPath(cacheDirectory);
        // Every path is checked for reparse points before it is created, opened, moved or deleted.
        CheckNoLinks(cacheDirectory);
        if (!Directory.Exists(cacheDirectory)) throw new IOException("The verified content cache is missing.");
        var suffix = Guid.NewGuid().ToString("N");
        var download = Path.Combine(cacheDirectory, "bundle-download-" + suffix);
        var staging = Path.Combine(cacheDirectory, "bundle-staging-" + suffix);
        var staged = new List<(string Temporary, string Final)>();
        // Starting at -200 lets a report at time zero clear the 200 ms throttle.
        long lastReport = -200;
        var watch = System.Diagnostics.Stopwatch.StartNew();
        void Report(long completedBytes, bool force = false)
        {
            // Unforced reports are limited to one per 200 ms, so the loop does not report on every
            // 128 KB chunk.
            if (!force && watch.ElapsedMilliseconds - lastReport < 200) return;
            lastReport = watch.ElapsedMilliseconds;
            progress?.Report(new UpdateProgress("Downloading", "Pack support files", completedBytes, bundle.Size));
        }

        try
        {
            var url = new Uri(serviceBase, "api/blobs/" + bundle.Sha256);
            // The guard's token cancels after StallTimeout with no call to Progressed, and each
            // received chunk pushes that deadline out.
            using var stall = new StallGuard(cancellationToken);
            using var response = await client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, stall.Token);
            stall.Progressed();
            // A missing bundle means nothing to import. No file has been created yet at this
            // point.
            if (response.StatusCode == System.Net.HttpStatusCode.NotFound) return imported;
            response.EnsureSuccessStatusCode();
            var finalUri = response.RequestMessage?.RequestUri ?? url;
            // Plain HTTP is accepted only when both the original and the final address are
            // loopback. For example, https to http is rejected.
            if (finalUri.Scheme != Uri.UriSchemeHttps && !(finalUri.Scheme == Uri.UriSchemeHttp && finalUri.IsLoopback && url.IsLoopback))
                throw new InvalidDataException("Download redirects must remain HTTPS.");
            // The header is optional. Without it, the read loop still enforces the signed size.
            if (response.Content.Headers.ContentLength is { } length && length != bundle.Size)
                throw new InvalidDataException("Small-file bundle size does not match its signed description.");
            CheckNoLinks(download);
            Report(0, true);
            using (var input = await response.Content.ReadAsStreamAsync(stall.Token))
            using (var output = new FileStream(download, FileMode.CreateNew, FileAccess.Write, FileShare.None, 128 * 1024, FileOptions.Asynchronous))
            {
                var buffer = new byte[128 * 1024];
                long received = 0;
                int read;
                while ((read = await input.ReadAsync(buffer, stall.Token)) > 0)
                {
                    stall.Progressed();
                    received += read;
                    if (received > bundle.Size) throw new InvalidDataException("Small-file bundle exceeded its signed size.");
                    await output.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                    // The progress value is held below the full size, so 1000 of 1000 bytes
                    // reports 999 until the forced report after import.
                    Report(Math.Min(received, Math.Max(0, bundle.Size - 1)));
                }
                if (received != bundle.Size) throw new InvalidDataException("Small-file bundle was incomplete.");
                await output.FlushAsync(cancellationToken);
            }
            // The hash of the whole file, as lowercase hex, must equal the signed bundle hash.
            if (await HashFile(download, cancellationToken) != bundle.Sha256)
                throw new InvalidDataException("Small-file bundle checksum failed.");

            CheckNoLinks(staging);
            Directory.CreateDirectory(staging);
            var seen = new HashSet<string>(StringComparer.Ordinal);
            using (var archive = ZipFile.OpenRead(download))
            {
                // Together with the duplicate check and the set comparison below, this makes the
                // archive hold each included hash exactly once.
                if (archive.Entries.Count != included.Count)
                    throw new InvalidDataException("Small-file bundle entry count differs.");
                foreach (var entry in archive.Entries)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // Each entry name must be a listed hash seen for the first time, with the
                    // release's size. Its Unix mode bits must not mark a symlink (0xA000) or a
                    // directory (0x4000).
                    if (!ReleaseJson.IsHash(entry.FullName) || !included.Contains(entry.FullName) ||
                        !seen.Add(entry.FullName) || entry.Length != expected[entry.FullName] ||
                        ((entry.ExternalAttributes >> 16) & 0xF000) is 0xA000 or 0x4000)
                        throw new InvalidDataException("Small-file bundle contains an unexpected entry.");
                    using var input = entry.Open();
                    using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                    var buffer = new byte[16 * 1024];
                    // Only wanted entries are buffered. The others are still hashed, so every
                    // entry is verified.
                    using var data = wanted.Contains(entry.FullName) ? new MemoryStream((int)entry.Length) : null;
                    long received = 0;
                    int read;
                    while ((read = await input.ReadAsync(buffer, cancellationToken)) > 0)
                    {
                        received += read;
                        // The header length is not trusted on its own, so decompressed output
                        // beyond it is rejected.
                        if (received > entry.Length) throw new InvalidDataException("Small-file bundle entry exceeded its signed size.");
                        hash.AppendData(buffer, 0, read);
                        data?.Write(buffer, 0, read);
                    }
                    if (received != entry.Length || Convert.ToHexStringLower(hash.GetHashAndReset()) != entry.FullName)
                        throw new InvalidDataException("Small-file bundle entry checksum failed.");
                    if (data != null)
                    {
                        // The staged file is named by its hash, which is also its final name in
                        // the cache.
                        var temporary = Path.Combine(staging, entry.FullName);
                        CheckNoLinks(temporary);
                        staged.Add((temporary, entry.FullName));
                        await File.WriteAllBytesAsync(temporary, data.ToArray(), cancellationToken);
                    }
                }
            }
            if (!seen.SetEquals(included)) throw new InvalidDataException("Small-file bundle omitted approved content.");

            foreach (var item in staged)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var final = Path.Combine(cacheDirectory, item.Final);
                CheckNoLinks(item.Temporary); CheckNoLinks(final);
                // Existing cache files are overwritten. If a move fails, earlier moves stay in the
                // cache and the exception propagates.
                File.Move(item.Temporary, final, true);
                imported.Add(item.Final);
            }
            Report(bundle.Size, true);
            return imported;
        }
        finally
        {
            // After a full success the temporaries are gone and nothing is deleted. After a
            // failure, the staged leftovers are removed so the non-recursive directory delete can
            // succeed.
            foreach (var item in staged) if (File.Exists(item.Temporary)) { CheckNoLinks(item.Temporary); File.Delete(item.Temporary); }
            if (Directory.Exists(staging)) { CheckNoLinks(staging); Directory.Delete(staging, false); }
            if (File.Exists(download)) { CheckNoLinks(download); File.Delete(download); }
        }
    }

    private static async Task<string> HashFile(string path, CancellationToken cancellationToken)
    {
        CheckNoLinks(path);
        await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 128 * 1024, FileOptions.Asynchronous | FileOptions.SequentialScan);
        return Convert.ToHexStringLower(await SHA256.HashDataAsync(stream, cancellationToken));
    }

    private static void CheckNoLinks(string path)
    {
        // The loop walks from the full path up to the root. Components that do not exist yet are
        // skipped, so a path can be checked before it is created.
        for (var current = Path.GetFullPath(path); current != null; current = Path.GetDirectoryName(current))
            if ((File.Exists(current) || Directory.Exists(current)) && (File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                throw new IOException("The download cache cannot contain links.");
    }
}
