/*
 * Checks tuning profile JSON: a full round trip with no load notes, partial files filled with
 * defaults and noted, and refusal of non-profile text. It also checks preset index loading in
 * listed order with bad entries refused, and a built-in preset made from firmware defaults only
 * for versions that define them.
 */
namespace FPCMCore.Tests;

public class TuningProfileTests : IDisposable
{
    private readonly TestFiles _files = new();

    public void Dispose() => _files.Dispose();

    [Fact]
    public void SaveAndLoad_RoundTripAndNoteWhatWasFilledIn()
    {
        var p = new TuningProfile { MapAxisPsi = new[] { -10f, 0f, 10f }, FfDutyPct = new[] { 30f, 50f, 70f }, DesPressPsi = new[] { 48f, 58f, 68f }, Kp = 0.5f, NumPumps = 3 };
        p.Save(_files.Path("a.fpt"));
        var back = TuningProfile.Load(_files.Path("a.fpt"));
        Assert.Equal(p.FfDutyPct, back.FfDutyPct);
        Assert.Equal(0.5f, back.Kp);
        Assert.Equal(3f, back.NumPumps);
        Assert.Empty(back.LoadNotes);

        // Lowercase kp still binds, a null table and an unknown key are tolerated, and missing
        // fields take defaults.
        File.WriteAllText(_files.Path("b.fpt"), """{ "kp": 1.5, "MapAxisPsi": null, "Colour": "red" }""");
        var partial = TuningProfile.Load(_files.Path("b.fpt"));
        Assert.Equal(1.5f, partial.Kp);
        Assert.Empty(partial.MapAxisPsi);
        Assert.Equal(2f, partial.NumPumps);
        // Exactly four notes are expected, including ones naming the unknown key and a missing
        // table.
        Assert.Equal(4, partial.LoadNotes.Count);
        Assert.Contains(partial.LoadNotes, n => n.Contains("Colour"));
        Assert.Contains(partial.LoadNotes, n => n.Contains("DesPressPsi"));

        // Plain text, a top-level array and a preset index object are all refused as profiles.
        foreach (var text in new[] { "not json", "[1, 2]", """{ "Presets": [] }""" })
        {
            File.WriteAllText(_files.Path("c.fpt"), text);
            Assert.Throws<InvalidDataException>(() => TuningProfile.Load(_files.Path("c.fpt")));
        }
    }

    [Fact]
    public void PresetsLoad_KeepsTheIndexOrderAndRefusesBadEntries()
    {
        new TuningProfile { Kp = 1 }.Save(_files.Path("street.fpt"));
        new TuningProfile { Kp = 2 }.Save(_files.Path("race.fpt"));
        File.WriteAllText(_files.Path(TuningPresets.IndexFile), """{ "Presets": [ { "Name": "Race", "File": "race.fpt" }, { "Name": "Street", "File": "street.fpt" } ] }""");

        var presets = TuningPresets.Load(_files.Dir);
        // Order follows the index listing, and each name gets the profile from its listed file.
        Assert.Equal(new[] { "Race", "Street" }, presets.Select(p => p.Name));
        Assert.Equal(new[] { 2f, 1f }, presets.Select(p => p.Profile.Kp));

        // Each entry is bad: an empty name, a path leaving the folder, an absent file, and the
        // index itself used as a profile.
        foreach (var entry in new[] { """{ "Name": "", "File": "race.fpt" }""", """{ "Name": "X", "File": "../race.fpt" }""", """{ "Name": "X", "File": "missing.fpt" }""", """{ "Name": "X", "File": "presets.json" }""" })
        {
            File.WriteAllText(_files.Path(TuningPresets.IndexFile), $$"""{ "Presets": [ {{entry}} ] }""");
            // Either exception type counts as a refusal.
            Assert.True(Record.Exception(() => TuningPresets.Load(_files.Dir)) is InvalidDataException or FileNotFoundException);
        }
    }

    [Fact]
    public void FromFirmwareDefaults_BuildsTheShippedTuneOnlyWhereDefaultsAreKnown()
    {
        var preset = TuningPresets.FromFirmwareDefaults(FirmwareCapabilities.For(new FirmwareVersionInfo(1, 0, 15)))!;
        Assert.Equal(TuningPresets.AsBuiltName, preset.Name);
        Assert.Equal(58f, preset.Profile.BasePressPsi);
        Assert.Equal(30f, preset.Profile.StageP2MinPct);
        Assert.Equal(10, preset.Profile.FfDutyPct.Length);
        Assert.Equal(44f, preset.Profile.DesPressPsi[0]);

        // Versions 1.0.16 and 1.0.7 yield null, as no defaults are known for them.
        Assert.Null(TuningPresets.FromFirmwareDefaults(FirmwareCapabilities.For(new FirmwareVersionInfo(1, 0, 16))));
        Assert.Null(TuningPresets.FromFirmwareDefaults(FirmwareCapabilities.For(new FirmwareVersionInfo(1, 0, 7))));
    }
}
