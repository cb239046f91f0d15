/*
 * Tests the core helpers: the three-way config merger for JSON, TOML and properties files; the zip
 * patcher, which replaces entries or edits their bytes; and the network retry wrapper. The merge
 * tests pass baseline, local and published text and check which side wins for each key. The zip
 * test builds a real archive in a temporary folder and deletes it afterwards. The retry test feeds
 * scripted HTTP status codes through a fake handler and counts the calls.
 */
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using AllaVan.Contracts;
using AllaVan.Core;

namespace AllaVan.Tests;

public sealed class CoreTests
{
    private static byte[] Bytes(string text) => Encoding.UTF8.GetBytes(text);
    /// <summary>
    /// A null baseline is passed through as null so the merger's no-baseline path can be tested;
    /// all text is encoded as UTF-8.
    /// </summary>
    private static string Merge(string path, string? baseline, string local, string published) =>
        Encoding.UTF8.GetString(ConfigMerger.Merge(path, baseline is null ? null! : Bytes(baseline), Bytes(local), Bytes(published)));

    [Fact]
    public void JsonMergeKeepsLocalEditsAndTakesPublishedChanges()
    {
        // Three-way cases. "mine" changed only locally, so local 2 is kept. "theirs" changed only
        // in the published file, so 3 is taken. "both" changed on both sides, so the published 3
        // wins.
        var merged = System.Text.Json.Nodes.JsonNode.Parse(Merge("a.json",
            """{"mine": 1, "theirs": 1, "both": 1}""", """{"mine": 2, "theirs": 1, "both": 2}""", """{"mine": 1, "theirs": 3, "both": 3}"""))!;
        Assert.Equal((2, 3, 3), ((int)merged["mine"]!, (int)merged["theirs"]!, (int)merged["both"]!));
        // A local file that cannot be parsed is surfaced as a JSON exception rather than being
        // overwritten.
        Assert.ThrowsAny<System.Text.Json.JsonException>(() => Merge("a.json", "{}", "{", "{}"));
    }

    [Fact]
    public void TomlMergeKeepsLocalEditsAndTakesPublishedChanges()
    {
        var merged = Merge("a.toml", "mine = 1\ntheirs = 1\n[table]\nboth = 1\n", "mine = 2\ntheirs = 1\n[table]\nboth = 2\n", "mine = 1\ntheirs = 3\n[table]\nboth = 3\n");
        Assert.Contains("mine = 2", merged);
        Assert.Contains("theirs = 3", merged);
        Assert.Contains("both = 3", merged);
        // A syntax error or a duplicate key in the local TOML refuses the merge.
        Assert.Throws<InvalidDataException>(() => Merge("a.toml", "a = 1\n", "a = = 2\n", "a = 1\n"));
        Assert.Throws<InvalidDataException>(() => Merge("a.toml", "a = 1\n", "a = 1\na = 2\n", "a = 3\n"));
    }

    [Fact]
    public void PropertiesMergeKeepsLayoutLocalEditsAndPublishedChanges()
    {
        // The result follows the published layout: its comment line and its spacing around "=" are
        // kept. The locally changed "mine=2" replaces the published value, and the local-only key
        // "added" is appended at the end.
        Assert.Equal("# published\nmine=2\ntheirs = 3\nboth = 3\nadded=1\n",
            Merge("a.properties", "mine=1\ntheirs=1\nboth=1\n", "mine=2\ntheirs=1\nboth=2\nadded=1\n", "# published\nmine=1\ntheirs = 3\nboth = 3\n"));
        Assert.Throws<InvalidDataException>(() => Merge("a.properties", "a=1\n", "a=1\na=2\n", "a=3\n"));
        // Expected output: the line whose value comes from the local side is written without its
        // leading tabs, while the published line taken as is keeps its two-space indent.
        Assert.Equal("a=2\n  b = 3\n", Merge("a.properties", "\t\ta=1\n  b = 1\n", "\t\ta=2\n  b = 1\n", "\t\ta=1\n  b = 3\n"));
        // YAML is not a merged format, so the merge is refused.
        Assert.Throws<InvalidDataException>(() => Merge("a.yaml", "a: 1", "a: 2", "a: 3"));
    }

    [Fact]
    public void MergeWithoutBaselinePrefersPublishedAndKeepsLocalOnlyKeys()
    {
        // With no baseline, a key present on both sides takes the published value (b=2), and a key
        // found only locally (c=7) is kept.
        Assert.Equal("a=1\nb=2\nc=7\n", Merge("a.properties", null, "a=1\nb=5\nc=7\n", "a=1\nb=2\n"));
    }

    private static string Archive(string directory, params (string Name, byte[] Content)[] entries)
    {
        var path = Path.Combine(directory, "source.jar");
        using var archive = ZipFile.Open(path, ZipArchiveMode.Create);
        foreach (var (name, content) in entries)
            using (var stream = archive.CreateEntry(name).Open()) stream.Write(content);
        return path;
    }

