using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace WatchLock;

/// <summary>
/// Verification client — mirror of the activation server.
/// Keep this and the activation server’s copy in constant-for-constant,
/// byte-for-byte identical agreement (payload layout, Base32 alphabet /
/// grouping / normalization, and the key bytes).
/// </summary>
public static class License
{
    public const int MaxDevices = 2;
    public static readonly TimeSpan TrialLength = TimeSpan.FromDays(3);
    public static readonly TimeSpan RecheckInterval = TimeSpan.FromDays(7);
    public const string ActivationUrl = "https://activate.watchlock.example/";
    public const string PurchaseUrl = "https://watchlock.example/#buy";

    /// <summary>
    /// Revoked license serial numbers. The app checks them offline, so a revoked code stops
    /// working on installs that may never reconnect. Append-only; decimal serials.
    /// </summary>
    public static readonly uint[] RevokedSerials = Array.Empty<uint>();

    // Binary payload of at least 72 bytes: 8 content bytes (version(1) + 1 byte +
    // serial(4) + expiry days(2)) followed by an ECDSA P-256 R||S signature(64),
    // rendered as Base32 characters in groups of 8. The signing private key lives
    // offline; the public half below is fixed in every build.

    public static readonly byte[] LicensePublicKey = Convert.FromHexString(
        "0484CAAB905103F4D2D4D657AC750A6A8A73FBDCF1A5E14D0E19B6457D52E04F"
        + "99A4001B6609E86386AC2D51B9C3729B89323FDEAE28EDE4883BB15E71297B62AA");
    public static readonly byte[] ServerPublicKey = Convert.FromHexString(
        "049AC91AEA6B63D31BBF543CA759AAB98820DD27675A154936355DB57462E87B"
        + "EF736E0FC970011EEA9FBC70AED5D6782A7582B2656F5F5B2D418CD6A3A5C0EEF2");

    private static readonly byte[] Magic = "WatchLock-License-v1"u8.ToArray();
    private const string Alphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";

    /// <summary>
    /// Uppercase A–Z / 0–9 only, dropping any spaces, dashes or other characters
    /// the user typed. A leading "WL" brand marker is dropped too, so
    /// "WL-XXXXXXXX-…" and the bare characters verify the same.
    /// </summary>
    public static string Normalize(string code)
    {
        var sb = new StringBuilder();
        foreach (var ch in (code ?? "").ToUpperInvariant())
            if ((ch is >= 'A' and <= 'Z') || (ch is >= '0' and <= '9'))
                sb.Append(ch);
        var s = sb.ToString();
        return s.StartsWith("WL", StringComparison.Ordinal) ? s[2..] : s;
    }

    /// <summary>Crockford-style Base32, unpadded; O→0, I/L→1.</summary>
    public static byte[]? Base32Decode(string text)
    {
        var bytes = new List<byte>();
        uint acc = 0; int count = 0;
        foreach (var raw in text)
        {
            var ch = raw is 'O' ? '0' : raw is 'I' or 'L' ? '1' : raw;
            int v = Alphabet.IndexOf(ch);
            if (v < 0) return null;
            // Bits above the pending ones shift out of the uint. Only the low 'count' bits are
            // ever read.
            acc = (acc << 5) | (uint)v;
            count += 5;
            // Trailing bits that don't fill a whole byte are dropped. This undoes the zero padding
            // Base32Encode adds.
            if (count >= 8) { count -= 8; bytes.Add((byte)((acc >> count) & 0xFF)); }
        }
        return bytes.ToArray();
    }

    public static string Base32Encode(byte[] data)
    {
        var sb = new StringBuilder();
        uint acc = 0; int count = 0;
        foreach (var b in data)
        {
            acc = (acc << 8) | b; count += 8;
            while (count >= 5) { count -= 5; sb.Append(Alphabet[(int)((acc >> count) & 0x1F)]); }
        }
        // The last partial group is padded with zero bits on the right. For example, 72 bytes is
        // 576 bits, which gives 116 characters, the last carrying 1 pad bit.
        if (count > 0) sb.Append(Alphabet[(int)((acc << (5 - count)) & 0x1F)]);
        return sb.ToString();
    }

    /// <summary>Render a payload blob as the on-screen code text.</summary>
    public static string Format(byte[] blob)
    {
        var b = Base32Encode(blob);
        var sb = new StringBuilder("WL");
        for (int i = 0; i < b.Length; i += 8)
            sb.Append('-').Append(b.AsSpan(i, Math.Min(8, b.Length - i)));
        return sb.ToString();
    }

    private static ECDsa Key(byte[] point)
    {
        // The key must be an uncompressed point, 0x04 ‖ X(32) ‖ Y(32). Callers catch the thrown
        // CryptographicException.
        if (point.Length != 65 || point[0] != 0x04)
            throw new CryptographicException("bad key");
        return ECDsa.Create(new ECParameters { Curve = ECCurve.NamedCurves.nistP256, Q = new() { X = point[1..33], Y = point[33..65] } });
    }

