namespace FPCMCore;

/// <summary>
/// The metadata of the package last installed for each firmware version, kept on this computer
/// beside <see cref="SettingsPreservation.BackupFolder"/> in the form of a package footer.
/// </summary>
public static class InstalledPackageStore
{
    public static string Folder =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                     "FPCM", "Installed");

    public static void Record(FpkMetadata metadata)
    {
        var path = PathFor(metadata.FirmwareVersion) ?? throw new ArgumentException("Package metadata has no firmware version.");
        Directory.CreateDirectory(Folder);
        File.WriteAllBytes(path, metadata.ToFooterBytes());
    }

    /// <summary>The metadata recorded for <paramref name="moduleVersion"/>, or null.</summary>
    public static FpkMetadata? Find(string? moduleVersion)
    {
        var path = PathFor(moduleVersion);
        return path != null && File.Exists(path) ? FpkMetadata.TryRead(path) : null;
    }

    private static string? PathFor(string? version) =>
        FirmwareVersionInfo.ParseOrNull(version) is { } v ? Path.Combine(Folder, $"{v}.fpkmeta") : null;
}
