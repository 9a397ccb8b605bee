/*
 * Checks that support logs round-trip through writer and reader, append on reopen, hide their text
 * in the bytes, and reject altered or foreign files and a different key.
 */
namespace FPCMCore.Tests;

public class SupportLogTests : IDisposable
{
    private readonly TestFiles _files = new();

    public void Dispose() => _files.Dispose();

    [Fact]
    public void WriterAndReader_RoundTripAndAppendOnReopen()
    {
        var path = _files.Path("logs/support.mmxlog");
        // The empty line is not expected back, so the reader drops blank lines.
        using (var w = new SupportLogWriter(path)) { w.AppendLine("first"); w.AppendLine(""); w.AppendLine("zweite ü"); }
        using (var w = new SupportLogWriter(path)) w.AppendLine("third");

        Assert.Equal(new[] { "first", "zweite ü", "third" }, SupportLogReader.ReadAllLines(path));
        // Latin1 maps each byte to a character, so any stored plain text would appear in this
        // string.
        Assert.DoesNotContain("first", System.Text.Encoding.Latin1.GetString(File.ReadAllBytes(path)));
    }

    [Fact]
    public void Reader_RefusesAChangedByteOrAWrongKey()
    {
        var path = _files.Path("support.mmxlog");
        using (var w = new SupportLogWriter(path)) w.AppendLine("hello module");

        Assert.Throws<InvalidDataException>(() => SupportLogReader.ReadAllLines(path, new byte[32]));

        var bytes = File.ReadAllBytes(path);
        // Flipping one bit of the last byte must make the whole read fail.
        bytes[^1] ^= 1;
        File.WriteAllBytes(path, bytes);
        Assert.Throws<InvalidDataException>(() => SupportLogReader.ReadAllLines(path));

        File.WriteAllText(path, "plain text, not a log");
        Assert.Throws<InvalidDataException>(() => SupportLogReader.ReadAllLines(path));
    }
}
