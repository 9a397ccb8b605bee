using System;
using System.Collections.Generic;
using System.Linq;

namespace FPCMCore;

/// <summary>
/// The capability model of one firmware version: its calibration-parameter descriptions
/// (<see cref="SettingSpec"/>: key, value range and, where known, the factory default), plus the
/// optional <c>ff_pt*</c> table.
///
/// Known keys:
///   BASE GAIN START PRIME HANDOFF
///   FPGAIN KP KI KD
///   STAGEEN STAGEON STAGEOFF STAGE3ON
///   NPUMPS                          — number of pumps enabled (1..3)
/// Newer releases add:
///   P2MIN                           — pump-2 low-pressure cutoff limit
/// On older firmware it is simply absent from <see cref="FirmwareCapability.Settings"/>, so callers can
/// query <see cref="Supports"/>/<see cref="Get"/> without worrying whether the connected unit has the key.
/// </summary>
public sealed record FirmwareCapability
{
    /// <param name="FfAxisDefault">the nominal axis value for each <c>ff_pt*</c> slot, or null for
    /// versions without the table.</param>
    /// <param name="FfDutyDefault">nominal duty per slot, or null.</param>
    /// <param name="DesPressDefault">nominal desired pressure per slot, or null.</param>
    public FirmwareCapability(FirmwareVersionInfo Version, IReadOnlyList<SettingSpec> Settings, int? FfPoints = null, FirmwareVersionInfo? MinFlashBack = null, string Notes = "", float[]? FfAxisDefault = null, float[]? FfDutyDefault = null, float[]? DesPressDefault = null)
    {
        this.Version = Version;
        this.Settings = Settings;
        this.FfPoints = FfPoints;
        this.MinFlashBack = MinFlashBack;
        this.Notes = Notes;
        this.FfAxisDefault = FfAxisDefault;
        this.FfDutyDefault = FfDutyDefault;
        this.DesPressDefault = DesPressDefault;
    }

    public FirmwareVersionInfo Version { get; init; }
    public IReadOnlyList<SettingSpec> Settings { get; init; }

    /// <summary>Number of points in the <c>ff_pt*</c> table, or null if not implemented.</summary>
    public int? FfPoints { get; init; }

    /// <summary>The lowest version that can be flashed back to, if known.</summary>
    public FirmwareVersionInfo? MinFlashBack { get; init; }

    public string Notes { get; init; }

    /// <summary>Nominal axis value per <c>ff_pt*</c> slot (e.g. 1.0.15: &quot;-14 … 32&quot; in 10 steps) — or
    /// null for versions without the table.</summary>
    public float[]? FfAxisDefault { get; init; }

    /// <summary>Nominal duty per <c>ff_pt*</c> slot (the &quot;Normal&quot; curve), or null.</summary>
    public float[]? FfDutyDefault { get; init; }

    /// <summary>Nominal desired pressure per <c>ff_pt*</c> slot (the &quot;Normal&quot; curve); per-package
    /// <c>.fpk</c> metadata overrides it. Or null.</summary>
    public float[]? DesPressDefault { get; init; }

    /// <summary>True if this firmware exposes the given key.</summary>
    public bool Supports(string key) => Settings.Any(s => string.Equals(s.Key, key, StringComparison.OrdinalIgnoreCase));

    public SettingSpec? Get(string key) => Settings.FirstOrDefault(s => string.Equals(s.Key, key, StringComparison.OrdinalIgnoreCase));

    public void Deconstruct(out FirmwareVersionInfo Version, out IReadOnlyList<SettingSpec> Settings, out int? FfPoints, out FirmwareVersionInfo? MinFlashBack, out string Notes, out float[]? FfAxisDefault, out float[]? FfDutyDefault, out float[]? DesPressDefault)
    {
        Version = this.Version;
        Settings = this.Settings;
        FfPoints = this.FfPoints;
        MinFlashBack = this.MinFlashBack;
        Notes = this.Notes;
        FfAxisDefault = this.FfAxisDefault;
        FfDutyDefault = this.FfDutyDefault;
        DesPressDefault = this.DesPressDefault;
    }
}

