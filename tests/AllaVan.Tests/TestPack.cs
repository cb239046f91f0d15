/*
 * Hosts a pack folder over HTTP for tests and fetches its signed latest release. The constructor
 * lays out the folder, writes release metadata for sequence 1 and starts the service on a free
 * loopback port, signing with Key. Publish and Describe then change what the service serves, and
 * LatestAsync checks the signature against the same key. Dispose stops the service before it
 * removes the temporary tree.
 */
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using AllaVan.Contracts;
using AllaVan.Core;
using AllaVan.Stubs;

namespace AllaVan.Tests;

/// <summary>
/// A pack folder served by the update service stand-in on a free loopback port, with a game
/// folder to install it into.
/// </summary>
public sealed class TestPack : IDisposable
{
    /// <summary>
    /// Runs once when the test assembly loads and sets the retry waits to zero, so requests the
    /// engine retries, such as the one ResetFirstRequest fails, run again at once.
    /// </summary>
    [ModuleInitializer]
    internal static void NoRetryDelays() => NetworkRetry.Delays = [TimeSpan.Zero, TimeSpan.Zero, TimeSpan.Zero];

    private readonly UpdateService service;
    public string Root { get; } = Directory.CreateTempSubdirectory("allavan-test-").FullName;
    public string Folder => Path.Combine(Root, "pack");
    public string GameRoot => Path.Combine(Root, "game");
    public ECDsa Key { get; } = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    public Uri Service { get; }
    public HttpClient Client { get; } = new();

    public TestPack()
    {
        Directory.CreateDirectory(Path.Combine(Folder, "files"));
        Describe(1);
        // Binding to port 0 lets the system choose a free port; the listener is stopped so that
        // UpdateService can bind that port itself.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        Service = new Uri($"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}/");
        listener.Stop();
        service = UpdateService.Start(Service.ToString(), Folder, Key);
    }

    /// <summary>
    /// Gives the lowercase hex SHA-256 of the text's UTF-8 bytes, the form the tests compare with a
    /// release file's Sha256.
    /// </summary>
    public static string Hash(string text) => Convert.ToHexStringLower(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(text)));

    public void Publish(string path, string text)
    {
        var file = Path.Combine(Folder, "files", path);
        // Creates the subfolders that a path such as mods/a.jar needs before the file is written.
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        File.WriteAllText(file, text);
    }

    public void Describe(long sequence, object? files = null, string minecraft = "1.21.1") =>
        File.WriteAllText(Path.Combine(Folder, "release.json"), JsonSerializer.Serialize(new
        {
            releaseId = "allavan-" + sequence, sequence, minecraftVersion = minecraft, neoForgeVersion = "21.1.77", files,
            launcherVersion = "9.1.0", launcherInstaller = "setup.exe",
        }, ReleaseJson.Options));

    public async Task<PackRelease> LatestAsync() =>
        ReleaseJson.Verify((await Client.GetFromJsonAsync<SignedRelease>(new Uri(Service, "api/latest"), ReleaseJson.Options))!,
            Key.ExportSubjectPublicKeyInfoPem());

    public string Game(string path) => Path.Combine(GameRoot, path);

    /// <summary>
    /// The service is stopped first because it serves files from Folder, which lies inside Root.
    /// </summary>
    public void Dispose()
    {
        service.Dispose();
        Client.Dispose();
        Key.Dispose();
        Directory.Delete(Root, true);
    }
}
