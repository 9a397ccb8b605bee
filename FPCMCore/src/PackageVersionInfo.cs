namespace FPCMCore;

/// <summary>
/// The firmware version of a selected .fpk: from its metadata footer, else from its file name.
/// </summary>
public sealed record PackageVersionInfo(FirmwareVersionInfo? Version, string Source, FpkMetadata? Metadata)
{
    public static PackageVersionInfo Resolve(string? path, FpkMetadata? metadata)
    {
        if (FirmwareVersionInfo.ParseOrNull(metadata?.FirmwareVersion) is { } fromMeta)
            return new PackageVersionInfo(fromMeta, "package metadata", metadata);
        if (FirmwareVersionInfo.FromFileName(path) is { } fromName)
            return new PackageVersionInfo(fromName, "file name", metadata);
        return new PackageVersionInfo(null, "unknown", metadata);
    }
}
