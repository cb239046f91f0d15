/*
 * Fetches, verifies and installs the signed pack release, then readies the Prism instance for
 * sign-in or play. The operations that change the installation first take an exclusive kernel lock
 * on a file under the launcher root and require the game and sign-in processes to be closed. They
 * then fetch the signed latest release, recover or apply it through the update engine, and
 * configure Prism. Each preparation loop fetches the release again after its work and retries up
 * to three times if it changed, so a success always matches a release that was still current at
 * the end. HTTP clients built here can pin the service's leaf certificate by SHA-256.
 */
using System;
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using AllaVan.Contracts;
using AllaVan.Core;

namespace AllaVan.Launcher;

public sealed class LauncherService {
    private readonly HttpClient client;
    private readonly LauncherPaths paths;
    private readonly LauncherSettings settings;
    private readonly IManagedProcessProbe processes;
    private readonly IPrismBackend backend;
    private readonly UpdateEngine engine;
    private readonly string launcherExecutable;
    /// <summary>
    /// Supplies installed-memory figures for RAM sizing. It defaults to MachineMemory.Read and is
    /// called again on each preparation rather than cached.
    /// </summary>
    private readonly Func<MachineMemory> readMemory;
    /// <summary>
    /// Backend executable from the last UpdatePreparedAsync run that ended on an unchanged release.
    /// It is null until then and is reused only by non-repair runs while the file still exists and
    /// is not a reparse point.
    /// </summary>
    private string? preparedBackend;

    public LauncherService(
        HttpClient client,
        LauncherPaths paths,
        LauncherSettings settings,
        IManagedProcessProbe? processes = null,
        IPrismBackend? backend = null,
        string? launcherExecutable = null,
        Func<MachineMemory>? readMemory = null) {
        this.client = client;
        this.paths = paths;
        this.settings = settings;
        this.processes = processes ?? new GameProcessGuard(paths);
        this.backend = backend ?? new PrismBackend(client, paths);
        // Construction fails here if no executable was passed and the process path is unavailable.
        this.launcherExecutable = launcherExecutable
            ?? Environment.ProcessPath
            ?? throw new IOException("The launcher executable could not be located.");
        this.readMemory = readMemory ?? MachineMemory.Read;
        // The engine's game-running checks use the same probe as this service, whether injected or
        // the default guard.
        engine = new UpdateEngine(client) {
            IsGameRunningAsync = this.processes.IsGameRunningAsync
        };
    }

    public static HttpClient CreateHttpClient(LauncherSettings? settings = null) {
        var handler = new HttpClientHandler {
            AllowAutoRedirect = true,
            MaxConnectionsPerServer = 8,
            AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate | DecompressionMethods.Brotli
        };
        // Pinning is installed only when the settings are configured and carry a pin. Otherwise
        // the handler's default certificate validation applies.
        if (settings?.Configured == true && !string.IsNullOrWhiteSpace(settings.ServerCertificateSha256)) {
            settings.Validate();
            // The service URI and pin are read once into locals, so later changes to settings do
            // not affect this client.
            var expectedUri = settings.ServiceUri();
            var expectedPin = settings.ServerCertificateSha256;
            // A request without a RequestUri is rejected outright.
            handler.ServerCertificateCustomValidationCallback = (request, certificate, _, errors) =>
                request.RequestUri is not null
                && ValidateServerCertificate(request.RequestUri, certificate, errors, expectedUri, expectedPin);
        }
        // The two-hour timeout is only an outer bound; FetchLatestOnceAsync applies its own
        // three-minute and stall limits through linked tokens. HTTP/2 is preferred, with a
        // fallback to lower versions.
        var httpClient = new HttpClient(handler) {
            Timeout = TimeSpan.FromHours(2),
            DefaultRequestVersion = System.Net.HttpVersion.Version20,
            DefaultVersionPolicy = HttpVersionPolicy.RequestVersionOrLower
        };
        httpClient.DefaultRequestHeaders.UserAgent.ParseAdd($"AllaVan-Launcher/{LauncherVersion.Current}");
        return httpClient;
    }