/// <summary>A setting that exists + has a known valid range only on or after a given firmware version.</summary>
public sealed record SettingsRequirement(
    string Description,
    FirmwareVersionInfo MinVersion,
    Func<TuningProfile, bool> Applies);

/// <summary>
/// The capability table. <see cref="For"/> resolves the most-recent model at or below a given firmware
/// version; <see cref="Known"/> is the built-in baseline table; <see cref="SettingsRequirements"/> lists
/// the newer-firmware-only parameters with the predicate that decides when they apply.
/// </summary>
public static class FirmwareCapabilities
{
    /// <summary>Picks the capability record for <paramref name="version"/>: the exact model if known, otherwise
    /// the nearest model below it (or the lowest one) with its defaults dropped.</summary>
    public static FirmwareCapability For(FirmwareVersionInfo version, IReadOnlyList<FirmwareCapability>? table = null)
    {
        // A null table falls back to the built-in baseline, so callers can pass their own list for
        // tests or overrides.
        table ??= Known;
        // Picks the highest model at or below the version; if the version is below every model,
        // the lowest model is used instead. First throws on an empty table.
        var exact = table.Where(c => c.Version <= version).OrderBy(c => c.Version).LastOrDefault()
                    ?? table.OrderBy(c => c.Version).First();
        // Exact match keeps its defaults; anything else falls through to the stripped copy below.
        if (exact.Version == version) return exact;
        // No exact model for this version -> keep the known structure + ranges from the nearest below it,
        // but DROP its defaults: those were detected on other images, and applying them would be a guess
        // dressed up as a default.
        return exact with
        {
            Version = version,
            Settings = exact.Settings.Select(x => x with { Default = null }).ToArray(),
            FfAxisDefault = null, FfDutyDefault = null, DesPressDefault = null,
            Notes = exact.Notes + " Defaults unknown for this exact version.",
        };
    }

    /// <summary>
    /// Same as <see cref="For(FirmwareVersionInfo, IReadOnlyList{FirmwareCapability})"/>, but prefer the
    /// .fpk package's own metadata when present — the package is the authoritative source for what THIS
    /// image supports (ffpoints, keys, ranges, defaults).
    /// </summary>
    public static FirmwareCapability For(FirmwareVersionInfo version, FpkMetadata? meta)
    {
        // Starts from the modeled record, so anything the package leaves out (notes aside) comes
        // from the table or stays null.
        FirmwareCapability modeled = For(version);
        // Package settings only take over when the list is non-empty; a null or empty list keeps
        // the modeled record unchanged.
        if (meta?.Settings is { Count: > 0 } pslots)
        {
            // -1 marks "point count unknown" for Overlay, which then accepts package arrays of any
            // length.
            int pts = meta.FfPoints ?? modeled.FfPoints ?? -1;
            // Package keys and ranges replace the modeled list entirely; a package default wins,
            // else the modeled default for the same key (case-insensitive) is kept.
            return modeled with
            {
                Settings = pslots.Select(x => new SettingSpec(x.Key, x.Min, x.Max, x.Default ?? modeled.Get(x.Key)?.Default)).ToArray(),
                FfPoints = meta.FfPoints ?? modeled.FfPoints,
                FfAxisDefault = Overlay(meta.FfAxisDefault, modeled.FfAxisDefault, pts),
                FfDutyDefault = Overlay(meta.FfDutyDefault, modeled.FfDutyDefault, pts),
                DesPressDefault = Overlay(meta.DesPressDefault, modeled.DesPressDefault, pts),
                Notes = "From package metadata.",
            };
        }
        return modeled;
    }

    /// <summary>
    /// Package array is used when non-empty and its length matches pts (or pts is unknown);
    /// otherwise the table array only if its length equals pts, else null. With pts -1 a table
    /// array never matches, so it drops out.
    /// </summary>
    private static float[]? Overlay(List<float>? meta, float[]? table, int pts)
        => meta is { Count: > 0 } m && (pts < 0 || m.Count == pts) ? m.ToArray()
           : (table != null && table.Length == pts ? table : null);

