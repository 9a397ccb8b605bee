namespace FPCMCore;

public enum FlashGate { Allow, Confirm, Block }

/// <summary>What <see cref="DowngradePolicy.Evaluate"/> decided, with one reason per cause.</summary>
public sealed record FlashDecision(FlashGate Gate, IReadOnlyList<string> Reasons, string Message, bool IsDowngrade);

/// <summary>
/// The installed-firmware gate: blocks impossible installs, asks to confirm downgrades, unusual
/// jumps, unknown versions and tunes that need settings the package lacks, allows the rest.
/// </summary>
public static class DowngradePolicy
{
    /// <summary>
    /// Block reasons outrank confirm reasons, and every cause is listed rather than only the first.
    /// IsDowngrade is true only when both versions parse and the package is lower.
    /// </summary>
    public static FlashDecision Evaluate(string? moduleVersion, PackageVersionInfo package,
        FirmwareVersionInfo? consoleVersion, TuningProfile? tune, FpkMetadata? installed,
        IReadOnlyList<SettingsRequirement>? requirements = null)
    {
        requirements ??= FirmwareCapabilities.SettingsRequirements;
        var module = FirmwareVersionInfo.ParseOrNull(moduleVersion);
        var pkg = package.Version;
        var meta = package.Metadata;
        var block = new List<string>();
        var confirm = new List<string>();

        // Runs only when both the package minimum and the console version parse; if either is
        // missing, the check is skipped.
        if (FirmwareVersionInfo.ParseOrNull(meta?.MinConsoleVersion) is { } minConsole && consoleVersion is { } console && console < minConsole)
            block.Add($"The package needs FPCM Console {minConsole} or newer (this is {console}).");
        if (pkg is { } p1 && FirmwareVersionInfo.ParseOrNull(installed?.MinFlashBackVersion) is { } minBack && p1 < minBack)
            block.Add($"Firmware {p1} is older than {minBack}, the lowest version the installed firmware can go back to.");
        if (meta is { PayloadHashValid: false } && !string.IsNullOrEmpty(meta.PayloadSha256))
            block.Add("The package is damaged: its payload hash does not match.");

        // False whenever either version is unknown, so the "cannot be compared" confirm reports
        // IsDowngrade false.
        bool downgrade = module is { } m && pkg is { } p && p < m;
        if (module is null || pkg is null)
            confirm.Add($"The versions cannot be compared (module {module?.ToString() ?? "unknown"}, package {pkg?.ToString() ?? "unknown"}).");
        else if (downgrade)
            confirm.Add($"Firmware {pkg} is older than the installed {module}.");
        else if (pkg.Value.Major != module.Value.Major)
            confirm.Add($"Firmware {pkg} is a different major version from the installed {module}.");
        // Requirements are checked only with a tune and a parsed package version, e.g. P2MIN when
        // flashing 1.0.7.
        if (tune != null && pkg is { } p2)
            foreach (var r in requirements.Where(r => r.MinVersion > p2 && r.Applies(tune)))
                confirm.Add($"Your tune uses {r.Description}, which needs firmware {r.MinVersion} or newer.");

        if (block.Count > 0)
            return new FlashDecision(FlashGate.Block, block, string.Join("\n", block), downgrade);
        if (confirm.Count > 0)
            return new FlashDecision(FlashGate.Confirm, confirm, string.Join("\n", confirm), downgrade);
        // Allow always carries no reasons and IsDowngrade false.
        return new FlashDecision(FlashGate.Allow, Array.Empty<string>(), $"Install firmware {pkg} over {module}.", false);
    }
}
