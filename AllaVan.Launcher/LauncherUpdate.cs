/*
 * Checks a web page for a newer launcher release, downloads and verifies its installer, and can
 * start it. CheckAsync reads the version, SHA-256 and size from meta tags on the service page.
 * DownloadAsync either reuses a matching file in the temp folder or streams a new one into a
 * ".partial" file, then checks its size, hash and embedded product name and version.
 * CheckAndOfferAsync runs these steps in order: check, compare with the running version, ask the
 * user, download, then launch the installer, which closes the application.
 */
using System;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.IO;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using AllaVan.Core;

namespace AllaVan.Launcher;

public static partial class LauncherUpdate
{
    /// <summary>
    /// Name must come before content and both must use double quotes, so a content value can never
    /// contain a quote character.
    /// </summary>
    [GeneratedRegex("<meta\\s+name=\"(?<name>[a-z0-9-]+)\"\\s+content=\"(?<content>[^\"]*)\"", RegexOptions.IgnoreCase)]
    private static partial Regex MetaPattern();

    [GeneratedRegex("\\A[0-9a-f]{64}\\z")]
    private static partial Regex ReleaseHash();

    /// <summary>
    /// 256 MiB, which is 268,435,456 bytes, is the largest installer size the page may list.
    /// </summary>
    const long MaximumInstallerSize = 256L * 1024 * 1024;

    public static async Task<LauncherUpdateInfo> CheckAsync(
        HttpClient client,
        Uri service,
        CancellationToken cancellationToken)
    {
        // The page body is limited to 1 MiB and decoded as UTF-8. Only the fetch runs inside the
        // retry, so bad metadata below is not retried.
        var html = await NetworkRetry.RunAsync(
            "Checking for launcher updates",
            service,
            null,
            async token =>
            {
                using var stall = new StallGuard(token, NetworkRetry.StallTimeout / 2);
                using var request = new HttpRequestMessage(HttpMethod.Get, service);
                // Asks caches between here and the service not to answer with a stale copy of the
                // version listing.
                request.Headers.CacheControl = new() { NoCache = true };
                using var response = await client.SendAsync(
                    request,
                    HttpCompletionOption.ResponseHeadersRead,
                    stall.Token);
                response.EnsureSuccessStatusCode();
                return Encoding.UTF8.GetString(await LauncherService.ReadBoundedContentAsync(
                    response.Content,
                    1024 * 1024,
                    stall.Token,
                    stall));
            },
            cancellationToken);
        var version = Meta(html, "allavan-launcher-version");
        var sha256 = Meta(html, "allavan-launcher-sha256")?.ToLowerInvariant();
        var size = Meta(html, "allavan-launcher-size");
        // All three values must be valid. For example, a size of "0", or "300000000" (above
        // 268,435,456), is rejected, and a missing size fails long.TryParse.
        if (version is null || !Version.TryParse(version, out _) ||
            sha256 is null || !ReleaseHash().IsMatch(sha256) ||
            !long.TryParse(size, out var parsedSize) || parsedSize <= 0 ||
            parsedSize > MaximumInstallerSize)
            throw new InvalidDataException("The download site doesn't list a launcher version yet. Ask the pack owner for the newest installer.");
        return new LauncherUpdateInfo(version, sha256, parsedSize);
    }

    public static async Task<string> DownloadAsync(
        HttpClient client,
        Uri service,
        LauncherUpdateInfo info,
        IProgress<string>? status,
        CancellationToken cancellationToken)
    {
        // The file name contains the version, so a complete earlier download of the same release
        // can be found and reused.
        var directory = Path.Combine(Path.GetTempPath(), "AllaVan-Launcher-Update");
        Directory.CreateDirectory(directory);
        var target = Path.Combine(directory, $"AllaVan-Setup-{info.Version}.exe");
        // The cheap length test runs first, so a file of the wrong size is never hashed.
        var cached = File.Exists(target) && new FileInfo(target).Length == info.Size &&
            await HashAsync(target, cancellationToken) == info.Sha256;
        if (cached)
        {
            // A reused file must still pass the product name and version check.
            Check(target, info);
            return target;
        }
        // Relative URI resolution keeps the last path segment of the service address only when it
        // ends in a slash; otherwise "download" replaces that segment.
        var url = new Uri(service, "download");
        await NetworkRetry.RunAsync(
            "Downloading the launcher update",
            url,
            null,
            async token =>
            {
                // The target name appears only after verification. The finally block removes a
                // leftover partial file after a failure or cancellation.
                var partial = target + ".partial";
                try
                {
                    using (var stall = new StallGuard(token, null))
                    {
                        using var response = await client.GetAsync(
                            url,
                            HttpCompletionOption.ResponseHeadersRead,
                            stall.Token);
                        response.EnsureSuccessStatusCode();
                        stall.Progressed();
                        await using (var input = await response.Content.ReadAsStreamAsync(stall.Token))
                        await using (var output = new FileStream(
                            partial,
                            FileMode.Create,
                            FileAccess.Write,
                            FileShare.None,
                            128 * 1024,
                            FileOptions.Asynchronous))
                        {
                            var buffer = new byte[128 * 1024];
                            long received = 0, lastReport = -1;
                            int read;
                            while ((read = await input.ReadAsync(buffer, stall.Token)) != 0)
                            {
                                stall.Progressed();
                                received += read;
                                // The check comes before the write, so disk use never goes past
                                // the listed size.
                                if (received > info.Size)
                                    throw new InvalidDataException("The launcher download is larger than the download site says.");
                                await output.WriteAsync(buffer.AsMemory(0, read), stall.Token);
                                // Integer percent, e.g. 50,000,000 of 100,000,000 bytes gives 50.
                                // A status is reported only when the value changes, so there are
                                // at most about 101 reports. CheckAsync ensures Size is positive.
                                var percent = received * 100 / info.Size;
                                if (percent != lastReport)
                                {
                                    lastReport = percent;
                                    status?.Report($"Downloading launcher {info.Version}… {percent}%");
                                }
                            }
                        }
                        // This runs after the output stream is disposed, so the length and hash
                        // come from the flushed file on disk.
                        if (new FileInfo(partial).Length != info.Size ||
                            await HashAsync(partial, token) != info.Sha256)
                        {
                            throw new InvalidDataException("The launcher download failed its checksum. Try again.");
                        }
                        // Overwrite replaces a stale or corrupt target of the same name.
                        File.Move(partial, target, true);
                    }
                }
                finally
                {
                    if (File.Exists(partial)) File.Delete(partial);
                }
            },
            cancellationToken);
        Check(target, info);
        return target;
    }

