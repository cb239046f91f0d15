/*
 * Installs Prism Launcher on first use and whenever the pinned build changes. Inside NetworkRetry,
 * EnsureAsync streams the download to a temporary zip, hashing it and enforcing a size cap as it
 * goes. It then unpacks the zip into a staging folder, lifting out a single wrapping folder if
 * there is one. Each entry except accounts.json and instances is moved into PrismRoot. The marker
 * file is written last, and the finally block deletes the temporary zip and staging folder on
 * success or failure.
 */
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using AllaVan.Contracts;
using AllaVan.Core;

namespace AllaVan.Launcher;

public interface IPrismBackend
{
    /// <summary>Makes Prism Launcher ready and gives the full path of its executable.</summary>
    Task<string> EnsureAsync(IProgress<UpdateProgress>? progress, CancellationToken cancellationToken);
}

/// <summary>
/// MaximumBytes is checked against both the declared Content-Length and the bytes actually
/// received, so a download with a missing or wrong header is still capped.
/// </summary>
public sealed record PrismDownload(Uri Url, string Sha256, long MaximumBytes);

/// <summary>
/// Installs a pinned portable build of Prism Launcher for Windows into PrismRoot the first time:
/// downloaded and checked against its pinned hash, unpacked into a staging folder, then moved
/// into place beside Prism's data, which is never touched.
/// </summary>
public sealed class PrismBackend(HttpClient client, LauncherPaths paths) : IPrismBackend
{
    private static readonly PrismDownload Pinned = new(
        new Uri("https://github.com/PrismLauncher/PrismLauncher/releases/download/11.1.1/PrismLauncher-Windows-MSVC-Portable-11.1.1.zip"),
        "ab35a770fb06d89d2ccc098079db5db329fb4e68f42b72babd8b095efde3d2d7",
        128L * 1024 * 1024);

    /// <summary>
    /// Tests can swap this with an init; the marker is compared with Download.Sha256, so a
    /// different value makes the next call reinstall.
    /// </summary>
    internal PrismDownload Download { get; init; } = Pinned;

    public async Task<string> EnsureAsync(IProgress<UpdateProgress>? progress, CancellationToken cancellationToken)
    {
        paths.EnsureSafe();
        var executable = Path.Combine(paths.PrismRoot, "prismlauncher.exe");
        // The marker names the build that was installed, so a new pin replaces an older build.
        var marker = Path.Combine(paths.PrismRoot, "allavan-prism-build.txt");
        // The marker is written only after every entry has been moved. An interrupted install
        // leaves no matching marker and is redone in full, and an older build's hash also fails
        // this check.
        if (File.Exists(executable) && File.Exists(marker) && File.ReadAllText(marker) == Download.Sha256)
            return executable;
        Directory.CreateDirectory(paths.Root);
        // The random suffix keeps the zip and staging names of concurrent or leftover runs under
        // Root from colliding.
        var suffix = Guid.NewGuid().ToString("N");
        var archive = Path.Combine(paths.Root, "prism-download-" + suffix + ".zip");
        var staging = Path.Combine(paths.Root, "prism-staging-" + suffix);
        try
        {
            // Every retry attempt runs this whole delegate again: FileMode.Create truncates any
            // partial zip, and a fresh hash is created.
            await NetworkRetry.RunAsync("Setting up Microsoft sign-in", Download.Url, "Prism Launcher", async token =>
            {
                using var stall = new StallGuard(token);
                using var response = await client.GetAsync(Download.Url, HttpCompletionOption.ResponseHeadersRead, stall.Token);
                response.EnsureSuccessStatusCode();
                stall.Progressed();
                // With no Content-Length, progress is shown against the cap, for example received
                // bytes out of 134,217,728.
                var total = response.Content.Headers.ContentLength ?? Download.MaximumBytes;
                if (total > Download.MaximumBytes)
                    throw new InvalidDataException("The Prism Launcher download is larger than expected.");
                using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                await using (var input = await response.Content.ReadAsStreamAsync(stall.Token))
                await using (var output = new FileStream(archive, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    var buffer = new byte[128 * 1024];
                    long received = 0;
                    int read;
                    while ((read = await input.ReadAsync(buffer, stall.Token)) > 0)
                    {
                        stall.Progressed();
                        received += read;
                        if (received > Download.MaximumBytes)
                            throw new InvalidDataException("The Prism Launcher download is larger than expected.");
                        hash.AppendData(buffer, 0, read);
                        await output.WriteAsync(buffer.AsMemory(0, read), token);
                        progress?.Report(new UpdateProgress("Setting up Microsoft sign-in", "Downloading Prism Launcher", received, total));
                    }
                }
                // Convert.ToHexStringLower gives lowercase hex and != is ordinal, so the pinned
                // hash must be written in lowercase to match.
                if (Convert.ToHexStringLower(hash.GetHashAndReset()) != Download.Sha256)
                    throw new InvalidDataException("The Prism Launcher download failed its checksum. Try again.");
            }, cancellationToken);

            progress?.Report(new UpdateProgress("Setting up Microsoft sign-in", "Unpacking Prism Launcher", 0, 0));
            // Extraction and the moves happen outside the retry, so any failure here propagates
            // once and the finally block still removes the zip and staging folder.
            ZipFile.ExtractToDirectory(archive, staging);
            // A build packed inside one folder is taken from that folder.
            var content = !File.Exists(Path.Combine(staging, "prismlauncher.exe")) &&
                          Directory.GetFiles(staging).Length == 0 && Directory.GetDirectories(staging) is [var only]
                ? only : staging;
            if (!File.Exists(Path.Combine(content, "prismlauncher.exe")))
                throw new InvalidDataException("The Prism Launcher download does not hold prismlauncher.exe.");
            Directory.CreateDirectory(paths.PrismRoot);
            // An existing folder with the same name is deleted and replaced whole, and files are
            // overwritten. Anything in PrismRoot that is not in the archive stays.
            foreach (var entry in Directory.EnumerateFileSystemEntries(content))
            {
                var name = Path.GetFileName(entry);
                // The player's accounts and the pack's instance are Prism's data, never the program's.
                if (name.Equals("accounts.json", StringComparison.OrdinalIgnoreCase) || name.Equals("instances", StringComparison.OrdinalIgnoreCase))
                    continue;
                var target = Path.Combine(paths.PrismRoot, name);
                if (Directory.Exists(entry))
                {
                    if (Directory.Exists(target)) Directory.Delete(target, true);
                    Directory.Move(entry, target);
                }
                else File.Move(entry, target, true);
            }
            // The marker holds the hash text exactly as pinned, which is the value the skip check
            // compares on the next call.
            File.WriteAllText(marker, Download.Sha256);
            return executable;
        }
        finally
        {
            // This runs on success as well. By then staging holds only the skipped entries or an
            // emptied tree.
            if (File.Exists(archive)) File.Delete(archive);
            if (Directory.Exists(staging)) Directory.Delete(staging, true);
        }
    }
}
