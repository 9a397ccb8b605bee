using System.Globalization;

namespace FPCMCore;

/// <summary>
/// Safety net across a firmware flash: backs up the settings an update can reset and writes
/// them back afterwards.
///
/// <para>
/// The restore takes the <b>target</b> firmware's capability into account:
/// </para>
/// <list type="bullet">
///   <item><b>Keys the target does not have</b> are not sent, rather than sent and rejected.</item>
///   <item><b>A setting that cannot be restored</b> is not silently dropped. It is set to the
///     target firmware's own default where that is known, and that is reported to the caller.</item>
/// </list>
/// <para>
/// The planning lives in <see cref="PlanRestore"/> and does not touch the device, so it is
/// testable without one.
/// </para>
/// </summary>
public static class SettingsPreservation
{
    /// <summary>Minimum gap STAGEOFF must keep below STAGEON and STAGE3ON.</summary>
    public const float StageHysteresisPct = 5f;

    /// <summary>Accepted range for a MAP-axis value, in PSI.</summary>
    public const float AxisMinPsi = -20f;
    public const float AxisMaxPsi = 60f;
    public const float DesPressMinPsi = 0f;
    public const float DesPressMaxPsi = 255f;

    /// <summary>Reset list tag for the fuel curve; kept distinct from per-key tags.</summary>
    public const string FfTable = "FF curve";

    /// <summary>Reset list tag for the pressure table.</summary>
    public const string DesPressTable = "Pressure table";

