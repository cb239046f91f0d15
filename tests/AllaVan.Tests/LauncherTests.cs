/*
 * Tests launcher pieces that need no full pack service. These include settings persistence and
 * validation; reading Prism's account file and signing out of Microsoft accounts only; the sign-in
 * handoff window; the pre-launch verification stage read from the log; connection diagnosis;
 * unpacking the Prism build; progress text and percentages; memory planning; and the startup
 * monitor's timeline. Each test runs in its own temporary root, which is deleted on dispose.
 * Several tests start real processes through sleep, true and /bin/sleep, so they rely on a
 * Unix-like system.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using AllaVan.Contracts;
using AllaVan.Core;
using AllaVan.Launcher;

namespace AllaVan.Tests;

public sealed class LauncherTests : IDisposable
{
    private readonly string root = Directory.CreateTempSubdirectory("allavan-launcher-").FullName;
    private readonly LauncherPaths paths;

    public LauncherTests() => paths = new LauncherPaths(root);

    public void Dispose() => Directory.Delete(root, true);

    /// <summary>
    /// Path of Prism's account file, which the sign-out and snapshot tests read and overwrite.
    /// </summary>
    private string Accounts => Path.Combine(paths.PrismRoot, "accounts.json");

    [Fact]
    public void SettingsSaveThenLoadAndValidateRefusesUnsafeValues()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var settings = new LauncherSettings
        {
            ServiceBaseUrl = "https://updates.example.invalid/pack", PublicKeyPem = key.ExportSubjectPublicKeyInfoPem(),
            ServerCertificateSha256 = TestPack.Hash("certificate").ToUpperInvariant(), AutomaticMemory = false, MemoryMiB = 6144,
        };
        settings.Save(paths);
        // Saving and loading keeps every value, except that the certificate digest comes back in
        // lowercase.
        Assert.Equal(settings with { ServerCertificateSha256 = TestPack.Hash("certificate") }, LauncherSettings.Load(paths));
        // The service URI gains a trailing slash so relative paths resolve beneath "/pack".
        Assert.Equal("https://updates.example.invalid/pack/", settings.ServiceUri().ToString());

        // Plain HTTP is refused for a remote host but accepted for the loopback address.
        Assert.Throws<InvalidDataException>(() => (settings with { ServiceBaseUrl = "http://updates.example.invalid/" }).Validate());
        (settings with { ServiceBaseUrl = "http://127.0.0.1:5080/" }).Validate();
        // A private-key PEM is not accepted where a public key is expected, and a 2048 MiB memory
        // limit is refused.
        Assert.Throws<InvalidDataException>(() => (settings with { PublicKeyPem = key.ExportECPrivateKeyPem() }).Validate());
        Assert.Throws<InvalidDataException>(() => (settings with { MemoryMiB = 2048 }).Validate());
    }

    [Fact]
    public async Task SignOutRemovesOnlyMicrosoftAccounts()
    {
        Directory.CreateDirectory(paths.PrismRoot);
        // One licensed Microsoft account, one active offline account, and an unknown top-level
        // property that must survive the rewrite.
        File.WriteAllText(Accounts, """
            {"formatVersion": 3, "extra": {"kept": true}, "accounts": [
              {"type": "MSA", "profile": {"id": "f00d"}, "entitlement": {"ownsMinecraft": true}},
              {"type": "Offline", "profile": {"id": "0ff1"}, "active": true}]}
            """);
        Assert.True(PrismAccountSnapshot.Read(paths).HasLicensedMicrosoftAccount);
        // Sign-out reports one removed account. The offline account and the unknown property stay
        // in the file, and no licensed account remains.
        Assert.Equal(1, await new PrismAccountSignOut(paths, new Probe()).SignOutAsync());
        var left = System.Text.Json.Nodes.JsonNode.Parse(File.ReadAllText(Accounts))!;
        Assert.Equal("Offline", (string)left["accounts"]![0]!["type"]!);
        Assert.Single(left["accounts"]!.AsArray());
        Assert.True((bool)left["extra"]!["kept"]!);
        Assert.False(PrismAccountSnapshot.Read(paths).HasLicensedMicrosoftAccount);

        var bytes = File.ReadAllBytes(Accounts);
        // Running removal again on the rewritten bytes returns them unchanged with a count of
        // zero.
        var (same, removed) = PrismAccountSignOut.RemoveMicrosoftAccounts(bytes);
        Assert.Equal(bytes, same);
        Assert.Equal(0, removed);
        // Only format version 3 is understood, so other versions are refused rather than
        // rewritten.
        Assert.Throws<InvalidDataException>(() => PrismAccountSignOut.RemoveMicrosoftAccounts(Encoding.UTF8.GetBytes("""{"formatVersion": 2, "accounts": []}""")));
    }

    [Fact]
    public async Task SignOutRefusesAnAccountFileChangedMeanwhile()
    {
        LauncherServiceTests.SignIn(paths);
        // The second process check comes right before the file is replaced.
        var probe = new Probe(calls => { if (calls == 2) LauncherServiceTests.SignIn(paths, id: "beef"); });
        // The file rewritten with another profile id makes sign-out fail with a retry message, and
        // the new account is left in place.
        var error = await Assert.ThrowsAsync<IOException>(() => new PrismAccountSignOut(paths, probe).SignOutAsync());
        Assert.Equal("The saved account file changed. Try signing out again.", error.Message);
        Assert.True(PrismAccountSnapshot.Read(paths).HasLicensedMicrosoftAccount);
    }

    /// <summary>
    /// Always reports that neither the game nor Prism is running. It counts game checks and passes
    /// each count to the optional callback, so a test can act at a chosen check.
    /// </summary>
    private sealed class Probe(Action<int>? onGameCheck = null) : IManagedProcessProbe
    {
        private int calls;
        public Task<bool> IsGameRunningAsync(CancellationToken cancellationToken)
        {
            onGameCheck?.Invoke(++calls);
            return Task.FromResult(false);
        }
        public Task<bool> IsPrismRunningAsync(CancellationToken cancellationToken) => Task.FromResult(false);
    }

    [Theory]
    [InlineData("MSA", true, "f00d", true)]
    [InlineData("MSA", false, "f00d", false)]
    [InlineData("MSA", true, "", false)]
    [InlineData("Offline", true, "f00d", false)]
    public void SnapshotCountsOnlyLicensedMicrosoftProfiles(string type, bool owns, string id, bool licensed)
    {
        LauncherServiceTests.SignIn(paths, type, owns, id);
        // Only a Microsoft account that owns the game and has a non-empty profile id counts as
        // licensed.
        Assert.Equal(licensed, PrismAccountSnapshot.Read(paths).HasLicensedMicrosoftAccount);
        File.WriteAllText(Accounts, "{ not json");
        // An unreadable account file reads as not signed in rather than throwing.
        Assert.False(PrismAccountSnapshot.Read(paths).HasLicensedMicrosoftAccount);
    }

    [Fact]
    public async Task LoginHandoffClosesTheWindowOnceSignedInThenUpdates()
    {
        var handoff = new LoginHandoff(paths);
        var before = handoff.ReadAccount();
        // A long sleep stands in for the sign-in window, so it stays open until the handoff closes
        // it.
        using var window = PrismSignInWindow.Start(new ProcessStartInfo("sleep", "60"), paths);
        var rows = new List<string>();
        var updated = false;
        // The account file is written after a short delay, so the handoff has to wait for the
        // change from the snapshot taken before the window started.
        _ = Task.Delay(300).ContinueWith(_ => LauncherServiceTests.SignIn(paths));
        // Once the change is seen, the window is closed, the update callback runs, and exactly two
        // progress statuses are reported in order.
        await handoff.FinishAsync(window, before, _ => { updated = true; return Task.CompletedTask; }, new SyncProgress(row => rows.Add(row.Status)), default);
        Assert.True(updated);
        Assert.True(window.HasExited);
        Assert.Equal(["Microsoft sign-in", "Finishing Microsoft sign-in"], rows);

        using var closed = PrismSignInWindow.Start(new ProcessStartInfo("true"), paths);
        // A window that exits at once with no new account makes the handoff fail instead of
        // waiting.
        await Assert.ThrowsAsync<IOException>(() => handoff.FinishAsync(closed, handoff.ReadAccount(), _ => Task.CompletedTask, null, default));
    }

    [Fact]
    public async Task PrismRunningTheGameIsNotClosedAsAFinishedSignIn()
    {
        LauncherServiceTests.SignIn(paths);
        Process Run(string name)
        {
            // Copies of a harmless program stand in for Prism and for the game's Java under PrismRoot.
            var executable = Path.Combine(paths.PrismRoot, "bin", name);
            Directory.CreateDirectory(Path.GetDirectoryName(executable)!);
            File.Copy("/bin/sleep", executable);
            return Process.Start(executable, "60");
        }
        using var prism = Run("prismlauncher");
        using var game = Run("java");
        try
        {
            // With a licensed account present and a game process running under PrismRoot, closing
            // a completed sign-in must leave both processes running.
            await new LoginHandoff(paths).CloseCompletedExistingAsync(paths, null, default);
            Assert.False(prism.HasExited);
            Assert.False(game.HasExited);
        }
        finally
        {
            // The processes are killed in finally so a failed assertion does not leave them
            // running.
            prism.Kill();
            game.Kill();
        }
    }

    [Fact]
    public void VerificationStageComesFromThisLaunchsLogLines()
    {
        // This line is written before the start time and so must be ignored; with no later lines
        // the stage is Unknown.
        LauncherLog.Write(paths, "Pre-launch verification failed.");
        var started = DateTimeOffset.UtcNow;
        Assert.Equal(PreLaunchVerification.Unknown, LauncherStartupMonitor.ReadVerificationStage(paths, started));
        LauncherLog.Write(paths, "Pre-launch verification started.");
        Assert.Equal(PreLaunchVerification.Checking, LauncherStartupMonitor.ReadVerificationStage(paths, started));
        LauncherLog.Write(paths, "Pre-launch repair started.");
        LauncherLog.Write(paths, "Client RAM: 8192 MiB heap.");
        // The latest verification line sets the stage: repair follows the start, and the unrelated
        // memory line after it does not change it.
        Assert.Equal(PreLaunchVerification.Repairing, LauncherStartupMonitor.ReadVerificationStage(paths, started));
    }

    [Fact]
    public async Task DiagnosisNamesARefusedConnection()
    {
        // Binding port 0 gets a free port, and stopping the listener leaves it closed, so
        // connecting there is refused.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var address = new Uri($"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}/");
        listener.Stop();
        var failure = new NetworkFailureException("Checking for pack updates", address, "", 4, new HttpRequestException("refused"));
        // The network failure is found even when it is wrapped as the inner exception of another
        // exception.
        Assert.Same(failure, ConnectionDiagnostics.FindFailure(new IOException("outer", failure)));
        var report = await ConnectionDiagnostics.DiagnoseAsync(new LauncherSettings { ServiceBaseUrl = address.ToString() }, failure, default);
        Assert.Equal("Server not reachable", report.Status);
        Assert.Contains("connection refused", report.Detail);
        // The report names the refused connection and lists three findings.
        Assert.Equal(3, report.Findings.Count);

        // A failure at another host, such as Prism Launcher's download, is checked at that host.
        var elsewhere = new NetworkFailureException("Setting up Microsoft sign-in", new Uri($"http://127.0.0.2:{address.Port}/"), "", 4, new HttpRequestException("refused"));
        report = await ConnectionDiagnostics.DiagnoseAsync(new LauncherSettings { ServiceBaseUrl = address.ToString() }, elsewhere, default);
        Assert.Equal("Server not reachable", report.Status);
        Assert.StartsWith("127.0.0.2 did not accept", report.Detail);
    }

    /// <summary>
    /// Answers every request with the same body and counts the calls, so a test can show a download
    /// happened only once.
    /// </summary>
    private sealed class Serve(byte[] body) : HttpMessageHandler
    {
        public int Calls { get; private set; }
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            Calls++;
            return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(body) });
        }
    }

    [Fact]
    public async Task PrismBackendUnpacksTheBuildBesidePrismsData()
    {
        using var zip = new MemoryStream();
        // Every entry sits under a PrismLauncher folder and includes an accounts.json, so the test
        // can check both prefix stripping and that saved accounts are not overwritten.
        using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
            foreach (var name in new[] { "PrismLauncher/prismlauncher.exe", "PrismLauncher/accounts.json", "PrismLauncher/platforms/qwindows.dll" })
                using (var writer = new StreamWriter(archive.CreateEntry(name).Open())) writer.Write("from the build");
        var bytes = zip.ToArray();
        LauncherServiceTests.SignIn(paths);
        var accounts = File.ReadAllText(Accounts);
        var serve = new Serve(bytes);
        // The expected digest is computed from the exact zip bytes that the handler serves.
        var download = new PrismDownload(new Uri("https://prism.example.invalid/build.zip"), Convert.ToHexStringLower(SHA256.HashData(bytes)), 1024 * 1024);
        var backend = new PrismBackend(new HttpClient(serve), paths) { Download = download };
        var rows = new List<UpdateProgress>();

        var executable = await backend.EnsureAsync(new SyncProgress(rows.Add), default);
        Assert.Equal(Path.Combine(paths.PrismRoot, "prismlauncher.exe"), executable);
        Assert.True(File.Exists(Path.Combine(paths.PrismRoot, "platforms", "qwindows.dll")));
        // The executable and platform files land directly in PrismRoot, while the existing
        // accounts file keeps its signed-in contents.
        Assert.Equal(accounts, File.ReadAllText(Accounts));
        Assert.Contains(rows, row => row.Status == "Setting up Microsoft sign-in" && row.CompletedBytes == bytes.Length);
        // A second call returns the same path without downloading again, so the handler sees one
        // request in total.
        Assert.Equal(executable, await backend.EnsureAsync(null, default));
        Assert.Equal(1, serve.Calls);

        // A fresh root makes this backend download again, and the wrong expected digest must
        // refuse the build.
        var tampered = new PrismBackend(new HttpClient(new Serve(bytes)), new LauncherPaths(Path.Combine(root, "other"))) { Download = download with { Sha256 = TestPack.Hash("x") } };
        await Assert.ThrowsAsync<InvalidDataException>(() => tampered.EnsureAsync(null, default));
    }

    [Fact]
    public void DownloadTextShowsSizeSpeedAndTimeLeft()
    {
        var display = new DownloadProgressDisplay();
        // A status that is not a download produces no text.
        Assert.Null(display.Update(new UpdateProgress("Installing", "mods/a.jar", 1, 2), TimeSpan.Zero));
        Assert.Equal("0 KB of 10.0 MB · measuring speed", display.Update(new UpdateProgress("Downloading", "a", 0, 10 << 20), TimeSpan.FromSeconds(1)));
        // Going from 0 bytes at 1 s to 2 MB at 3 s gives 1.0 MB/s, and the 8 MB left at that rate
        // gives 8 s.
        Assert.Equal("2.0 MB of 10.0 MB · 1.0 MB/s · 8 s left", display.Update(new UpdateProgress("Downloading", "a", 2 << 20, 10 << 20), TimeSpan.FromSeconds(3)));
        // A new transfer measures its own speed.
        Assert.EndsWith("measuring speed", display.Update(new UpdateProgress("Downloading", "Pack support files", 0, 1 << 20), TimeSpan.FromSeconds(4)));
    }

    [Fact]
    public void OverallProgressMovesThroughItsBandsAndNeverBack()
    {
        var display = new OverallProgressDisplay();
        display.Update(new UpdateProgress("Checking files", "a", 5, 10));
        // Halfway through file checks gives 10 percent, so checking appears to occupy the band
        // from 0 to 20.
        Assert.Equal((10, "5 / 10 files checked"), (display.Percentage, display.FileCount));
        display.Update(new UpdateProgress("Downloading", "Pack support files", 1, 1));
        display.Update(new UpdateProgress("Downloading", "mods/a.jar", 1, 2));
        // Each phase maps into a higher band: the download reaches 45 and preparing backups
        // reaches 77.
        Assert.Equal(45, display.Percentage);
        display.Update(new UpdateProgress("Preparing update", "Preparing recovery backups", 1, 2));
        Assert.Equal(77, display.Percentage);
        display.Update(new UpdateProgress("Checking files", "a", 0, 10));
        // Returning to an earlier phase does not lower the percentage; it stays at 77.
        Assert.Equal(77, display.Percentage);
        display.Update(new UpdateProgress("Ready", "allavan-1"));
        // Ready stops at 99, and only Complete reaches 100.
        Assert.Equal(99, display.Percentage);
        display.Complete();
        Assert.Equal(100, display.Percentage);
    }

    [Fact]
    public void ClientMemoryLeavesRoomForWindows()
    {
        var automatic = new LauncherSettings();
        // Expected plans: 16384 MiB installed with 15000 usable gives an 8192 MiB heap and limit;
        // 32768 installed with 19200 usable gives a 10240 MiB heap with a 16128 MiB limit. Neither
        // case is blocked.
        Assert.Equal((8192, 8192, null), Plan(automatic, 16384, 15000));
        Assert.Equal((10240, 16128, null), Plan(automatic, 32768, 19200));
        // A manual 12288 MiB limit on a 16384 MiB machine is lowered to 8192 and comes with a
        // warning.
        var manual = ClientMemory.Resolve(automatic with { AutomaticMemory = false, MemoryMiB = 12288 }, new MachineMemory(16384, 16000));
        Assert.Equal(8192, manual.MaximumMiB);
        Assert.StartsWith("Your saved limit was capped to 8 GB", manual.Warning);
        // 6000 MiB usable on an 8192 MiB machine cannot launch, zero readings give the unavailable
        // label, and requiring capacity in the last case throws.
        Assert.False(ClientMemory.Resolve(automatic, new MachineMemory(8192, 6000)).CanLaunch);
        Assert.Equal("RAM unavailable", ClientMemory.Resolve(automatic, new MachineMemory(0, 0)).Label);
        Assert.Throws<IOException>(() => ClientMemory.Resolve(automatic, new MachineMemory(8192, 9000)).RequireLaunchCapacity());
    }

    /// <summary>
    /// Flattens a plan into heap, capacity limit and blocking reason so each case fits one
    /// assertion.
    /// </summary>
    private static (int, int, string?) Plan(LauncherSettings settings, long installed, long usable)
    {
        var plan = ClientMemory.Resolve(settings, new MachineMemory(installed, usable));
        return (plan.MaximumMiB, plan.CapacityLimitMiB, plan.BlockingReason);
    }

    [Fact]
    public void StartupMonitorWaitsTenSecondsAfterPrismExits()
    {
        var monitor = new LauncherStartupMonitor();
        // During the Checking stage the status reports the release check.
        Assert.Equal("Checking release before launch", monitor.Observe(TimeSpan.FromSeconds(1), false, false, 0, PreLaunchVerification.Checking).Status);
        Assert.False(monitor.Observe(TimeSpan.FromSeconds(5), false, true, 0).Finished);
        // The third argument is first set at 5 s and does not finish the run. Ten seconds later,
        // at 15 s, the run ends as failed with "did not start".
        var ended = monitor.Observe(TimeSpan.FromSeconds(15), false, true, 0);
        Assert.Equal(("Minecraft did not start", true, true), (ended.Status, ended.Finished, ended.Failed));
        // The same monitor later reports loading when the second argument is set, and an
        // unexpected stop on exit code 1.
        Assert.Equal("Minecraft is loading", monitor.Observe(TimeSpan.FromSeconds(20), true, false, 0).Status);
        Assert.Equal("Minecraft stopped unexpectedly", monitor.Observe(TimeSpan.FromSeconds(30), false, true, 0, gameExitCode: 1).Status);
        // A new monitor given the Failed verification stage reports at once that the game could
        // not start.
        Assert.Equal("Minecraft could not start", new LauncherStartupMonitor().Observe(TimeSpan.Zero, false, false, 0, PreLaunchVerification.Failed).Status);
    }
}