    /// <summary>Offline check: the genuine signature over magic ‖ content.
    /// Returns the parsed serial, or null.</summary>
    public static uint? VerifyCode(string code, byte[] publicKey)
    {
        // The blob holds 72 bytes or more. Anything past byte 72 is not signed and is ignored.
        var blob = Base32Decode(Normalize(code));
        if (blob is null || blob.Length < 72) return null;
        byte[] content = blob[..8], signature = blob[8..72];
        if (content[0] != 0x01) return null;
        var signed = new byte[Magic.Length + 8];
        Magic.CopyTo(signed, 0);
        content.CopyTo(signed, Magic.Length);
        try
        {
            using var ecdsa = Key(publicKey);
            if (!ecdsa.VerifyData(signed, signature, HashAlgorithmName.SHA256,
                                  DSASignatureFormat.IeeeP1363FixedFieldConcatenation))
                return null;
        }
        catch (CryptographicException) { return null; }
        // The serial is big-endian in content bytes 2..5. For example, 00 00 01 2C gives serial
        // 300. Byte 1 is neither signed-over specially nor read here.
        uint serial = (uint)(content[2] << 24 | content[3] << 16 | content[4] << 8 | content[5]);
        // The revocation list is checked only after the signature passes, so an unsigned code
        // never reaches it.
        return Array.IndexOf(RevokedSerials, serial) >= 0 ? null : serial;
    }

    private static byte[] Base64Url(string text)
    {
        var b64 = text.Replace('-', '+').Replace('_', '/');
        while (b64.Length % 4 != 0) b64 += "=";
        try { return Convert.FromBase64String(b64); }
        catch (FormatException) { return null!; }
    }

    /// <summary>payload.signature — verify payload is signed by the server key and names our serial+device.</summary>
    public static bool VerifyToken(string token, uint serial, string device, byte[] serverKey)
    {
        if (string.IsNullOrEmpty(token)) return false;
        var parts = token.Split('.');
        if (parts.Length != 2) return false;
        var payloadBytes = Base64Url(parts[0]);
        var sigBytes = Base64Url(parts[1]);
        // A P-256 R||S signature is exactly 64 bytes. Any other length is rejected before the key
        // is built.
        if (payloadBytes is null || sigBytes is null || sigBytes.Length != 64 || payloadBytes.Length == 0)
            return false;
        try
        {
            using var ecdsa = Key(serverKey);
            if (!ecdsa.VerifyData(payloadBytes, sigBytes, HashAlgorithmName.SHA256,
                                  DSASignatureFormat.IeeeP1363FixedFieldConcatenation))
                return false;
            // The JSON is parsed only after its bytes pass the signature check. GetString on a
            // non-string "d" throws InvalidOperationException, which the catch below turns into
            // false.
            using var doc = JsonDocument.Parse(payloadBytes);
            var root = doc.RootElement;
            return root.TryGetProperty("s", out var s) && s.TryGetUInt32(out var sv) && sv == serial
                && root.TryGetProperty("d", out var d) && d.GetString() == device;
        }
        catch (Exception ex) when (ex is CryptographicException or JsonException or InvalidOperationException)
        {
            return false;
        }
    }

    /// <summary>
    /// The result is 64 lowercase hex characters. VerifyToken compares "d" to it by exact string,
    /// so the case must match.
    /// </summary>
    public static string DeviceId(string machineId) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("WatchLock-device-v1:" + machineId)))
            .ToLowerInvariant();

    public static TimeSpan TrialLeft(DateTimeOffset start, DateTimeOffset? lastSeen, DateTimeOffset now)
    {
        // A one-day grace allows for small clock corrections. Going back more than a day before
        // start or lastSeen ends the trial at once.
        if ((lastSeen is not null && now < lastSeen.Value - TimeSpan.FromDays(1))
            || now < start - TimeSpan.FromDays(1))
            return TimeSpan.Zero; // clock rolled back beyond grace: fail closed
        var used = now - start;
        // A clock slightly before start, still within the grace, counts as no time used. For
        // example, 12 hours early still leaves the full 3 days.
        if (used < TimeSpan.Zero) used = TimeSpan.Zero;
        var left = TrialLength - used;
        return left > TimeSpan.Zero ? left : TimeSpan.Zero;
    }

    public static string TrialLeftText(TimeSpan left)
    {
        // The value is rounded up, so 1.2 days shows as 2 days and 90 minutes as 2 hours. Under
        // one hour shows the expiring text.
        if (left.TotalDays >= 1) return $"剩余 {Math.Ceiling(left.TotalDays)} 天";
        if (left.TotalHours >= 1) return $"剩余 {Math.Ceiling(left.TotalHours)} 小时";
        return "即将到期";
    }

    /// <summary>Turn an activation error into plain words.</summary>
    /// <param name="platform">The other platform of an occupied seat — only shown
    /// for "limit", where the device names alone are meaningless.</param>
    public static string Explain(string error, string[]? devices, string? platform = null) => error switch
    {
        "limit" => $"这个激活码已经在另一台{(platform == "mac" ? " Mac" : " Windows 电脑")}上激活过" +
                   $"{(devices is { Length: > 0 } ? $"（{string.Join("、", devices)}）" : "")}。" +
                   "每个激活码只能用于一台 Mac 和一台 Windows 电脑，激活后不能转移。如有特殊情况请联系开发者。",
        "revoked" => "这个激活码已停用。如有疑问，请联系开发者。",
        "invalid" => "激活码无效，请检查是否复制完整。",
        "not_activated" => "这台电脑的激活已被移除，请重新激活。",
        _ => "激活服务暂时不可用，请稍后再试。",
    };
}

internal static class ActivationTransport
{
    internal static async Task<JsonDocument> PostAsync(HttpClient http, string path, object body)
    {
        using var req = new HttpRequestMessage(HttpMethod.Post, License.ActivationUrl + path);
        req.Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
        using var res = await http.SendAsync(req);
        // The body is read whatever the HTTP status is, so error replies reach the parser too.
        var text = await res.Content.ReadAsStringAsync();
        return ServerToken.ExtractResponse(text);
    }
}