    private static Dictionary<string, byte[]> Read(string path)
    {
        using var archive = ZipFile.OpenRead(path);
        // Entry contents are copied out while the archive is still open.
        return archive.Entries.ToDictionary(entry => entry.FullName, entry =>
        {
            using var data = new MemoryStream();
            entry.Open().CopyTo(data);
            return data.ToArray();
        });
    }

    [Fact]
    public void ZipPatcherReplacesEditsAndIsRepeatable()
    {
        var directory = Directory.CreateTempSubdirectory("allavan-zip-").FullName;
        try
        {
            // The class entry's bytes are 1, 2, 3, 4. The edit at offset 1 expects 2, 3 and writes
            // 9, 9, giving 1, 9, 9, 4.
            var source = Archive(directory, ("a.txt", Bytes("old")), ("b/C.class", [1, 2, 3, 4]));
            ZipReplacement[] changes =
            [
                new("a.txt", Convert.ToBase64String(Bytes("new"))),
                new("b/C.class", "", [new BinaryEdit(1, Convert.ToBase64String([2, 3]), Convert.ToBase64String([9, 9]))]),
            ];
            ZipPatcher.Patch(source, Path.Combine(directory, "one.jar"), changes);
            // The same source and changes are patched twice so the two outputs can be compared
            // byte for byte for repeatability.
            ZipPatcher.Patch(source, Path.Combine(directory, "two.jar"), changes);
            var result = Read(Path.Combine(directory, "one.jar"));
            Assert.Equal("new", Encoding.UTF8.GetString(result["a.txt"]));
            Assert.Equal(new byte[] { 1, 9, 9, 4 }, result["b/C.class"]);
            Assert.Equal(File.ReadAllBytes(Path.Combine(directory, "one.jar")), File.ReadAllBytes(Path.Combine(directory, "two.jar")));

            // Refused cases: an edit whose expected bytes (7, 7) do not match the entry, a
            // whole-content replacement of the class entry, and an output path equal to the
            // source.
            Assert.Throws<InvalidDataException>(() => ZipPatcher.Patch(source, Path.Combine(directory, "3.jar"),
                [new("b/C.class", "", [new BinaryEdit(1, Convert.ToBase64String([7, 7]), Convert.ToBase64String([9, 9]))])]));
            Assert.Throws<InvalidDataException>(() => ZipPatcher.Patch(source, Path.Combine(directory, "4.jar"),
                [new("b/C.class", Convert.ToBase64String([0]))]));
            Assert.Throws<InvalidDataException>(() => ZipPatcher.Patch(source, source, []));
        }
        finally { Directory.Delete(directory, true); }
    }

    /// <summary>
    /// Returns the scripted codes in order and repeats the last one once they run out. Calls counts
    /// every request.
    /// </summary>
    private sealed class Answers(params HttpStatusCode[] codes) : HttpMessageHandler
    {
        public int Calls { get; private set; }
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) =>
            Task.FromResult(new HttpResponseMessage(codes[Math.Min(Calls++, codes.Length - 1)]) { Content = new StringContent("answer") });
    }

    private static Task<string> Fetch(HttpClient client) => NetworkRetry.RunAsync("Checking for pack updates",
        new Uri("https://updates.example.invalid/api/latest"), "", async token =>
        {
            using var response = await client.GetAsync("https://updates.example.invalid/api/latest", token);
            response.EnsureSuccessStatusCode();
            return await response.Content.ReadAsStringAsync(token);
        }, default);

    [Fact]
    public async Task NetworkRetryRetriesServerErrorsOnly()
    {
        // A 503 followed by a 200 yields the body after exactly two calls.
        var busy = new Answers(HttpStatusCode.ServiceUnavailable, HttpStatusCode.OK);
        Assert.Equal("answer", await Fetch(new HttpClient(busy)));
        Assert.Equal(2, busy.Calls);

        var missing = new Answers(HttpStatusCode.NotFound);
        var failure = await Assert.ThrowsAsync<NetworkFailureException>(() => Fetch(new HttpClient(missing)));
        // A 404 is not retried: there is one call and one attempt, and the reason gives the
        // numeric code and its name.
        Assert.Equal((1, 1, "HTTP 404 NotFound"), (missing.Calls, failure.Attempts, failure.Reason));

        var down = new Answers(HttpStatusCode.BadGateway);
        failure = await Assert.ThrowsAsync<NetworkFailureException>(() => Fetch(new HttpClient(down)));
        // A persistent 502 uses every allowed attempt. The reported server is only the scheme and
        // host, with the request path removed.
        Assert.Equal((NetworkRetry.MaxAttempts, "https://updates.example.invalid/"), (failure.Attempts, failure.Server.ToString()));
    }
}
