/*
 * Holds the launcher's service address, public update key, optional server certificate fingerprint
 * and memory choice, read from JSON and written back as indented JSON. Load prefers the saved
 * settings file and falls back to a bootstrap file beside the program, refusing links and files
 * over 32 KiB. Validate enforces the address, fingerprint, memory range and key rules; Save runs
 * it, lowercases the fingerprint and writes the copy. An unconfigured file loads without
 * validation, so a fresh install starts empty instead of failing.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using AllaVan.Contracts;

namespace AllaVan.Launcher;

public sealed record LauncherSettings
{
    public string ServiceBaseUrl { get; init; } = "";
    public string PublicKeyPem { get; init; } = "";
    public string? ServerCertificateSha256 { get; init; }
    public int MemoryMiB { get; init; } = 10_240;
    public bool? AutomaticMemory { get; init; }
    /// <summary>
    /// When AutomaticMemory was never stored, automatic mode is inferred from the memory still
    /// being at its default: 10240 gives true, 8192 gives false.
    /// </summary>
    [JsonIgnore] public bool UseAutomaticMemory => AutomaticMemory ?? MemoryMiB == 10_240;

    public bool Configured => !string.IsNullOrWhiteSpace(ServiceBaseUrl) &&
                               !string.IsNullOrWhiteSpace(PublicKeyPem);

    public static LauncherSettings Load(LauncherPaths paths,
        string? bootstrapPath = null)
    {
        paths.EnsureSafe();
        string path = File.Exists(paths.SettingsPath)
            ? paths.SettingsPath
            : bootstrapPath ?? Path.Combine(AppContext.BaseDirectory, "launcher-config.json");
        if (!File.Exists(path)) return new LauncherSettings();
        if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0 ||
            new FileInfo(path).Length > 32_768)
            throw new InvalidDataException(
                "The launcher configuration is not a safe configuration file.");
        var settings = JsonSerializer.Deserialize<LauncherSettings>(File.ReadAllText(path),
            ReleaseJson.Options) ?? throw new InvalidDataException("The launcher configuration is empty.");
        // Only configured settings are validated, so a partial bootstrap file still loads.
        if (settings.Configured)
            settings.Validate();
        return settings;
    }

    public Uri ServiceUri()
    {
        if (!Uri.TryCreate(ServiceBaseUrl, UriKind.Absolute, out Uri? uri) ||
            !string.IsNullOrEmpty(uri.UserInfo) || !string.IsNullOrEmpty(uri.Query) ||
            !string.IsNullOrEmpty(uri.Fragment) ||
            (uri.Scheme != Uri.UriSchemeHttps && (uri.Scheme != Uri.UriSchemeHttp || !uri.IsLoopback)))
            throw new InvalidDataException(
                "Use an HTTPS update address. HTTP is allowed only for a local test server.");
        return new Uri(uri.AbsoluteUri.TrimEnd('/') + "/");
    }

    public void Validate()
    {
        _ = ServiceUri();
        // Lowercasing before the check matches the form Save stores, so uppercase hex input passes
        // too.
        if (!string.IsNullOrWhiteSpace(ServerCertificateSha256) &&
            !ReleaseJson.IsHash(ServerCertificateSha256.ToLowerInvariant()))
            throw new InvalidDataException("The server trust fingerprint must contain 64 hexadecimal characters.");
        if (MemoryMiB is < 4096 or > 32768)
            throw new InvalidDataException("Choose between 4 and 32 GB of client memory.");
        if (PublicKeyPem.Contains("PRIVATE KEY", StringComparison.Ordinal) ||
            PublicKeyPem.Length > 8192)
            throw new InvalidDataException("Import only the owner's public update key, never a private key.");
        using var check = ECDsa.Create();
        check.ImportFromPem(PublicKeyPem);
        if (check.KeySize != 256)
            throw new InvalidDataException("The update key must use ECDSA P-256.");
        // A 256-bit size alone does not fix the curve, so the curve identifier is compared as
        // well.
        ECParameters parameters = check.ExportParameters(false);
        if (parameters.Curve.Oid.Value != "1.2.840.10045.3.1.7")
            throw new InvalidDataException("The update key must use the P-256 curve.");
    }

    public void Save(LauncherPaths paths)
    {
        Validate();
        paths.EnsureSafe();
        Directory.CreateDirectory(paths.Root);
        if (File.Exists(paths.SettingsPath) &&
            (File.GetAttributes(paths.SettingsPath) & FileAttributes.ReparsePoint) != 0)
            throw new IOException("The settings file is a link.");
        // The modified copy is written, not this instance; a blank fingerprint is stored as null.
        LauncherSettings normalized = this with
        {
            ServerCertificateSha256 = string.IsNullOrWhiteSpace(ServerCertificateSha256)
                ? null
                : ServerCertificateSha256.ToLowerInvariant()
        };
        // The options are copied so the shared ReleaseJson.Options stays unchanged.
        AtomicFile.Write(paths.SettingsPath,
            JsonSerializer.Serialize(normalized,
                new JsonSerializerOptions(ReleaseJson.Options) { WriteIndented = true }));
    }
}
