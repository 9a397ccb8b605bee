/*
 * Keeps an editable copy of a fuel-pump controller module's tuning data and writes it back to the
 * module. That data is the feed-forward duty curve over a map-pressure axis, the desired rail
 * pressure table, the live adaptation offsets and the calibration scalars. ReloadAsync reads
 * everything over the controller on worker threads, then rebuilds the observable collections on
 * the UI dispatcher and infers the rail mode from the table it read. Edits pass through the
 * generated Changed hooks, which clamp values and recompute the rail table. BurnAsync clamps again
 * and writes tables, scalars and EEPROM saves in a fixed order. Telemetry snapshots keep the
 * adaptation cells and the learned-curve overlay current. Two flags, _applyingDesFormula and
 * _clampingCalScalars, stop the hooks and recomputations from re-entering one another.
 */
using System.IO;
using System.Collections.ObjectModel;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using FPCMConsole.Models;
using FPCMConsole.Services;
using FPCMConsole.Views;
using FPCMCore;
using Microsoft.Win32;

namespace FPCMConsole.ViewModels;

public partial class TuningViewModel : ObservableObject
{
    /// <summary>
    /// Each Min/Max pair bounds one editable value. The partial Changed hooks clamp single edits
    /// into it, ClampAllCalScalars clamps again after bulk loads, and BurnAsync clamps once more as
    /// it writes.
    /// </summary>
    public const float PidGainMin = 0f;
    public const float PidGainMax = 10f;
    public const float PrimeDcMin = 0f;
    public const float PrimeDcMax = 100f;

    /// <summary>Fixed tune sensor rail scale — not user-editable; written on every Burn.</summary>
    public const float FixedFpGain = 1.09f;

    /// <summary>Fixed manifold (map) rail scale — not user-editable; written on every Burn.</summary>
    public const float FixedMapPressGain = 1.0f;

    public const float FpGainMin = 0.85f;
    public const float FpGainMax = 1.15f;
    public const float MapPressGainMin = 0.85f;
    public const float MapPressGainMax = 1.15f;
    /// <summary>
    /// The bounds for the crank/start target pressure. OnDesStartPressPsiChanged and BurnAsync
    /// enforce them.
    /// </summary>
    public const float DesStartPressMin = 0f;
    public const float DesStartPressMax = 100f;
    /// <summary>
    /// Every desired-pressure table cell is clamped into this range. This applies whether the cell
    /// came from a formula, the Custom draft, a burn or a captured draft.
    /// </summary>
    public const float DesPressMin = 20f;
    public const float DesPressMax = 125f;
    /// <summary>
    /// Also bounds DesOneToOneBasePsi, the intercept for the ratio modes. InferDesRailModeFromTable
    /// rejects any ratio whose implied intercept falls outside it.
    /// </summary>
    public const float BasePressMin = 30f;
    public const float BasePressMax = 90f;

    /// <summary>Default manual base feed pressure.</summary>
    public const float RecommendedBasePressPsi = 58f;

    /// <summary>
    /// The prime handoff must stay at least this far below the start target. With a start of 58 the
    /// handoff can be at most 57.99. The same value serves as the tolerance when
    /// SeedRatioBaseIfNeeded and SetDesModeStatic test whether a value still equals the 58 psi
    /// default.
    /// </summary>
    private const float HandoffBelowStartMarginPsi = 0.01f;

    /// <summary>Default recommended handoff gap below crank / Start target.</summary>
    public const float RecommendedHandoffBelowStartPsi = 20f;

    /// <summary>
    /// Bounds the learned offsets, in %DC, both in each adaptation cell's range and when telemetry
    /// values are copied in.
    /// </summary>
    public const float AdaptOffsetMin = -10f;
    public const float AdaptOffsetMax = 10f;

    /// <summary>
    /// Sets both gains with _clampingCalScalars raised, so OnFpGainChanged and
    /// OnMapPressGainChanged accept the write and do not react to it. The previous flag value is
    /// restored rather than cleared. This lets ClampAllCalScalars call it while its own flag is
    /// still meant to stay set.
    /// </summary>
    private void ApplyFixedSensorGains()
    {
        var was = _clampingCalScalars;
        _clampingCalScalars = true;
        try
        {
            FpGain = FixedFpGain;
            MapPressGain = FixedMapPressGain;
        }
        finally
        {
            _clampingCalScalars = was;
        }
    }

    private readonly MainViewModel _main;
    /// <summary>
    /// Incremented on each reload that gets a controller. A reload whose reads finish after a newer
    /// reload began finds its number stale and drops its results.
    /// </summary>
    private int _loadGeneration;
    /// <summary>
    /// Set whenever a load could not happen or failed. OnSessionChanged then retries the load on
    /// its next call.
    /// </summary>
    private bool _wantAutoLoad;
    /// <summary>
    /// Raised while code itself rewrites DesPressCells. Nested ApplyDesRailFormula and
    /// RestoreCustomDesDraft calls return at once, and the cell handler does not treat those writes
    /// as user edits.
    /// </summary>
    private bool _applyingDesFormula;
    /// <summary>
    /// While raised, the Changed hooks skip their per-value clamping and cascades, so bulk clamping
    /// can assign fields in its own order.
    /// </summary>
    private bool _clampingCalScalars;
    /// <summary>
    /// The feed-forward duty snapshot taken at load, burn, apply or profile load. The learned
    /// overlay and ApplyLearnedToBaseAsync add the adaptation offsets to this snapshot, not to the
    /// live cells.
    /// </summary>
    private float[]? _ffBaseline;
    /// <summary>Last user-entered values per duty-axis bin (Custom mode only).</summary>
    private float[]? _customDesDraft;
    /// <summary>
    /// The mode in force before the current change. OnDesRailModeChanged compares against it to
    /// notice when Custom is being left.
    /// </summary>
    private DesRailMode _desRailModeBeforeChange = DesRailMode.OneToOne;

    /// <summary>
    /// Subscribes to telemetry and keeps one handler on every cell in the axis and desired-pressure
    /// collections. Each collection change walks all cells, removing the handler and then adding it
    /// back, so cells already seen never get a second subscription.
    /// </summary>
    public TuningViewModel(MainViewModel main)
    {
        _main = main;
        main.Telemetry.SnapshotReceived += OnTelemetrySnapshot;

        MapAxisCells.CollectionChanged += (_, _) =>
        {
            foreach (var c in MapAxisCells)
            {
                c.PropertyChanged -= MapCell_PropertyChanged;
                c.PropertyChanged += MapCell_PropertyChanged;
            }

            // A change to the axis length resizes the adaptation and learned overlay collections
            // to match. In ratio or Static mode it also regenerates the rail table.
            EnsureAdaptCellsMatchAxis();

            if (IsRatioMode(DesRailMode) || DesRailMode == DesRailMode.Static)
                ApplyDesRailFormula();
        };

        DesPressCells.CollectionChanged += (_, _) =>
        {
            foreach (var c in DesPressCells)
            {
                c.PropertyChanged -= DesPressCell_PropertyChanged;
                c.PropertyChanged += DesPressCell_PropertyChanged;
            }
        };
    }

