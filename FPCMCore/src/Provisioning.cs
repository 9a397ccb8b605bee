using System;
using System.Security.Cryptography;
using System.Text;
 
namespace FPCMCore;
 
/// <summary>
/// Builds the two provisioning artefacts from a freshly generated 32-byte key:
///   1) A 64-byte USERROW image:
///      Bytes 0-7: magic "FPCM" + version (uint16 LE) + two unused bytes
///      Bytes 8-39: the 32-byte key
///      Bytes 40-47: provisioning timestamp (uint64 LE, Unix seconds)
///      Bytes 48-63: reserved
///   2) An Intel HEX text representation of that image, addressed from offset 0.
/// </summary>
public static class Provisioning
{
    public static readonly byte[] Magic = Encoding.ASCII.GetBytes("FPCM");
 
    public const ushort Version = 1;
    public const int UserrowAddress = 0x1300;
    public const int UserrowSize = 64;
 
    public sealed record ProvisioningArtefacts(
        byte[] KeyBytes,
        string KeyHex,
        byte[] UserrowImage,
        string UserrowHex,
        DateTimeOffset ProvisionedAt);
 
    public static ProvisioningArtefacts CreateNew()
    {
        // A fresh key on each call; two calls never share state.
        var key = new byte[32];
        RandomNumberGenerator.Fill(key);
 
        var provisionedAt = DateTimeOffset.UtcNow;
        var image = BuildUserrowImage(key, provisionedAt);
        var hex = BuildUserrowHex(image);
 
        return new ProvisioningArtefacts(key, HmacSha256.ToHex(key), image, hex, provisionedAt);
    }
 
    public static byte[] BuildUserrowImage(byte[] key32, DateTimeOffset provisionedAt)
    {
        // Rejects null as well as wrong lengths, so the key copy below cannot read past the
        // source.
        if (key32 is not { Length: 32 })
        {
            throw new ArgumentException("Key must be exactly 32 bytes.", nameof(key32));
        }
 
        var image = new byte[UserrowSize];
        // Bytes that are never written stay 0xFF, including 6-7 and 48-63.
        Array.Fill(image, (byte)0xFF);  // unprovisioned fill
 
        // Metadata
        Buffer.BlockCopy(Magic, 0, image, 0, 4);
        image[4] = (byte)(Version & 0xFF);
        image[5] = (byte)((Version >> 8) & 0xFF);
        // bytes 6-7 keep the 0xFF fill
 
        // Key.
        Buffer.BlockCopy(key32, 0, image, 8, 32);
        // bytes 48-63 reserved = 0xFF (already filled)
 
        // Stamp the provisioning timestamp at bytes 40-47 (uint64 LE).
        var epoch = provisionedAt.ToUnixTimeSeconds();
        // Little-endian: byte 40 takes the lowest 8 bits; e.g. 0x0102 gives 02 01 followed by six
        // zero bytes.
        for (int i = 0; i < 8; i++)
            image[40 + i] = (byte)((epoch >> (8 * i)) & 0xFF);
 
        return image;
    }
 
    public static string BuildUserrowHex(byte[] userrowImage)
    {
        if (userrowImage is not { Length: UserrowSize })
            throw new ArgumentException($"USERROW image must be exactly {UserrowSize} bytes.", nameof(userrowImage));
 
        var sb = new StringBuilder();
        // Records are addressed from 0, not UserrowAddress, so the programmer must place the image
        // at the USERROW base itself.
        int absoluteAddr = 0;
        for (int offset = 0; offset < userrowImage.Length; offset += 16)
        {
            // Always 16 here, since 64 divides into four full records; a shorter last record
            // appears only for other lengths.
            int chunkLen = Math.Min(16, userrowImage.Length - offset);
            // The sum is kept in a byte, so each addition wraps mod 256, as the checksum needs.
            byte sum = (byte)chunkLen;
            sum += (byte)((absoluteAddr >> 8) & 0xFF);
            sum += (byte)(absoluteAddr & 0xFF);
            sb.Append(':');
            sb.Append(chunkLen.ToString("X2"));
            sb.Append(absoluteAddr.ToString("X4"));
            sb.Append("00");  // Data record
            for (int i = 0; i < chunkLen; i++)
            {
                byte b = userrowImage[offset + i];
                sb.Append(b.ToString("X2"));
                sum += b;
            }
            // Two's complement of the byte sum, so adding every byte of the record including this
            // one gives 0 mod 256; e.g. sum 0x40 gives 0xC0.
            byte checksum = (byte)(-sum & 0xFF);
            sb.Append(checksum.ToString("X2"));
            sb.AppendLine();
            absoluteAddr += chunkLen;
        }
        // Intel HEX End-Of-File record.
        sb.AppendLine(":00000001FF");
        return sb.ToString();
    }
 
    /// <summary>
    /// Reads the 5-byte device serial out of a SIGROW dump, at SIGROW offsets 0x03-0x07.
    /// </summary>
    public static string ExtractSerialFromSigrow(byte[] sigrow)
    {
        // The serial occupies offsets 3-7, so at least 8 bytes are needed.
        if (sigrow is not { Length: >= 8 })
            throw new ArgumentException("SIGROW dump too short.", nameof(sigrow));
        return HmacSha256.ToHex(sigrow.AsSpan(3, 5));
    }
}
