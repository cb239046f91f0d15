using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;
using AllaVan.Contracts;

namespace AllaVan.Core;

/// <summary>
/// Installs a verified release into a game folder as one transaction. Content is fetched into a
/// cache named by hash beside the game folder; every file that will be replaced or removed is
/// backed up before the game folder is touched, and RecoverAsync puts the backups back after an
/// apply that did not finish.
/// </summary>
public sealed class UpdateEngine(HttpClient client)
{
    public Func<CancellationToken, Task<bool>>? IsGameRunningAsync { get; init; }

    private sealed record JournalEntry(string Path, bool Backup);

    /// <summary>
    /// A managed path, and what it becomes: published content from the cache, merged bytes, or
    /// nothing when File is null (a path that the release dropped).
    /// </summary>
    private sealed class Change(string path, PackFile? file)
    {
        public string Path { get; } = path;
        public PackFile? File { get; } = file;
        public byte[]? Merged { get; set; }
    }

    /// <summary>
    /// The engine's own files sit in a folder named after the game folder, beside it, so no path
    /// that a release manages can reach them.
    /// </summary>
    private sealed class State(string gameRoot)
    {
        public string GameRoot { get; } = Path.GetFullPath(gameRoot).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        public string Root => GameRoot + ".allavan";
        public string Cache => Path.Combine(Root, "cache");
        public string Record => Path.Combine(Root, "installed-release.json");
        public string Transaction => Path.Combine(Root, "transaction");
        public string Journal => Path.Combine(Transaction, "journal.json");
        public string PreviousRecord => Path.Combine(Transaction, "previous-release.json");
        public string NewRecord => Path.Combine(Transaction, "release.json");
        public string Backup(int index) => Path.Combine(Transaction, "backup", index.ToString());
        public string Staged(int index) => Path.Combine(Transaction, "staged", index.ToString());
        public string Target(string path)
        {
            PackPaths.Validate(path, allowDirectories: true);
            return Path.Combine(GameRoot, path.TrimEnd('/'));
        }
    }

    public Task<bool> VerifyAsync(PackRelease release, string gameRoot, CancellationToken cancellationToken) =>
        IsCurrentAsync(release, gameRoot, cancellationToken);

    public async Task<bool> IsCurrentAsync(PackRelease release, string gameRoot, CancellationToken cancellationToken)
    {
        var state = new State(gameRoot);
        // An apply that did not finish is never current, even before RecoverAsync has undone it.
        if (File.Exists(state.Journal) || !File.Exists(state.Record)) return false;
        var installed = await File.ReadAllBytesAsync(state.Record, cancellationToken);
        return installed.AsSpan().SequenceEqual(ReleaseJson.SerializeInstallationIdentity(release)) &&
               await CheckFilesAsync(state, release, null, cancellationToken);
    }

