/*
 * Runs LauncherService end to end against a TestPack that signs and serves releases locally. Each
 * test gets its own pack, install paths, settings and HTTP client, and a pack with one mod file is
 * published before the test body runs. The Prism backend is replaced by a stub that only returns
 * an executable path, and machine memory is fixed, so the instance settings can be asserted
 * exactly. The tests cover install and instance files, integrity checks and repair, the sign-in
 * and runtime checks before launch, the start command for Prism, and the launcher's own update
 * download.
 */
using System.Security.Cryptography;
using System.Text.Json;
using AllaVan.Contracts;
using AllaVan.Launcher;

namespace AllaVan.Tests;

public sealed class LauncherServiceTests : IDisposable
{
    private readonly TestPack pack = new();
    private readonly LauncherPaths paths;
    private readonly LauncherSettings settings;
    private readonly HttpClient client;

    public LauncherServiceTests()
    {
        // Install paths sit under the pack's temporary root, so disposing the pack also removes
        // the installation.
        paths = new LauncherPaths(Path.Combine(pack.Root, "install"));
        // The service URL and the verification key both come from the test pack, so the signatures
        // it produces verify.
        settings = new LauncherSettings { ServiceBaseUrl = pack.Service.ToString(), PublicKeyPem = pack.Key.ExportSubjectPublicKeyInfoPem() };
        client = LauncherService.CreateHttpClient(settings);
        pack.Publish("mods/a.jar", "mod");
    }

    public void Dispose()
    {
        // The client is disposed before the pack whose service it talks to.
        client.Dispose();
        pack.Dispose();
    }

    private sealed class InstalledPrism(string executable) : IPrismBackend
    {
        public Task<string> EnsureAsync(IProgress<UpdateProgress>? progress, CancellationToken cancellationToken) => Task.FromResult(executable);
    }

    /// <summary>
    /// A new service is built for each call, so state carries over only through files on disk. The
    /// fixed 16384 MiB installed and 16000 MiB usable memory leads to the 8192 MiB heap asserted
    /// below.
    /// </summary>
    private LauncherService Service(LauncherSettings? other = null) => new(client, paths, other ?? settings,
        backend: new InstalledPrism(Path.Combine(paths.PrismRoot, "prismlauncher.exe")),
        launcherExecutable: Path.Combine(pack.Root, "AllaVan.Launcher.exe"),
        readMemory: () => new MachineMemory(16384, 16000));

    /// <summary>
    /// Writes a format-3 accounts file holding one active account. Type, ownership and profile id
    /// are parameters so other tests can build unlicensed or non-Microsoft accounts, or rewrite the
    /// file with another id.
    /// </summary>
    internal static void SignIn(LauncherPaths paths, string type = "MSA", bool owns = true, string id = "f00d")
    {
        Directory.CreateDirectory(paths.PrismRoot);
        File.WriteAllText(Path.Combine(paths.PrismRoot, "accounts.json"), JsonSerializer.Serialize(new
        {
            formatVersion = 3,
            accounts = new[] { new { type, active = true, profile = new { id, name = "Steve" }, entitlement = new { ownsMinecraft = owns, canPlayMinecraft = owns } } },
        }));
    }

    [Fact]
    public async Task UpdateInstallsThePackAndWritesThePrismInstance()
    {
        await Service().UpdateAsync();
        Assert.Equal("mod", File.ReadAllText(Path.Combine(paths.GameRoot, "mods", "a.jar")));
        using var components = JsonDocument.Parse(File.ReadAllText(Path.Combine(paths.InstanceRoot, "mmc-pack.json")));
        // The instance lists the game and the loader, pinned to the release's versions, in this
        // order.
        Assert.Equal(["net.minecraft@1.21.1", "net.neoforged@21.1.77"], components.RootElement.GetProperty("components").EnumerateArray()
            .Select(item => item.GetProperty("uid").GetString() + "@" + item.GetProperty("version").GetString()));
        var instance = File.ReadAllText(Path.Combine(paths.InstanceRoot, "instance.cfg"));
        Assert.Contains("MaxMemAlloc=8192", instance);
        // The instance is set up to run the launcher with --prepare-game before the game starts.
        Assert.Contains("--prepare-game --install-root", instance);

        using var other = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // A service trusting a different key must refuse the release with this exact user-facing
        // message.
        var error = await Assert.ThrowsAsync<InvalidDataException>(() =>
            Service(settings with { PublicKeyPem = other.ExportSubjectPublicKeyInfoPem() }).UpdateAsync());
        Assert.Equal("The update signature could not be verified.", error.Message);
    }