    public static bool ValidateServerCertificate(
        Uri requestUri,
        X509Certificate2? certificate,
        System.Net.Security.SslPolicyErrors errors,
        Uri serviceUri,
        string? expectedLeafSha256,
        DateTimeOffset? currentTime = null) {
        // Hosts other than the service, or a missing pin, fall back to ordinary validation, which
        // accepts only a certificate with no policy errors.
        if (!string.Equals(requestUri.IdnHost, serviceUri.IdnHost, StringComparison.OrdinalIgnoreCase)
            || string.IsNullOrWhiteSpace(expectedLeafSha256)) {
            return errors == System.Net.Security.SslPolicyErrors.None;
        }
        // For the pinned host, chain errors alone are tolerated, so a self-signed pinned leaf can
        // pass. For example, RemoteCertificateChainErrors masks to zero and continues, while
        // RemoteCertificateNameMismatch returns false.
        if (requestUri.Scheme != Uri.UriSchemeHttps
            || certificate is null
            || (errors & ~System.Net.Security.SslPolicyErrors.RemoteCertificateChainErrors) != 0) {
            return false;
        }
        // When currentTime is given it replaces the clock for the validity-window check.
        var now = (currentTime ?? DateTimeOffset.UtcNow).UtcDateTime;
        if (now < certificate.NotBefore.ToUniversalTime() || now > certificate.NotAfter.ToUniversalTime()) {
            return false;
        }
        // The pin is lower-cased only for the format check; Convert.FromHexString accepts either
        // case, so an upper-case pin still matches.
        if (!ReleaseJson.IsHash(expectedLeafSha256.ToLowerInvariant())) {
            return false;
        }
        var actual = SHA256.HashData(certificate.RawData);
        var expected = Convert.FromHexString(expectedLeafSha256);
        // The SHA-256 of the certificate's raw DER bytes is compared in constant time;
        // FixedTimeEquals also returns false on a length mismatch.
        return CryptographicOperations.FixedTimeEquals(actual, expected);
    }

    public Task<PackRelease> FetchLatestAsync(CancellationToken cancellationToken = default) {
        settings.Validate();
        // Retry, backoff and stall handling live in NetworkRetry; each attempt is one
        // FetchLatestOnceAsync call.
        return NetworkRetry.RunAsync(
            "Checking for pack updates",
            settings.ServiceUri(),
            null,
            FetchLatestOnceAsync,
            cancellationToken);
    }

    private async Task<PackRelease> FetchLatestOnceAsync(CancellationToken cancellationToken) {
        // The stall watchdog uses half of NetworkRetry.StallTimeout, and the linked source adds a
        // hard three-minute cap on the whole attempt.
        using var stall = new StallGuard(cancellationToken, NetworkRetry.StallTimeout / 2);
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(stall.Token);
        timeout.CancelAfter(TimeSpan.FromMinutes(3));
        using var request = new HttpRequestMessage(HttpMethod.Get, new Uri(settings.ServiceUri(), "api/latest"));
        // Asking intermediaries neither to cache nor to reuse stored copies keeps a stale release
        // from being served.
        request.Headers.CacheControl = new System.Net.Http.Headers.CacheControlHeaderValue { NoCache = true, NoStore = true };
        using var response = await client.SendAsync(
            request,
            HttpCompletionOption.ResponseHeadersRead,
            timeout.Token);
        response.EnsureSuccessStatusCode();
        // Receiving the headers counts as progress and resets the watchdog before the body is
        // read.
        stall.Progressed();
        // After automatic redirects the request message carries the final URI. Only https, or
        // plain http to a loopback host, is accepted.
        var finalUri = response.RequestMessage?.RequestUri;
        if (finalUri is null
            || (finalUri.Scheme != "https"
                && !(finalUri.Scheme == "http" && finalUri.IsLoopback))) {
            throw new InvalidDataException("The update service redirected to an unsafe address.");
        }
        var bytes = await ReadBoundedContentAsync(response.Content, 24 * 1024 * 1024, timeout.Token, stall);
        var signed = JsonSerializer.Deserialize<SignedRelease>(bytes, ReleaseJson.Options)
            ?? throw new InvalidDataException("The update service returned an empty release.");
        // The signature is checked against the configured public key before any field is used, and
        // only then is the runtime validated.
        var release = ReleaseJson.Verify(signed, settings.PublicKeyPem);
        PrismInstance.ValidateRuntime(release);
        return release;
    }

    /// <summary>
    /// Read-only check that never repairs. It returns false when the installation needs repair.
    /// </summary>
    public async Task<bool> CheckOnlyAsync(CancellationToken cancellationToken = default) {
        paths.EnsureSafe();
        var operationLockPath = Path.Combine(paths.Root, "launcher-operation.lock");
        if (File.Exists(operationLockPath)
            && (File.GetAttributes(operationLockPath) & FileAttributes.ReparsePoint) != 0) {
            throw new IOException("The launcher operation lock is a link.");
        }
        // A missing lock file means no lock is taken. An existing one is opened with
        // FileShare.None, which fails while another launcher holds it.
        await using var operationLock = File.Exists(operationLockPath)
            ? new FileStream(
                operationLockPath,
                FileMode.Open,
                FileAccess.Read,
                FileShare.None)
            : null;
        LauncherLog.Write(paths, "Pre-launch verification started.");
        var release = await FetchLatestAsync(cancellationToken);
        var verified = await engine.VerifyAsync(release, paths.GameRoot, cancellationToken);
        LauncherLog.Write(paths, verified
            ? "Pre-launch verification passed."
            : "Pre-launch verification needs repair.");
        return verified;
    }

