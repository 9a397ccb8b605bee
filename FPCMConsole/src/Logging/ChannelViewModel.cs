/*
 * Wraps one channel definition with bindable view state: visibility seeded from the definition's
 * default, min/max/avg over a sample list, and an optional value at the chart cursor. StatsText is
 * computed and has no backing field, so ComputeStats and SetCursorValue raise its change
 * notification by hand after they set the values it reads. Toggling IsVisible raises
 * VisibilityChanged with this instance, which lets a listener react to a single channel.
 */
using System;
using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;
using FPCMConsole.Logging.Models;

namespace FPCMConsole.Logging;

/// <summary>
/// Per-channel view state: visibility, min / max / avg stats and the value at the chart cursor.
/// </summary>
public partial class ChannelViewModel : ObservableObject
{
    public ChannelDefinition Definition { get; }

    public string Key         => Definition.Key;
    public string DisplayName => Definition.DisplayName;
    public string Unit        => Definition.Unit;
    public string Group       => Definition.Group;
    public string ColorHex    => Definition.ColorHex;
    public string UnitLabel   => string.IsNullOrEmpty(Unit) ? "" : Unit;

    [ObservableProperty] private bool   _isVisible;
    [ObservableProperty] private double _min;
    [ObservableProperty] private double _max;
    [ObservableProperty] private double _avg;
    /// <summary>
    /// Starts as NaN, but StatsText shows it only while HasCursorValue is true.
    /// </summary>
    [ObservableProperty] private double _cursorValue = double.NaN;
    [ObservableProperty] private bool   _hasCursorValue;

    public string StatsText =>
        HasCursorValue
            ? $"cur {CursorValue:0.###}  ·  min {Min:0.###}  ·  max {Max:0.###}  ·  avg {Avg:0.###}"
            : $"min {Min:0.###}  ·  max {Max:0.###}  ·  avg {Avg:0.###}";

    public ChannelViewModel(ChannelDefinition def)
    {
        Definition = def;
        // Writing the backing field skips the generated setter, so no VisibilityChanged fires
        // during construction.
        _isVisible = def.DefaultVisible;
    }

    public void ComputeStats(IReadOnlyList<LogSample> samples)
    {
        // An empty list resets all three stats to 0 rather than keeping the previous values.
        if (samples.Count == 0) { Min = Max = Avg = 0; OnPropertyChanged(nameof(StatsText)); return; }

        // The extreme seeds let the first sample replace both bounds; for example, values 2, 5 and
        // 8 give min 2, max 8 and avg 15 / 3 = 5.
        double min = double.MaxValue, max = double.MinValue, sum = 0;
        for (int i = 0; i < samples.Count; i++)
        {
            double v = Definition.Selector(samples[i]);
            if (v < min) min = v;
            if (v > max) max = v;
            sum += v;
        }

        Min = min;
        Max = max;
        Avg = sum / samples.Count;
        OnPropertyChanged(nameof(StatsText));
    }

    public void SetCursorValue(double value, bool has)
    {
        CursorValue      = value;
        HasCursorValue   = has;
        OnPropertyChanged(nameof(StatsText));
    }

    /// <summary>
    /// This is the generated hook that runs after IsVisible changes through its property setter.
    /// </summary>
    partial void OnIsVisibleChanged(bool value) => VisibilityChanged?.Invoke(this);

    public event Action<ChannelViewModel>? VisibilityChanged;
}