    [Fact]
    public async Task CheckFindsAChangeAndRepairPutsItBack()
    {
        await Service().UpdateAsync();
        // The check returns true for an intact install and false once a file's content differs;
        // repair restores the published bytes.
        Assert.True(await Service().CheckOnlyAsync());
        File.WriteAllText(Path.Combine(paths.GameRoot, "mods", "a.jar"), "changed");
        Assert.False(await Service().CheckOnlyAsync());
        await Service().RepairAsync();
        Assert.Equal("mod", File.ReadAllText(Path.Combine(paths.GameRoot, "mods", "a.jar")));
        Assert.True(await Service().CheckOnlyAsync());
    }

    [Fact]
    public async Task PrepareGameNeedsAnAccountRepairsAndChecksTheRuntime()
    {
        await Service().UpdateAsync();
        // Preparing the game without a signed-in licensed account fails with a sign-in message.
        var error = await Assert.ThrowsAsync<IOException>(() => Service().PrepareGameAsync());
        Assert.StartsWith("Sign in with Microsoft", error.Message);

        SignIn(paths);
        Assert.True(await Service().PrepareGameAsync());
        File.WriteAllText(Path.Combine(paths.GameRoot, "mods", "a.jar"), "changed");
        // A changed mod file does not fail preparation; it is repaired, and the log records that
        // verification passed.
        Assert.True(await Service().PrepareGameAsync());
        Assert.Equal("mod", File.ReadAllText(Path.Combine(paths.GameRoot, "mods", "a.jar")));
        Assert.Equal(PreLaunchVerification.Passed, LauncherStartupMonitor.ReadVerificationStage(paths, DateTimeOffset.UtcNow.AddMinutes(-1)));

        // A new release that changes the game version cannot be applied during preparation, so the
        // player is told a runtime update is available.
        pack.Describe(2, minecraft: "1.21.2");
        error = await Assert.ThrowsAsync<IOException>(() => Service().PrepareGameAsync());
        Assert.StartsWith("A game runtime update is available", error.Message);
    }

    [Fact]
    public async Task PreparePlayStartsPrismOnTheInstanceOnlyWhenSignedIn()
    {
        await Assert.ThrowsAsync<IOException>(() => Service().PreparePlayAsync());
        SignIn(paths);
        var start = await Service().PreparePlayAsync();
        Assert.Equal(Path.Combine(paths.PrismRoot, "prismlauncher.exe"), start.FileName);
        // Prism is started with its data folder and asked to launch the instance by name.
        Assert.Equal(["--dir", paths.PrismRoot, "--launch", "AllaVan"], start.ArgumentList);
    }

    [Fact]
    public async Task LauncherUpdateReadsThePageAndRefusesABadDownload()
    {
        // The installer bytes placed in the pack folder determine the digest the update check
        // reports.
        File.WriteAllText(Path.Combine(pack.Folder, "setup.exe"), "installer");
        var info = await LauncherUpdate.CheckAsync(client, pack.Service, default);
        Assert.Equal(new LauncherUpdateInfo("9.1.0", TestPack.Hash("installer"), 9), info);
        Assert.True(info.IsNewerThanCurrent);
        // A download whose expected digest does not match the served installer is refused with a
        // checksum error.
        var error = await Assert.ThrowsAsync<InvalidDataException>(() =>
            LauncherUpdate.DownloadAsync(client, pack.Service, info with { Version = "9.1.1", Sha256 = TestPack.Hash("other") }, null, default));
        Assert.Contains("checksum", error.Message);
    }
}
