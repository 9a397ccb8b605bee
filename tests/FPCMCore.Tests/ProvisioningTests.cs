/*
 * Checks the userrow image that Provisioning.CreateNew produces, its Intel HEX text, and serial
 * extraction from a signature-row dump. The tested layout is "FPCM" at offset 0 and the version as
 * a UInt16 at offset 4. It continues with the 32 key bytes at 8..40, then the provisioning time as
 * Int64 Unix seconds at 40, with 0xFF filling the rest.
 */
using System.Text;

namespace FPCMCore.Tests;

public class ProvisioningTests : IDisposable
{
    private readonly TestFiles _files = new();

    public void Dispose() => _files.Dispose();

    [Fact]
    public void CreateNew_BuildsTheUserrowImageAndAHexThatParsesBack()
    {
        var a = Provisioning.CreateNew();

        Assert.Equal("FPCM", Encoding.ASCII.GetString(a.UserrowImage, 0, 4));
        Assert.Equal(Provisioning.Version, BitConverter.ToUInt16(a.UserrowImage, 4));
        Assert.Equal(a.KeyBytes, a.UserrowImage[8..40]);
        Assert.Equal(a.ProvisionedAt.ToUnixTimeSeconds(), BitConverter.ToInt64(a.UserrowImage, 40));
        Assert.All(a.UserrowImage[48..], b => Assert.Equal(0xFF, b));
        Assert.Equal(Convert.ToHexString(a.KeyBytes), a.KeyHex);

        var path = _files.Path("userrow.hex");
        File.WriteAllText(path, a.UserrowHex);
        foreach (var line in File.ReadAllLines(path).Where(l => l.Length > 0))
            Assert.Equal(0, Convert.FromHexString(line[1..]).Sum(b => b) & 0xFF);
        // Parsed back into pages of UserrowSize, the file must give exactly one page equal to the
        // image.
        var pages = HexParser.ToPages(HexParser.Parse(path), Provisioning.UserrowSize);
        Assert.Equal(a.UserrowImage, Assert.Single(pages).Data);
    }

    [Fact]
    public void BuildUserrowImage_RefusesAKeyOfTheWrongLength()
    {
        Assert.Throws<ArgumentException>(() => Provisioning.BuildUserrowImage(new byte[16], DateTimeOffset.UtcNow));
    }

    [Fact]
    public void ExtractSerialFromSigrow_ReadsOffsetsThreeToSevenAndRefusesShortDumps()
    {
        // For bytes 0..9, the serial is the hex of offsets 3..7, "0304050607"; a 7-byte dump is
        // refused.
        Assert.Equal("0304050607", Provisioning.ExtractSerialFromSigrow(Enumerable.Range(0, 10).Select(i => (byte)i).ToArray()));
        Assert.Throws<ArgumentException>(() => Provisioning.ExtractSerialFromSigrow(new byte[7]));
    }
}
