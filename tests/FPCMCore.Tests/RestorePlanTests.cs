/*
 * Tests SettingsPreservation.PlanRestore and FirmwareCapabilities.For. PlanRestore turns a saved
 * TuningProfile and a target FirmwareCapability into a plan: scalar writes, skipped keys, resets
 * to defaults, and whether to write the feed-forward curve and the desired-pressure table. For
 * picks capabilities for a version, and package metadata can override them. Tune() is a 10-point
 * tune that the 1.0.15 capabilities accept unchanged, and each test alters one part of it.
 */
namespace FPCMCore.Tests;

public class RestorePlanTests
{
    private static readonly FirmwareCapability V115 = FirmwareCapabilities.For(new FirmwareVersionInfo(1, 0, 15));

    private static TuningProfile Tune() => new()
    {
        MapAxisPsi = new[] { -14f, -10f, -6f, -3f, 0f, 4f, 9f, 16f, 24f, 32f },
        FfDutyPct = new[] { 30f, 40f, 50f, 55f, 60f, 65f, 70f, 80f, 90f, 95f },
        DesPressPsi = new[] { 44f, 48f, 52f, 55f, 58f, 62f, 67f, 74f, 82f, 90f },
        BasePressPsi = 60, MapPressGain = 1, DesStartPressPsi = 60, PrimeDcPct = 80, PrimeHandoffPsi = 25,
        FpGain = 1.09f, Kp = 1, Ki = 2, Kd = 0, StageEnable = 1, StageOnPct = 70, StageOffPct = 55, Stage3OnPct = 90,
        StageP2MinPct = 40, NumPumps = 3,
    };

    [Fact]
    public void PlanRestore_WritesAValidTuneAsItIs()
    {
        // The third argument is the point count the module reports; 10 matches the tune's axis,
        // giving 15 scalar writes and both tables.
        var plan = SettingsPreservation.PlanRestore(Tune(), V115, 10);
        Assert.Empty(plan.Resets);
        Assert.Empty(plan.Skipped);
        Assert.Equal(15, plan.AllScalarWrites.Count);
        Assert.True(plan.WriteFf && plan.WriteDesPress);
    }

    [Fact]
    public void PlanRestore_SkipsKeysTheTargetLacksAndResetsOutOfRangeValuesToDefaults()
    {
        var t = Tune();
        t.Kp = 25;
        t.PrimeDcPct = float.NaN;
        // Against 1.0.7, P2MIN is listed as skipped, and neither P2MIN nor KP appears among the
        // writes.
        var old = SettingsPreservation.PlanRestore(t, FirmwareCapabilities.For(new FirmwareVersionInfo(1, 0, 7)));
        Assert.Contains("P2MIN", old.Skipped);
        Assert.DoesNotContain(old.AllScalarWrites, w => w.Key == "P2MIN" || w.Key == "KP");

        // Against 1.0.15, a KP of 25 lies outside 0..10 and is reset to 0.5, and the NaN PRIME is
        // reset as not a number. The reset KP is in AllScalarWrites but not in Writes.
        var plan = SettingsPreservation.PlanRestore(t, V115);
        var kp = Assert.Single(plan.Resets, r => r.Key == "KP");
        Assert.Equal(0.5f, kp.Default);
        Assert.Contains("outside 0..10", kp.Reason);
        Assert.Contains("not a number", Assert.Single(plan.Resets, r => r.Key == "PRIME").Reason);
        Assert.Equal(0.5f, plan.AllScalarWrites.Single(w => w.Key == "KP").Value);
        Assert.DoesNotContain(plan.Writes, w => w.Key == "KP");
    }

    [Fact]
    public void PlanRestore_ResetsAllStageThresholdsWhenTheGapIsTooSmall()
    {
        var t = Tune();
        // StageOffPct 68 sits only 2 below StageOnPct 70, so all three thresholds are reset in the
        // order shown, with STAGEOFF becoming 50.
        t.StageOffPct = 68;
        var plan = SettingsPreservation.PlanRestore(t, V115);
        Assert.Equal(new[] { "STAGEON", "STAGE3ON", "STAGEOFF" }, plan.Resets.Select(r => r.Key));
        Assert.Equal(50f, plan.AllScalarWrites.Single(w => w.Key == "STAGEOFF").Value);
    }

    [Fact]
    public void PlanRestore_ResetsCurveAndTableTogether()
    {
        var t = Tune();
        // Nine duty values against ten axis points reset the curve and the table together to the
        // 1.0.15 defaults, and a module reporting 8 points does the same to a full tune. Version
        // 1.0.16 has no defaults, so neither table is written.
        t.FfDutyPct = t.FfDutyPct[..9];
        var plan = SettingsPreservation.PlanRestore(t, V115);
        Assert.Contains("9 duty values for 10 axis points", plan.Resets.Single(r => r.Key == SettingsPreservation.FfTable).Reason);
        Assert.Equal(V115.FfDutyDefault, plan.FfDuty);
        Assert.Equal(V115.DesPressDefault, plan.DesPress);

        var live = SettingsPreservation.PlanRestore(Tune(), V115, livePoints: 8);
        Assert.Contains("module reports 8", live.Resets.Single(r => r.Key == SettingsPreservation.FfTable).Reason);

        var noDefaults = SettingsPreservation.PlanRestore(t, FirmwareCapabilities.For(new FirmwareVersionInfo(1, 0, 16)));
        Assert.False(noDefaults.WriteFf || noDefaults.WriteDesPress);
    }

    [Fact]
    public void CapabilitiesFor_PicksExactOrNearestBelowAndLetsPackageMetadataOverride()
    {
        Assert.Equal(58f, V115.Get("BASE")!.Default);

        // The between version keeps its own number 1.0.16 and supports P2MIN, but has no setting
        // defaults and no duty default.
        var between = FirmwareCapabilities.For(new FirmwareVersionInfo(1, 0, 16));
        Assert.Equal(new FirmwareVersionInfo(1, 0, 16), between.Version);
        Assert.True(between.Supports("p2min"));
        Assert.All(between.Settings, s => Assert.Null(s.Default));
        Assert.Null(between.FfDutyDefault);

        Assert.False(FirmwareCapabilities.For(new FirmwareVersionInfo(0, 9, 0)).Supports("P2MIN"));

        var meta = new FpkMetadata
        {
            FfPoints = 10,
            Settings = new() { new FpkSettingSpec { Key = "BASE", Min = 10, Max = 99 }, new FpkSettingSpec { Key = "KP", Min = 0, Max = 5, Default = 2 } },
            FfDutyDefault = Enumerable.Repeat(50f, 10).ToList(),
            DesPressDefault = Enumerable.Repeat(60f, 4).ToList(),
        };
        // With metadata, the settings become exactly the package's BASE and KP. BASE takes max 99
        // from the package but keeps the built-in default 58, and KP gets default 2. The 10-entry
        // duty default replaces the built-in one, but the 4-entry pressure default does not,
        // leaving 1.0.15's.
        var fromPackage = FirmwareCapabilities.For(new FirmwareVersionInfo(1, 0, 15), meta);
        Assert.Equal(new[] { "BASE", "KP" }, fromPackage.Settings.Select(s => s.Key));
        Assert.Equal(99f, fromPackage.Get("BASE")!.Max);
        Assert.Equal(58f, fromPackage.Get("BASE")!.Default);
        Assert.Equal(2f, fromPackage.Get("KP")!.Default);
        Assert.Equal(50f, fromPackage.FfDutyDefault![0]);
        Assert.Equal(V115.DesPressDefault, fromPackage.DesPressDefault);
    }
}
