using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace FPCMCore;

/// <summary>One row of the preset catalog — a human name, the profile file it points at, and an optional one-line subtitle.</summary>
public sealed record TuningPreset(string Name, string File, TuningProfile Profile)
{
    /// <summary>One short line of plain language under the preset's name. Unset where the name says it all.</summary>
    public string Subtitle { get; init; }

    /// <summary>True if there is a subtitle to show.</summary>
    public bool HasSubtitle => !string.IsNullOrEmpty(Subtitle);
}

/// <summary>
/// Loader for the bundled tune presets. Presets are ordinary tune-profile files, described
/// by a small <c>presets.json</c> index that names each one and the file it lives in.
/// There is no built-in copy: a missing folder, a missing index, or a stale index is an
/// error the user must see, because a silently partial preset menu is indistinguishable
/// from a capability bug.
/// </summary>
public static class TuningPresets
{
    public const string IndexFile = "presets.json";
    public const string AsBuiltName = "As-Built Config";

    /// <summary>Load the catalog rooted at <paramref name="folder"/>, in the index's own order. Every file is parsed up front, and a parse error means a broken shipped preset.</summary>
    public static IReadOnlyList<TuningPreset> Load(string folder)
    {
        // A missing folder or index throws from the file read, and a JSON "null" index throws
        // here, so neither case yields an empty menu.
        var index = JsonSerializer.Deserialize<Index>(File.ReadAllText(Path.Combine(folder, IndexFile)))
            ?? throw new InvalidDataException("Preset index is empty.");
        var presets = new List<TuningPreset>();
        foreach (var e in index.Presets)
        {
            // Whitespace-only names or files count as missing, matching the empty-string defaults
            // an omitted field leaves in Entry.
            if (string.IsNullOrWhiteSpace(e.Name) || string.IsNullOrWhiteSpace(e.File))
                throw new InvalidDataException("Preset entry needs a Name and a File.");
            // Only a bare file name passes, so an entry such as "../x.json" or "sub/x.json" is
            // rejected and every profile stays inside the preset folder.
            if (Path.GetFileName(e.File) != e.File)
                throw new InvalidDataException($"Preset file must be a plain file name: {e.File}");
            // Each profile is parsed here rather than on selection, so one broken file fails the
            // whole load instead of leaving a partial menu.
            presets.Add(new TuningPreset(e.Name, e.File, TuningProfile.Load(Path.Combine(folder, e.File))) { Subtitle = e.Subtitle });
        }
        return presets;
    }

    /// <summary>
    /// The firmware's own compiled defaults as a ready-to-stage tune: every gain, the whole
    /// FF curve, and the whole setpoint schedule exactly as that firmware ships them. Null
    /// when the firmware lacks the default tables or any of the required default values,
    /// because then there is nothing honest to build.
    /// </summary>
    public static TuningPreset? FromFirmwareDefaults(FirmwareCapability cap)
    {
        var axis = cap.FfAxisDefault;
        var ff = cap.FfDutyDefault;
        var dp = cap.DesPressDefault;

        // A null default for any listed key means there is nothing complete to stage, so the whole
        // preset is withheld rather than built with holes.
        if (axis is null || axis.Length == 0 || ff is null || dp is null
            || new[] { "BASE", "GAIN", "START", "PRIME", "HANDOFF", "FPGAIN", "KP", "KI", "KD", "STAGEEN", "STAGEON", "STAGEOFF", "STAGE3ON", "NPUMPS" }
                .Any(k => cap.Get(k)?.Default is null))
            return null;

        // The three curves are cloned so edits to the staged profile never write back into the
        // capability's own default arrays.
        var p = new TuningProfile
        {
            FirmwareVersion = cap.Version.ToString(),
            Notes = $"Firmware defaults for {cap.Version}",
            MapAxisPsi = (float[])axis.Clone(),
            FfDutyPct = (float[])ff.Clone(),
            DesPressPsi = (float[])dp.Clone(),
            BasePressPsi = cap.Get("BASE")!.Default!.Value,
            MapPressGain = cap.Get("GAIN")!.Default!.Value,
            DesStartPressPsi = cap.Get("START")!.Default!.Value,
            PrimeDcPct = cap.Get("PRIME")!.Default!.Value,
            PrimeHandoffPsi = cap.Get("HANDOFF")!.Default!.Value,
            FpGain = cap.Get("FPGAIN")!.Default!.Value,
            Kp = cap.Get("KP")!.Default!.Value,
            Ki = cap.Get("KI")!.Default!.Value,
            Kd = cap.Get("KD")!.Default!.Value,
            StageEnable = cap.Get("STAGEEN")!.Default!.Value,
            StageOnPct = cap.Get("STAGEON")!.Default!.Value,
            StageOffPct = cap.Get("STAGEOFF")!.Default!.Value,
            Stage3OnPct = cap.Get("STAGE3ON")!.Default!.Value,
            NumPumps = cap.Get("NPUMPS")!.Default!.Value,
        };
        // If the firmware reports a P2MIN default, stage it as the stage-2 minimum;
        // otherwise leave StageP2MinPct alone.
        if (cap.Get("P2MIN")?.Default is float p2min) p.StageP2MinPct = p2min;
        // The file name is empty because this preset lives in no file; only the catalog loaded
        // from the index carries real file names.
        return new TuningPreset(AsBuiltName, "", p) { Subtitle = $"Firmware {cap.Version} defaults" };
    }

    /// <summary>
    /// Presets defaults to an empty list, so an index without that property loads as an empty
    /// catalog rather than failing.
    /// </summary>
    private sealed class Index { public List<Entry> Presets { get; set; } = new(); }
    private sealed class Entry { public string Name { get; set; } = ""; public string File { get; set; } = ""; public string Subtitle { get; set; } = ""; }
}
