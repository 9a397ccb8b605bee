/*
 * Computes HMAC-SHA1 digests and keeps the leading bytes when a shorter MAC is requested. The
 * device token is a 16-byte truncation over the serial's ASCII bytes.
 */
using System.Security.Cryptography;

namespace FPCMCore;

/// <summary>
/// HMAC-SHA1 with optional truncation of the digest.
/// </summary>
public static class HmacSha1 {
    public const int FullDigestSize = 20;

    public static byte[] Compute(ReadOnlySpan<byte> key, ReadOnlySpan<byte> data) {
        using var h = new HMACSHA1(key.ToArray());
        return h.ComputeHash(data.ToArray());
    }

    public static byte[] ComputeTruncated(ReadOnlySpan<byte> key, ReadOnlySpan<byte> data, int outBytes) {
        // Rejects 0 and anything above the 20-byte digest size.
        if ((uint)outBytes < 1u || outBytes > FullDigestSize) {
            throw new ArgumentOutOfRangeException(nameof(outBytes));
        }

        var full = Compute(key, data);
        if (outBytes == FullDigestSize) return full;
        var t = new byte[outBytes];
        // Truncation keeps the first outBytes bytes of the digest.
        Array.Copy(full, t, outBytes);
        return t;
    }

    /// <summary>S-MAC16 = truncate(HMAC-SHA1(master, serialDigitsAscii), 16).</summary>
    public static byte[] DeriveDeviceToken(ReadOnlySpan<byte> masterKey, string asciiSerial) {
        // Encoding.ASCII turns any non-ASCII character into '?', so such serials produce the same
        // bytes as their '?' forms.
        var msg = System.Text.Encoding.ASCII.GetBytes(asciiSerial);
        return ComputeTruncated(masterKey, msg, 16);
    }
}