    /// <summary>Where pre-update profiles are written.</summary>
    public static string BackupFolder =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                     "FPCM", "Backups");

    /// <summary>Read everything that a firmware update can reset.</summary>
    public static TuningProfile? Capture(FpcmController c, string firmwareVersion = "",
                                         string notes = "Pre-update backup")
    {
        // An existing session is reused. Otherwise one authentication attempt is made.
        if (!c.IsAuthenticated && !c.Authenticate(2500)) return null;
        var map = c.ReadFfMap(3000);
        var tbl = c.ReadDesPressTable(2000);
        var cal = c.ReadCalParams(2000);
        // If any of the three reads fails, the whole capture returns null. There is no partial
        // profile.
        if (map == null || tbl == null || cal == null) return null;

        return new TuningProfile
        {
            Notes             = notes,
            FirmwareVersion   = firmwareVersion ?? "",
            MapAxisPsi        = map.MapAxisPsi,
            FfDutyPct         = map.Duty,
            DesPressPsi       = tbl.Cells,
            BasePressPsi      = cal.BasePressPsi,
            MapPressGain      = cal.MapPressGain,
            DesStartPressPsi  = cal.DesStartPressPsi,
            PrimeDcPct        = cal.PrimeDcPct,
            PrimeHandoffPsi   = cal.PrimeHandoffPsi,
            FpGain            = cal.FpGain,
            Kp = cal.Kp, Ki = cal.Ki, Kd = cal.Kd,
            StageOnPct        = cal.StageOnPct,
            StageOffPct       = cal.StageOffPct,
            Stage3OnPct       = cal.Stage3OnPct,
            StageP2MinPct     = cal.StageP2MinPct,
            NumPumps          = cal.NumPumps,
            StageEnable       = cal.StageEnable,
        };
    }

    /// <summary>Save a backup before flashing. Returns the file path.</summary>
    public static string SaveBackup(TuningProfile profile, string? serial = null)
    {
        Directory.CreateDirectory(BackupFolder);
        var id = string.IsNullOrWhiteSpace(serial) ? "module" : serial.Trim();
        // Characters that are invalid in file names are replaced in the serial, so it can form
        // part of the file name.
        foreach (var ch in Path.GetInvalidFileNameChars()) id = id.Replace(ch, '_');
        var path = Path.Combine(BackupFolder,
            $"pre-update-{id}-{DateTime.Now:yyyyMMdd-HHmmss}.fpt");
        profile.Save(path);
        return path;
    }

    /// <summary>Does the saved profile differ from what the module now reports?</summary>
    public static bool DiffersFromModule(TuningProfile saved, TuningProfile current)
    {
        // Values within 0.02 count as equal, so 3.00 and 3.015 match. This absorbs rounding in the
        // module's read-back.
        bool Same(float a, float b) => Math.Abs(a - b) <= 0.02f;
        bool SameArr(float[] a, float[] b)
        {
            // Arrays of different lengths always count as a difference, which triggers a restore.
            if (a.Length != b.Length) return false;
            for (int i = 0; i < a.Length; i++) if (!Same(a[i], b[i])) return false;
            return true;
        }
        return !SameArr(saved.MapAxisPsi, current.MapAxisPsi)
            || !SameArr(saved.FfDutyPct, current.FfDutyPct)
            || !SameArr(saved.DesPressPsi, current.DesPressPsi)
            || !Same(saved.BasePressPsi, current.BasePressPsi)
            || !Same(saved.MapPressGain, current.MapPressGain)
            || !Same(saved.DesStartPressPsi, current.DesStartPressPsi)
            || !Same(saved.PrimeDcPct, current.PrimeDcPct)
            || !Same(saved.PrimeHandoffPsi, current.PrimeHandoffPsi)
            || !Same(saved.FpGain, current.FpGain)
            || !Same(saved.Kp, current.Kp) || !Same(saved.Ki, current.Ki) || !Same(saved.Kd, current.Kd)
            || !Same(saved.StageOnPct, current.StageOnPct)
            || !Same(saved.StageOffPct, current.StageOffPct)
            || !Same(saved.Stage3OnPct, current.Stage3OnPct)
            || !Same(saved.StageP2MinPct, current.StageP2MinPct)
            || !Same(saved.NumPumps, current.NumPumps)
            || !Same(saved.StageEnable, current.StageEnable);
    }

    /// <summary>
    /// Compare current settings with the backup and restore only if the update changed them.
    /// </summary>
    public static RestoreResult RestoreIfReset(FpcmController c, TuningProfile backup, Action<string>? log = null)
    {
        var current = Capture(c);
        if (current == null)
        {
            log?.Invoke("Could not read module settings after update.");
            return RestoreResult.Failed;
        }

        // When the module already matches the backup within tolerance, nothing is written.
        if (!DiffersFromModule(backup, current)) return RestoreResult.NothingToDo;

        log?.Invoke("Update reset some settings; restoring your saved configuration…");
        if (!Apply(c, backup)) return RestoreResult.Failed;
        return RestoreResult.Restored;
    }

    /// <summary>
    /// Restore the tuning CAL block (pressure targets, PID, stage thresholds) and, when the
    /// module's axis length matches the profile, the fuel curve and pressure table.
    /// Returns true on success.
    /// </summary>
    public static bool Apply(FpcmController c, TuningProfile p)
    {
        bool Ok(string key, float v) => c.WriteCalScalar(key, v, 1500);

        if (!c.IsAuthenticated && !c.Authenticate(2500)) return false;
        var map = c.ReadFfMap(3000);
        // The CAL-only overload silently leaves the curve and table alone when the map cannot be
        // read or the module's axis length differs from the backup's.
        if (map != null && map.MapAxisPsi.Length == p.MapAxisPsi.Length)
        {
            if (!c.WriteFfMapAxis(p.MapAxisPsi, 1500)) return false;
            if (!c.WriteFfCurve(p.FfDutyPct, 1500)) return false;
            if (!c.SaveFfToEeprom(3000)) return false;

            // The pressure table shares the curve's axis, so it is written only when its length
            // matches that axis.
            if (p.DesPressPsi.Length == p.MapAxisPsi.Length)
            {
                if (!c.WriteDesPressTable(p.DesPressPsi, 1500)) return false;
                if (!c.SaveDesPressToEeprom(3000)) return false;
            }
        }

        // A failed write stops the sequence. Scalars already written stay on the module but are
        // not saved to EEPROM.
        if (!Ok("BASE",    p.BasePressPsi))     return false;
        if (!Ok("GAIN",    p.MapPressGain))     return false;
        if (!Ok("START",   p.DesStartPressPsi)) return false;
        if (!Ok("PRIME",   p.PrimeDcPct))       return false;
        if (!Ok("HANDOFF", p.PrimeHandoffPsi))  return false;
        if (!Ok("FPGAIN",  p.FpGain))           return false;
        if (!Ok("KP", p.Kp)) return false;
        if (!Ok("KI", p.Ki)) return false;
        if (!Ok("KD", p.Kd)) return false;
        if (!Ok("STAGEEN",  p.StageEnable))  return false;
        if (!Ok("STAGEON",  p.StageOnPct))   return false;
        if (!Ok("STAGEOFF", p.StageOffPct))  return false;
        if (!Ok("STAGE3ON", p.Stage3OnPct))  return false;
        if (!Ok("P2MIN",    p.StageP2MinPct)) return false;
        if (!Ok("NPUMPS",   p.NumPumps)) return false;
        return c.SaveCalToEeprom(3000);
    }

    /// <summary>
    /// Uses the invariant culture so reasons read the same on every locale. NaN and infinities get
    /// explicit text.
    /// </summary>
    private static string F(float v) => float.IsNaN(v) ? "NaN"
                                      : float.IsInfinity(v) ? (v > 0 ? "+Inf" : "-Inf")
                                      : v.ToString("0.###", CultureInfo.InvariantCulture);

    /// <summary>
    /// Decide — without touching the device — what restoring <paramref name="p"/> onto firmware
    /// described by <paramref name="cap"/> would do.
    /// </summary>
    /// <remarks>
    /// Planning is separated from execution because the interesting part is "which keys are
    /// safe to send", and that is pure logic. The CAL list comes from <see cref="CalKeys"/>
    /// rather than being re-listed here.
    /// <para>
    /// <paramref name="livePoints"/> is the module's own report of the axis length; it is
    /// checked in addition to the catalog's <see cref="FirmwareCapability.FfPoints"/>.
    /// </para>
    /// </remarks>
    public static RestorePlan PlanRestore(TuningProfile p, FirmwareCapability cap, int? livePoints = null)
    {
        var skipped  = new List<string>();
        var resets   = new Dictionary<string, SettingReset>(StringComparer.OrdinalIgnoreCase);
        var good     = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);

        // Record a reset, keeping the first reason for a key that turns up twice.
        void Reset(string key, string reason)
        {
            // Keys compare case-insensitively here, so "stageon" and "STAGEON" count as the same
            // key.
            if (resets.ContainsKey(key)) return;
            // A key unknown to the target gives d == null, so the reset is recorded with
            // DefaultKnown false and no value is written for it.
            var d = cap.Get(key)?.Default;
            resets[key] = new SettingReset(key, reason, d, d != null);
            // A setting reset to the firmware's own default must not be written back as the
            // old value.
            good.Remove(key);
        }

        // ---- scalar settings --------------------------------------------------------
        var present = new List<string>();
        foreach (var (key, get) in CalKeys)
        {
            var spec = cap.Get(key);
            // Keys the target does not have go to Skipped, not Resets. They are never written and
            // never count against the restore.
            if (spec == null) { skipped.Add(key); continue; }
            present.Add(key);

            float v = get(p);
            // A NaN or infinite value fails here before the range test, because comparisons with
            // NaN are always false and it would otherwise pass the range check.
            if (!float.IsFinite(v))
                Reset(key, $"backup value {F(v)} is not a number");
            else if (v < spec.Min || v > spec.Max)
                Reset(key, $"backup value {F(v)} is outside {F(spec.Min)}..{F(spec.Max)}");
            else
                good[key] = v;
        }

        // The stage thresholds must keep their gap, so when one of them cannot be restored
        // or the gap is violated, all of them are reset together.
        var stages = new[] { "STAGEON", "STAGE3ON", "STAGEOFF" }
            .Where(present.Contains).ToArray();
        if (stages.Length > 0)
        {
            bool anyGood = stages.Any(good.ContainsKey);
            string? why = null;
            // Unchecked and Get are local functions declared further down, and C# allows using
            // them here. The gap check is skipped when a stage key was reset with no known
            // default, because its real value on the module cannot be known. If every stage key
            // was already reset, nothing from the backup is left to protect, so no extra reason is
            // recorded.
            if (stages.Any(Unchecked) && anyGood)
                why = "STAGEOFF/STAGEON/STAGE3ON could not be checked (a related default is unknown)";
            else if (Get("STAGEOFF") is float off
                     && off > (Math.Min(Get("STAGEON") ?? float.MaxValue,
                                        Get("STAGE3ON") ?? float.MaxValue) - StageHysteresisPct))
                why = $"STAGEOFF {F(off)} must be at least {F(StageHysteresisPct)} below STAGEON {F(Get("STAGEON") ?? float.NaN)} and STAGE3ON {F(Get("STAGE3ON") ?? float.NaN)}";
            // Reset keeps the first reason it was given, so a key already reset for being out of
            // range keeps that reason rather than this one.
            if (why != null) foreach (var k in stages) Reset(k, why);
        }

        float?  Get(string k)
        {
            if (good.TryGetValue(k, out float v)) return v;
            return resets.TryGetValue(k, out var r) ? r.Default : null;
        }
        bool Unchecked(string k) => resets.TryGetValue(k, out var r) && !r.DefaultKnown;

        // ---- fuel curve -------------------------------------------------------------
        float[]? ffAxis = null, ffDuty = null, desPress = null;
        // The axis length comes from the backup. Catalog and live point counts are checked against
        // it below.
        int   axisLen = p.MapAxisPsi.Length;

        string? ffWhy = null;
        if (axisLen == 0)
            ffWhy = "backup has no curve";
        else if (p.FfDutyPct.Length != axisLen)
            ffWhy = $"curve has {p.FfDutyPct.Length} duty values for {axisLen} axis points";
        else if (cap.FfPoints is int expect && expect != axisLen)
            ffWhy = $"backup has {axisLen} points, firmware {cap.Version} uses {expect}";
        else if (livePoints is int live && live != axisLen)
            ffWhy = $"backup has {axisLen} points, module reports {live}";
        else for (int i = 0; i < axisLen && ffWhy == null; i++)
        {
            float a = p.MapAxisPsi[i], d = p.FfDutyPct[i];
            if (!float.IsFinite(d) || d < 0 || d > 100)
                ffWhy = $"point {i + 1} duty {F(d)} is outside 0..100";
            else if (!float.IsFinite(a) || a < AxisMinPsi || a > AxisMaxPsi)
                ffWhy = $"point {i + 1} MAP {F(a)} is outside {F(AxisMinPsi)}..{F(AxisMaxPsi)}";
            else if (i > 0 && a < p.MapAxisPsi[i - 1])
                ffWhy = $"MAP axis is not ascending at point {i + 1}";
        }

        bool defaultable = cap.FfAxisDefault != null && cap.FfDutyDefault != null;
        if (ffWhy == null)
        {
            ffAxis = p.MapAxisPsi;
            ffDuty = p.FfDutyPct;
        }
        else
        {
            // Table resets carry Default null. When defaults exist, DefaultKnown is true and
            // Describe reports "reset to defaults" rather than a single number.
            resets[FfTable] = new SettingReset(FfTable, ffWhy, null, defaultable);
            if (defaultable)
            {
                // ToArray gives the plan its own arrays, separate from the capability's defaults.
                ffAxis = cap.FfAxisDefault!.ToArray();
                ffDuty = cap.FfDutyDefault!.ToArray();
            }
        }

        // ---- pressure table ---------------------------------------------------------
        // The axis is the same one the fuel curve uses, so the two are checked together:
        // restoring a pressure table over an axis the firmware was reset to would be nonsense.
        string? ptWhy = null;
        // Whenever the curve is rejected, the table is rejected with it, even if its cells are
        // valid. It then falls back to the target's default table or to nothing.
        if (ffWhy != null)
            ptWhy = "its MAP axis (FF curve) was reset";
        else if (p.DesPressPsi.Length != axisLen)
            ptWhy = $"table has {p.DesPressPsi.Length} cells for {axisLen} axis points";
        else for (int i = 0; i < axisLen && ptWhy == null; i++)
        {
            float v = p.DesPressPsi[i];
            if (!float.IsFinite(v) || v < DesPressMinPsi || v > DesPressMaxPsi)
                ptWhy = $"cell {i + 1} value {F(v)} is outside {F(DesPressMinPsi)}..{F(DesPressMaxPsi)}";
        }

        if (ptWhy == null)
        {
            desPress = p.DesPressPsi;
        }
        else
        {
            bool ptDefaultable = cap.DesPressDefault != null;
            resets[DesPressTable] = new SettingReset(DesPressTable, ptWhy, null, ptDefaultable);
            if (ptDefaultable) desPress = cap.DesPressDefault!.ToArray();
        }

        // Writes lists only values taken from the backup. AllScalarWrites below also includes
        // known defaults for reset keys, and it is the list Apply sends.
        var scalar = CalKeys
            .Where(k => good.ContainsKey(k.Key))
            .Select(k => new PlannedWrite(k.Key, good[k.Key]))
            .ToList();

        var allScalar = CalKeys
            .Select(k =>
            {
                if (good.TryGetValue(k.Key, out float v)) return new PlannedWrite(k.Key, v);
                if (resets.TryGetValue(k.Key, out var r) && r.Default is float d) return new PlannedWrite(k.Key, d);
                // Entries left null here are dropped. The module keeps whatever value the flash
                // left.
                return null;  // unrestorable and its default unknown: leave it to the firmware
            })
            .Where(w => w != null)!
            .Cast<PlannedWrite>()
            .ToList();

        var order = CalKeys.Select(k => k.Key).Concat(new[] { FfTable, DesPressTable }).ToList();
        // Resets are reported in CalKeys write order, followed by the curve and then the table.
        var ordered = resets.Values.OrderBy(r => order.IndexOf(r.Key)).ToList();

        return new RestorePlan(scalar, ordered, skipped, ffAxis, ffDuty, desPress)
               with { AllScalarWrites = allScalar };
    }

    /// <summary>
    /// Write <paramref name="p"/> to a freshly-flashed module, but only the settings
    /// <paramref name="cap"/> says the target firmware supports; the rest are reset to its
    /// own defaults where known and reported rather than failing.
    /// </summary>
    /// <returns>
    /// True when everything that <i>could</i> be restored was. The plan, if any, is returned
    /// through <paramref name="plan"/> so the caller can say what was reset.
    /// </returns>
    public static bool Apply(FpcmController c, TuningProfile p, FirmwareCapability cap,
                             Action<string>? log, out RestorePlan? plan)
    {
        plan = null;
        if (!c.IsAuthenticated && !c.Authenticate(2500)) return false;

        var map = c.ReadFfMap(3000);
        // If the map read fails, livePoints is null, and only the catalog's point count is
        // checked.
        plan = PlanRestore(p, cap, map?.MapAxisPsi.Length);
        // Logging happens before any write, so the caller sees what will be skipped or reset even
        // if a later write fails.
        foreach (var k in plan.Skipped)
            log?.Invoke($"Not restored on {cap.Version} (not supported): {k}");
        foreach (var r in plan.Resets)
            log?.Invoke($"Reset on {cap.Version}: {r.Describe()}");

        // The curve and table are each saved to EEPROM as soon as they are written. The CAL block
        // is saved last, after all its scalars.
        if (plan.WriteFf)
        {
            if (!c.WriteFfMapAxis(plan.FfAxis!, 1500)) return false;
            if (!c.WriteFfCurve(plan.FfDuty!, 1500)) return false;
            if (!c.SaveFfToEeprom(3000)) return false;
        }

        if (plan.WriteDesPress)
        {
            if (!c.WriteDesPressTable(plan.DesPress!, 1500)) return false;
            if (!c.SaveDesPressToEeprom(3000)) return false;
        }

        foreach (var w in plan.AllScalarWrites)
            if (!c.WriteCalScalar(w.Key, w.Value, 1500)) return false;

        return c.SaveCalToEeprom(3000);
    }

    /// <summary>
    /// As <see cref="Apply(FpcmController, TuningProfile, FirmwareCapability, Action{string}?, out RestorePlan?)"/>,
    /// without returning the plan.
    /// </summary>
    public static bool Apply(FpcmController c, TuningProfile p, FirmwareCapability cap,
                             Action<string>? log = null) =>
        Apply(c, p, cap, log, out _);

    /// <summary>
    /// Compare current settings with the backup and restore only if the update changed them.
    /// Restores everything the <paramref name="target"/> firmware has, and reports what was
    /// reset on the rest rather than failing part way through.
    /// </summary>
    public static RestoreReport RestoreIfReset(FpcmController c, TuningProfile backup, FirmwareCapability target, Action<string>? log = null)
    {
        var current = Capture(c);
        if (current == null)
        {
            log?.Invoke("Could not read module settings after update.");
            return RestoreReport.Of(RestoreResult.Failed);
        }

        if (!DiffersFromModule(backup, current)) return RestoreReport.Of(RestoreResult.NothingToDo);

        log?.Invoke($"Update reset some settings; restoring the ones firmware {target.Version} supports…");
        bool ok = Apply(c, backup, target, log, out var plan);
        // The plan is null when authentication fails inside Apply, so an empty reset list is
        // reported.
        IReadOnlyList<SettingReset> resets = plan?.Resets ?? Array.Empty<SettingReset>();
        if (resets.Count > 0)
            log?.Invoke($"{resets.Count} setting(s) reset to firmware {target.Version} defaults.");
        return new RestoreReport(ok ? RestoreResult.Restored : RestoreResult.Failed, resets);
    }

    /// <summary>
    /// The scalar CAL settings, in the order they are written, with how each is read from a
    /// profile.
    /// </summary>
    public static IReadOnlyList<(string Key, Func<TuningProfile, float> Get)> CalKeys { get; } =
        new (string Key, Func<TuningProfile, float> Get)[]
        {
            ("BASE",     p => p.BasePressPsi),
            ("GAIN",     p => p.MapPressGain),
            ("START",    p => p.DesStartPressPsi),
            ("PRIME",    p => p.PrimeDcPct),
            ("HANDOFF",  p => p.PrimeHandoffPsi),
            ("FPGAIN",   p => p.FpGain),
            ("KP",       p => p.Kp),
            ("KI",       p => p.Ki),
            ("KD",       p => p.Kd),
            ("STAGEEN",  p => p.StageEnable),
            ("STAGEON",  p => p.StageOnPct),
            ("STAGE3ON", p => p.Stage3OnPct),
            ("STAGEOFF", p => p.StageOffPct),
            ("P2MIN",    p => p.StageP2MinPct),
            ("NPUMPS",   p => p.NumPumps),
        };

    /// <summary>One scalar CAL write.</summary>
    public sealed record PlannedWrite(string Key, float Value);

    /// <summary>A setting that could not be restored from the backup.</summary>
    public sealed record SettingReset(string Key, string Reason, float? Default, bool DefaultKnown)
    {
        public string Describe()
        {
            string what = DefaultKnown
                ? (Default is float d
                    ? "reset to " + d.ToString("0.###", CultureInfo.InvariantCulture)
                    : "reset to defaults")
                : "left at the firmware's own reset value (default unknown)";
            return $"{Key} {what}: {Reason}";
        }
    }

    /// <summary>What a restore onto a given firmware will write.</summary>
    public sealed record RestorePlan(IReadOnlyList<PlannedWrite> Writes,
                                     IReadOnlyList<SettingReset> Resets,
                                     IReadOnlyList<string> Skipped,
                                     float[]? FfAxis, float[]? FfDuty, float[]? DesPress)
    {
        /// <summary>Restorable values plus known defaults for the ones that were reset.</summary>
        public IReadOnlyList<PlannedWrite> AllScalarWrites { get; init; } = Array.Empty<PlannedWrite>();

        /// <summary>
        /// The curve is written only when both the axis and duty arrays are set. One without the
        /// other is never sent.
        /// </summary>
        public bool WriteFf => FfAxis != null && FfDuty != null;

        public bool WriteDesPress => DesPress != null;
    }

    /// <summary>
    /// The result of <see cref="RestoreIfReset(FpcmController, TuningProfile, FirmwareCapability, Action{string}?)"/>.
    /// </summary>
    public sealed record RestoreReport(RestoreResult Result, IReadOnlyList<SettingReset> Resets)
    {
        public static RestoreReport Of(RestoreResult r) => new(r, Array.Empty<SettingReset>());

        /// <summary>
        /// Null when nothing was reset, so callers can omit the summary line.
        /// </summary>
        public string? Summary => Resets.Count == 0
            ? null
            : $"{Resets.Count} setting{(Resets.Count == 1 ? " was" : "s were")} reset to defaults: "
              + string.Join(", ", Resets.Select(r => r.Key)) + ".";
    }

    /// <summary>
    /// The outcome of a restore.
    /// </summary>
    public enum RestoreResult
    {
        /// <summary>Nothing reset the settings, so nothing needed doing.</summary>
        NothingToDo,
        /// <summary>Some settings were reset and came back from the backup.</summary>
        Restored,
        /// <summary>The module could not be read back, or a write failed.</summary>
        Failed
    }
}
