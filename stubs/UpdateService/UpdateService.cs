// Stand-in for the pack owner's update service, which can't be had here. It serves one pack
// folder on a loopback HttpListener prefix: the signed release (api/latest), content by hash
// (api/blobs/<sha256>, the small-file bundle among them) and, where the folder holds an
// installer, the launcher download page and its download. Every answer is computed from the
// folder on each request, so publishing is editing the folder and raising Sequence.
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using AllaVan.Contracts;
using AllaVan.Core;

namespace AllaVan.Stubs;

public sealed class UpdateService : IDisposable
{
    private readonly HttpListener listener = new();
    private readonly string folder;
    private readonly ECDsa key;

    private UpdateService(string prefix, string folder, ECDsa key)
    {
        this.folder = Path.GetFullPath(folder);
        this.key = key;
        listener.Prefixes.Add(prefix);
        listener.Start();
        _ = Task.Run(AcceptAsync);
    }

    /// <summary>Serves the pack folder at a root prefix such as "http://127.0.0.1:5080/".</summary>
    public static UpdateService Start(string prefix, string folder, ECDsa key) => new(prefix, folder, key);

    public static void Main(string[] args)
    {
        if (args.Length != 3)
        {
            Console.Error.WriteLine("Usage: UpdateService <prefix, e.g. http://127.0.0.1:5080/> <pack folder> <private key .pem>");
            Environment.Exit(2);
        }
        using var key = ECDsa.Create();
        key.ImportFromPem(File.ReadAllText(args[2]));
        using var service = Start(args[0], args[1], key);
        Console.WriteLine($"Serving {Path.GetFullPath(args[1])} at {args[0]}. Press Ctrl+C to stop.");
        using var stop = new ManualResetEventSlim();
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Set(); };
        stop.Wait();
    }

    public void Dispose() => listener.Close();

    private async Task AcceptAsync()
    {
        while (listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await listener.GetContextAsync(); }
            catch (Exception) when (!listener.IsListening) { return; }
            _ = Task.Run(() => Handle(context));
        }
    }

    private void Handle(HttpListenerContext context)
    {
        using var response = context.Response;
        try
        {
            var path = context.Request.Url!.AbsolutePath;
            var pack = Read();
            if (path == "/api/latest")
                Send(response, JsonSerializer.SerializeToUtf8Bytes(ReleaseJson.Sign(pack.Release, key), ReleaseJson.Options), "application/json");
            else if (path.StartsWith("/api/blobs/") && pack.Blobs.TryGetValue(path["/api/blobs/".Length..], out var blob))
                Send(response, blob(), "application/octet-stream");
            else if (path == "/" && pack.Installer is { } page)
                Send(response, Encoding.UTF8.GetBytes(
                    "<!doctype html><html><head><title>AllaVan Launcher</title>\n" +
                    $"<meta name=\"allavan-launcher-version\" content=\"{page.Version}\">\n" +
                    $"<meta name=\"allavan-launcher-sha256\" content=\"{Hash(page.Bytes)}\">\n" +
                    $"<meta name=\"allavan-launcher-size\" content=\"{page.Bytes.Length}\">\n" +
                    $"</head><body><a href=\"download\">Download AllaVan Launcher {page.Version}</a></body></html>\n"), "text/html");
            else if (path == "/download" && pack.Installer is { } installer)
                Send(response, installer.Bytes, "application/octet-stream");
            else
                response.StatusCode = 404;
        }
        catch (Exception error)
        {
            Console.Error.WriteLine(error);
            response.StatusCode = 500;
        }
    }

    private static void Send(HttpListenerResponse response, byte[] body, string type)
    {
        response.ContentType = type;
        response.ContentLength64 = body.Length;
        response.OutputStream.Write(body);
    }

    private sealed record Description(string ReleaseId, long Sequence, string MinecraftVersion, string NeoForgeVersion,
        Dictionary<string, Entry>? Files, string? LauncherVersion, string? LauncherInstaller);

    private sealed record Entry(string? Policy, string? Source, List<ZipReplacement>? ZipReplacements);

    private sealed record Pack(PackRelease Release, Dictionary<string, Func<byte[]>> Blobs, (string Version, byte[] Bytes)? Installer);

    private Pack Read()
    {
        var description = JsonSerializer.Deserialize<Description>(File.ReadAllBytes(Path.Combine(folder, "release.json")), ReleaseJson.Options)
            ?? throw new InvalidDataException("release.json is empty.");
        var entries = description.Files ?? [];
        var blobs = new Dictionary<string, Func<byte[]>>(StringComparer.Ordinal);
        var files = new List<PackFile>();
        var content = Path.Combine(folder, "files");
        foreach (var directory in Directory.EnumerateDirectories(content, "*", SearchOption.AllDirectories)
                     .Where(directory => !Directory.EnumerateFileSystemEntries(directory).Any()))
            files.Add(Hosted(Path.GetRelativePath(content, directory).Replace('\\', '/') + "/", []));
        foreach (var file in Directory.EnumerateFiles(content, "*", SearchOption.AllDirectories))
        {
            var bytes = File.ReadAllBytes(file);
            var hosted = Hosted(Path.GetRelativePath(content, file).Replace('\\', '/'), bytes);
            blobs[hosted.Sha256] = () => File.ReadAllBytes(file);
            files.Add(hosted);
        }
        // A patched file is ZipPatcher's output for its source archive, which is served by hash.
        foreach (var (path, entry) in entries.Where(pair => pair.Value.Source is not null))
        {
            var source = Path.Combine(folder, entry.Source!);
            var output = Path.Combine(Path.GetTempPath(), "allavan-stub-" + Guid.NewGuid().ToString("N"));
            try
            {
                ZipPatcher.Patch(source, output, entry.ZipReplacements ?? []);
                var sourceSha256 = Hash(File.ReadAllBytes(source));
                blobs[sourceSha256] = () => File.ReadAllBytes(source);
                files.Add(new PackFile
                {
                    Path = path, Sha256 = Hash(File.ReadAllBytes(output)), Size = new FileInfo(output).Length,
                    Url = "/api/blobs/" + sourceSha256, SourceSha256 = sourceSha256, ZipReplacements = entry.ZipReplacements ?? [],
                });
            }
            finally { File.Delete(output); }
        }
        files = files.Select(file => entries.TryGetValue(file.Path, out var entry) && entry.Policy is { } policy ? file with { Policy = policy } : file)
            .OrderBy(file => file.Path, StringComparer.Ordinal).ToList();

        // With 32 or more hosted small files, they are also offered as one bundle, named by hash.
        // The bundle keeps within ReleaseJson.Validate's bounds (10,000 hashes and 16 MiB, counting
        // each entry's two zip headers as 256 bytes); the files past them come one by one.
        SmallFileBundle? bundle = null;
        long bundled = 0;
        var small = files.Where(file => file.Size <= 16 * 1024 && file.SourceSha256 is null && !file.Path.EndsWith('/'))
            .DistinctBy(file => file.Sha256).OrderBy(file => file.Sha256, StringComparer.Ordinal)
            .TakeWhile(file => (bundled += file.Size + 256) <= 16 * 1024 * 1024).Take(10_000).Select(file => file.Sha256).ToList();
        if (small.Count >= 32)
        {
            using var zip = new MemoryStream();
            using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
                foreach (var hash in small)
                {
                    var entry = archive.CreateEntry(hash, CompressionLevel.NoCompression);
                    entry.LastWriteTime = new DateTimeOffset(1980, 1, 1, 0, 0, 0, TimeSpan.Zero);
                    using var stream = entry.Open();
                    stream.Write(blobs[hash]());
                }
            var bytes = zip.ToArray();
            bundle = new SmallFileBundle { Sha256 = Hash(bytes), Size = bytes.Length, ContentHashes = small };
            blobs[bundle.Sha256] = () => bytes;
        }

        var release = new PackRelease
        {
            SchemaVersion = 1, PackId = "allavan", Sequence = description.Sequence, ReleaseId = description.ReleaseId,
            MinecraftVersion = description.MinecraftVersion, NeoForgeVersion = description.NeoForgeVersion,
            Files = files, SmallFileBundle = bundle,
        };
        ReleaseJson.Validate(release);
        var installer = description.LauncherInstaller is { } name && description.LauncherVersion is { } version &&
                        File.Exists(Path.Combine(folder, name))
            ? (version, File.ReadAllBytes(Path.Combine(folder, name)))
            : ((string, byte[])?)null;
        return new Pack(release, blobs, installer);
    }

    private static PackFile Hosted(string path, byte[] bytes)
    {
        var sha256 = Hash(bytes);
        return new PackFile { Path = path, Sha256 = sha256, Size = bytes.Length, Url = "/api/blobs/" + sha256 };
    }

    private static string Hash(byte[] bytes) => Convert.ToHexStringLower(SHA256.HashData(bytes));
}
