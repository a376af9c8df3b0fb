/*
 * Exercises the update rules with a P-256 key pair generated once per test run. Manifests are
 * built as UTF-8 JSON, signed with the private key, and checked against the public key exported as
 * base64 SubjectPublicKeyInfo. Signature checks, parsing, version comparison and part-name checks
 * are each tested on their own, with valid input next to input that must be refused.
 */
using System.Security.Cryptography;
using System.Text;
using Xunit;

namespace WatchLock.Tests;

/// <summary>The signed update manifest, made with a key pair of the test's own.</summary>
public class UpdateTests
{
    static readonly ECDsa Key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    static readonly string PublicKey = Convert.ToBase64String(Key.ExportSubjectPublicKeyInfo());
    /// <summary>
    /// 64 characters, the length of a SHA-256 digest written in hex.
    /// </summary>
    static readonly string Hash = new('a', 64);

    /// <summary>
    /// An empty hash argument selects the valid default, so a test can pass a short hash to see it
    /// refused.
    /// </summary>
    static byte[] Manifest(string version = "0.4.0", string hash = "", long size = 1024) => Encoding.UTF8.GetBytes(
        $$"""{"version":"{{version}}","sha256":"{{(hash.Length == 0 ? Hash : hash)}}","size":{{size}}}""");

    /// <summary>
    /// Signs in DER sequence form, the format these tests expect Verify to accept.
    /// </summary>
    static byte[] Sign(byte[] data) => Key.SignData(data, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);

    [Fact]
    public void SignedNewerManifestIsOffered()
    {
        var manifest = Manifest();
        Assert.True(UpdateRules.Verify(manifest, Sign(manifest), PublicKey));
        var info = UpdateRules.Parse(manifest);
        Assert.NotNull(info);
        Assert.True(UpdateRules.IsNewer(info.Version, new Version(0, 3, 0, 0)));
        // Fields absent from the manifest come back as empty strings and an empty part list.
        Assert.Equal(("", "", 0), (info.Notes, info.Url, info.Parts.Length));
    }

    [Fact]
    public void VerifyRefusesChangedBytesAndBadSignaturesOrKeys()
    {
        var manifest = Manifest();
        var signature = Sign(manifest);
        var changed = (byte[])manifest.Clone();
        // Flipping the low bit of one byte changes the signed content, so the old signature must
        // no longer match.
        changed[5] ^= 1;
        Assert.False(UpdateRules.Verify(changed, signature, PublicKey));
        Assert.False(UpdateRules.Verify(manifest, [], PublicKey));
        Assert.False(UpdateRules.Verify(manifest, signature, ""));
        Assert.False(UpdateRules.Verify(manifest, signature, "AAAA"));
        Assert.False(UpdateRules.Verify(manifest, signature, "not base64!"));
    }

    [Fact]
    public void ParseRefusesBadVersionHashOrSize()
    {
        Assert.Null(UpdateRules.Parse(Manifest(version: "next")));
        Assert.Null(UpdateRules.Parse(Manifest(hash: new string('a', 63))));
        Assert.Null(UpdateRules.Parse(Manifest(size: 0)));
        // Truncated JSON must yield null rather than an exception.
        Assert.Null(UpdateRules.Parse("{\"version\":"u8.ToArray()));
    }

    [Fact]
    public void MissingVersionPartsCountAsZero()
    {
        // 1.2 equals 1.2.0 once the missing part is counted as zero, so it is not newer.
        Assert.False(UpdateRules.IsNewer("1.2", new Version(1, 2, 0)));
        Assert.True(UpdateRules.IsNewer("1.2", new Version(1, 1, 9)));
        Assert.False(UpdateRules.IsNewer("1.2.0", new Version(1, 2)));
        Assert.False(UpdateRules.IsNewer("1.2.0.9", new Version(1, 2, 0, 0)));
        Assert.False(UpdateRules.IsNewer("garbage", new Version(0, 0)));
    }

    [Fact]
    public void PartNamesStayUnderTheFeed()
    {
        Assert.True(UpdateRules.SafePart("windows-x64.zip.001"));
        Assert.False(UpdateRules.SafePart("../windows-x64.zip"));
        Assert.False(UpdateRules.SafePart("parts\\a"));
        Assert.False(UpdateRules.SafePart("/etc/a"));
        // Drive-relative names are refused, just like absolute, parent-relative and backslash
        // paths.
        Assert.False(UpdateRules.SafePart("C:a"));
        Assert.False(UpdateRules.SafePart(""));
    }
}
