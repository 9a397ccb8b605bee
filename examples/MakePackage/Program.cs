// Builds a firmware package from an application .ino.hex, or provisions a new module key.
//   MakePackage <app.ino.hex> <key file> <out.fpk> [version]
//   MakePackage provision <folder>
using FPCMCore;

try
{
    // Matches exactly two arguments with "provision" first; any other count falls through to the
    // package path.
    if (args is ["provision", var folder])
    {
        var a = Provisioning.CreateNew();
        Directory.CreateDirectory(folder);
        // Files are named by provisioning time to the second, and WriteAllText replaces a file of
        // the same name.
        var stamp = a.ProvisionedAt.ToString("yyyyMMdd-HHmmss");
        var keyPath = Path.Combine(folder, $"device-{stamp}.key");
        var hexPath = Path.Combine(folder, $"userrow-{stamp}.hex");
        File.WriteAllText(keyPath, a.KeyHex);
        File.WriteAllText(hexPath, a.UserrowHex);
        Console.WriteLine($"Key:     {keyPath}");
        Console.WriteLine($"USERROW: {hexPath} (place at 0x{Provisioning.UserrowAddress:X4})");
        return 0;
    }
    if (args.Length is not (3 or 4))
    {
        Console.Error.WriteLine("Usage: MakePackage <app.ino.hex> <key file> <out.fpk> [version]\n       MakePackage provision <folder>");
        return 2;
    }

    string version;
    // An explicit version is used as given, and the hex is not scanned.
    if (args.Length == 4) version = args[3];
    else
    {
        var found = FpkPackageBuilder.DetectVersionsInHex(args[0]);
        // The version is picked from the hex only when exactly one x.y.z string is found.
        if (found.Count != 1)
        {
            Console.Error.WriteLine(found.Count == 0
                ? "No x.y.z version found in the hex; give the version as the fourth argument."
                : $"Several versions found in the hex ({string.Join(", ", found)}); give the version as the fourth argument.");
            return 1;
        }
        version = found[0];
    }

    var key = FpkPackageBuilder.LoadKeyFile(args[1]);
    // Exit codes are 0 for success, 1 for a failed build or an unclear version, and 2 for wrong
    // usage.
    var r = FpkPackageBuilder.Build(args[0], args[2], key, new FpkMetadata { FirmwareVersion = version });
    Console.WriteLine($"Package: {r.OutputPath}");
    Console.WriteLine($"Version: {r.Metadata.FirmwareVersion}");
    Console.WriteLine($"Pages:   {r.AppPages} app + marker = {r.TotalPages}");
    Console.WriteLine($"Size:    {r.SizeBytes} bytes");
    Console.WriteLine($"SHA-256: {r.Sha256}");
    Console.WriteLine($"App CRC: 0x{r.AppCrc32:X8}");
    return 0;
}
catch (Exception ex) when (ex is IOException or InvalidDataException or ArgumentException or UnauthorizedAccessException)
{
    // Only these failure types become a one-line message with exit 1. Any other exception escapes
    // the program unhandled.
    Console.Error.WriteLine(ex.Message);
    return 1;
}
