/*
 * Builds .fpk packages from Intel HEX files with FpkPackageBuilder and reads them back through
 * FirmwareImage and FpkMetadata. The tests check the stored pages, the marker page added last, the
 * region checks, the key-file formats, version detection and footer integrity. Stored pages are
 * turned back into plain bytes with FirmwareCrypto.XorPage, using the key, the file's nonce and
 * the page address.
 */
using System.Text;

namespace FPCMCore.Tests;

public class PackageTests : IDisposable
{
    private readonly TestFiles _files = new();
    /// <summary>
    /// The test key is the 32 bytes 1 through 32.
    /// </summary>
    private static readonly byte[] Key = Enumerable.Range(1, 32).Select(i => (byte)i).ToArray();

    public void Dispose() => _files.Dispose();

    [Fact]
    public void Build_WritesEncryptedPackageWithSealedMarker()
    {
        var hex = _files.AppHex("app.ino.hex");
        // LoadKeyFile reads back the key file that TestFiles writes from Key.
        var key = FpkPackageBuilder.LoadKeyFile(_files.KeyFile("fw.key", Key));
        var outPath = _files.Path("app.fpk");

        var result = FpkPackageBuilder.Build(hex, outPath, key, new FpkMetadata { FirmwareVersion = "1.0.17", ReleaseNotes = "Test" });

        var image = FirmwareImage.Read(outPath);
        var meta = FpkMetadata.TryRead(outPath)!;
        Assert.True(meta.PayloadHashValid);
        Assert.Equal("1.0.17", meta.FirmwareVersion);
        Assert.Equal(new FirmwareVersionInfo(1, 0, 17).Packed, image.FirmwareVersion);
        Assert.Equal(result.TotalPages, image.Pages.Count);
        // There is exactly one page beyond the application's pages: the marker page.
        Assert.Equal(result.AppPages + 1, result.TotalPages);

        // The marker is the last page, stored at MarkerAddr.
        var (addr, stored) = image.Pages[^1];
        Assert.Equal(FpkPackageBuilder.MarkerAddr, addr);
        var marker = (byte[])stored.Clone();
        FirmwareCrypto.XorPage(Key, image.FileNonce, addr, marker);
        Assert.Equal("MMXA", Encoding.ASCII.GetString(marker, 0, 4));
        // After decryption, the marker holds the packed firmware version at offset 16, the
        // application CRC32 at offset 8, and that CRC's bitwise complement at offset 12.
        Assert.Equal(image.FirmwareVersion, BitConverter.ToUInt32(marker, 16));
        Assert.Equal(~BitConverter.ToUInt32(marker, 8), BitConverter.ToUInt32(marker, 12));
        Assert.Equal(result.AppCrc32, BitConverter.ToUInt32(marker, 8));

        // The app pages are stored encrypted, so the plaintext version string is not in the file.
        Assert.DoesNotContain("1.0.17\0", Encoding.ASCII.GetString(image.ToBytes()));
    }

    [Fact]
    public void Build_RefusesDataOutsideTheApplicationRegion()
    {
        // One file has data below the application region and the other at the marker address; both
        // must throw, and no output file may be left behind.
        var below = _files.Hex("boot.hex", 0x0100, new byte[16]);
        var marker = _files.Hex("marker.hex", FpkPackageBuilder.MarkerAddr, new byte[16]);
        foreach (var hex in new[] { below, marker })
        {
            var ex = Assert.Throws<InvalidDataException>(() => FpkPackageBuilder.Build(hex, _files.Path("x.fpk"), Key, new FpkMetadata { FirmwareVersion = "1.0.17" }));
            Assert.Contains("outside the application region", ex.Message);
        }
        Assert.False(File.Exists(_files.Path("x.fpk")));
    }

    [Fact]
    public void Build_PlacesDataThatStartsInsideAPageOnThatPage()
    {
        // A single byte at AppStart + 0x10 must land at offset 0x10 of the page that begins at
        // AppStart.
        var hex = _files.Hex("mid.hex", FpkPackageBuilder.AppStart + 0x10, new byte[] { 0xAA });
        FpkPackageBuilder.Build(hex, _files.Path("mid.fpk"), Key, new FpkMetadata { FirmwareVersion = "1.0.17" });

        var image = FirmwareImage.Read(_files.Path("mid.fpk"));
        var (addr, stored) = image.Pages[0];
        Assert.Equal(FpkPackageBuilder.AppStart, addr);
        var page = (byte[])stored.Clone();
        FirmwareCrypto.XorPage(Key, image.FileNonce, addr, page);
        Assert.Equal(0xAA, page[0x10]);
    }

    [Fact]
    public void LoadKeyFile_AcceptsRawOrHexAndRefusesOtherLengths()
    {
        File.WriteAllBytes(_files.Path("raw.key"), Key);
        // The same key is also written as comma-separated 0xNN text; short.key holds only 31 bytes
        // as hex and must be refused.
        File.WriteAllText(_files.Path("arduino.key"), string.Join(", ", Key.Select(b => $"0x{b:X2}")));
        File.WriteAllText(_files.Path("short.key"), Convert.ToHexString(Key[..31]));

        Assert.Equal(Key, FpkPackageBuilder.LoadKeyFile(_files.Path("raw.key")));
        Assert.Equal(Key, FpkPackageBuilder.LoadKeyFile(_files.Path("arduino.key")));
        Assert.Throws<InvalidDataException>(() => FpkPackageBuilder.LoadKeyFile(_files.Path("short.key")));
    }

    [Fact]
    public void DetectVersionsInHex_FindsTheVersionString()
    {
        // AppHex writes a hex file containing the string "1.2.3", which must be the only version
        // found.
        Assert.Equal(new[] { "1.2.3" }, FpkPackageBuilder.DetectVersionsInHex(_files.AppHex("app.hex", "1.2.3")));
    }

    [Fact]
    public void TryRead_RefusesACorruptFooterAndFlagsAChangedPayload()
    {
        var outPath = _files.Path("app.fpk");
        FpkPackageBuilder.Build(_files.AppHex("app.hex"), outPath, Key, new FpkMetadata { FirmwareVersion = "1.0.17" });
        var bytes = File.ReadAllBytes(outPath);

        var payload = (byte[])bytes.Clone();
        // Flipping byte 40 changes the payload, so the metadata still parses but its hash check
        // fails. Flipping the byte 30 from the end corrupts the footer, and TryRead throws.
        payload[40] ^= 0xFF;
        Assert.False(FpkMetadata.TryRead(payload)!.PayloadHashValid);

        var footer = (byte[])bytes.Clone();
        footer[^30] ^= 0xFF;
        Assert.Throws<InvalidDataException>(() => FpkMetadata.TryRead(footer));
    }
}
