/*
 * Runs the module program under socat, which creates a pseudo-terminal linked at PortPath and
 * connects it to the program's standard input and output, so serial code can open that path like a
 * device. The constructor finds the solution root and build output, writes the firmware key file,
 * starts socat and waits for the link to appear. Package builds .fpk files with that key. Ask
 * sends a command and waits for a reply line. Dispose kills socat and its children, then deletes
 * the files.
 */
using System.Diagnostics;
using System.Text;

namespace FPCMCore.Tests;

/// <summary>
/// Starts the stand-in module (stubs/FpcmModule) on a fresh pseudo-terminal link through socat,
/// as stubs/FpcmModule/start.sh does; Dispose ends that socat process.
/// </summary>
public sealed class StandInModule : IDisposable
{
    public const string Serial = "00A1B2C3D4";
    /// <summary>
    /// 32 bytes, each 0xA0 XOR its index; the module is started with this key, and Package uses it
    /// unless another key is given.
    /// </summary>
    public static readonly byte[] FirmwareKey = Enumerable.Range(0, 32).Select(i => (byte)(0xA0 ^ i)).ToArray();

    private readonly Process _socat;
    public TestFiles Files { get; } = new();
    public string PortPath { get; }

    public StandInModule(string firmware = "1.0.15", string options = "")
    {
        var root = AppContext.BaseDirectory;
        while (!File.Exists(System.IO.Path.Combine(root, "FPCM.sln"))) root = System.IO.Path.GetDirectoryName(root.TrimEnd('/'))!;
        // The output directory's parent is named after the build configuration, such as Debug in
        // bin/Debug/net10.0.
        var config = new DirectoryInfo(AppContext.BaseDirectory).Parent!.Name;
        var dll = System.IO.Path.Combine(root, "stubs", "FpcmModule", "bin", config, "net10.0", "FpcmModule.dll");
        var keyFile = Files.KeyFile("module-fw.key", FirmwareKey);
        PortPath = Files.Path("ttyFPCM");

        var psi = new ProcessStartInfo("socat") { RedirectStandardError = true };
        // raw,echo=0 passes bytes unchanged without echoing them, and ignoreeof keeps the
        // pseudo-terminal open across end of file.
        psi.ArgumentList.Add($"pty,raw,echo=0,link={PortPath},ignoreeof");
        // TrimEnd drops the trailing space when options is empty.
        psi.ArgumentList.Add($"EXEC:dotnet {dll} --serial {Serial} --fw-key {keyFile} --firmware {firmware} {options}".TrimEnd());
        _socat = Process.Start(psi)!;
        // Polls up to 100 times at 50 ms, about 5 s, for socat to create the link.
        for (int i = 0; i < 100 && !File.Exists(PortPath); i++) Thread.Sleep(50);
        if (!File.Exists(PortPath)) throw new InvalidOperationException("socat did not create " + PortPath);
    }

    /// <summary>A package for the stand-in's firmware key, or for another key.</summary>
    public string Package(string version, byte[]? key = null)
    {
        // Names the file like fpcm_1_0_17.fpk, the pattern PackageVersionInfo.Resolve reads
        // versions from.
        var path = Files.Path($"fpcm_{version.Replace('.', '_')}.fpk");
        FpkPackageBuilder.Build(Files.AppHex($"app-{version}.hex", version), path, key ?? FirmwareKey, new FpkMetadata { FirmwareVersion = version });
        return path;
    }

    /// <summary>Sends <paramref name="command"/> and returns the first reply line starting with <paramref name="prefix"/>.</summary>
    public static string? Ask(FpcmProgrammer p, string command, string prefix, int timeoutMs = 2000)
    {
        // Drains pending input first so an earlier reply cannot match.
        p.ReadAvailable();
        p.WriteCommand(command);
        var sw = Stopwatch.StartNew();
        var text = new StringBuilder();
        while (sw.ElapsedMilliseconds < timeoutMs)
        {
            text.Append(p.ReadAvailable());
            // Searches all text gathered so far, so a reply split across several reads is still
            // found.
            var line = text.ToString().Split('\n').FirstOrDefault(l => l.StartsWith(prefix));
            if (line != null) return line.Trim();
            Thread.Sleep(20);
        }
        return null;
    }

    public void Dispose()
    {
        // Kill(true) also ends the process socat started; errors are swallowed so that Dispose and
        // file cleanup still run.
        try { _socat.Kill(true); _socat.WaitForExit(2000); } catch { }
        _socat.Dispose();
        Files.Dispose();
    }
}