    public static void StartInstaller(string installer)
    {
        // Shell execution lets Windows show its permission prompt for an installer that needs
        // elevation.
        Process.Start(new ProcessStartInfo(installer)
        {
            UseShellExecute = true,
            WorkingDirectory = Path.GetDirectoryName(installer),
        });
        Application.Current.Shutdown(0);
    }

    public static async Task<string> CheckAndOfferAsync(
        Window owner,
        LauncherSettings settings,
        LauncherPaths paths,
        IProgress<string> status,
        CancellationToken cancellationToken)
    {
        using var client = LauncherService.CreateHttpClient(settings);
        var service = settings.ServiceUri();
        status.Report("Checking for launcher updates…");
        // ConfigureAwait(true) keeps the continuation on the UI thread, which MessageBox and
        // Application.Current need.
        var info = await CheckAsync(client, service, cancellationToken).ConfigureAwait(true);
        if (!info.IsNewerThanCurrent)
            return $"You have the latest launcher ({LauncherVersion.Current}).";
        LauncherLog.Write(paths, $"Launcher update available: {LauncherVersion.Current} -> {info.Version}.");
        var ask = MessageBox.Show(owner,
            $"AllaVan Launcher {info.Version} is available. You have {LauncherVersion.Current}.\n\n" +
            "Download and install it now? The launcher will close, and Windows will ask for permission to update it. Your pack, worlds and sign-in stay as they are.",
            "Launcher update",
            MessageBoxButton.YesNo,
            MessageBoxImage.Information);
        // Choosing No or closing the dialog leaves the update undownloaded and only reports it.
        if (ask != MessageBoxResult.Yes)
            return $"Launcher {info.Version} is available. You have {LauncherVersion.Current}.";
        var installer = await DownloadAsync(client, service, info, status, cancellationToken).ConfigureAwait(true);
        LauncherLog.Write(paths, $"Starting launcher installer {info.Version}.");
        status.Report("Starting the installer…");
        StartInstaller(installer);
        return "Starting the installer…";
    }

    /// <summary>
    /// The installer's version resource must name exactly "AllaVan Launcher" after trimming. Its
    /// product version must equal the listed one after LauncherVersion.Parse, and a missing version
    /// is parsed as an empty string.
    /// </summary>
    static void Check(string installer, LauncherUpdateInfo info)
    {
        var versionInfo = FileVersionInfo.GetVersionInfo(installer);
        if (versionInfo.ProductName?.Trim() != "AllaVan Launcher" ||
            LauncherVersion.Parse(versionInfo.ProductVersion?.Trim() ?? "") != LauncherVersion.Parse(info.Version))
            throw new InvalidDataException($"The downloaded installer isn't AllaVan Launcher {info.Version}.");
    }

    /// <summary>
    /// Returns lowercase hex so it compares directly with the lowercased hash taken from the page.
    /// </summary>
    static async Task<string> HashAsync(string path, CancellationToken cancellationToken)
    {
        await using var stream = new FileStream(
            path,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read,
            128 * 1024,
            FileOptions.SequentialScan | FileOptions.Asynchronous);
        var digest = await SHA256.HashDataAsync(stream, cancellationToken);
        return Convert.ToHexStringLower(digest);
    }

    /// <summary>
    /// The first tag whose name matches, ignoring case, wins. Returns null when there is none, and
    /// an empty string for empty content.
    /// </summary>
    static string? Meta(string html, string name)
    {
        for (var match = MetaPattern().Match(html); match.Success; match = match.NextMatch())
            if (match.Groups["name"].Value.Equals(name, StringComparison.OrdinalIgnoreCase))
                return match.Groups["content"].Value.Trim();
        return null;
    }
}