    public async Task RecoverAsync(string gameRoot, CancellationToken cancellationToken)
    {
        var state = new State(gameRoot);
        if (!Directory.Exists(state.Transaction)) return;
        // Without a journal the apply stopped while preparing, before the game folder changed.
        if (File.Exists(state.Journal))
        {
            await RequireGameClosedAsync(cancellationToken);
            var journal = JsonSerializer.Deserialize<List<JournalEntry>>(await File.ReadAllBytesAsync(state.Journal, cancellationToken), ReleaseJson.Options)
                ?? throw new InvalidDataException("The update journal is empty.");
            // Backups are copied back rather than moved, so a recovery that is itself stopped can
            // run again from the start.
            for (var index = 0; index < journal.Count; index++)
            {
                var target = state.Target(journal[index].Path);
                if (!journal[index].Backup) { if (File.Exists(target)) File.Delete(target); }
                else if (File.Exists(state.Backup(index)))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                    File.Copy(state.Backup(index), target, true);
                }
            }
            if (File.Exists(state.PreviousRecord)) File.Copy(state.PreviousRecord, state.Record, true);
            else File.Delete(state.Record);
            File.Delete(state.Journal);
        }
        Directory.Delete(state.Transaction, true);
    }

    public async Task ApplyAsync(PackRelease release, Uri serviceBase, string gameRoot,
        IProgress<UpdateProgress>? progress = null, CancellationToken cancellationToken = default)
    {
        ReleaseJson.Validate(release);
        await RecoverAsync(gameRoot, cancellationToken);
        var state = new State(gameRoot);
        Directory.CreateDirectory(state.Cache);
        PackRelease? previous = null;
        if (File.Exists(state.Record))
        {
            previous = JsonSerializer.Deserialize<PackRelease>(await File.ReadAllBytesAsync(state.Record, cancellationToken), ReleaseJson.Options);
            ReleaseJson.Validate(previous!);
        }

        // Defaults are checked last: they only matter where the file is missing.
        var changes = new List<Change>();
        foreach (var (status, files) in new[] { ("Checking files", release.Files.Where(file => file.Policy != "default").ToList()),
                     ("Checking defaults", release.Files.Where(file => file.Policy == "default").ToList()) })
            for (var index = 0; index < files.Count; index++)
            {
                var file = files[index];
                progress?.Report(new UpdateProgress(status, file.Path, index, files.Count));
                if (file.Path.EndsWith('/')) continue;
                var local = await HashFileAsync(state.Target(file.Path), cancellationToken);
                if (local != file.Sha256 && (local is null || file.Policy != "default")) changes.Add(new Change(file.Path, file));
            }
        // A dropped default or merge file holds the player's own settings, so only a dropped
        // authoritative file is removed.
        var managed = release.Files.Select(file => file.Path).ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var dropped in previous?.Files ?? [])
            if (dropped.Policy == "authoritative" && !dropped.Path.EndsWith('/') && !managed.Contains(dropped.Path) && File.Exists(state.Target(dropped.Path)))
                changes.Add(new Change(dropped.Path, null));

        await DownloadMissingAsync(state, release, serviceBase, changes.Select(change => change.File).OfType<PackFile>(), progress, cancellationToken);

        // A changed merge file keeps the player's edits; one that ends up as the player has it
        // needs no change at all.
        foreach (var change in changes.Where(change => change.File?.Policy == "merge" && File.Exists(state.Target(change.Path))).ToList())
        {
            var baselineHash = previous?.Files.FirstOrDefault(file => file.Path.Equals(change.Path, StringComparison.OrdinalIgnoreCase))?.Sha256;
            var baseline = baselineHash is not null && File.Exists(Path.Combine(state.Cache, baselineHash))
                ? await File.ReadAllBytesAsync(Path.Combine(state.Cache, baselineHash), cancellationToken) : null;
            var local = await File.ReadAllBytesAsync(state.Target(change.Path), cancellationToken);
            change.Merged = ConfigMerger.Merge(change.Path, baseline!, local,
                await File.ReadAllBytesAsync(Path.Combine(state.Cache, change.File!.Sha256), cancellationToken));
            if (change.Merged.AsSpan().SequenceEqual(local)) changes.Remove(change);
        }

        await RequireGameClosedAsync(cancellationToken);
        Directory.CreateDirectory(Path.Combine(state.Transaction, "backup"));
        Directory.CreateDirectory(Path.Combine(state.Transaction, "staged"));
        if (File.Exists(state.Record)) File.Copy(state.Record, state.PreviousRecord);
        var journal = new List<JournalEntry>();
        for (var index = 0; index < changes.Count; index++)
        {
            progress?.Report(new UpdateProgress("Preparing update", "Preparing file changes", index, changes.Count));
            if (changes[index] is { Merged: { } merged }) await File.WriteAllBytesAsync(state.Staged(index), merged, cancellationToken);
            else if (changes[index].File is { } file)
            {
                File.Copy(Path.Combine(state.Cache, file.Sha256), state.Staged(index));
                if (await HashFileAsync(state.Staged(index), cancellationToken) != file.Sha256)
                {
                    File.Delete(Path.Combine(state.Cache, file.Sha256));
                    throw new InvalidDataException("The download cache held a damaged file. Try again.");
                }
            }
        }
        for (var index = 0; index < changes.Count; index++)
        {
            progress?.Report(new UpdateProgress("Preparing update", "Preparing recovery backups", index, changes.Count));
            var target = state.Target(changes[index].Path);
            journal.Add(new JournalEntry(changes[index].Path, File.Exists(target)));
            if (File.Exists(target)) File.Copy(target, state.Backup(index));
        }
        progress?.Report(new UpdateProgress("Preparing update", "Saving verified release metadata", 0, 0));
        await File.WriteAllBytesAsync(state.NewRecord, ReleaseJson.SerializeInstallationIdentity(release), cancellationToken);
        // The journal is written last and moved into place whole: once it exists, recovery knows
        // every backup is complete.
        await File.WriteAllBytesAsync(state.Journal + ".tmp", JsonSerializer.SerializeToUtf8Bytes(journal, ReleaseJson.Options), cancellationToken);
        File.Move(state.Journal + ".tmp", state.Journal);

        for (var index = 0; index < changes.Count; index++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            progress?.Report(new UpdateProgress("Installing", changes[index].Path, index, changes.Count));
            var target = state.Target(changes[index].Path);
            if (changes[index].File is null) File.Delete(target);
            else
            {
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                File.Move(state.Staged(index), target, true);
            }
        }
        foreach (var folder in release.Files.Where(file => file.Path.EndsWith('/')))
            Directory.CreateDirectory(state.Target(folder.Path));
        if (!await CheckFilesAsync(state, release, progress, cancellationToken))
            throw new InvalidDataException("The installed pack did not match the signed release.");

        File.Move(state.NewRecord, state.Record, true);
        File.Delete(state.Journal);
        Directory.Delete(state.Transaction, true);
        // Only the published merge files stay cached: they are the next apply's baselines.
        var baselines = release.Files.Where(file => file.Policy == "merge").Select(file => file.Sha256).ToHashSet(StringComparer.Ordinal);
        foreach (var cached in Directory.EnumerateFiles(state.Cache))
            if (!baselines.Contains(Path.GetFileName(cached))) File.Delete(cached);
        progress?.Report(new UpdateProgress("Ready", release.ReleaseId, 0, 0));
    }

    private async Task RequireGameClosedAsync(CancellationToken cancellationToken)
    {
        if (IsGameRunningAsync is not null && await IsGameRunningAsync(cancellationToken))
            throw new IOException("Close AllaVan Minecraft before the pack is updated.");
    }

    /// <summary>
    /// Authoritative files must match by size and SHA-256; merge and default files only need to
    /// exist, since the player may have changed them.
    /// </summary>
    private static async Task<bool> CheckFilesAsync(State state, PackRelease release,
        IProgress<UpdateProgress>? progress, CancellationToken cancellationToken)
    {
        for (var index = 0; index < release.Files.Count; index++)
        {
            var file = release.Files[index];
            progress?.Report(new UpdateProgress("Verifying", file.Path, index, release.Files.Count));
            var target = state.Target(file.Path);
            if (!(file.Path.EndsWith('/') ? Directory.Exists(target)
                    : file.Policy != "authoritative" ? File.Exists(target)
                    : File.Exists(target) && new FileInfo(target).Length == file.Size &&
                      await HashFileAsync(target, cancellationToken) == file.Sha256))
                return false;
        }
        return true;
    }

    private async Task DownloadMissingAsync(State state, PackRelease release, Uri serviceBase,
        IEnumerable<PackFile> needed, IProgress<UpdateProgress>? progress, CancellationToken cancellationToken)
    {
        var missing = needed.Where(file => !File.Exists(Path.Combine(state.Cache, file.Sha256)))
            .DistinctBy(file => file.Sha256).ToList();
        // The bundle can only hold hosted small files; what it did not bring comes one by one.
        var imported = await NetworkRetry.RunAsync("Downloading pack files", serviceBase, "Pack support files", token =>
            HostedContentBundle.TryAcquireAsync(client, state.Cache, release, serviceBase,
                missing.Where(file => file.SourceSha256 is null).ToList(), progress, token), cancellationToken);
        missing.RemoveAll(file => imported.Contains(file.Sha256));

        long done = 0, total = missing.Sum(file => file.Size);
        var watch = Stopwatch.StartNew();
        var lastReport = -200L;
        foreach (var file in missing)
        {
            void Received(long bytes)
            {
                done += bytes;
                if (bytes > 0 && watch.ElapsedMilliseconds - lastReport < 200) return;
                lastReport = watch.ElapsedMilliseconds;
                progress?.Report(new UpdateProgress("Downloading", file.Path, Math.Clamp(done, 0, total), total));
            }

            var cached = Path.Combine(state.Cache, file.Sha256);
            var url = new Uri(serviceBase, file.Url);
            if (file.SourceSha256 is null)
            {
                await DownloadAsync(url, file.Path, file.Sha256, file.Size, true, cached, Received, cancellationToken);
                continue;
            }
            // A built file comes from its checked source archive, patched here; the result must
            // be the exact file that the release signed.
            var source = Path.Combine(state.Cache, file.SourceSha256);
            if (!File.Exists(source))
                await DownloadAsync(url, file.Path, file.SourceSha256, 4L * 1024 * 1024 * 1024, false, source, Received, cancellationToken);
            var output = cached + "." + Guid.NewGuid().ToString("N") + ".partial";
            try
            {
                ZipPatcher.Patch(source, output, file.ZipReplacements);
                if (new FileInfo(output).Length != file.Size || await HashFileAsync(output, cancellationToken) != file.Sha256)
                    throw new InvalidDataException("A patched pack file did not match the signed release.");
                File.Move(output, cached, true);
            }
            finally { File.Delete(output); }
        }
    }

    private async Task DownloadAsync(Uri url, string filePath, string sha256, long size, bool exactSize,
        string destination, Action<long> received, CancellationToken cancellationToken)
    {
        // Plain HTTP is accepted only when both the requested and final addresses are loopback.
        static bool Allowed(Uri requested, Uri final) => final.Scheme == Uri.UriSchemeHttps ||
            final.Scheme == Uri.UriSchemeHttp && final.IsLoopback && requested.IsLoopback;
        if (!Allowed(url, url)) throw new InvalidDataException("Pack downloads must use HTTPS.");
        await NetworkRetry.RunAsync("Downloading pack files", url, filePath, async token =>
        {
            var partial = destination + "." + Guid.NewGuid().ToString("N") + ".partial";
            long count = 0;
            try
            {
                using var stall = new StallGuard(token);
                using var response = await client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, stall.Token);
                response.EnsureSuccessStatusCode();
                stall.Progressed();
                if (!Allowed(url, response.RequestMessage?.RequestUri ?? url))
                    throw new InvalidDataException("Download redirects must remain HTTPS.");
                if (response.Content.Headers.ContentLength is { } length && (length > size || exactSize && length != size))
                    throw new InvalidDataException("A pack download does not match its signed size.");
                using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                await using (var input = await response.Content.ReadAsStreamAsync(stall.Token))
                await using (var output = new FileStream(partial, FileMode.CreateNew, FileAccess.Write, FileShare.None, 128 * 1024, FileOptions.Asynchronous))
                {
                    var buffer = new byte[128 * 1024];
                    int read;
                    while ((read = await input.ReadAsync(buffer, stall.Token)) > 0)
                    {
                        stall.Progressed();
                        count += read;
                        // Bounded by the signed size, so a wrong or endless answer stops early.
                        if (count > size) throw new InvalidDataException("A pack download was larger than its signed size.");
                        hash.AppendData(buffer, 0, read);
                        await output.WriteAsync(buffer.AsMemory(0, read), token);
                        received(read);
                    }
                }
                if (exactSize && count != size || Convert.ToHexStringLower(hash.GetHashAndReset()) != sha256)
                    throw new InvalidDataException("A pack download failed its checksum. Try again.");
                File.Move(partial, destination, true);
                count = 0;
            }
            finally
            {
                // A failed attempt gives back its bytes, so a retry does not count them twice.
                if (count != 0) received(-count);
                File.Delete(partial);
            }
        }, cancellationToken);
    }

    private static async Task<string?> HashFileAsync(string path, CancellationToken cancellationToken)
    {
        if (!File.Exists(path)) return null;
        await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 128 * 1024, FileOptions.Asynchronous | FileOptions.SequentialScan);
        return Convert.ToHexStringLower(await SHA256.HashDataAsync(stream, cancellationToken));
    }
}
