/*
 * Tests the shared release contract: signing and verifying a release with a P-256 key, the checks
 * Validate applies to file lists and small-file bundles, the installation identity, and the
 * relative-path rules. Each test starts from the known-good File and Release helpers and changes
 * one field with a with-expression, so each failure points at a single rule. Every refusal is
 * expected as InvalidDataException.
 */
using System.Security.Cryptography;
using AllaVan.Contracts;

namespace AllaVan.Tests;

public sealed class ContractsTests
{
    /// <summary>
    /// Lowercase hex digest of fixed text. It is used where a well-formed hash that matches no
    /// listed file is needed, and it is upper-cased to show that only lowercase digests pass.
    /// </summary>
    private static readonly string Hash = TestPack.Hash("content");

    /// <summary>
    /// The hash is derived from the path, so entries with different paths never share a hash. The
    /// URL sits under the service's blob route, which the bundle test treats as a hosted file.
    /// </summary>
    private static PackFile File(string path, string policy = "authoritative", long size = 7) =>
        new() { Path = path, Sha256 = TestPack.Hash(path), Size = size, Policy = policy, Url = "/api/blobs/" + TestPack.Hash(path) };

    private static PackRelease Release(params PackFile[] files) => new()
    {
        SchemaVersion = 1, PackId = "allavan", Sequence = 1, ReleaseId = "allavan-1",
        MinecraftVersion = "1.21.1", NeoForgeVersion = "21.1.77", Files = [.. files],
    };

    [Fact]
    public void SignedReleaseVerifiesAndRefusesChangesOrAnotherKey()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        using var other = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var release = Release(File("mods/a.jar"));
        var signed = ReleaseJson.Sign(release, key);
        // Compared through the serialized bytes, so the check does not depend on how the Files
        // collection compares for equality.
        Assert.True(LauncherEquals(release, ReleaseJson.Verify(signed, key.ExportSubjectPublicKeyInfoPem())));

        // The payload is re-serialized with another sequence but keeps the old signature, so
        // verification must fail. Verifying against a different key must fail as well.
        var changed = ReleaseJson.Serialize(release with { Sequence = 2 });
        Assert.Throws<InvalidDataException>(() =>
            ReleaseJson.Verify(signed with { PayloadBase64 = Convert.ToBase64String(changed) }, key.ExportSubjectPublicKeyInfoPem()));
        Assert.Throws<InvalidDataException>(() => ReleaseJson.Verify(signed, other.ExportSubjectPublicKeyInfoPem()));
    }

    private static bool LauncherEquals(PackRelease left, PackRelease right) =>
        ReleaseJson.Serialize(left).AsSpan().SequenceEqual(ReleaseJson.Serialize(right));

    [Fact]
    public void ValidateRefusesBadReleases()
    {
        // This case passes: a merge-policy file of exactly 4 GiB is allowed, so the size limit is
        // inclusive.
        ReleaseJson.Validate(Release(File("mods/a.jar"), File("config/b.toml", "merge", 4L * 1024 * 1024 * 1024)));
        // Paths that differ only in case count as duplicates. "replace" is not an accepted policy.
        // One byte over 4 GiB, sequence 0 and an upper-case digest are each refused.
        Assert.Throws<InvalidDataException>(() => ReleaseJson.Validate(Release(File("Mods/A.jar"), File("mods/a.jar"))));
        Assert.Throws<InvalidDataException>(() => ReleaseJson.Validate(Release(File("mods/a.jar", "replace"))));
        Assert.Throws<InvalidDataException>(() => ReleaseJson.Validate(Release(File("mods/a.jar", size: 4L * 1024 * 1024 * 1024 + 1))));
        Assert.Throws<InvalidDataException>(() => ReleaseJson.Validate(Release(File("mods/a.jar")) with { Sequence = 0 }));
        Assert.Throws<InvalidDataException>(() => ReleaseJson.Validate(Release(File("mods/a.jar") with { Sha256 = Hash.ToUpperInvariant() })));
    }

    [Fact]
    public void SmallFileBundleMayOnlyListHostedSmallFiles()
    {
        var small = File("config/a.txt");
        var large = File("mods/b.jar", size: 16 * 1024 + 1);
        SmallFileBundle Bundle(params string[] hashes) => new() { Sha256 = Hash, Size = 100, ContentHashes = [.. hashes] };
        // The small file is 7 bytes and the large one is one byte over 16 KiB. Listing the small
        // one passes, but listing the large one, a duplicate hash, a hash that belongs to no file,
        // a file with an external URL, or an empty list is refused.
        ReleaseJson.Validate(Release(small, large) with { SmallFileBundle = Bundle(small.Sha256) });
        Assert.Throws<InvalidDataException>(() => ReleaseJson.Validate(Release(small, large) with { SmallFileBundle = Bundle(large.Sha256) }));
        Assert.Throws<InvalidDataException>(() => ReleaseJson.Validate(Release(small) with { SmallFileBundle = Bundle(small.Sha256, small.Sha256) }));
        Assert.Throws<InvalidDataException>(() => ReleaseJson.Validate(Release(small) with { SmallFileBundle = Bundle(Hash) }));
        Assert.Throws<InvalidDataException>(() => ReleaseJson.Validate(Release(small with { Url = "https://example.invalid/a" }) with { SmallFileBundle = Bundle(small.Sha256) }));
        Assert.Throws<InvalidDataException>(() => ReleaseJson.Validate(Release(small) with { SmallFileBundle = Bundle() }));
    }

    [Fact]
    public void IdentityLeavesOutTheBundle()
    {
        var release = Release(File("config/a.txt"));
        var bundled = release with { SmallFileBundle = new SmallFileBundle { Sha256 = Hash, Size = 1, ContentHashes = [release.Files[0].Sha256] } };
        // Adding a bundle must not change the identity bytes, so a release and its bundled form
        // count as the same installation.
        Assert.Equal(ReleaseJson.SerializeInstallationIdentity(release), ReleaseJson.SerializeInstallationIdentity(bundled));
    }

    /// <summary>
    /// The cases cover absolute and drive paths, backslashes, empty or dot segments, wildcard and
    /// control characters, trailing dots or spaces, and device names in either case. "console"
    /// shows that only exact device names are refused, and a trailing slash passes only when
    /// directories are allowed.
    /// </summary>
    [Theory]
    [InlineData("mods/a.jar", false, true)]
    [InlineData("config/", true, true)]
    [InlineData("config/", false, false)]
    [InlineData("", true, false)]
    [InlineData("/etc/passwd", true, false)]
    [InlineData("C:/Windows/a", true, false)]
    [InlineData("mods\\a.jar", true, false)]
    [InlineData("mods//a.jar", true, false)]
    [InlineData("mods/../a.jar", true, false)]
    [InlineData("./a.jar", true, false)]
    [InlineData("mods/a?.jar", true, false)]
    [InlineData("mods/a\u0001.jar", true, false)]
    [InlineData("mods/a.jar.", true, false)]
    [InlineData("mods/a.jar ", true, false)]
    [InlineData("mods/con.txt", true, false)]
    [InlineData("LPT9/a", true, false)]
    [InlineData("mods/console.txt", true, true)]
    public void PackPathsAcceptOnlySafeRelativePaths(string path, bool allowDirectories, bool valid)
    {
        if (valid) PackPaths.Validate(path, allowDirectories);
        else Assert.Throws<InvalidDataException>(() => PackPaths.Validate(path, allowDirectories));
    }
}
