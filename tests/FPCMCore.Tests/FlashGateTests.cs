/*
 * Checks how a package's version is resolved and how DowngradePolicy.Evaluate gates a flash.
 * Evaluate takes the running version string, the package, this console's version (fixed here at
 * 1.2.0), the current tune and the metadata recorded for the installed firmware. It returns a gate
 * of Allow, Confirm or Block, together with reasons and a downgrade flag. The cases show which
 * inputs lead to each gate. InstalledPackageStore keeps metadata by firmware version between
 * calls.
 */
namespace FPCMCore.Tests;

public class FlashGateTests
{
    private static readonly FirmwareVersionInfo Console = new(1, 2, 0);

    /// <summary>
    /// The version comes from ParseOrNull, so a string that does not parse gives a null version;
    /// the source label is "test".
    /// </summary>
    private static PackageVersionInfo Package(string version, FpkMetadata? meta = null) =>
        new(FirmwareVersionInfo.ParseOrNull(version), "test", meta);

    [Fact]
    public void Resolve_TakesTheMetadataVersionElseTheFileName()
    {
        var meta = new FpkMetadata { FirmwareVersion = "1.0.17" };
        // The metadata version 1.0.17 wins over the 1_0_9 in the file name, and Source mentions
        // metadata.
        var fromMeta = PackageVersionInfo.Resolve("fpcm_1_0_9.fpk", meta);
        Assert.Equal(new FirmwareVersionInfo(1, 0, 17), fromMeta.Version);
        Assert.Same(meta, fromMeta.Metadata);
        Assert.Contains("metadata", fromMeta.Source);

        // Without metadata the version is read from the file name, whatever directory the path
        // names; a name with no version gives null.
        var fromName = PackageVersionInfo.Resolve(@"C:\fw\fpcm_1_0_9.fpk", null);
        Assert.Equal(new FirmwareVersionInfo(1, 0, 9), fromName.Version);
        Assert.Contains("file name", fromName.Source);

        Assert.Null(PackageVersionInfo.Resolve("firmware.fpk", null).Version);
    }

    [Fact]
    public void InstalledPackageStore_FindsWhatWasRecordedForThatVersion()
    {
        // Record stores an entry under its FirmwareVersion; Find returns it only for that exact
        // version and returns null for another version, an unparsable string or null.
        InstalledPackageStore.Record(new FpkMetadata { FirmwareVersion = "7.7.7", MinFlashBackVersion = "7.7.1" });
        Assert.Equal("7.7.1", InstalledPackageStore.Find("7.7.7")!.MinFlashBackVersion);
        Assert.Null(InstalledPackageStore.Find("7.7.8"));
        Assert.Null(InstalledPackageStore.Find("garbage"));
        Assert.Null(InstalledPackageStore.Find(null));
    }

    [Fact]
    public void Evaluate_AllowsTheSameOrANewerVersionWithinTheMajor()
    {
        // The same version, a patch upgrade and a minor upgrade within major 1 are all allowed and
        // none counts as a downgrade.
        foreach (var v in new[] { "1.0.15", "1.0.17", "1.3.0" })
        {
            var d = DowngradePolicy.Evaluate("1.0.15", Package(v), Console, new TuningProfile(), null);
            Assert.Equal(FlashGate.Allow, d.Gate);
            Assert.False(d.IsDowngrade);
        }
    }

    [Fact]
    public void Evaluate_BlocksImpossibleInstalls()
    {
        // The package requires console 2.0.0 while this console is 1.2.0, so the flash is blocked.
        var newConsole = DowngradePolicy.Evaluate("1.0.15", Package("1.0.17", new FpkMetadata { FirmwareVersion = "1.0.17", MinConsoleVersion = "2.0.0" }), Console, null, null);
        Assert.Equal(FlashGate.Block, newConsole.Gate);
        Assert.Contains("Console 2.0.0", newConsole.Reasons[0]);

        // The installed firmware's metadata sets a flash-back floor of 1.0.15, so going to 1.0.7
        // is blocked rather than merely confirmed, and it is still flagged as a downgrade.
        var floor = DowngradePolicy.Evaluate("1.0.17", Package("1.0.7"), Console, null, new FpkMetadata { FirmwareVersion = "1.0.17", MinFlashBackVersion = "1.0.15" });
        Assert.Equal(FlashGate.Block, floor.Gate);
        Assert.Contains("1.0.15", floor.Reasons[0]);
        Assert.True(floor.IsDowngrade);

        // A package whose metadata carries a PayloadSha256 that does not check out is blocked,
        // with a message mentioning the hash.
        var damaged = new FpkMetadata { FirmwareVersion = "1.0.17", PayloadSha256 = "00" };
        var hash = DowngradePolicy.Evaluate("1.0.15", Package("1.0.17", damaged), Console, null, null);
        Assert.Equal(FlashGate.Block, hash.Gate);
        Assert.Contains("hash", hash.Message);
    }

    [Fact]
    public void Evaluate_AsksToConfirmDowngradesJumpsUnknownVersionsAndUnsupportedTuneSettings()
    {
        var down = DowngradePolicy.Evaluate("1.0.17", Package("1.0.15"), Console, null, null);
        Assert.Equal(FlashGate.Confirm, down.Gate);
        Assert.True(down.IsDowngrade);
        Assert.Contains("older", down.Reasons[0]);

        var jump = DowngradePolicy.Evaluate("1.0.17", Package("2.0.0"), Console, null, null);
        Assert.Equal(FlashGate.Confirm, jump.Gate);
        Assert.Contains("major", jump.Reasons[0]);

        // An empty running version cannot be compared, so any package needs confirmation.
        var unknown = DowngradePolicy.Evaluate("", Package("1.0.17"), Console, null, null);
        Assert.Equal(FlashGate.Confirm, unknown.Gate);
        Assert.Contains("cannot be compared", unknown.Reasons[0]);

        // Two pumps with StageEnable 1 and a P2MIN of 30, going from 1.0.7 to 1.0.9, needs
        // confirmation naming P2MIN. With StageEnable 2, or with a default tune going to 1.0.15,
        // the flash is allowed.
        var staged = new TuningProfile { NumPumps = 2, StageEnable = 1, StageP2MinPct = 30 };
        var tune = DowngradePolicy.Evaluate("1.0.7", Package("1.0.9"), Console, staged, null);
        Assert.Equal(FlashGate.Confirm, tune.Gate);
        Assert.Contains("P2MIN", tune.Reasons[0]);
        staged.StageEnable = 2;
        Assert.Equal(FlashGate.Allow, DowngradePolicy.Evaluate("1.0.7", Package("1.0.9"), Console, staged, null).Gate);
        Assert.Equal(FlashGate.Allow, DowngradePolicy.Evaluate("1.0.7", Package("1.0.15"), Console, new TuningProfile(), null).Gate);
    }
}
