/*
 * Decides whether a fetched update manifest can be trusted and used: Verify checks an ECDSA
 * signature over the raw bytes, Parse turns them into an UpdateManifest and rejects incomplete
 * ones, IsNewer compares versions, and SafePart vets relative part names.
 */
namespace WatchLock;

using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;

public sealed record UpdateManifest(string Version, string Notes, string Sha256, long Size, string[] Parts, string Url);

public static class UpdateRules
{
    public static bool IsNewer(string candidate, Version current)
    => Version.TryParse(candidate, out var v) && Normalize(v)>Normalize(current);

    private static Version Normalize(Version v) => new(v.Major,Math.Max(0,v.Minor),Math.Max(0,v.Build));

    public static bool Verify(byte[] manifest, byte[] signature, string publicKeyBase64)
    {
        if(string.IsNullOrWhiteSpace(publicKeyBase64)||signature.Length==0) { return false; }
        try
        {
            using var ecdsa=ECDsa.Create();
            ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(publicKeyBase64),out _);
            return ecdsa.VerifyData(manifest,signature,HashAlgorithmName.SHA256,DSASignatureFormat.Rfc3279DerSequence);
        }
        catch(CryptographicException) { return false; }
        catch(FormatException) { return false; }
    }

    public static UpdateManifest? Parse(byte[] manifest)
    {
        try
        {
            var parsed=JsonSerializer.Deserialize<UpdateManifest>(manifest,new JsonSerializerOptions { PropertyNameCaseInsensitive=true });
            // A missing Sha256 yields null, which is not 64, so it is rejected too.
            if(parsed==null || !Version.TryParse(parsed.Version,out _) || parsed.Sha256?.Length!=64 || parsed.Size<=0) { return null; }
            // Nulls become empty values so callers can skip null checks.
            return parsed with { Parts=parsed.Parts??[], Notes=parsed.Notes??"", Url=parsed.Url??"" };
        }
        catch(JsonException) { return null; }
    }

    /// <summary>
    /// "a/b.zip" passes; "../x", "C:x" and "/x" fail.
    /// </summary>
    public static bool SafePart(string part) => part.Length>0 && part.Length<200 && !part.Contains("..") && !part.Contains('\\') && !part.StartsWith('/') && !part.Contains(':');
}
