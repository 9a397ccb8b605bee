using System.Text;
using FPCMCore.Transport;

namespace FPCMCore;

/// <summary>
/// The <b>transfer container</b> of the controller's firmware flow (<c>FPCMFW1</c>).
/// </summary>
/// <remarks>
/// Creation (<see cref="CreateEncrypted"/>): a per-file random 16-byte nonce; each 128-byte page stored
/// as stored = plaintext XOR HMAC-SHA256(key, nonce ‖ LE32(addr) ‖ counter) keystream; an app marker
/// (<see cref="AppMarker"/>) is computed and appended at the end.
/// </remarks>
public sealed class FirmwareImage
{
    public ushort FormatVersion { get; private set; } = CurrentFormat;
    public uint FirmwareVersion { get; set; }
    /// <summary>Keystream nonce for the container (16 bytes).</summary>
    public byte[] FileNonce { get; set; } = new byte[16];
    /// <summary>Stored 128-byte pages by start address.</summary>
    public List<(int Addr, byte[] Bytes)> Pages { get; } = new();

    /// <summary>Writes the current image to a binary file without a metadata footer.</summary>
    public void Write(string path)
    {
        Write(path, metadata: null);
    }

    /// <summary>
    /// Writes the current image to a binary file; if a <see cref="FpkMetadata"/> is supplied,
    /// a footer is appended with the payload's SHA-256 so it verifies on load. When
    /// metadata is supplied the image is serialized once so the .fpk hash and bytes match exactly.
    /// </summary>
    public void Write(string path, FpkMetadata? metadata)
    {
        // The bytes are serialized once so the footer hash is taken over exactly what was written.
        byte[] bytes = ToBytes();
        using var fs = File.Create(path);
        fs.Write(bytes);
        if (metadata != null)
        {
            // Sets the hash on the caller's metadata object before serializing the footer, so the
            // footer carries it.
            metadata.PayloadSha256 = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes));
            fs.Write(metadata.ToFooterBytes());
        }
    }

    public byte[] ToBytes()
    {
        using var ms = new MemoryStream();
        using (var w = new BinaryWriter(ms, Encoding.UTF8, leaveOpen: true))
        {
            w.Write(MagicBytes);
            // Format is always written as CurrentFormat, whatever FormatVersion holds.
            w.Write(CurrentFormat);
            w.Write(FirmwareVersion);
            // 16 bytes is the nonce length XorPage requires.
            if (FileNonce.Length != 16)
                throw new InvalidOperationException("FileNonce must be 16 bytes.");
            w.Write(FileNonce);
            // Page count is stored as uint16; more than 65535 pages would wrap.
            w.Write((ushort)Pages.Count);
            w.Write((ushort)0);                 // reserved
            foreach (var p in Pages)
            {
                // Pages are checked while writing, so a bad page throws partway through and
                // nothing is returned.
                if (p.Bytes.Length != FirmwareCrypto.PageSize) throw new InvalidOperationException("Each page must be 128 bytes.");
                w.Write((uint)p.Addr);
                w.Write(p.Bytes);
            }
        }
        return ms.ToArray();
    }

    public static FirmwareImage Read(string path)
    {
        using var fs = File.OpenRead(path);
        using var r = new BinaryReader(fs);
        byte[] magic = r.ReadBytes(MagicBytes.Length);
        if (magic.Length != MagicBytes.Length || !magic.AsSpan().SequenceEqual(MagicBytes))
            throw new InvalidDataException("Not an FPCM encrypted firmware container.");
        // FormatVersion is read before the version check, so any value other than CurrentFormat
        // fails right after.
        var img = new FirmwareImage
        {
            FormatVersion = r.ReadUInt16(),
        };
        if (img.FormatVersion != CurrentFormat) throw new InvalidDataException($"Unsupported container format {img.FormatVersion}.");
        img.FirmwareVersion = r.ReadUInt32();
        img.FileNonce = r.ReadBytes(16);
        if (img.FileNonce.Length != 16) throw new InvalidDataException("Truncated nonce.");
        ushort count = r.ReadUInt16();
        // Reserved field, read and discarded to keep the stream aligned.
        r.ReadUInt16();
        for (int i = 0; i < count; i++)
        {
            // Address is stored as uint32 and cast to int; values above int.MaxValue come back
            // negative.
            int addr = (int)r.ReadUInt32();
            byte[] bytes = r.ReadBytes(FirmwareCrypto.PageSize);
            if (bytes.Length != FirmwareCrypto.PageSize) throw new InvalidDataException("Truncated page.");
            img.Pages.Add((addr, bytes));
        }
        return img;
    }

    /// <summary>
    /// Builds an encrypted container from plaintext 128-byte pages: a fresh random nonce, each page
    /// XOR-keystreamed and stored at its address, then the app marker — computed over the plaintext
    /// pages and XOR-keystreamed the same way — appended at <paramref name="markerAddr"/>.
    /// </summary>
    public static FirmwareImage CreateEncrypted(IReadOnlyList<(int Addr, byte[] Bytes)> plaintextPages, ReadOnlySpan<byte> fwKey, uint firmwareVersion, int appStart = FpkPackageBuilder.AppStart, int markerAddr = FpkPackageBuilder.MarkerAddr)
    {
        // A fresh nonce per container means the same page at the same address gets a different
        // keystream in each file.
        byte[] nonce = System.Security.Cryptography.RandomNumberGenerator.GetBytes(16);
        var img = new FirmwareImage { FirmwareVersion = firmwareVersion, FileNonce = nonce };

        foreach (var (addr, bytes) in plaintextPages)
        {
            // Pages are cloned so XorPage, which works in place, leaves the caller's plaintext
            // intact for the marker CRC below.
            var page = (byte[])bytes.Clone();
            FirmwareCrypto.XorPage(fwKey, nonce, addr, page);
            img.Pages.Add((addr, page));
        }

        // Marker is built from the plaintext pages, not the stored ones, since the device checks
        // the CRC after decryption.
        var marker = AppMarker.Build(plaintextPages, appStart, markerAddr, firmwareVersion);
        // The marker is encrypted under the same nonce and its own address like any other page.
        FirmwareCrypto.XorPage(fwKey, nonce, markerAddr, marker);
        img.Pages.Add((markerAddr, marker));
        return img;
    }

    static readonly byte[] MagicBytes = "FPCMFW1\0"u8.ToArray();
    const ushort CurrentFormat = 1;
}
