/*
 * Checks the 12-byte header, then decrypts each framed record with AES-GCM and returns the
 * plaintext lines in file order. The path overload opens the file and falls back to the embedded
 * key when none is given. It then hands off to the stream overload, which does all validation. A
 * record cut short at the end of the stream ends reading quietly, while a failed tag check or an
 * oversized length throws InvalidDataException.
 */
using System.Security.Cryptography;
using System.Text;

namespace FPCMCore;

/// <summary>
/// Decrypts a support log from disk. Same spec as
/// <see cref="SupportLogWriter"/> / <see cref="SupportLogFormat"/>.
/// </summary>
public static class SupportLogReader
{
    public static IReadOnlyList<string> ReadAllLines(string path, byte[]? key = null)
    {
        key ??= SupportLogKey.Bytes;
        using var fs = File.OpenRead(path);
        return ReadAllLines(fs, key);
    }

    public static IReadOnlyList<string> ReadAllLines(Stream stream, byte[] key)
    {
        if (key.Length != 32)
            throw new ArgumentException("Support log key must be 32 bytes.", nameof(key));

        using var br = new BinaryReader(stream, Encoding.UTF8, leaveOpen: true);
        byte[] magic = br.ReadBytes(8);
        if (magic.Length != 8 || !magic.AsSpan().SequenceEqual(SupportLogFormat.Magic))
            throw new InvalidDataException("Not an FPCM support log (.mmxlog).");

        ushort ver = br.ReadUInt16();
        br.ReadUInt16(); // reserved
        if (ver != SupportLogFormat.Version)
            throw new InvalidDataException($"Unsupported support-log version {ver}.");

        var lines = new List<string>();
        using var gcm = new AesGcm(key, SupportLogFormat.TagSize);
        while (stream.Position < stream.Length)
        {
            // 32 bytes is the fixed record prefix (12 nonce + 16 tag + 4 length); fewer bytes left
            // means a partial trailing record, so reading stops instead of throwing.
            if (stream.Length - stream.Position < 32) break;
            byte[] nonce = br.ReadBytes(SupportLogFormat.NonceSize);
            byte[] tag = br.ReadBytes(SupportLogFormat.TagSize);
            uint len = br.ReadUInt32();
            // Lengths over 16 MiB count as corruption before anything is allocated, which also
            // keeps the later int cast in range.
            if (len > 16 * 1024 * 1024u)
                throw new InvalidDataException("Corrupt support log (record too large).");
            if (stream.Position + len > stream.Length)
                break; // truncated tail
            byte[] cipher = br.ReadBytes((int)len);
            byte[] plain = new byte[cipher.Length];
            try
            {
                gcm.Decrypt(nonce, cipher, tag, plain);
            }
            catch (CryptographicException ex)
            {
                throw new InvalidDataException("Could not decrypt support log (wrong key or corrupt file).", ex);
            }
            lines.Add(Encoding.UTF8.GetString(plain));
        }
        return lines;
    }
}