    public async Task<PackRelease> UpdateAsync(
        IProgress<UpdateProgress>? progress = null,
        CancellationToken cancellationToken = default) {
        var (release, _) = await UpdatePreparedAsync(progress, cancellationToken, false);
        return release;
    }

    public async Task<PackRelease> RepairAsync(
        IProgress<UpdateProgress>? progress = null,
        CancellationToken cancellationToken = default) {
        var (release, _) = await UpdatePreparedAsync(progress, cancellationToken, true);
        return release;
    }

    /// <summary>
    /// Gate run just before launching. It throws when the installed Minecraft or NeoForge runtime
    /// differs from the release, and repairs managed files when they are not current.
    /// </summary>
    public async Task<bool> PrepareGameAsync(CancellationToken cancellationToken = default) {
        paths.EnsureSafe();
        await using var operationLock = AcquireOperationLock();
        if (await processes.IsGameRunningAsync(cancellationToken)) {
            throw new IOException("AllaVan Minecraft is already running.");
        }
        RequireMicrosoftSignIn();
        PrismInstance.ValidateMemorySelection(paths, ClientMemory.Resolve(settings, readMemory()));
        LauncherLog.Write(paths, "Pre-launch verification started.");
        var release = await FetchLatestAsync(cancellationToken);
        // A prior forced close can leave the prepared legacy directory behind.
        // Recover it before the verification gate makes the launch impossible.
        await engine.RecoverAsync(paths.GameRoot, cancellationToken);
        // Each attempt fetches again after any repair. A changed release restarts the loop with
        // the new one, and three changes in a row end in an exception.
        for (var attempt = 0; attempt < 3; attempt++) {
            var packPath = Path.Combine(paths.InstanceRoot, "mmc-pack.json");
            // GetAttributes throws if the file is missing. A reparse point or a file over 32 KiB
            // is refused before it is read.
            if ((File.GetAttributes(packPath) & FileAttributes.ReparsePoint) != 0
                || new FileInfo(packPath).Length > 32 * 1024) {
                throw new InvalidDataException("The selected game runtime metadata is unsafe.");
            }
            var packText = await File.ReadAllTextAsync(packPath, cancellationToken);
            using var components = JsonDocument.Parse(packText);
            // GetProperty throws on a missing field, and ToDictionary throws on a duplicate uid.
            var installed = components.RootElement.GetProperty("components")
                .EnumerateArray()
                .ToDictionary(
                    item => item.GetProperty("uid").GetString()!,
                    item => item.GetProperty("version").GetString()!);
            // A missing component yields null and therefore counts as a mismatch, which blocks the
            // launch.
            if (installed.GetValueOrDefault("net.minecraft") != release.MinecraftVersion
                || installed.GetValueOrDefault("net.neoforged") != release.NeoForgeVersion) {
                throw new IOException("A game runtime update is available. Check updates before starting Minecraft.");
            }
            if (!await engine.IsCurrentAsync(release, paths.GameRoot, cancellationToken)) {
                LauncherLog.Write(paths, "Pre-launch repair started.");
                await engine.ApplyAsync(release, settings.ServiceUri(), paths.GameRoot, cancellationToken: cancellationToken);
            }
            var current = await FetchLatestAsync(cancellationToken);
            if (SameRelease(current, release)) {
                // The running and sign-in checks are repeated because network and repair work may
                // have taken long enough for the state to change.
                if (await processes.IsGameRunningAsync(cancellationToken)) {
                    throw new IOException("AllaVan Minecraft is already running.");
                }
                RequireMicrosoftSignIn();
                LauncherLog.Write(paths, "Pre-launch verification passed.");
                return true;
            }
            release = current;
        }
        throw new IOException("The pack changed repeatedly while preparing the game. Try again.");
    }

    public async Task<PackRelease> PrepareStartupAsync(
        IProgress<UpdateProgress>? progress = null,
        CancellationToken cancellationToken = default) {
        var (release, _) = await UpdatePreparedAsync(progress, cancellationToken, false);
        return release;
    }

