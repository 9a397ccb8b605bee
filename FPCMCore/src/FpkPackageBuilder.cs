/*
 * Turns an application Intel HEX file into an encrypted firmware package and checks the result.
 * Build parses the hex into pages and rejects data outside AppStart up to MarkerAddr. It then has
 * FirmwareImage encrypt and write the pages, decrypts the last stored page to confirm a known
 * prefix, and re-reads the file before hashing it. LoadKeyFile supplies the 32-byte key Build
 * requires, and DetectVersionsInHex offers candidate version strings for the metadata.
 */
using System.Security.Cryptography;
using FPCMCore.Transport;

namespace FPCMCore;

// Builds a self-contained .fpk firmware package from an application .ino.hex.
public static class FpkPackageBuilder {
    /// <summary>
    /// First application address; any page below it makes Build throw.
    /// </summary>
    public const int AppStart = 0x1800;
    /// <summary>
    /// Exclusive upper bound for application page addresses, also passed to CreateEncrypted.
    /// </summary>
    public const int MarkerAddr = 0x7F80;

    // Finds printable ASCII runs in the hex that look like x.y.z version strings.
    public static IReadOnlyList<string> DetectVersionsInHex(string hexPath) {
        // Concatenating pages in address order keeps strings that cross a page boundary intact.
        var ordered = HexParser.ToPages(HexParser.Parse(hexPath)).OrderBy(p => p.PageAddress);
        string ascii = new string(
            ordered.SelectMany(p => p.Data)
                   .Select(b => b is >= 0x20 and < 0x7F ? (char)b : '\0')
                   .ToArray());
        // Every non-printable byte became a separator, so each piece is one printable run. The
        // anchors mean "1.0.17" matches but "v1.0.17" does not, and Distinct keeps first-seen
        // order.
        return ascii.Split('\0')
            .Where(s => System.Text.RegularExpressions.Regex.IsMatch(s, @"^\d{1,3}\.\d{1,3}\.\d{1,3}$"))
            .Distinct()
            .ToList();
    }

    public static byte[] LoadKeyFile(string path) {
        var raw = File.ReadAllBytes(path);
        // A file of exactly 32 bytes is taken as the raw key even if it happens to be text.
        if (raw.Length == 32) return raw;
        // Accept hex text with optional separators (e.g. the "0xXX, 0xXX..." Arduino form).
        string text = System.Text.Encoding.ASCII.GetString(raw);
        // Strips 0x prefixes in either case, whitespace, commas, semicolons and braces, so "{
        // 0x0A, 0x1b }" becomes "0A1b".
        text = System.Text.RegularExpressions.Regex.Replace(text, @"0x|[\s,;{}]", "", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        // Exactly 64 hex digits after stripping yields 32 bytes; anything else falls through to
        // the exception.
        if (text.Length == 64 && System.Text.RegularExpressions.Regex.IsMatch(text, @"^[0-9a-fA-F]+$")) {
            return Convert.FromHexString(text);
        }
        throw new InvalidDataException("Key file must contain exactly 32 bytes (raw) or 64 hex characters.");
    }

    public static FpkBuildResult Build(string hexPath, string outPath, ReadOnlySpan<byte> fwKey, FpkMetadata meta) {
        if (fwKey.Length != 32) throw new ArgumentException("Firmware key must be 32 bytes.");
        // The parsed version is used twice: its packed form goes into the image and its string
        // form into the metadata.
        if (!FirmwareVersionInfo.TryParse(meta.FirmwareVersion, out var version)) throw new ArgumentException("Firmware version must look like 1.0.17.");

        var pages = HexParser.ToPages(HexParser.Parse(hexPath));
        if (pages.Count == 0) throw new InvalidDataException("No data pages parsed from the input hex.");

        // Safety: every page must lie inside the application region.
        foreach (var (addr, _) in pages) {
            // Only page start addresses are checked: page 0x7F00 passes, while page 0x7F80 or
            // 0x1780 is rejected.
            if (addr < AppStart || addr >= MarkerAddr)
                throw new InvalidDataException($"Hex has data at 0x{addr:X4}, outside the application region 0x{AppStart:X4}–0x{MarkerAddr - 1:X4}. Is this the app .ino.hex (not the bootloader or a merged hex)?");
        }

        // The key, packed version and region bounds go to CreateEncrypted along with the plaintext
        // pages.
        var result = FirmwareImage.CreateEncrypted(pages, fwKey, version.Packed, AppStart, MarkerAddr);
        // Written back before Write so the stored metadata carries the canonical version text.
        meta.FirmwareVersion = version.ToString();
        result.Write(outPath, meta);

        // Self-check: decrypt the stored marker with the file nonce and verify its plaintext.
        var last = result.Pages[^1];
        // The last encrypted page is treated as the marker, and decryption uses that page's own
        // address with the file nonce.
        int markerAddr = last.Addr;
        // Cloned so the in-memory result keeps its ciphertext while the copy is decrypted in
        // place.
        byte[] marker  = (byte[])last.Bytes.Clone();
        FirmwareCrypto.XorPage(fwKey, result.FileNonce, markerAddr, marker);
        if (marker[0] != 0x4D || marker[1] != 0x4D || marker[2] != 0x58 || marker[3] != 0x41)
            throw new InvalidDataException("Self-check failed: encrypted marker did not decrypt.");
        // The uint at offset 8 of the decrypted marker is reported as AppCrc32.
        uint appCrc = BitConverter.ToUInt32(marker, 8);

        // Re-read the package to mirror exactly what on-device verification will see.
        var reread = FirmwareImage.Read(outPath);
        // Only the page count and metadata readability are compared here; page contents are not
        // re-checked.
        if (reread.Pages.Count != result.Pages.Count) throw new InvalidDataException("Self-check failed: page count mismatch on re-read.");
        var readMeta = FpkMetadata.TryRead(outPath) ?? throw new InvalidDataException("Self-check failed: metadata not readable.");

        // The hashes come from the bytes on disk, so SHA-256 and CRC-32 describe the file exactly
        // as written.
        byte[] all = File.ReadAllBytes(outPath);
        // AppPages counts the plaintext pages from the hex, and TotalPages counts the pages in the
        // encrypted image; Sha256 is uppercase hex.
        return new FpkBuildResult(
            OutputPath: outPath, SizeBytes: all.LongLength,
            AppPages: pages.Count, TotalPages: result.Pages.Count,
            Sha256: Convert.ToHexString(SHA256.HashData(all)),
            Crc32: Crc32.Compute(all), AppCrc32: appCrc,
            HeaderVersion: version.Packed, Metadata: readMeta);
    }
}
