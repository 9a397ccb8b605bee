/*
 * Key length is checked before hashing, so a key of the wrong size fails with ArgumentException
 * instead of being padded or hashed, as plain HMAC would allow. FromHex and ToHex move MACs to and
 * from text so they can be compared as bytes.
 */
using System.Security.Cryptography;

namespace FPCMCore;

/// <summary>
/// HMAC-SHA256 with a 32-byte key, plus constant-time comparison and hex helpers.
/// </summary>
public static class HmacSha256 {
    public const int MacSize = 32;

    public static byte[] Compute(ReadOnlySpan<byte> key, ReadOnlySpan<byte> data) {
        if (key.Length != MacSize) {
            throw new ArgumentException("Device key must be exactly 32 bytes.", nameof(key));
        }
        using var h = new HMACSHA256(key.ToArray());
        return h.ComputeHash(data.ToArray());
    }

    /// <summary>
    /// Runtime depends only on length, and spans of different lengths compare unequal.
    /// </summary>
    public static bool FixedTimeEquals(ReadOnlySpan<byte> a, ReadOnlySpan<byte> b) => CryptographicOperations.FixedTimeEquals(a, b);

    public static byte[] FromHex(string hex) {
        // Null or empty input gives an empty array rather than an error.
        if (string.IsNullOrEmpty(hex)) return [];
        if ((hex.Length & 1) != 0) throw new ArgumentException("Hex string length must be even.", nameof(hex));
        var bytes = new byte[hex.Length / 2];
        for (int i = 0; i < bytes.Length; i++) {
            // Accepts either letter case with invariant culture; a pair that is not hex throws
            // FormatException.
            bytes[i] = byte.Parse(hex.AsSpan(i * 2, 2), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture);
        }
        return bytes;
    }

    public static string ToHex(ReadOnlySpan<byte> data) {
        var sb = new System.Text.StringBuilder(data.Length * 2);
        foreach (var b in data) {
            // Output is always uppercase, so it can differ in case from text that FromHex
            // accepted.
            sb.Append("0123456789ABCDEF"[b >> 4]);
            sb.Append("0123456789ABCDEF"[b & 0xF]);
        }
        return sb.ToString();
    }
}