    /// <summary>
    /// With verifyExisting set, the pack is reapplied even when reported current and the cached
    /// backend path is ignored. Repair uses this mode.
    /// </summary>
    private async Task<(PackRelease Release, string Executable)> UpdatePreparedAsync(
        IProgress<UpdateProgress>? progress,
        CancellationToken cancellationToken,
        bool verifyExisting) {
        paths.EnsureSafe();
        settings.Validate();
        await using var operationLock = AcquireOperationLock();
        var (activeGameProcess, prismRunning) = await ReadProcessStatusAsync(cancellationToken);
        if (activeGameProcess) {
            throw new IOException("Close AllaVan Minecraft before updating this installation.");
        }
        if (prismRunning) {
            throw new IOException("Close the AllaVan Microsoft sign-in window, then try again.");
        }
        var machine = readMemory();
        var memory = ClientMemory.Resolve(settings, machine);
        // Memory capacity is enforced before any network or disk work starts.
        memory.RequireLaunchCapacity();

        progress?.Report(new UpdateProgress("Checking for updates", "Verifying the owner's signed release", 0, 0));
        var release = await FetchLatestAsync(cancellationToken);
        // Recover right before the first pack comparison as well as inside apply.
        // Otherwise a dead owner's prepared legacy tree is reported as a current
        // release, and the game waits until something tries to repair it.
        await engine.RecoverAsync(paths.GameRoot, cancellationToken);
        for (var attempt = 0; attempt < 3; attempt++) {
            // A repair run always leaves current false, so ApplyAsync runs on every attempt.
            var current = !verifyExisting && await engine.IsCurrentAsync(release, paths.GameRoot, cancellationToken);
            if (!current) {
                progress?.Report(new UpdateProgress("Checking installed pack", release.ReleaseId, 0, 0));
                await engine.ApplyAsync(release, settings.ServiceUri(), paths.GameRoot, progress, cancellationToken);
            }
            var earlier = verifyExisting ? null : preparedBackend;
            // The cached backend is reused only when it still exists and is not a link; otherwise
            // the backend is ensured again, which may download it.
            var executable = earlier is not null
                && File.Exists(earlier)
                && (File.GetAttributes(earlier) & FileAttributes.ReparsePoint) == 0
                    ? earlier
                    : await backend.EnsureAsync(progress, cancellationToken);
            if (!Path.IsPathFullyQualified(executable)) {
                throw new InvalidDataException("The Prism backend path is invalid.");
            }
            // Processes are checked again after the possibly long backend step, just before the
            // Prism configuration is written.
            var (gameStarted, prismStarted) = await ReadProcessStatusAsync(cancellationToken);
            if (gameStarted || prismStarted) {
                throw new IOException("Close the AllaVan game and sign-in window before completing the update.");
            }
            // Configuration uses the memory snapshot taken earlier in this run, the same one
            // logged below.
            PrismInstance.Configure(paths, settings, release, launcherExecutable, machine);
            LauncherLog.Write(
                paths,
                $"Client RAM: {memory.MaximumMiB} MiB heap; {machine.InstalledMiB} MiB installed; "
                + (memory.Automatic ? "automatic." : "manual (capacity capped)."));
            // preparedBackend is stored only after this fetch shows the release unchanged, so a
            // superseded preparation never caches its path.
            var afterPrepare = await FetchLatestAsync(cancellationToken);
            if (SameRelease(afterPrepare, release)) {
                progress?.Report(new UpdateProgress("Ready to play", release.ReleaseId, 0, 0));
                preparedBackend = executable;
                LauncherLog.Write(
                    paths,
                    $"{(current ? "Current release " : "Verified release ")}{release.ReleaseId}; "
                    + $"{release.Files.Count} managed files.");
                return (release, executable);
            }
            release = afterPrepare;
        }
        throw new IOException("The pack changed repeatedly during installation. Check for updates again before playing.");
    }

    /// <summary>
    /// The operation lock is released when UpdatePreparedAsync returns. The checks that follow
    /// therefore run outside it and repeat the sign-in, release and process checks.
    /// </summary>
    public async Task<ProcessStartInfo> PreparePlayAsync(
        IProgress<UpdateProgress>? progress = null,
        CancellationToken cancellationToken = default) {
        RequireMicrosoftSignIn();
        var prepared = await UpdatePreparedAsync(progress, cancellationToken, false);
        if (!SameRelease(await FetchLatestAsync(cancellationToken), prepared.Release)) {
            throw new IOException("A newer update is available. Play remains locked until it is installed.");
        }
        // The successful update/network phase can be long enough for a stale
        // "start now" path from the UI to become invalid. Re-check the process
        // boundary and account immediately before composing the
        // Prism command rather than trusting an older snapshot.
        if (await processes.IsGameRunningAsync(cancellationToken)) {
            throw new IOException("AllaVan Minecraft is already running.");
        }
        RequireMicrosoftSignIn();
        return PrismInstance.StartInfo(
            prepared.Executable,
            paths,
            requireMicrosoftAccount: true);
    }

