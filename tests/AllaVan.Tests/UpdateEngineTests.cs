/*
 * Exercises UpdateEngine end to end against a TestPack. Each test publishes files and release
 * metadata, fetches the signed latest release, applies it into the pack's game folder, and checks
 * the files along with IsCurrentAsync and VerifyAsync. Later releases get a higher sequence so the
 * tests can cover updates, file policies, failed downloads and recovery from a stopped apply.
 * Progress rows are gathered through SyncProgress so that their order can be asserted.
 */
using System.IO.Compression;
using System.Text;
using AllaVan.Contracts;
using AllaVan.Core;

namespace AllaVan.Tests;

public sealed class UpdateEngineTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each test, so each test gets its own service, port and
    /// temporary folders, and Dispose removes them.
    /// </summary>
    private readonly TestPack pack = new();
    /// <summary>
    /// Each call builds a new engine whose game check returns a fixed answer, so no test depends on
    /// real processes; gameRunning set to true makes ApplyAsync refuse to run.
    /// </summary>
    private UpdateEngine Engine(bool gameRunning = false) =>
        new(pack.Client) { IsGameRunningAsync = _ => Task.FromResult(gameRunning) };

    public void Dispose() => pack.Dispose();

    private async Task<PackRelease> ApplyLatestAsync(IProgress<UpdateProgress>? progress = null)
    {
        var release = await pack.LatestAsync();
        await Engine().ApplyAsync(release, pack.Service, pack.GameRoot, progress);
        return release;
    }

    [Fact]
    public async Task FirstInstallWritesEveryFileAndIsCurrent()
    {
        pack.Publish("mods/a.jar", "mod");
        pack.Publish("config/b.toml", "b = 1\n");
        var rows = new List<UpdateProgress>();
        var release = await ApplyLatestAsync(new SyncProgress(rows.Add));
        Assert.Equal("mod", File.ReadAllText(pack.Game("mods/a.jar")));
        Assert.Equal("b = 1\n", File.ReadAllText(pack.Game("config/b.toml")));
        Assert.True(await Engine().IsCurrentAsync(release, pack.GameRoot, default));
        Assert.True(await Engine().VerifyAsync(release, pack.GameRoot, default));
        // Distinct keeps values in the order they first appear, so this asserts the order in which
        // the phases began, not only that each one occurred.
        Assert.Equal(["Checking files", "Downloading", "Preparing update", "Installing", "Verifying", "Ready"],
            rows.Select(row => row.Status).Distinct());
        // The order of OverallProgressDisplay's bands.
        Assert.Equal(["Preparing file changes", "Preparing recovery backups", "Saving verified release metadata"],
            rows.Where(row => row.Status == "Preparing update").Select(row => row.Detail).Distinct());
    }

    /// <summary>Fails the first request as a reset connection does, then passes requests on.</summary>
    private sealed class ResetFirstRequest() : DelegatingHandler(new HttpClientHandler())
    {
        /// <summary>
        /// Counts the calls to this handler; only the first call throws, and later calls reach the
        /// real HttpClientHandler.
        /// </summary>
        private int requests;
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) =>
            ++requests == 1 ? throw new HttpRequestException("connection reset") : base.SendAsync(request, cancellationToken);
    }

    [Fact]
    public async Task HostedSmallFilesComeInTheBundleAfterAResetConnection()
    {
        // With forty small hosted files the release carries a SmallFileBundle, and the rows show
        // only that bundle being downloaded. ResetFirstRequest fails the first request, so the
        // apply finishes only if that request is retried.
        for (var index = 0; index < 40; index++) pack.Publish($"config/s{index}.txt", "small " + index);
        var rows = new List<UpdateProgress>();
        var release = await pack.LatestAsync();
        using var client = new HttpClient(new ResetFirstRequest());
        await new UpdateEngine(client).ApplyAsync(release, pack.Service, pack.GameRoot, new SyncProgress(rows.Add));
        Assert.NotNull(release.SmallFileBundle);
        Assert.Contains(rows, row => row.Detail == "Pack support files");
        Assert.DoesNotContain(rows, row => row.Status == "Downloading" && row.Detail != "Pack support files");
        Assert.Equal("small 39", File.ReadAllText(pack.Game("config/s39.txt")));
    }

    [Fact]
    public async Task ChangedAuthoritativeFileFailsVerifyAndIsRestored()
    {
        pack.Publish("mods/a.jar", "mod");
        var release = await ApplyLatestAsync();
        // Overwriting a hosted file after the install makes VerifyAsync return false, and applying
        // the same release again puts the published content back.
        File.WriteAllText(pack.Game("mods/a.jar"), "tampered");
        Assert.False(await Engine().VerifyAsync(release, pack.GameRoot, default));
        await Engine().ApplyAsync(release, pack.Service, pack.GameRoot);
        Assert.Equal("mod", File.ReadAllText(pack.Game("mods/a.jar")));
    }

    [Fact]
    public async Task PoliciesKeepThePlayersFilesAndDropRemovedOnes()
    {
        // Release 1 merges config/a.json, puts options.txt and servers.txt under the default
        // policy, and gives mods/old.jar no entry.
        pack.Describe(1, new Dictionary<string, object>
        {
            ["config/a.json"] = new { policy = "merge" }, ["options.txt"] = new { policy = "default" }, ["servers.txt"] = new { policy = "default" },
        });
        pack.Publish("config/a.json", """{"volume": 1, "view": 8}""");
        pack.Publish("options.txt", "published");
        pack.Publish("servers.txt", "published");
        pack.Publish("mods/old.jar", "old");
        await ApplyLatestAsync();
        // The player changes the game copies between releases: volume 1 becomes 5 in the merged
        // file, and options.txt becomes mine.
        File.WriteAllText(pack.Game("config/a.json"), """{"volume": 5, "view": 8}""");
        File.WriteAllText(pack.Game("options.txt"), "mine");

        pack.Publish("config/a.json", """{"volume": 1, "view": 12}""");
        pack.Publish("options.txt", "published again");
        File.Delete(Path.Combine(pack.Folder, "files", "mods", "old.jar"));
        File.Delete(Path.Combine(pack.Folder, "files", "servers.txt"));
        // Release 2 changes view from 8 to 12, drops servers.txt from the policy list, and removes
        // it and old.jar from the files folder.
        pack.Describe(2, new Dictionary<string, object> { ["config/a.json"] = new { policy = "merge" }, ["options.txt"] = new { policy = "default" } });
        var release = await ApplyLatestAsync();

        // The merge keeps the player's volume 5 and takes the pack's view 12. options.txt keeps
        // mine, old.jar is deleted, and servers.txt stays as first installed even though the pack
        // dropped it.
        var merged = System.Text.Json.Nodes.JsonNode.Parse(File.ReadAllText(pack.Game("config/a.json")))!;
        Assert.Equal(5, (int)merged["volume"]!);
        Assert.Equal(12, (int)merged["view"]!);
        Assert.Equal("mine", File.ReadAllText(pack.Game("options.txt")));
        Assert.False(File.Exists(pack.Game("mods/old.jar")));
        Assert.Equal("published", File.ReadAllText(pack.Game("servers.txt")));
        Assert.True(await Engine().IsCurrentAsync(release, pack.GameRoot, default));
    }

    [Fact]
    public async Task BuildsAFileFromItsSourceArchive()
    {
        // The archive sits beside release.json rather than under files and holds one entry; the
        // release replaces that entry's text with patched.
        using (var archive = ZipFile.Open(Path.Combine(pack.Folder, "source.jar"), ZipArchiveMode.Create))
        using (var writer = new StreamWriter(archive.CreateEntry("assets/lang.txt").Open()))
            writer.Write("original");
        var content = Convert.ToBase64String(Encoding.UTF8.GetBytes("patched"));
        pack.Describe(1, new Dictionary<string, object>
        {
            ["mods/built.jar"] = new { source = "source.jar", zipReplacements = new[] { new { path = "assets/lang.txt", contentBase64 = content } } },
        });
        var release = await ApplyLatestAsync();
        using var built = ZipFile.OpenRead(pack.Game("mods/built.jar"));
        Assert.Equal("patched", new StreamReader(built.GetEntry("assets/lang.txt")!.Open()).ReadToEnd());
        Assert.True(await Engine().IsCurrentAsync(release, pack.GameRoot, default));
    }

    [Fact]
    public async Task DownloadWithAnotherHashFailsAndLeavesTheGameAlone()
    {
        pack.Publish("mods/a.jar", "mod");
        var release = await ApplyLatestAsync();
        pack.Publish("mods/a.jar", "new mod");
        pack.Describe(2);
        var next = await pack.LatestAsync();
        // Keeps the signed metadata but swaps the only file's Sha256 for the hash of other text,
        // so the downloaded new mod cannot match it.
        var wrong = next with { Files = [next.Files[0] with { Sha256 = TestPack.Hash("something else") }] };
        await Assert.ThrowsAsync<InvalidDataException>(() => Engine().ApplyAsync(wrong, pack.Service, pack.GameRoot));
        // The mismatch surfaces as InvalidDataException, and the game still holds mod with release
        // 1 current.
        Assert.Equal("mod", File.ReadAllText(pack.Game("mods/a.jar")));
        Assert.True(await Engine().IsCurrentAsync(release, pack.GameRoot, default));
    }

    [Fact]
    public async Task StoppedApplyIsUndoneByRecover()
    {
        pack.Publish("mods/a.jar", "mod");
        pack.Publish("mods/b.jar", "b");
        await ApplyLatestAsync();
        pack.Publish("mods/a.jar", "new a");
        pack.Publish("mods/b.jar", "new b");
        pack.Describe(2);
        var next = await pack.LatestAsync();
        using var stop = new CancellationTokenSource();
        // Stopped after the first file is installed, as if the process had died there.
        var installing = 0;
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => Engine().ApplyAsync(next, pack.Service, pack.GameRoot,
            new SyncProgress(row => { if (row.Status == "Installing" && ++installing == 2) stop.Cancel(); }), stop.Token));
        Assert.Equal("new a", File.ReadAllText(pack.Game("mods/a.jar")));
        Assert.False(await Engine().IsCurrentAsync(next, pack.GameRoot, default));

        // RecoverAsync takes no release, yet it returns both files to release 1's content, and a
        // full apply of release 2 still succeeds afterwards.
        await Engine().RecoverAsync(pack.GameRoot, default);
        Assert.Equal("mod", File.ReadAllText(pack.Game("mods/a.jar")));
        Assert.Equal("b", File.ReadAllText(pack.Game("mods/b.jar")));
        Assert.False(await Engine().IsCurrentAsync(next, pack.GameRoot, default));
        await Engine().ApplyAsync(next, pack.Service, pack.GameRoot);
        Assert.True(await Engine().IsCurrentAsync(next, pack.GameRoot, default));
    }

    [Fact]
    public async Task RunningGameBlocksTheApply()
    {
        pack.Publish("mods/a.jar", "mod");
        var release = await pack.LatestAsync();
        // When the game is reported running, ApplyAsync throws an IOException that asks the player
        // to close the game, and it writes no file.
        var error = await Assert.ThrowsAsync<IOException>(() => Engine(gameRunning: true).ApplyAsync(release, pack.Service, pack.GameRoot));
        Assert.Contains("Close AllaVan Minecraft", error.Message);
        Assert.False(File.Exists(pack.Game("mods/a.jar")));
    }
}

/// <summary>Reports on the caller's thread, so a test sees every row in order.</summary>
public sealed class SyncProgress(Action<UpdateProgress> report) : IProgress<UpdateProgress>
{
    /// <summary>
    /// Calls the action directly. Progress&lt;T&gt; instead posts each report to a captured context
    /// or to the thread pool, so rows could arrive late or out of order.
    /// </summary>
    public void Report(UpdateProgress value) => report(value);
}
