using System.Text;

namespace FPCMCore.Tests;

/// <summary>Temporary folder and Intel HEX writer for the tests.</summary>
public sealed class TestFiles : IDisposable
{
    public string Dir { get; } = Directory.CreateTempSubdirectory("fpcm-test-").FullName;

    public string Path(string name) => System.IO.Path.Combine(Dir, name);

    /// <summary>Writes <paramref name="data"/> at <paramref name="addr"/> as 16-byte data records.</summary>
    public string Hex(string name, int addr, byte[] data)
    {
        var sb = new StringBuilder();
        for (int off = 0; off < data.Length; off += 16)
        {
            int n = Math.Min(16, data.Length - off), a = addr + off;
            var rec = new List<byte> { (byte)n, (byte)(a >> 8), (byte)a, 0 };
            rec.AddRange(data.Skip(off).Take(n));
            rec.Add((byte)-rec.Sum(b => b));
            sb.Append(':').AppendLine(Convert.ToHexString(rec.ToArray()));
        }
        sb.AppendLine(":00000001FF");
        File.WriteAllText(Path(name), sb.ToString());
        return Path(name);
    }

    /// <summary>A small app image at 0x1800 that carries <paramref name="version"/> as a string.</summary>
    public string AppHex(string name, string version = "1.0.17") =>
        Hex(name, FpkPackageBuilder.AppStart, Encoding.ASCII.GetBytes($"\x01\x02FPCM\0{version}\0").Concat(Enumerable.Range(0, 300).Select(i => (byte)i)).ToArray());

    /// <summary>A key file in the hex-text form LoadKeyFile reads.</summary>
    public string KeyFile(string name, byte[] key)
    {
        File.WriteAllText(Path(name), Convert.ToHexString(key));
        return Path(name);
    }

    public void Dispose()
    {
        try { Directory.Delete(Dir, true); } catch { }
    }
}