    private void RequireMicrosoftSignIn() {
        // The account snapshot is read from disk on every call, so a sign-out between steps is
        // noticed.
        if (!PrismAccountSnapshot.Read(paths).HasLicensedMicrosoftAccount) {
            throw new IOException(
                "Sign in with Microsoft before playing. Use Microsoft sign-in in AllaVan "
                + "to select an account with Minecraft Java Edition.");
        }
    }

    /// <summary>
    /// Opens sign-in without fetching a release. It only ensures the backend, writes the login
    /// configuration and returns start info that does not require an account.
    /// </summary>
    public async Task<ProcessStartInfo> PrepareSignInAsync(
        IProgress<UpdateProgress>? progress = null,
        CancellationToken cancellationToken = default) {
        paths.EnsureSafe();
        await using var operationLock = AcquireOperationLock();
        if (await processes.IsGameRunningAsync(cancellationToken)) {
            throw new IOException("Close AllaVan Minecraft before opening sign-in.");
        }
        if (await processes.IsPrismRunningAsync(cancellationToken)) {
            throw new IOException("The AllaVan sign-in window is already open.");
        }
        var executable = await backend.EnsureAsync(progress, cancellationToken);
        PrismInstance.ConfigureLogin(paths);
        return PrismInstance.StartInfo(executable, paths, requireMicrosoftAccount: false);
    }

    private async Task<(bool Game, bool Prism)> ReadProcessStatusAsync(
        CancellationToken cancellationToken) {
        // GameProcessGuard reports both states in one read; any other probe is asked twice in
        // turn.
        if (processes is GameProcessGuard guard) {
            return await guard.ReadStatusAsync(cancellationToken);
        }
        var game = await processes.IsGameRunningAsync(cancellationToken);
        var prism = await processes.IsPrismRunningAsync(cancellationToken);
        return (game, prism);
    }

    /// <summary>
    /// The returned stream is the lock. The caller must dispose it to release the lock, and a
    /// second open fails with an IOException while it is held.
    /// </summary>
    private FileStream AcquireOperationLock() {
        Directory.CreateDirectory(paths.Root);
        var lockPath = Path.Combine(paths.Root, "launcher-operation.lock");
        if (File.Exists(lockPath)
            && (File.GetAttributes(lockPath) & FileAttributes.ReparsePoint) != 0) {
            throw new IOException("The launcher operation lock is a link.");
        }
        // Exclusivity is the kernel lock, not the marker file's presence or
        // contents. A dead holder releases this automatically and the next
        // launcher proceeds through normal staged recovery.
        return new FileStream(
            lockPath,
            FileMode.OpenOrCreate,
            FileAccess.ReadWrite,
            FileShare.None);
    }

    /// <summary>
    /// Releases match only when their ReleaseJson serializations are byte-identical, so any
    /// differing field counts as a change.
    /// </summary>
    public static bool SameRelease(PackRelease left, PackRelease right) =>
        ReleaseJson.Serialize(left).AsSpan().SequenceEqual(ReleaseJson.Serialize(right));

    public static async Task<byte[]> ReadBoundedContentAsync(
        HttpContent content,
        int maximum,
        CancellationToken cancellationToken,
        StallGuard? stall = null) {
        // A declared length over the limit fails fast. A missing length compares false, so the
        // streaming check below still bounds the body.
        if (content.Headers.ContentLength > maximum) {
            throw new InvalidDataException("The server response exceeded its size limit.");
        }
        await using var source = await content.ReadAsStreamAsync(cancellationToken);
        using var target = new MemoryStream();
        var buffer = new byte[64 * 1024];
        while (true) {
            var read = await source.ReadAsync(buffer, cancellationToken);
            if (read == 0) {
                break;
            }
            // Each chunk that actually arrives resets the stall watchdog, so
            // silently dead connections are cancelled while moving ones go on.
            stall?.Progressed();
            // The total is checked before each chunk is written. With a 24 MiB limit, a chunk that
            // would push the total one byte past it throws with nothing of that chunk kept.
            if (target.Length + read > maximum) {
                throw new InvalidDataException("The server response exceeded its size limit.");
            }
            target.Write(buffer, 0, read);
        }
        return target.ToArray();
    }
}