    // ---- Known parameter descriptions per firmware track -------------------------------------
    // The fields are parameter DESCRIPTIONS (key, valid range, defaults), not settings to
    // re-apply. Keep these in step with the manufacturer firmware.

    private static readonly SettingSpec[] Base107 =
    {
        new("BASE", 0, 150), new("GAIN", 0, 5), new("START", 0, 150), new("PRIME", 0, 100), new("HANDOFF", 1, 60),
        new("FPGAIN", 0.5f, 2), new("KP", 0, 10), new("KI", 0, 10), new("KD", 0, 10),
        new("STAGEEN", 0, 3), new("STAGEON", 20, 100), new("STAGEOFF", 10, 95),
        new("STAGE3ON", 20, 100), new("NPUMPS", 1, 3),
    };

    // ---- Nominal (factory) defaults of the 1.0.15 firmware ----
    private static readonly SettingSpec[] Base115 =
    {
        new("BASE", 0, 150, 58), new("GAIN", 0, 5, 1), new("START", 0, 150, 58), new("PRIME", 0, 100, 85),
        new("HANDOFF", 1, 60, 20), new("FPGAIN", 0.5f, 2, 1.09f), new("KP", 0, 10, 0.5f), new("KI", 0, 10, 4.7f),
        new("KD", 0, 10, 0), new("STAGEEN", 0, 3, 3), new("STAGEON", 20, 100, 60), new("STAGEOFF", 10, 95, 50),
        new("STAGE3ON", 20, 100, 90), new("NPUMPS", 1, 3, 2), new("P2MIN", 0, 80, 30),
    };
    /// <summary>
    /// Ten axis slots, matching FfPoints 10 on the 1.0.15 and 1.0.17 records; Overlay discards
    /// arrays of other lengths.
    /// </summary>
    private static readonly float[] FfAxis115 = { -14f, -10f, -6f, -3f, 0f, 4f, 9f, 16f, 24f, 32f };
    private static readonly float[] FfDuty115 = { 36f, 48f, 53f, 56f, 61f, 66f, 73f, 83f, 92f, 100f };
    /// <summary>
    /// Desired pressure per slot is 58 plus the axis value, floored at 0; e.g. axis -14 gives 44,
    /// axis 32 gives 90.
    /// </summary>
    private static readonly float[] DesPress115 = FfAxis115.Select(a => Math.Max(0f, 58f + a * 1.0f)).ToArray(); // BASE + 1*axis

    /// <summary>The built-in baseline table: <c>1.0.7</c> (basic setting set, no ff table),
    /// <c>1.0.15</c> (adds the 10-point ff table and <c>P2MIN</c>) and <c>1.0.17</c> (same as 1.0.15).</summary>
    public static IReadOnlyList<FirmwareCapability> Known { get; } = new FirmwareCapability[]
    {
        new(new FirmwareVersionInfo(1, 0, 7), Base107, Notes: "From hex strings; ranges assumed = 1.0.15; defaults unknown."),
        new(new FirmwareVersionInfo(1, 0, 15), Base115, FfPoints: 10,
            Notes: "From source. Adds P2MIN.", FfAxisDefault: FfAxis115, FfDutyDefault: FfDuty115, DesPressDefault: DesPress115),
        new(new FirmwareVersionInfo(1, 0, 17), Base115, FfPoints: 10,
            Notes: "From source. Same cal set and defaults as 1.0.15.", FfAxisDefault: FfAxis115, FfDutyDefault: FfDuty115, DesPressDefault: DesPress115),
    };

    /// <summary>Newer-firmware-only parameters: P2MIN (from 1.0.15) counts while pump 2 is staged.</summary>
    public static IReadOnlyList<SettingsRequirement> SettingsRequirements { get; } = new[]
    {
        new SettingsRequirement("the pump-2 low-pressure cutoff (P2MIN)", new FirmwareVersionInfo(1, 0, 15),
            t => t.NumPumps >= 2 && ((int)Math.Round(t.StageEnable) & 1) != 0 && t.StageP2MinPct > 0),
    };
}
