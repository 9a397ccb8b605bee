using System;

namespace FPCMCore;

/// <summary>
/// Keystream of the controller's firmware <i>transfer container</i>: each 128-byte page is XORed with an
/// HMAC-SHA256 keystream derived from a 32-byte key, a per-file 16-byte nonce and the page address.
/// </summary>
public static class FirmwareCrypto
{
    /// <summary>Firmware page size in bytes.</summary>
    public const int PageSize = 128;

    /// <summary>
    /// XORs one 128-byte page with the keystream: Keystream = HMAC-SHA256(key, nonce[0..16] ‖
    /// LE32(addr) ‖ counter), with counter starting at 0 in 32-byte blocks. Encrypt == decrypt (XOR is
    /// its own inverse).
    /// </summary>
    public static void XorPage(ReadOnlySpan<byte> key, ReadOnlySpan<byte> nonce, int addr, byte[] page)
    {
        if (key.Length != 32) throw new ArgumentException("Firmware key must be 32 bytes.", nameof(key));
        if (nonce.Length != 16) throw new ArgumentException("Nonce must be 16 bytes.", nameof(nonce));

        // Layout: nonce in bytes 0..15, address little-endian in 16..19, block counter in byte 20.
        byte[] material = new byte[16 + 4 + 1];
        nonce.CopyTo(material);
        material[16] = (byte)addr; material[17] = (byte)(addr >> 8);
        material[18] = (byte)(addr >> 16); material[19] = (byte)(addr >> 24);

        // A 128-byte page needs four 32-byte HMAC blocks (counter 0..3); a shorter trailing page
        // is covered by the inner bound.
        for (int block = 0; block * 32 < page.Length; block++)
        {
            // Only the low byte of the block index is used, so the counter repeats after 256
            // blocks.
            material[20] = (byte)block;
            byte[] keystream = HmacSha256.Compute(key, material);
            int o = block * 32;
            // Stops at the page end, so pages that are not a multiple of 32 bytes are XORed only
            // over their own length.
            for (int i = 0; i < 32 && o + i < page.Length; i++)
                page[o + i] ^= keystream[i];
        }
    }
}
