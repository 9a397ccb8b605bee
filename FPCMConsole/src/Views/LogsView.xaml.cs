/*
 * Draws a LogsViewModel session as a ScottPlot time chart and keeps it in step with the view
 * model's events. Wiring runs from both Loaded and DataContextChanged, and _plotWired makes sure
 * the handlers attach only once. Unloaded or a new DataContext detaches them. RebuildChart clears
 * the plot and redraws every channel, storing each series in _series so ApplyVisibility can toggle
 * channels without a full redraw. Hovering places a dashed cursor line and reports its time to the
 * view model, and dropped files hand one path to it for loading.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using ScottPlot.Plottables;
using ScottPlot.WPF;
using FPCMConsole.ViewModels;
using Color = System.Windows.Media.Color;

namespace FPCMConsole.Views;

public partial class LogsView : UserControl
{
    /// <summary>
    /// Reassigned by every ConfigurePlotChrome call, because plot.Clear in RebuildChart removes the
    /// previous line.
    /// </summary>
    private VerticalLine? _cursorLine;
    private LogsViewModel? _vm;
    /// <summary>
    /// True while view-model and mouse handlers are attached; both WirePlot and Unwire check it.
    /// </summary>
    private bool _plotWired;

    // series per channel key for show/hide toggling
    private readonly Dictionary<string, Scatter> _series = new();

    public LogsView()
    {
        InitializeComponent();

        DataContextChanged += OnDataContextChanged;

        // Wire the plot only when the UserControl is on-screen so events fire
        // reliably regardless of the initial DataContext assignment order.
        Loaded += (_, _) => WirePlot();
        Unloaded += (_, _) => Unwire();
    }

    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // Unwire runs while _vm still holds the old view model, so that model's events get
        // detached; swapping the order would leave the old model wired.
        Unwire();
        _vm = e.NewValue as LogsViewModel;
        WirePlot();
    }

    private void WirePlot()
    {
        // When Loaded follows a DataContext change, or the reverse, the second call returns here,
        // so handlers are never attached twice.
        if (_vm is null || _plotWired) return;
        _vm.ChartInvalidated += RebuildChart;
        _vm.VisibilityChanged += ApplyVisibility;
        ConfigurePlotChrome();
        PlotControl.MouseMove += PlotControl_MouseMove;
        PlotControl.MouseLeave += PlotControl_MouseLeave;
        _plotWired = true;

        // Any ChartInvalidated raised before wiring was missed, so an existing session is drawn
        // right away.
        if (_vm.HasSession)      // session arrived before Loaded → render now
            RebuildChart();
    }

    private void Unwire()
    {
        if (!_plotWired) return;
        if (_vm is not null)
        {
            _vm.ChartInvalidated -= RebuildChart;
            _vm.VisibilityChanged -= ApplyVisibility;
        }
        PlotControl.MouseMove -= PlotControl_MouseMove;
        PlotControl.MouseLeave -= PlotControl_MouseLeave;
        _plotWired = false;
    }

    private void PlotControl_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
    {
        // The view model's cursor state is cleared even if no line exists yet.
        _vm?.ClearCursor();
        if (_cursorLine != null)
        {
            _cursorLine.IsVisible = false;
            PlotControl.Refresh();
        }
    }

    /// <summary>
    /// Adds a new hover line as well as restyling the axes. RebuildChart calls this after
    /// plot.Clear so the styling and cursor line come back.
    /// </summary>
    private void ConfigurePlotChrome()
    {
        var plot = PlotControl.Plot;
        plot.FigureBackground.Color = ScottPlot.Color.FromHex("#0D0F12");
        plot.DataBackground.Color = ScottPlot.Color.FromHex("#0A0C0F");
        plot.Axes.Color(ScottPlot.Color.FromHex("#64748B"));
        plot.Grid.MajorLineColor = ScottPlot.Color.FromHex("#1E293B");
        plot.Grid.MinorLineColor = ScottPlot.Color.FromHex("#151C26");

        plot.Axes.Bottom.Label.Text = "Elapsed time (s)";
        plot.Axes.Bottom.Label.ForeColor = ScottPlot.Color.FromHex("#8B93A0");
        plot.Axes.Left.Label.Text = "Value";
        plot.Axes.Left.Label.ForeColor = ScottPlot.Color.FromHex("#8B93A0");

        // No plot legend
        plot.Legend.IsVisible = false;

        plot.Font.Automatic();

        // A vertical cursor line shown on hover
        _cursorLine = plot.Add.VerticalLine(0, 2);
        _cursorLine.IsVisible = false;
        _cursorLine.Color = ScottPlot.Color.FromHex("#FF2D2D");
        _cursorLine.LineWidth = 1.5f;
        _cursorLine.LinePattern = ScottPlot.LinePattern.DenselyDashed;

        PlotControl.Refresh();
    }

    private void RebuildChart()
    {
        if (_vm is null) return;
        var plot    = PlotControl.Plot;
        var session = _vm.Session;
        bool live   = _vm.IsLivePlotting;

        // The dictionary and the plot are cleared together so _series never points at series that
        // have been removed.
        _series.Clear();
        plot.Clear();
        ConfigurePlotChrome();

        // With no samples, live mode still shows a fixed 30-second window ending at 0; offline
        // mode leaves the axes as they are.
        if (session is null || session.Samples.Count == 0)
        {
            if (live)
            {
                // Empty live view: show a blank 0-30s time window so it never
                // looks "zoomed out" before data arrives.
                plot.Axes.SetLimitsX(-30, 0);
                plot.Axes.SetLimitsY(0, 100);
            }
            PlotControl.Refresh();
            return;
        }

        var t = session.Samples.Select(s => s.ElapsedS).ToArray();

        // Live mode: show a sliding window of the LAST 30 seconds (effectively a
        // real-time plot). Offline: show the full recorded range instead.
        double tMax  = t[^1];
        // Live example: samples at 12 to 20 s give tMax 20 and tMin -10. Since 12 > -9.999999, one
        // point at -10 is prepended holding the first sample's value, so lines span the whole
        // window. Samples at 5 to 40 s give tMin 10 and no prepend. The 1e-6 margin skips a
        // duplicate point when the first sample lies exactly on tMin.
        double tMin  = live ? tMax - 30.0 : t[0];
        bool prepend = live && t[0] > tMin + 0.000001;   // hold the edge value backwards
        int prependCount = prepend ? 1 : 0;
        int count    = t.Length + prependCount;
        var times = new double[count];
        if (prepend) times[0] = tMin;
        for (int i = 0; i < t.Length; i++) times[i + prependCount] = t[i];

        foreach (var ch in _vm.Channels)
        {
            var raw = new double[count];
            var sel = ch.Definition.Selector;
            // f is the first sample's value, held backwards into the prepended point.
            double f = sel(session.Samples[0]);
            if (prepend) raw[0] = f;
            for (int i = 0; i < session.Samples.Count; i++)
                raw[i + prependCount] = sel(session.Samples[i]);

            // Every channel shares the same times array, and each raw array has the same count.
            var sp = plot.Add.ScatterLine(times, raw);
            var color = ch.Definition.Color;
            sp.Color = new ScottPlot.Color(color.R, color.G, color.B);
            sp.LineWidth = 1.8f;
            sp.LegendText = ch.DisplayName;
            sp.IsVisible = ch.IsVisible;
            sp.MarkerSize = 0;
            // If two channels share a key, only the last series stays reachable for visibility
            // toggling.
            _series[ch.Key] = sp;
        }

        // AutoScale fits both axes to all series. Live mode then overrides X, which also hides any
        // samples older than the window.
        plot.Axes.AutoScale();

        // Live → fix the x-range to the 30-second window (re-applied after
        // AutoScale so it's always enforced). Offline → full data extent.
        if (live)
            plot.Axes.SetLimitsX(tMin, tMax);

        PlotControl.Refresh();
    }

    private void ApplyVisibility()
    {
        if (_vm is null) return;
        // Channels without a drawn series, such as before the first rebuild, are skipped.
        foreach (var ch in _vm.Channels)
            if (_series.TryGetValue(ch.Key, out var sp))
                sp.IsVisible = ch.IsVisible;
        PlotControl.Refresh();
    }

    private void PlotControl_MouseMove(object sender, System.Windows.Input.MouseEventArgs e)
    {
        if (_vm?.Session is null) return;
        // The pixel position is mapped to plot coordinates and only X is used. It is not clamped,
        // so the cursor time can fall outside the recorded range.
        var pos = PlotControl.GetPlotPixelPosition(e);
        var coord = PlotControl.Plot.GetCoordinates(pos);

        double time = coord.X;
        if (_cursorLine != null)
        {
            _cursorLine.X = time;
            _cursorLine.IsVisible = true;
        }

        _vm.UpdateCursor(time);
        PlotControl.Refresh();
    }

    private void FitAxes_Click(object sender, RoutedEventArgs e)
    {
        // In live mode this drops the 30-second window until the next RebuildChart applies it
        // again.
        PlotControl.Plot.Axes.AutoScale();
        PlotControl.Refresh();
    }

    // ---------- Drag & drop ----------
    private void UserControl_DragOver(object sender, DragEventArgs e)
    {
        // Only file drops get the Copy effect. Marking the event handled stops default drag
        // handling from overriding that.
        e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop)
            ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }

    private void UserControl_Drop(object sender, DragEventArgs e)
    {
        if (!e.Data.GetDataPresent(DataFormats.FileDrop)) return;
        if (e.Data.GetData(DataFormats.FileDrop) is not string[] files || files.Length == 0) return;

        // If multiple files, prefer the first that is a CSV
        string? path = files.FirstOrDefault(f =>
            f.EndsWith(".csv", StringComparison.OrdinalIgnoreCase)) ?? files[0];

        _vm?.LoadPath(path);
    }
}