    /// <summary>
    /// Only Value changes count; a null property name means all properties changed. Writes made
    /// under _applyingDesFormula are ignored, so only user edits made in Custom mode update the
    /// saved draft.
    /// </summary>
    private void DesPressCell_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName is not (nameof(FloatCell.Value) or null))
            return;
        if (_applyingDesFormula)
            return;

        if (DesRailMode == DesRailMode.Custom)
            CaptureCustomDesDraft();
    }

    public LiveViewModel Live => _main.Live;

    /// <summary>
    /// Snapshots without an adaptation table are ignored. The update touches UI-bound collections,
    /// so it runs inline when there is no dispatcher or when already on the UI thread, and is
    /// queued onto the dispatcher otherwise.
    /// </summary>
    private void OnTelemetrySnapshot(TelemetrySnapshot snap)
    {
        if (snap is not { AdaptTableRowMajor: { Length: > 0 } at })
            return;

        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher is null || dispatcher.CheckAccess())
        {
            DispatchAdapt();
            return;
        }

        dispatcher.BeginInvoke(DispatchAdapt);

        void DispatchAdapt()
        {
            AdaptOffsetLive = snap.AdaptOffset;
            AdaptEnabledLive = snap.AdaptEnabled;
            AdaptStatusText = snap.AdaptEnabled
                ? $"Learning active · live offset {snap.AdaptOffset:+0.00;-0.00;0.00} %DC"
                : $"Waiting for stable operation · live offset {snap.AdaptOffset:+0.00;-0.00;0.00} %DC";

            // The cell count follows the length of the table the module sent, which can differ
            // from the current axis length.
            EnsureAdaptCellsMatchAxis(at.Length);

            var n = Math.Min(AdaptCells.Count, at.Length);
            for (var i = 0; i < n; i++)
            {
                // Each offset is clamped to ±10 %DC. It is written only when it moves by more than
                // 0.005, so repeated identical snapshots raise no change notifications.
                var v = Math.Clamp(at[i], AdaptOffsetMin, AdaptOffsetMax);
                if (Math.Abs(AdaptCells[i].Value - v) > 0.005f)
                    AdaptCells[i].Value = v;
            }

            // The overlay is recomputed after the offsets change so that baseline plus offset
            // stays in step.
            RefreshLearnedFfOverlay();
        }
    }

    /// <summary>
    /// Grows or shrinks from the end to the preferred count, or to the axis length when none is
    /// given. New cells start at a zero offset. A target of zero or less leaves the cells
    /// untouched, so an emptied axis does not wipe them. The learned overlay is resized to the same
    /// target.
    /// </summary>
    private void EnsureAdaptCellsMatchAxis(int? preferCount = null)
    {
        var target = preferCount ?? MapAxisCells.Count;
        if (target <= 0)
            return;

        while (AdaptCells.Count < target)
            AdaptCells.Add(MakeAdaptCell(AdaptCells.Count, 0f));
        while (AdaptCells.Count > target)
            AdaptCells.RemoveAt(AdaptCells.Count - 1);

        EnsureLearnedFfCellsMatchAxis(target);
    }

    private void EnsureLearnedFfCellsMatchAxis(int target)
    {
        if (target <= 0)
            return;

        while (LearnedFfCells.Count < target)
            LearnedFfCells.Add(MakeFfDutyCell(LearnedFfCells.Count, 0f));
        while (LearnedFfCells.Count > target)
            LearnedFfCells.RemoveAt(LearnedFfCells.Count - 1);
    }

    private static FloatCell MakeAdaptCell(int index, float value) => new()
    {
        Index = index,
        MinValue = AdaptOffsetMin,
        MaxValue = AdaptOffsetMax,
        Value = value
    };

    private void CaptureFfBaseline()
    {
        _ffBaseline = FfDutyCells.Select(c => c.Value).ToArray();
        RefreshLearnedFfOverlay();
    }

    /// <summary>
    /// Sizes the overlay to the larger of the duty and adaptation counts. For each bin it adds the
    /// offset, or 0 when absent, to the baseline duty, then clamps to 0–100. Where no baseline
    /// exists it falls back to the live duty cell, then to 0. A base of 40 and an offset of -2.5
    /// give 37.5; a base of 98 and an offset of +5 give 100.
    /// </summary>
    private void RefreshLearnedFfOverlay()
    {
        var n = Math.Max(FfDutyCells.Count, AdaptCells.Count);
        if (n == 0)
            return;

        EnsureLearnedFfCellsMatchAxis(n);
        for (var i = 0; i < n; i++)
        {
            var baseDuty = _ffBaseline != null && i < _ffBaseline.Length
                ? _ffBaseline[i]
                : (i < FfDutyCells.Count ? FfDutyCells[i].Value : 0f);
            var delta = i < AdaptCells.Count ? AdaptCells[i].Value : 0f;
            var learned = Math.Clamp(baseDuty + delta, 0f, 100f);
            if (Math.Abs(LearnedFfCells[i].Value - learned) > 0.005f)
                LearnedFfCells[i].Value = learned;
        }
    }

    /// <summary>
    /// Moving an axis point regenerates the table only in ratio and Static modes. A Custom table
    /// keeps its values when the axis changes.
    /// </summary>
    private void MapCell_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName is not (nameof(FloatCell.Value) or null))
            return;
        if (!IsRatioMode(DesRailMode) && DesRailMode != DesRailMode.Static)
            return;

        ApplyDesRailFormula();
    }

    /// <summary>
    /// Stores the current table, clamped to the desired-pressure range, as the Custom draft. An
    /// empty table leaves the earlier draft in place.
    /// </summary>
    private void CaptureCustomDesDraft()
    {
        if (DesPressCells.Count == 0)
            return;

        _customDesDraft = DesPressCells
            .Select(c => Math.Clamp(c.Value, DesPressMin, DesPressMax))
            .ToArray();
    }

    /// <summary>
    /// With no draft yet, the current table becomes the draft and is left as it is. Otherwise the
    /// cells are first grown to the draft length. When an axis exists, they are then forced to the
    /// axis length. The draft fills the leading cells, and any cells beyond it repeat its last
    /// value. A 5-value draft on an 8-point axis gives three trailing cells equal to draft[4].
    /// </summary>
    private void RestoreCustomDesDraft()
    {
        if (_customDesDraft is not { Length: > 0 })
        {
            CaptureCustomDesDraft();
            return;
        }

        if (_applyingDesFormula)
            return;

        _applyingDesFormula = true;
        try
        {
            while (DesPressCells.Count < _customDesDraft.Length)
                DesPressCells.Add(new FloatCell { Index = DesPressCells.Count, Value = RecommendedBasePressPsi });

            while (DesPressCells.Count > _customDesDraft.Length &&
                   MapAxisCells.Count > 0 &&
                   DesPressCells.Count > MapAxisCells.Count)
                DesPressCells.RemoveAt(DesPressCells.Count - 1);

            var count = Math.Min(DesPressCells.Count, _customDesDraft.Length);
            if (MapAxisCells.Count > 0)
            {
                while (DesPressCells.Count < MapAxisCells.Count)
                    DesPressCells.Add(new FloatCell { Index = DesPressCells.Count, Value = RecommendedBasePressPsi });
                while (DesPressCells.Count > MapAxisCells.Count)
                    DesPressCells.RemoveAt(DesPressCells.Count - 1);
                count = Math.Min(DesPressCells.Count, _customDesDraft.Length);
            }

            for (var i = 0; i < count; i++)
                DesPressCells[i].Value = Math.Clamp(_customDesDraft[i], DesPressMin, DesPressMax);

            for (var i = count; i < DesPressCells.Count; i++)
            {
                var fill = count > 0 ? _customDesDraft[count - 1] : RecommendedBasePressPsi;
                DesPressCells[i].Value = Math.Clamp(fill, DesPressMin, DesPressMax);
            }
        }
        finally
        {
            _applyingDesFormula = false;
        }
    }

    /// <summary>
    /// Does nothing when already applying or when the axis is empty. The table is resized to the
    /// axis length, with new cells at 58 psi. Ratio modes compute base + ratio × map, Static uses
    /// the single Static level, and any other mode keeps each cell's value. Every cell is then
    /// clamped. With a base of 58 at ratio 1.5, map 20 gives 88, while map 50 gives 133 and is
    /// clamped to 125.
    /// </summary>
    public void ApplyDesRailFormula()
    {
        if (_applyingDesFormula)
            return;
        if (MapAxisCells.Count == 0)
            return;

        _applyingDesFormula = true;
        try
        {
            while (DesPressCells.Count < MapAxisCells.Count)
                DesPressCells.Add(new FloatCell { Index = DesPressCells.Count, Value = RecommendedBasePressPsi });
            while (DesPressCells.Count > MapAxisCells.Count)
                DesPressCells.RemoveAt(DesPressCells.Count - 1);

            var ratio = MapRatioForMode(DesRailMode);
            for (var i = 0; i < MapAxisCells.Count; i++)
            {
                var map = MapAxisCells[i].Value;
                float v = DesRailMode switch
                {
                    DesRailMode.OneToOne or DesRailMode.Ratio1p25 or DesRailMode.Ratio1p5 or DesRailMode.Ratio2 =>
                        DesOneToOneBasePsi + ratio * map,
                    DesRailMode.Static => DesStaticPsi,
                    _ => DesPressCells[i].Value
                };
                DesPressCells[i].Value = Math.Clamp(v, DesPressMin, DesPressMax);
            }
        }
        finally
        {
            _applyingDesFormula = false;
        }
    }

    /// <summary>
    /// Only when the ratio base is still at the 58 psi default and the manual base pressure differs
    /// from it does the ratio base adopt the base pressure. A BasePressPsi of 45 therefore turns a
    /// default ratio base of 58 into 45 before the ratio mode is entered.
    /// </summary>
    private void SeedRatioBaseIfNeeded()
    {
        if (Math.Abs(DesOneToOneBasePsi - RecommendedBasePressPsi) < HandoffBelowStartMarginPsi &&
            Math.Abs(BasePressPsi - RecommendedBasePressPsi) > HandoffBelowStartMarginPsi)
        {
            DesOneToOneBasePsi = BasePressPsi;
        }
    }

    [RelayCommand]
    private void SetDesModeOneToOne()
    {
        SeedRatioBaseIfNeeded();
        DesRailMode = DesRailMode.OneToOne;
    }

    [RelayCommand]
    private void SetDesModeRatio125()
    {
        SeedRatioBaseIfNeeded();
        DesRailMode = DesRailMode.Ratio1p25;
    }

    [RelayCommand]
    private void SetDesModeRatio15()
    {
        SeedRatioBaseIfNeeded();
        DesRailMode = DesRailMode.Ratio1p5;
    }

    [RelayCommand]
    private void SetDesModeRatio2()
    {
        SeedRatioBaseIfNeeded();
        DesRailMode = DesRailMode.Ratio2;
    }

    /// <summary>
    /// The Static level starts from the mean of the current table: cells of 50, 60 and 70 give 60.
    /// With no table it takes the start pressure, unless that is still at the 58 psi default, in
    /// which case the previous Static level stays.
    /// </summary>
    [RelayCommand]
    private void SetDesModeStatic()
    {
        if (DesPressCells.Count > 0)
            DesStaticPsi = DesPressCells.Average(c => c.Value);
        else if (Math.Abs(DesStartPressPsi - RecommendedBasePressPsi) > HandoffBelowStartMarginPsi)
            DesStaticPsi = DesStartPressPsi;

        DesRailMode = DesRailMode.Static;
    }

    [RelayCommand]
    private void SetDesModeCustom() => DesRailMode = DesRailMode.Custom;

    /// <summary>
    /// Runs after DesRailMode changes. Leaving Custom saves the draft before a formula can
    /// overwrite the cells. The Is* flags give each toggle binding its own boolean. Ratio and
    /// Static modes regenerate the table, and Custom brings its draft back. The previous mode is
    /// recorded last, so the comparison at the top always sees the mode being left.
    /// </summary>
    partial void OnDesRailModeChanged(DesRailMode value)
    {
        if (_desRailModeBeforeChange == DesRailMode.Custom && value != DesRailMode.Custom)
            CaptureCustomDesDraft();

        IsDesOneToOne = value == DesRailMode.OneToOne;
        IsDesRatio125 = value == DesRailMode.Ratio1p25;
        IsDesRatio15 = value == DesRailMode.Ratio1p5;
        IsDesRatio2 = value == DesRailMode.Ratio2;
        IsDesRatioMode = IsRatioMode(value);
        IsDesStatic = value == DesRailMode.Static;
        IsDesCustom = value == DesRailMode.Custom;
        IsDesCurveInteractive = value == DesRailMode.Custom;

        if (IsRatioMode(value) || value == DesRailMode.Static)
            ApplyDesRailFormula();
        else if (value == DesRailMode.Custom)
            RestoreCustomDesDraft();

        _desRailModeBeforeChange = value;
    }

    /// <summary>
    /// Static and Custom map to 0, but ApplyDesRailFormula never uses the ratio in those modes.
    /// </summary>
    public static float MapRatioForMode(DesRailMode mode) => mode switch
    {
        DesRailMode.OneToOne => 1.0f,
        DesRailMode.Ratio1p25 => 1.25f,
        DesRailMode.Ratio1p5 => 1.5f,
        DesRailMode.Ratio2 => 2.0f,
        _ => 0f
    };

    public static bool IsRatioMode(DesRailMode mode) =>
        mode is DesRailMode.OneToOne or DesRailMode.Ratio1p25 or DesRailMode.Ratio1p5 or DesRailMode.Ratio2;

    /// <summary>
    /// Outside bulk clamping, an out-of-range base is clamped. That write re-enters this hook with
    /// the clamped value, which then applies the formula, so returning here avoids a second run.
    /// The formula applies only in ratio modes, because Static and Custom do not use this base.
    /// </summary>
    partial void OnDesOneToOneBasePsiChanged(float value)
    {
        if (!_clampingCalScalars)
        {
            var c = Math.Clamp(value, BasePressMin, BasePressMax);
            if (c != value)
            {
                DesOneToOneBasePsi = c;
                return;
            }
        }

        if (IsRatioMode(DesRailMode))
            ApplyDesRailFormula();
    }

    partial void OnDesStaticPsiChanged(float value)
    {
        if (DesRailMode == DesRailMode.Static)
            ApplyDesRailFormula();
    }

    /// <summary>
    /// Clamps each edit into 0–10. Writing the clamped value re-enters the hook once with an
    /// in-range value, so 12 becomes 10 and the cascade stops there. The Ki, Kd, base pressure and
    /// prime duty hooks below work the same way.
    /// </summary>
    partial void OnKpChanged(float value)
    {
        if (_clampingCalScalars)
            return;
        var c = Math.Clamp(value, PidGainMin, PidGainMax);
        if (c != value)
            Kp = c;
    }

    partial void OnKiChanged(float value)
    {
        if (_clampingCalScalars)
            return;
        var c = Math.Clamp(value, PidGainMin, PidGainMax);
        if (c != value)
            Ki = c;
    }

    partial void OnKdChanged(float value)
    {
        if (_clampingCalScalars)
            return;
        var c = Math.Clamp(value, PidGainMin, PidGainMax);
        if (c != value)
            Kd = c;
    }

    partial void OnBasePressPsiChanged(float value)
    {
        if (_clampingCalScalars)
            return;
        var c = Math.Clamp(value, BasePressMin, BasePressMax);
        if (c != value)
            BasePressPsi = c;
    }

    /// <summary>
    /// Outside the clamping flag, any value more than 1e-6 away from the fixed gain is reset to it.
    /// Under the flag, any value is accepted.
    /// </summary>
    partial void OnMapPressGainChanged(float value)
    {
        if (_clampingCalScalars)
            return;
        if (Math.Abs(value - FixedMapPressGain) > 1e-6f)
            MapPressGain = FixedMapPressGain;
    }

    partial void OnFpGainChanged(float value)
    {
        if (_clampingCalScalars)
            return;
        if (Math.Abs(value - FixedFpGain) > 1e-6f)
            FpGain = FixedFpGain;
    }

    /// <summary>
    /// An out-of-range start is clamped and the method returns; the re-entered call with the
    /// clamped value then does the rest. The two recommendation properties derive from the start,
    /// so they are notified here. A handoff above the new maximum is pulled down: a start of 30
    /// with a handoff of 35 gives 29.99. Under bulk clamping this pull-down is skipped, and
    /// ClampAllCalScalars clamps the handoff itself.
    /// </summary>
    partial void OnDesStartPressPsiChanged(float value)
    {
        if (!_clampingCalScalars)
        {
            var c = Math.Clamp(value, DesStartPressMin, DesStartPressMax);
            if (c != value)
            {
                DesStartPressPsi = c;
                return;
            }
        }

        OnPropertyChanged(nameof(RecommendedHandoffRailPsi));
        OnPropertyChanged(nameof(RecommendedPrimeHandoffText));

        if (_clampingCalScalars)
            return;

        var maxHandoff = MaxHandoffForStart(value);
        if (PrimeHandoffPsi > maxHandoff)
            PrimeHandoffPsi = maxHandoff;
    }

    partial void OnPrimeDcPctChanged(float value)
    {
        if (_clampingCalScalars)
            return;
        var c = Math.Clamp(value, PrimeDcMin, PrimeDcMax);
        if (c != value)
            PrimeDcPct = c;
    }

    /// <summary>
    /// Keeps the handoff within 0 and 0.01 psi below the current start. A start of 0 forces a
    /// handoff of 0.
    /// </summary>
    partial void OnPrimeHandoffPsiChanged(float value)
    {
        if (_clampingCalScalars)
            return;
        var c = ClampHandoffBelowStart(value, DesStartPressPsi);
        if (c != value)
            PrimeHandoffPsi = c;
    }

    /// <summary>
    /// The start minus the 20 psi recommended gap, never below 0. A start of 58 gives 38, and a
    /// start of 15 gives 0.
    /// </summary>
    public float RecommendedHandoffRailPsi =>
        Math.Max(0f, DesStartPressPsi - RecommendedHandoffBelowStartPsi);

    public string RecommendedPrimeHandoffText =>
        $"Recommended: {Fmt(RecommendedHandoffBelowStartPsi)} psi below crank/start target " +
        $"(≈ {Fmt(RecommendedHandoffRailPsi)} psi rail when start is {Fmt(DesStartPressPsi)})";

    private static float MaxHandoffForStart(float startPsi) =>
        Math.Max(0f, startPsi - HandoffBelowStartMarginPsi);

    private static float ClampHandoffBelowStart(float handoffPsi, float startPsi) =>
        Math.Clamp(handoffPsi, 0f, MaxHandoffForStart(startPsi));

    /// <summary>
    /// Clamps every scalar with the flag raised, so the hooks neither cascade nor clamp against
    /// half-updated values. The start is clamped before the handoff because the handoff's limit
    /// depends on it. Stage values and the pump count come next. The pump flags and derived texts
    /// are then raised by hand because their hooks were suppressed. A nested call returns at once.
    /// </summary>
    private void ClampAllCalScalars()
    {
        if (_clampingCalScalars)
            return;

        _clampingCalScalars = true;
        try
        {
            Kp = Math.Clamp(Kp, PidGainMin, PidGainMax);
            Ki = Math.Clamp(Ki, PidGainMin, PidGainMax);
            Kd = Math.Clamp(Kd, PidGainMin, PidGainMax);
            PrimeDcPct = Math.Clamp(PrimeDcPct, PrimeDcMin, PrimeDcMax);
            ApplyFixedSensorGains();
            DesStartPressPsi = Math.Clamp(DesStartPressPsi, DesStartPressMin, DesStartPressMax);
            BasePressPsi = Math.Clamp(BasePressPsi, BasePressMin, BasePressMax);
            PrimeHandoffPsi = ClampHandoffBelowStart(PrimeHandoffPsi, DesStartPressPsi);

            ClampStageFieldsCore();
            NumPumps = Math.Clamp(NumPumps, 1, 3);

            SyncPumpCountFlags();
            OnPropertyChanged(nameof(IsPumpModeMatched));
            OnPropertyChanged(nameof(IsPumpModeStaged));
            OnPropertyChanged(nameof(StageSummaryText));
        }
        finally
        {
            _clampingCalScalars = false;
        }
    }

    /// <summary>
    /// A pump count outside 1–3 leaves all three flags false.
    /// </summary>
    private void SyncPumpCountFlags()
    {
        IsOnePump = NumPumps == 1;
        IsTwoPumps = NumPumps == 2;
        IsThreePumps = NumPumps == 3;
    }

    #region Stage / pump count

    // Observable booleans are the toggle bindings. Exactly one control mode and one pump
    // count are on at a time - the click handlers and partial Changed hooks below keep
    // them mutually exclusive so the UI can't show both pump-count radios checked at once.
    [ObservableProperty] private bool _isOnePump;
    [ObservableProperty] private bool _isTwoPumps = true;
    [ObservableProperty] private bool _isThreePumps;

    /// <summary>
    /// Derived from StageEnable and notified by OnStageEnableChanged and ClampAllCalScalars.
    /// </summary>
    public bool IsPumpModeMatched => !StageEnable;
    public bool IsPumpModeStaged => StageEnable;

    /// <summary>
    /// The off threshold has only a floor here; its ceiling is derived in ClampStageFieldsCore from
    /// both boost thresholds and the hysteresis constant.
    /// </summary>
    public const float StageOnMin = 20f;
    public const float StageOnMax = 95f;
    public const float StageOffMin = 10f;
    public const float Stage3OnMax = 98f;
    public const float StageP2MinMin = 0f;
    public const float StageP2MinMax = 80f;
    [ObservableProperty] private bool _stageEnable = true;
    [ObservableProperty] private float _stageOnPct = 60f;
    [ObservableProperty] private float _stageOffPct = 50f;
    [ObservableProperty] private float _stage3OnPct = 90f;
    [ObservableProperty] private float _stageP2MinPct = 30f;
    [ObservableProperty] private int _numPumps = 2;
    [ObservableProperty] private bool _startOnePump = true;

    /// <summary>
    /// One pump gives a fixed message whatever the staging. With staging off the text describes
    /// matched duty. With two or three pumps, staging lists the thresholds with at most one
    /// decimal, so an on-threshold of 60 prints "60%".
    /// </summary>
    public string StageSummaryText
    {
        get
        {
            if (NumPumps <= 1)
                return "Single pump — control mode does not apply";
            if (!StageEnable)
                return $"All pumps together — {NumPumps} pumps always run at the same duty";
            if (NumPumps == 2)
                return $"Staged — P2 floor {StageP2MinPct:0.#}% · boost from P1≥{StageOnPct:0.#}% → 100% · drop to floor < {StageOffPct:0.#}%";
            return $"Staged — P2 floor {StageP2MinPct:0.#}% · boost @ {StageOnPct:0.#}% · P3 ≥ {Stage3OnPct:0.#}% · floor < {StageOffPct:0.#}%";
        }
    }

    [RelayCommand]
    private void SetPumpModeMatched() => StageEnable = false;

    [RelayCommand]
    private void SetPumpModeStaged() => StageEnable = true;

    [RelayCommand]
    private void SetNumPumps1() => NumPumps = 1;

    [RelayCommand]
    private void SetNumPumps2() => NumPumps = 2;

    [RelayCommand]
    private void SetNumPumps3() => NumPumps = 3;

    partial void OnStageEnableChanged(bool value)
    {
        OnPropertyChanged(nameof(IsPumpModeMatched));
        OnPropertyChanged(nameof(IsPumpModeStaged));
        OnPropertyChanged(nameof(StageSummaryText));
    }

    /// <summary>
    /// Under bulk clamping each per-field notification is skipped. ClampAllCalScalars and
    /// CommitStageFieldClamps raise StageSummaryText once at the end.
    /// </summary>
    partial void OnStageOnPctChanged(float value)
    {
        if (_clampingCalScalars) return;
        OnPropertyChanged(nameof(StageSummaryText));
    }

    partial void OnStageOffPctChanged(float value)
    {
        if (_clampingCalScalars) return;
        OnPropertyChanged(nameof(StageSummaryText));
    }

    partial void OnStage3OnPctChanged(float value)
    {
        if (_clampingCalScalars) return;
        OnPropertyChanged(nameof(StageSummaryText));
    }

    partial void OnStageP2MinPctChanged(float value)
    {
        if (_clampingCalScalars) return;
        OnPropertyChanged(nameof(StageSummaryText));
    }

    /// <summary>
    /// Clamps both boost thresholds first, then limits off to the lower boost threshold minus the
    /// hysteresis constant. With on at 60 and on3 at 90, off may not exceed 60 minus that constant.
    /// If the ceiling falls below StageOffMin it is raised to StageOffMin. Only values that
    /// actually change are written back, which avoids needless notifications.
    /// </summary>
    private void ClampStageFieldsCore()
    {
        var on = Math.Clamp(StageOnPct, StageOnMin, StageOnMax);
        var on3 = Math.Clamp(Stage3OnPct, StageOnMin, Stage3OnMax);
        // Off threshold must be at least 5 % DC below both boost thresholds.
        var ceilOff = Math.Min(on, on3) - SettingsPreservation.StageHysteresisPct;
        if (ceilOff < StageOffMin) ceilOff = StageOffMin;
        var off = Math.Clamp(StageOffPct, StageOffMin, ceilOff);
        var p2min = Math.Clamp(StageP2MinPct, StageP2MinMin, StageP2MinMax);
        if (on != StageOnPct) StageOnPct = on;
        if (on3 != Stage3OnPct) Stage3OnPct = on3;
        if (off != StageOffPct) StageOffPct = off;
        if (p2min != StageP2MinPct) StageP2MinPct = p2min;
    }

    /// <summary>
    /// Runs the stage clamps under the flag so each field write raises no summary notification. One
    /// notification follows once all fields are consistent. A call made while bulk clamping is
    /// already under way does nothing.
    /// </summary>
    public void CommitStageFieldClamps()
    {
        if (_clampingCalScalars) return;
        _clampingCalScalars = true;
        try
        {
            ClampStageFieldsCore();
        }
        finally
        {
            _clampingCalScalars = false;
        }
        OnPropertyChanged(nameof(StageSummaryText));
    }

    /// <summary>
    /// A count outside 1–3 is clamped and re-enters the hook. Only an in-range count updates the
    /// radio flags and the summary.
    /// </summary>
    partial void OnNumPumpsChanged(int value)
    {
        if (_clampingCalScalars) return;
        var c = Math.Clamp(value, 1, 3);
        if (c != value)
        {
            NumPumps = c;
            return;
        }
        SyncPumpCountFlags();
        OnPropertyChanged(nameof(StageSummaryText));
    }

    #endregion

    /// <summary>
    /// All five collections are indexed by axis bin. They hold the map-pressure axis, the base duty
    /// curve, the desired rail pressure, the adaptation offsets, and the base-plus-offset overlay.
    /// </summary>
    public ObservableCollection<FloatCell> MapAxisCells { get; } = new();
    public ObservableCollection<FloatCell> FfDutyCells { get; } = new();
    public ObservableCollection<FloatCell> DesPressCells { get; } = new();
    public ObservableCollection<FloatCell> AdaptCells { get; } = new();
    public ObservableCollection<FloatCell> LearnedFfCells { get; } = new();

    [ObservableProperty] private bool _isActive;
    [ObservableProperty] private bool _isAuthenticated;
    [ObservableProperty] private string _authStatus = "Connect to unlock calibration";
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private string _statusMessage = "";
    [ObservableProperty] private bool _hasCurveData;
    [ObservableProperty] private bool _showAdvanced;
    [ObservableProperty] private DesRailMode _desRailMode = DesRailMode.OneToOne;
    /// <summary>
    /// These flags mirror DesRailMode for toggle bindings and are set only in OnDesRailModeChanged.
    /// Their initial values match the OneToOne default mode.
    /// </summary>
    [ObservableProperty] private bool _isDesOneToOne = true;
    [ObservableProperty] private bool _isDesRatio125;
    [ObservableProperty] private bool _isDesRatio15;
    [ObservableProperty] private bool _isDesRatio2;
    [ObservableProperty] private bool _isDesRatioMode = true;
    [ObservableProperty] private bool _isDesStatic;
    [ObservableProperty] private bool _isDesCustom;
    [ObservableProperty] private bool _isDesCurveInteractive;
    /// <summary>
    /// The intercept used by all four ratio modes, not just 1:1. It is bounded by the base-pressure
    /// range.
    /// </summary>
    [ObservableProperty] private float _desOneToOneBasePsi = RecommendedBasePressPsi;
    [ObservableProperty] private float _desStaticPsi = RecommendedBasePressPsi;
    [ObservableProperty] private float _basePressPsi = RecommendedBasePressPsi;
    [ObservableProperty] private float _kp;
    [ObservableProperty] private float _ki;
    [ObservableProperty] private float _kd;
    /// <summary>
    /// Both sensor gains start at, and are held to, their fixed constants.
    /// </summary>
    [ObservableProperty] private float _mapPressGain = FixedMapPressGain;
    [ObservableProperty] private float _desStartPressPsi = RecommendedBasePressPsi;
    [ObservableProperty] private float _primeDcPct = 85f;
    [ObservableProperty] private float _primeHandoffPsi = 20f;
    [ObservableProperty] private float _fpGain = FixedFpGain;
    [ObservableProperty] private float _adaptOffsetLive;
    [ObservableProperty] private bool _adaptEnabledLive;
    [ObservableProperty] private string _adaptStatusText = "Adaptation learns automatically while driving.";

    /// <summary>
    /// Waits up to 15 × 100 ms for a controller while the page stays active. Without one, or when
    /// unlocking fails, it sets _wantAutoLoad so a later session change retries. Reads run on
    /// worker threads. Their results are dropped if another reload started meanwhile. The
    /// collections are rebuilt on the dispatcher because they are bound to the UI.
    /// </summary>
    public async Task ReloadAsync(bool silent = false)
    {
        var c = _main.Telemetry.Controller;
        for (var i = 0; i < 15 && c is null && IsActive; i++)
        {
            await Task.Delay(100);
            c = _main.Telemetry.Controller;
        }

        if (c is null)
        {
            if (!silent)
                StatusMessage = "Not connected to application.";

            _wantAutoLoad = true;
            return;
        }

        // Taken before any await, so each overlapping reload gets a distinct number to compare
        // against after its reads.
        var gen = ++_loadGeneration;
        IsBusy = true;
        if (!silent)
            StatusMessage = "Loading calibration…";
        try
        {
            if (!await _main.TuningService.EnsureAuthAsync(c))
            {
                IsAuthenticated = false;
                AuthStatus = "Calibration locked";
                StatusMessage = "Could not unlock calibration.";
                _wantAutoLoad = true;
                return;
            }

            IsAuthenticated = true;
            AuthStatus = "Calibration unlocked — drag graph points to edit";
            var ff = await Task.Run(() => c.ReadFfMap());
            var dp = await Task.Run(() => c.ReadDesPressTable());
            var cal = await Task.Run(() => c.ReadCalParams());

            if (gen != _loadGeneration)
                return;

            await Application.Current.Dispatcher.InvokeAsync(() =>
            {
                // Clearing the axis runs its collection handler with an empty axis.
                // EnsureAdaptCellsMatchAxis and ApplyDesRailFormula both return at once on an
                // empty axis, so nothing is recomputed.
                MapAxisCells.Clear();
                FfDutyCells.Clear();
                DesPressCells.Clear();
                AdaptCells.Clear();
                LearnedFfCells.Clear();
                _ffBaseline = null;

                if (ff is not null)
                {
                    for (var i = 0; i < ff.MapAxisPsi.Length; i++)
                    {
                        // The adaptation cell is added first, so the axis handler finds it there
                        // and adds no second one.
                        AdaptCells.Add(MakeAdaptCell(i, 0f));
                        // Adding an axis cell runs the axis handler, which in ratio or Static mode
                        // regenerates the rail table from the old base. SetDesPressCells below
                        // overwrites every cell, so those interim values do not survive.
                        MapAxisCells.Add(new FloatCell { Index = i, Value = ff.MapAxisPsi[i] });
                        // A duty array shorter than the axis gives 0 % duty for the missing bins.
                        var duty = i < ff.Duty.Length ? ff.Duty[i] : 0f;
                        FfDutyCells.Add(MakeFfDutyCell(i, duty));
                    }

                    CaptureFfBaseline();
                }

                // With no table read, every cell gets 58 psi. Its length follows the axis, or the
                // value count when the axis is empty.
                SetDesPressCells(DesPressCells, dp?.Cells ?? [], MapAxisCells.Count);

                if (cal is not null)
                {
                    // Each assignment runs its own clamping hook. DesStartPressPsi is set before
                    // PrimeHandoffPsi, so the handoff is clamped against the loaded start and not
                    // the previous one.
                    Kp = cal.Kp;
                    Ki = cal.Ki;
                    Kd = cal.Kd;
                    BasePressPsi = cal.BasePressPsi;
                    DesStartPressPsi = cal.DesStartPressPsi;
                    PrimeDcPct = cal.PrimeDcPct;
                    PrimeHandoffPsi = cal.PrimeHandoffPsi;
                    ApplyFixedSensorGains();
                    // Setting the ratio base before the mode is inferred means a table that fits
                    // no ratio still has a sensible base for later ratio switches. The formula is
                    // held off meanwhile, so the table read from the module stays as it is.
                    _applyingDesFormula = true;
                    DesOneToOneBasePsi = cal.BasePressPsi;
                    _applyingDesFormula = false;

                    StageEnable = cal.IsStaged;
                    StartOnePump = cal.IsStartOnePump;
                    StageOnPct = cal.StageOnPct;
                    StageOffPct = cal.StageOffPct;
                    Stage3OnPct = cal.Stage3OnPct;
                    StageP2MinPct = cal.StageP2MinPct;
                    // The pump count arrives as a float and is rounded, then clamped: 2.6 gives 3
                    // and 0 gives 1.
                    NumPumps = (int)Math.Clamp(Math.Round(cal.NumPumps), 1, 3);

                    // Runs after every field is loaded, so cross-field limits such as handoff
                    // below start and off below boost see the final values.
                    ClampAllCalScalars();
                }

                HasCurveData = MapAxisCells.Count > 0;
                // Mode inference must follow the table and base load. The current table then
                // becomes the Custom draft, and the inferred mode is recorded as the previous mode
                // so the next change compares with it.
                InferDesRailModeFromTable();
                CaptureCustomDesDraft();
                _desRailModeBeforeChange = DesRailMode;
            });

            // A silent reload keeps whatever message was already shown.
            StatusMessage = silent ? StatusMessage : "Ready — drag points to adjust";
            if (!silent)
                _main.Log.Success("Settings loaded");
            _main.Log.Detail("Tuning tables loaded from module.");
        }
        catch (Exception ex)
        {
            StatusMessage = "Couldn’t load settings.";
            _main.Log.Error("Couldn’t load settings.");
            _main.Log.Detail(ex.ToString());
            // Any failure during unlocking, reading or rebuilding marks the load for another
            // automatic attempt.
            _wantAutoLoad = true;
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private Task ReloadCommandAsync() => ReloadAsync();

    [RelayCommand]
    private void ToggleAdvanced() => ShowAdvanced = !ShowAdvanced;

    /// <summary>
    /// Zeroes the local offsets and overlay only after the module reports that the reset succeeded.
    /// A failure or exception leaves the displayed offsets as they were.
    /// </summary>
    [RelayCommand]
    private async Task ResetAdaptationAsync()
    {
        var c = _main.Telemetry.Controller;
        if (c is null)
            return;

        IsBusy = true;
        try
        {
            var ok = await Task.Run(() => c.ResetAdaptation());
            if (ok)
            {
                foreach (var cell in AdaptCells)
                    cell.Value = 0f;
                RefreshLearnedFfOverlay();
                StatusMessage = "Adaptation table cleared";
                _main.Log.Success("Adaptation table reset");
            }
            else
            {
                StatusMessage = "Couldn’t reset adaptation";
                _main.Log.Error("Couldn’t reset adaptation table.");
            }
        }
        catch (Exception ex)
        {
            StatusMessage = "Couldn’t reset adaptation";
            _main.Log.Error("Couldn’t reset adaptation table.");
            _main.Log.Detail(ex.ToString());
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Folds the learned offsets into the base curve: each bin becomes baseline duty plus offset,
    /// clamped to 0–100. The module is asked in order to write the curve, save it to EEPROM and
    /// clear adaptation. The first step that fails stops the chain, and its name goes into the
    /// message. The local curve and offsets change only when all three steps succeed.
    /// </summary>
    [RelayCommand]
    private async Task ApplyLearnedToBaseAsync()
    {
        var c = _main.Telemetry.Controller;
        if (c is null)
        {
            StatusMessage = "Not connected.";
            return;
        }

        if (FfDutyCells.Count == 0)
        {
            StatusMessage = "No feed-forward curve loaded.";
            return;
        }

        IsBusy = true;
        StatusMessage = "Applying learned adaptation to base…";
        try
        {
            if (!await _main.TuningService.EnsureAuthAsync(c))
            {
                IsAuthenticated = false;
                StatusMessage = "Could not unlock calibration.";
                return;
            }

            IsAuthenticated = true;
            var n = FfDutyCells.Count;
            // Every duty bin needs an offset cell; missing ones are added with a zero offset.
            EnsureAdaptCellsMatchAxis(n);

            var newFf = new float[n];
            for (var i = 0; i < n; i++)
            {
                // The baseline from the last load, burn or apply takes precedence over the live
                // cell value. The live value is used only for bins past the baseline's end.
                var baseDuty = _ffBaseline != null && i < _ffBaseline.Length
                    ? _ffBaseline[i]
                    : FfDutyCells[i].Value;
                var delta = i < AdaptCells.Count ? AdaptCells[i].Value : 0f;
                newFf[i] = Math.Clamp(baseDuty + delta, 0f, 100f);
            }

            // Set inside the worker lambda and read after the await to name the step that failed.
            string? failStep = null;
            var ok = await Task.Run(() =>
            {
                if (!c.WriteFfCurve(newFf))
                {
                    failStep = "write FF curve";
                    return false;
                }

                if (!c.SaveFfToEeprom())
                {
                    failStep = "save FF to module";
                    return false;
                }

                if (!c.ResetAdaptation())
                {
                    failStep = "reset adaptation";
                    return false;
                }

                return true;
            });

            if (ok)
            {
                for (var i = 0; i < n; i++)
                    FfDutyCells[i].Value = newFf[i];
                foreach (var cell in AdaptCells)
                    cell.Value = 0f;

                // The new curve becomes the baseline, and with offsets at zero the overlay equals
                // it.
                CaptureFfBaseline();
                RefreshLearnedFfOverlay();
                StatusMessage = "Learned adaptation applied to base; adaptation reset";
                _main.Log.Success("Applied adaptation to feed-forward base");
                _main.Log.Detail("FF base updated and adapt table cleared on module.");
            }
            else
            {
                var step = failStep ?? "unknown step";
                StatusMessage = $"Couldn’t apply learned adaptation ({step})";
                _main.Log.Error($"Couldn’t apply adaptation to base curve ({step}).");
            }
        }
        catch (Exception ex)
        {
            StatusMessage = "Couldn’t apply learned adaptation";
            _main.Log.Error("Couldn’t apply adaptation to base curve.");
            _main.Log.Detail(ex.ToString());
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Brings the table and scalars into a consistent, clamped state on the UI thread, then writes
    /// on a worker thread. The order is axis, curve, FF save, rail table, rail save, the scalars
    /// and stage settings, then the calibration save. The first failing call stops the rest. On
    /// success the burned curve becomes the new baseline and the burned table the Custom draft.
    /// </summary>
    [RelayCommand]
    private async Task BurnAsync()
    {
        var c = _main.Telemetry.Controller;
        if (c is null) return;

        IsBusy = true;
        StatusMessage = "Burning…";
        try
        {
            if (!await _main.TuningService.EnsureAuthAsync(c))
            {
                IsAuthenticated = false;
                return;
            }

            IsAuthenticated = true;

            // Regenerates the formula-driven table so the burned table matches the current mode
            // and base, even if an edit slipped past the hooks.
            if (IsRatioMode(DesRailMode) || DesRailMode == DesRailMode.Static)
                ApplyDesRailFormula();

            // In ratio modes the BASE scalar takes the table's intercept. A ratio base of 50
            // therefore burns BASE as 50 regardless of the earlier manual value.
            if (IsRatioMode(DesRailMode))
                BasePressPsi = DesOneToOneBasePsi;

            ApplyFixedSensorGains();
            foreach (var cell in FfDutyCells)
                cell.Value = Math.Clamp(cell.Value, 0f, 100f);
            foreach (var cell in DesPressCells)
                cell.Value = Math.Clamp(cell.Value, DesPressMin, DesPressMax);
            ClampAllCalScalars();

            var ok = await Task.Run(() =>
            {
                var mapAxis = MapAxisCells.Select(x => x.Value).ToArray();
                var ffDuty = FfDutyCells.Select(x => Math.Clamp(x.Value, 0f, 100f)).ToArray();
                var desPress = DesPressCells.Select(x => Math.Clamp(x.Value, DesPressMin, DesPressMax)).ToArray();

                // An empty axis, curve or table skips its write, but the matching EEPROM save
                // still runs.
                if (mapAxis.Length > 0 && !c.WriteFfMapAxis(mapAxis))
                    return false;
                if (ffDuty.Length > 0 && !c.WriteFfCurve(ffDuty))
                    return false;
                if (!c.SaveFfToEeprom())
                    return false;
                if (desPress.Length > 0 && !c.WriteDesPressTable(desPress))
                    return false;
                if (!c.SaveDesPressToEeprom())
                    return false;

                if (!c.WriteCalScalar("BASE", Math.Clamp(BasePressPsi, BasePressMin, BasePressMax)))
                    return false;
                // Both gains are always written as their fixed constants, not the bound
                // properties.
                if (!c.WriteCalScalar("GAIN", FixedMapPressGain))
                    return false;
                if (!c.WriteCalScalar("START", Math.Clamp(DesStartPressPsi, DesStartPressMin, DesStartPressMax)))
                    return false;
                if (!c.WriteCalScalar("PRIME", Math.Clamp(PrimeDcPct, PrimeDcMin, PrimeDcMax)))
                    return false;
                if (!c.WriteCalScalar("HANDOFF", ClampHandoffBelowStart(PrimeHandoffPsi, DesStartPressPsi)))
                    return false;
                if (!c.WriteCalScalar("FPGAIN", FixedFpGain))
                    return false;
                if (!c.WriteCalScalar("KP", Math.Clamp(Kp, PidGainMin, PidGainMax)))
                    return false;
                if (!c.WriteCalScalar("KI", Math.Clamp(Ki, PidGainMin, PidGainMax)))
                    return false;
                if (!c.WriteCalScalar("KD", Math.Clamp(Kd, PidGainMin, PidGainMax)))
                    return false;

                // Stage / pump count
                var on = Math.Clamp(StageOnPct, StageOnMin, StageOnMax);
                // Recomputes the stage limits the same way as ClampStageFieldsCore, so values
                // written to the module satisfy the hysteresis rule even if the fields were not
                // committed.
                var on3 = Math.Clamp(Stage3OnPct, StageOnMin, Stage3OnMax);
                var ceilOff = Math.Min(on, on3) - SettingsPreservation.StageHysteresisPct;
                if (ceilOff < StageOffMin) ceilOff = StageOffMin;
                var off = Math.Clamp(StageOffPct, StageOffMin, ceilOff);
                // StageEnable and StartOnePump are combined into one scalar. LoadProfile reads
                // them back from bits 0 and 1 of that value.
                var stageEnable = FpcmController.CalParams.EncodeStageEnable(StageEnable, StartOnePump);
                if (!c.WriteCalScalar("STAGEEN", stageEnable))
                    return false;
                if (!c.WriteCalScalar("STAGEON", on))
                    return false;
                if (!c.WriteCalScalar("STAGEOFF", off))
                    return false;
                if (!c.WriteCalScalar("STAGE3ON", on3))
                    return false;
                if (!c.WriteCalScalar("P2MIN", Math.Clamp(StageP2MinPct, StageP2MinMin, StageP2MinMax)))
                    return false;
                if (!c.WriteCalScalar("NPUMPS", Math.Clamp(NumPumps, 1, 3)))
                    return false;

                if (!c.SaveCalToEeprom())
                    return false;

                return true;
            });

            if (ok)
            {
                CaptureFfBaseline();
                CaptureCustomDesDraft();
                StatusMessage = "Saved to module";
                _main.Log.Success("Settings saved");
            }
            else
            {
                StatusMessage = "Save failed";
                _main.Log.Error("Couldn’t save settings to the module.");
            }
        }
        catch (Exception ex)
        {
            StatusMessage = "Save failed";
            _main.Log.Error("Couldn’t save settings to the module.");
            _main.Log.Detail(ex.ToString());
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Loads preset files from a Presets folder under the application directory; a load error is
    /// logged and counts as no presets. When the firmware version parses and yields firmware
    /// defaults, that preset is put first. After the user picks one, the current settings are
    /// backed up to a file. Only then is the preset applied. If the backup cannot be captured,
    /// nothing is written.
    /// </summary>
    [RelayCommand]
    private async Task RestoreDefaultsPresetAsync()
    {
        var c = _main.Telemetry.Controller;
        if (c is null) { StatusMessage = "Connect the module first"; return; }

        IReadOnlyList<TuningPreset> presets;
        try
        {
            var dir = Path.Combine(AppContext.BaseDirectory, "Presets");
            presets = TuningPresets.Load(dir);
        }
        catch (Exception ex)
        {
            _main.Log.Error("Couldn’t load the default presets.");
            _main.Log.Detail(ex.ToString());
            presets = [];
        }

        var fwInfo = FirmwareVersionInfo.ParseOrNull(_main.Connection.FirmwareVersion ?? "");
        if (fwInfo is not null)
        {
            var fromFw = TuningPresets.FromFirmwareDefaults(FirmwareCapabilities.For(fwInfo.Value));
            if (fromFw is not null)
                presets = presets.Prepend(fromFw).ToList();
        }

        if (presets.Count == 0)
        {
            StatusMessage = "No defaults available";
            return;
        }

        var picker = new RestoreDefaultsWindow(presets)
        {
            Owner = Application.Current?.MainWindow,
        };

        // Cancelling the dialog or closing it without a selection changes nothing.
        if (picker.ShowDialog() != true || picker.Selected is not { } preset)
            return;

        IsBusy = true;
        StatusMessage = $"Restoring {preset.Name}…";
        try
        {
            if (!await _main.TuningService.EnsureAuthAsync(c))
            {
                StatusMessage = "Not authorised";
                return;
            }

            var fw = _main.Connection.FirmwareVersion ?? "";

            var backup = await Task.Run(() =>
                SettingsPreservation.Capture(c, fw, $"Backup before restoring {preset.Name}"));

            if (backup is null)
            {
                _main.Log.Error("Couldn’t back up current settings – nothing was changed.");
                StatusMessage = "Backup failed; nothing changed";
                return;
            }

            var backupPath = SettingsPreservation.SaveBackup(backup);
            _main.Log.Detail($"Settings backup → {backupPath}");

            var ok = await Task.Run(() => SettingsPreservation.Apply(c, preset.Profile));
            // The silent reload runs whether or not the apply succeeded, so the page shows what
            // the module now holds.
            await ReloadAsync(silent: true);

            if (ok)
            {
                _main.Log.Success($"Restored defaults: {preset.Name}");
                StatusMessage = $"{preset.Name} applied and burned";
            }
            else
            {
                _main.Log.Error(
                    $"Couldn’t fully apply {preset.Name}. Your backup is in {backupPath}.");
                StatusMessage = "Restore failed – see log";
            }
        }
        catch (Exception ex)
        {
            _main.Log.Error("Restore defaults failed.");
            _main.Log.Detail(ex.ToString());
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Writes the current page state to a .fpt file named with the local date and time. The rail
    /// table is cut to the axis length. Both gains are stored as their fixed constants, and the two
    /// stage flags are packed into one value.
    /// </summary>
    [RelayCommand]
    private void SaveProfile()
    {
        var dlg = new SaveFileDialog
        {
            Filter = "FPCM tuning (*.fpt)|*.fpt",
            FileName = $"fpcm-tune-{DateTime.Now:yyyyMMdd-HHmm}.fpt"
        };

        if (dlg.ShowDialog() != true)
            return;

        var p = new TuningProfile
        {
            MapAxisPsi = MapAxisCells.Select(x => x.Value).ToArray(),
            FfDutyPct = FfDutyCells.Select(x => x.Value).ToArray(),
            DesPressPsi = DesPressCells.Take(MapAxisCells.Count).Select(x => x.Value).ToArray(),
            Kp = Kp,
            Ki = Ki,
            Kd = Kd,
            BasePressPsi = BasePressPsi,
            MapPressGain = FixedMapPressGain,
            DesStartPressPsi = DesStartPressPsi,
            PrimeDcPct = PrimeDcPct,
            PrimeHandoffPsi = PrimeHandoffPsi,
            FpGain = FixedFpGain,
            StageEnable = FpcmController.CalParams.EncodeStageEnable(StageEnable, StartOnePump),
            StageOnPct = StageOnPct,
            StageOffPct = StageOffPct,
            Stage3OnPct = Stage3OnPct,
            StageP2MinPct = StageP2MinPct,
            NumPumps = NumPumps,
            Notes = "Saved from FPCM Console"
        };

        p.Save(dlg.FileName);
        _main.Log.Success("Profile saved");
        _main.Log.Detail($"Profile → {dlg.FileName}");
        StatusMessage = "Profile saved";
    }

    /// <summary>
    /// Replaces the tables and scalars with a profile's contents on the page only; the module
    /// changes only on Burn. Offsets are zeroed and resized to the duty count, and the loaded curve
    /// becomes the baseline. Any load notes the profile reports are logged. Any error opening or
    /// applying the file is logged, and the remaining steps are skipped.
    /// </summary>
    [RelayCommand]
    private void LoadProfile()
    {
        var dlg = new OpenFileDialog { Filter = "FPCM tuning (*.fpt)|*.fpt" };
        if (dlg.ShowDialog() != true)
            return;

        try
        {
            var p = TuningProfile.Load(dlg.FileName);
            MapAxisCells.Clear();
            FfDutyCells.Clear();
            DesPressCells.Clear();

            // Adding axis cells runs the axis handler, which can regenerate a ratio or Static
            // table. SetDesPressCells then overwrites every cell with the profile's values.
            for (var i = 0; i < p.MapAxisPsi.Length; i++)
                MapAxisCells.Add(new FloatCell { Index = i, Value = p.MapAxisPsi[i] });
            for (var i = 0; i < p.FfDutyPct.Length; i++)
                FfDutyCells.Add(MakeFfDutyCell(i, p.FfDutyPct[i]));
            SetDesPressCells(DesPressCells, p.DesPressPsi, MapAxisCells.Count);
            foreach (var note in p.LoadNotes)
                _main.Log.Detail(note);

            Kp = p.Kp;
            Ki = p.Ki;
            Kd = p.Kd;
            BasePressPsi = p.BasePressPsi;
            DesStartPressPsi = p.DesStartPressPsi;
            PrimeDcPct = p.PrimeDcPct;
            PrimeHandoffPsi = p.PrimeHandoffPsi;
            ApplyFixedSensorGains();

            // The packed value is rounded, then bit 0 gives staging and bit 1 gives
            // start-on-one-pump. A value of 3 turns both on; 1 turns on staging alone.
            var packed = (int)Math.Round(p.StageEnable);
            StageEnable = (packed & 1) != 0;
            StartOnePump = (packed & 2) != 0;
            StageOnPct = p.StageOnPct;
            StageOffPct = p.StageOffPct;
            Stage3OnPct = p.Stage3OnPct;
            StageP2MinPct = p.StageP2MinPct;
            NumPumps = (int)Math.Clamp(Math.Round(p.NumPumps), 1, 3);

            // Applied after all fields are assigned, so the cross-field limits see the loaded
            // values, as they do in ReloadAsync.
            ClampAllCalScalars();
            HasCurveData = MapAxisCells.Count > 0;
            InferDesRailModeFromTable();
            CaptureCustomDesDraft();
            _desRailModeBeforeChange = DesRailMode;
            EnsureAdaptCellsMatchAxis(FfDutyCells.Count);
            foreach (var cell in AdaptCells)
                cell.Value = 0f;
            CaptureFfBaseline();
            StatusMessage = "Profile loaded — Burn to apply on the module";
            _main.Log.Success("Profile loaded");
            _main.Log.Detail($"Profile ← {dlg.FileName}");
        }
        catch (Exception ex)
        {
            _main.Log.Error("Couldn’t open that profile.");
            _main.Log.Detail(ex.ToString());
        }
    }

    /// <summary>
    /// The table takes the axis length, or the value count when the axis is empty. Existing cell
    /// objects are reused, so handlers stay attached. Values past the axis are ignored, and missing
    /// ones repeat the last value, or 58 psi when there are none. An 8-point axis with 6 values
    /// sets cells 6 and 7 to values[5].
    /// </summary>
    public static void SetDesPressCells(
        ObservableCollection<FloatCell> cells,
        IReadOnlyList<float> values,
        int axisLen)
    {
        var targetLen = axisLen > 0 ? axisLen : values.Count;

        while (cells.Count > targetLen)
            cells.RemoveAt(cells.Count - 1);

        while (cells.Count < targetLen)
            cells.Add(new FloatCell { Index = cells.Count, Value = RecommendedBasePressPsi });

        for (var i = 0; i < targetLen; i++)
        {
            cells[i].Value = i < values.Count
                ? values[i]
                : (values.Count > 0
                    ? values[^1]
                    : RecommendedBasePressPsi);
        }
    }

    /// <summary>
    /// Picks the simplest mode that reproduces the table, comparing only as many points as both
    /// lists share. If every cell is within 0.4 psi of the first, the mode is Static at that first
    /// value. Otherwise each ratio is tried in the order 1, 1.25, 1.5, 2, and the first one fitting
    /// within 0.85 psi wins. Axis 0/10/20 with table 40/55/70 fails at ratio 1 and fits 1.5 with
    /// base 40. Entering Static or a ratio mode can regenerate the table, moving cells within
    /// tolerance onto the exact value.
    /// </summary>
    private void InferDesRailModeFromTable()
    {
        if (MapAxisCells.Count == 0 || DesPressCells.Count == 0)
        {
            DesRailMode = DesRailMode.OneToOne;
            return;
        }

        var n = Math.Min(MapAxisCells.Count, DesPressCells.Count);
        var allSame = true;
        var first = DesPressCells[0].Value;
        for (var i = 1; i < n; i++)
        {
            if (Math.Abs(DesPressCells[i].Value - first) > 0.4f)
            {
                allSame = false;
                break;
            }
        }

        if (allSame)
        {
            DesStaticPsi = first;
            DesRailMode = DesRailMode.Static;
            return;
        }

        foreach (var (mode, ratio) in new[]
        {
            (DesRailMode.OneToOne, 1.0f),
            (DesRailMode.Ratio1p25, 1.25f),
            (DesRailMode.Ratio1p5, 1.5f),
            (DesRailMode.Ratio2, 2.0f)
        })
        {
            // Fit base through point 0, then verify the rest of the table. A base outside the
            // ratio base's range would be clamped and move the table, so that ratio does not fit.
            var baseImplied = DesPressCells[0].Value - ratio * MapAxisCells[0].Value;
            // The implied base comes from the first point; the loop then checks every point,
            // including the first, against it.
            var ok = baseImplied >= BasePressMin && baseImplied <= BasePressMax;
            for (var i = 0; i < n; i++)
            {
                var expected = baseImplied + ratio * MapAxisCells[i].Value;
                if (Math.Abs(DesPressCells[i].Value - expected) > 0.85f)
                {
                    ok = false;
                    break;
                }
            }

            if (ok)
            {
                // The base is set before the mode. When the mode changes, OnDesRailModeChanged
                // regenerates the table using this base instead of the old one.
                DesOneToOneBasePsi = baseImplied;
                DesRailMode = mode;
                return;
            }
        }

        // The table becomes the Custom draft first, so entering Custom keeps it instead of
        // restoring an older draft over it.
        CaptureCustomDesDraft();
        DesRailMode = DesRailMode.Custom;
    }

    /// <summary>
    /// Duty cells carry a 0–100 range. Axis and rail cells are created elsewhere without an
    /// explicit range.
    /// </summary>
    private static FloatCell MakeFfDutyCell(int index, float value) => new()
    {
        Index = index,
        MinValue = 0f,
        MaxValue = 100f,
        Value = value
    };

    /// <summary>
    /// Only the Application session state counts as active. Going inactive locks calibration, hides
    /// advanced settings and clears the offsets, while keeping the tables. Becoming active, a
    /// pending retry or an empty axis starts a reload. It is silent only when data exists and the
    /// session was already active.
    /// </summary>
    public void OnSessionChanged()
    {
        var nowActive = _main.Connection.State == ModuleSessionState.Application;
        var becameActive = nowActive && !IsActive;
        IsActive = nowActive;

        if (!IsActive)
        {
            IsAuthenticated = false;
            AuthStatus = "Connect to unlock calibration";
            _wantAutoLoad = true;
            ShowAdvanced = false;
            AdaptCells.Clear();
            AdaptStatusText = "Connect to see learned adaptation.";
            return;
        }

        if (becameActive || _wantAutoLoad || MapAxisCells.Count == 0)
        {
            _wantAutoLoad = false;
            _ = ReloadAsync(silent: !becameActive && MapAxisCells.Count > 0);
        }
    }

    /// <summary>
    /// Starts a visible load only when the page is active, holds no axis data and no operation is
    /// in progress.
    /// </summary>
    public void EnsureLoaded()
    {
        if (!IsActive)
            return;

        if (MapAxisCells.Count == 0 && !IsBusy)
            _ = ReloadAsync(silent: false);
    }

    /// <summary>
    /// Invariant culture with up to two decimals: 20 prints "20", 37.5 prints "37.5", and 1.2345
    /// prints "1.23".
    /// </summary>
    public static string Fmt(float v) => v.ToString("0.##",
        System.Globalization.CultureInfo.InvariantCulture);
}
