/*
 * Draws a scrolling line chart of a float sample collection onto the Plot canvas, and rebuilds
 * every shape from scratch on each Redraw. Redraw is reached from property callbacks (line colour,
 * Y limits, a swapped Samples collection), from CollectionChanged on the current collection, from
 * resizes and from Loaded. The _samples field mirrors Samples so the handlers read the collection
 * that is currently subscribed. Title, Unit and LatestValue only update text and do not redraw.
 * The Y range is either the fixed YMin/YMax pair or an automatic range padded around the data.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace FPCMConsole.Controls;

/// <summary>
/// Minimal scrolling XY chart for a trace panel.
/// <para/>
/// Renders three layers into a code-behind Canvas:
/// <list type="number">
/// <item>Y-axis grid + tick labels (left margin)</item>
/// <item>Filled area under the curve (semi-transparent accent)</item>
/// <item>The data polyline itself (accent colour, thin)</item>
/// </list>
///
/// The parent passes an <see cref="ObservableCollection{T}"/> of float. When that
/// collection mutates (insert/clear), OnSamplesChanged redraws.
/// </summary>
public partial class LiveTraceChart : UserControl
{
    /// <summary>
    /// Insets of the plotting area inside the canvas; Map, the grid lines and the size check all
    /// derive positions from these, and the left inset leaves room for tick labels drawn at x = 4.
    /// </summary>
    private const double PadL = 40;   // y-axis label column width
    private const double PadR = 10;
    private const double PadT = 8;
    private const double PadB = 8;

    /// <summary>
    /// Mirror of Samples kept by OnSamplesChanged; Redraw reads it, and its CollectionChanged is
    /// the event that is hooked.
    /// </summary>
    private ObservableCollection<float>? _samples;

    public string Title
    {
        get => (string)GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }

    public string Unit
    {
        get => (string)GetValue(UnitProperty);
        set => SetValue(UnitProperty, value);
    }

    public Color LineColor
    {
        get => (Color)GetValue(LineColorProperty);
        set => SetValue(LineColorProperty, value);
    }

    public ObservableCollection<float>? Samples
    {
        get => (ObservableCollection<float>?)GetValue(SamplesProperty);
        set => SetValue(SamplesProperty, value);
    }

    public float LatestValue
    {
        get => (float)GetValue(LatestValueProperty);
        set => SetValue(LatestValueProperty, value);
    }

    /// <summary>
    /// Fixed Y-axis minimum. When NaN the chart auto-scales to the data.
    /// </summary>
    public double YMin
    {
        get => (double)GetValue(YMinProperty);
        set => SetValue(YMinProperty, value);
    }

    /// <summary>
    /// Fixed Y-axis maximum. When NaN the chart auto-scales to the data.
    /// </summary>
    public double YMax
    {
        get => (double)GetValue(YMaxProperty);
        set => SetValue(YMaxProperty, value);
    }

    /// <summary>
    /// The default "TRACE" never raises this callback, so the Loaded handler also copies Title into
    /// TitleText.
    /// </summary>
    public static readonly DependencyProperty TitleProperty =
        DependencyProperty.Register(nameof(Title), typeof(string),
            typeof(LiveTraceChart), new PropertyMetadata("TRACE",
            (d, e) => ((LiveTraceChart)d).TitleText.Text = (string?)e.NewValue ?? ""));

    public static readonly DependencyProperty UnitProperty =
        DependencyProperty.Register(nameof(Unit), typeof(string),
            typeof(LiveTraceChart), new PropertyMetadata("psi",
            (d, _) => ((LiveTraceChart)d).UpdateValueLabel()));

    public static readonly DependencyProperty LineColorProperty =
        DependencyProperty.Register(nameof(LineColor), typeof(Color),
            typeof(LiveTraceChart),
            new PropertyMetadata(Color.FromRgb(0xFF, 0x2D, 0x2D),
            (d, _) => ((LiveTraceChart)d).Redraw()));

    /// <summary>
    /// Old and new collections are both passed so the handler can move the CollectionChanged
    /// subscription; mutating the same collection does not reach this callback.
    /// </summary>
    public static readonly DependencyProperty SamplesProperty =
        DependencyProperty.Register(nameof(Samples), typeof(ObservableCollection<float>),
            typeof(LiveTraceChart), new PropertyMetadata(null,
            (d, e) => ((LiveTraceChart)d).OnSamplesChanged(
                e.OldValue as ObservableCollection<float>,
                e.NewValue as ObservableCollection<float>)));

    /// <summary>
    /// The NaN default makes the value label show the dash placeholder until a value is set.
    /// </summary>
    public static readonly DependencyProperty LatestValueProperty =
        DependencyProperty.Register(nameof(LatestValue), typeof(float),
            typeof(LiveTraceChart), new PropertyMetadata(float.NaN,
            (d, _) => ((LiveTraceChart)d).UpdateValueLabel()));

    /// <summary>
    /// YMin and YMax are used only as a pair with YMax &gt; YMin; NaN in either one, or an inverted
    /// pair, falls back to auto-scaling.
    /// </summary>
    public static readonly DependencyProperty YMinProperty =
        DependencyProperty.Register(nameof(YMin), typeof(double),
            typeof(LiveTraceChart), new PropertyMetadata(double.NaN,
            (d, _) => ((LiveTraceChart)d).Redraw()));

    public static readonly DependencyProperty YMaxProperty =
        DependencyProperty.Register(nameof(YMax), typeof(double),
            typeof(LiveTraceChart), new PropertyMetadata(double.NaN,
            (d, _) => ((LiveTraceChart)d).Redraw()));

    public LiveTraceChart()
    {
        InitializeComponent();
        // Once the named elements exist and the canvas has a size, this fills the title, value
        // label and plot, covering defaults that raised no property callback.
        Loaded += (_, _) =>
        {
            TitleText.Text = Title;
            UpdateValueLabel();
            Redraw();
        };
    }

    private void OnSamplesChanged(ObservableCollection<float>? oldC,
        ObservableCollection<float>? newC)
    {
        // Detaching from the old collection stops its later changes from redrawing this chart; a
        // null new value leaves no subscription, and Redraw then shows the waiting text.
        if (oldC != null)
        {
            oldC.CollectionChanged -= Samples_CollectionChanged;
        }

        _samples = newC;

        if (newC != null)
        {
            newC.CollectionChanged += Samples_CollectionChanged;
        }

        Redraw();
    }

    private void Samples_CollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        // Guard in case a producer raises changes on another thread.
        if (Dispatcher.CheckAccess())
        {
            Redraw();
        }
        else
        {
            // Invoke is synchronous, so the raising thread blocks until Redraw has finished on the
            // UI thread.
            Dispatcher.Invoke(Redraw);
        }
    }

    /// <summary>
    /// Every coordinate is computed from ActualWidth and ActualHeight, so a resize needs a full
    /// repaint.
    /// </summary>
    private void Plot_SizeChanged(object sender, SizeChangedEventArgs e) => Redraw();

    private void UpdateValueLabel()
    {
        // ValueText is null until InitializeComponent runs; property callbacks that arrive earlier
        // return here.
        if (ValueText == null)
        {
            return;
        }

        if (float.IsNaN(LatestValue))
        {
            ValueText.Text = "—";
        }
        else
        {
            // Invariant culture with one decimal: 12.345 with Unit "psi" shows "12.3 psi".
            ValueText.Text = $"{LatestValue.ToString("0.0", CultureInfo.InvariantCulture)} {Unit}";
        }
    }

    /// <summary>
    /// Repaint grid + area + line from the bound sample buffer.
    /// </summary>
    private void Redraw()
    {
        // Plot is null until InitializeComponent runs, so early property callbacks skip drawing.
        if (Plot == null)
        {
            return;
        }

        // Clearing first means every early return below leaves an empty canvas instead of stale
        // shapes.
        Plot.Children.Clear();

        var w = Plot.ActualWidth;
        var h = Plot.ActualHeight;
        // Too small a canvas draws nothing; width and height are both compared with the left
        // inset.
        if (w < PadL || h < PadL)
        {
            return;
        }

        var data = _samples;
        // A line needs at least two points, so a null or one-sample buffer shows the waiting text
        // instead.
        if (data == null || data.Count < 2)
        {
            var wait = new TextBlock
            {
                Text = "Waiting for data…",
                Foreground = new SolidColorBrush(Color.FromRgb(0x8B, 0x93, 0xA0)),
                FontSize = 12,
            };
            Canvas.SetLeft(wait, PadL);
            Canvas.SetTop(wait, h / 2 - 8);
            Plot.Children.Add(wait);
            return;
        }

        // ---------- resolve y-range ----------
        double yMin, yMax;
        var n = data.Count;
        if (!double.IsNaN(YMin) && !double.IsNaN(YMax) && YMax > YMin)
        {
            yMin = YMin;
            yMax = YMax;
        }
        else
        {
            // Auto-scaling seeds min and max with the first sample and scans the rest.
            yMin = data[0];
            yMax = data[0];
            for (var i = 1; i < n; i++)
            {
                var v = data[i];
                if (v < yMin)
                {
                    yMin = v;
                }

                if (v > yMax)
                {
                    yMax = v;
                }
            }

            var pad = yMax - yMin;
            // Example: samples from 10 to 60 give pad 50 and margin 6, so the range is 4 to 66;
            // samples all at 0 give -0.5 to 0.5.
            if (pad < 1)
            {
                // flat line (common at idle boost ≈ 0) — give it a visible band
                yMin = yMin - 0.5;
                yMax = yMax + 0.5;
            }
            else
            {
                // 12% headroom so the line never kisses the frame
                var m = pad * 0.12;
                yMin = yMin - m;
                yMax = yMax + m;
            }
        }

        var span = yMax - yMin;
        // Auto ranges are always at least 1 wide; this floor protects the division in Map from
        // fixed limits closer together than 0.000001.
        if (span < 0.000001)
        {
            span = 1;
        }

        var plotW = w - PadL - PadR;
        var plotH = h - PadT - PadB;

        // Maps index and value to canvas pixels: index 0 sits on the left inset and n-1 on the
        // right edge, yMax at the top and yMin at the bottom. Example: w = 250 gives plotW = 200,
        // and with n = 5, index 2 lands at x = 40 + 0.5 × 200 = 140.
        Point Map(int idx, float value)
        {
            var x = PadL + (n <= 1 ? 0 : (double)idx / (n - 1)) * plotW;
            var y = PadT + (1.0 - (value - yMin) / span) * plotH;   // y inverted
            return new Point(x, y);
        }

        // ---------- y-axis grid + labels ----------
        var labelBrush = new SolidColorBrush(Color.FromRgb(0x8B, 0x93, 0xA0));
        var gridBrush = new SolidColorBrush(Color.FromRgb(0x2A, 0x30, 0x3A));
        const int ticks = 3;
        // Four lines (t = 0..3) split the plot height into thirds, labelled from yMax at the top
        // down to yMin. Example: range 4 to 66 gives span 62 and labels 66, 45, 25 and 4 after
        // rounding.
        for (var t = 0; t <= ticks; t++)
        {
            var gy = PadT + plotH * t / ticks;
            var gridLine = new Line
            {
                X1 = PadL,
                Y1 = gy,
                X2 = PadL + plotW,
                Y2 = gy,
            };
            gridLine.Stroke = gridBrush;
            gridLine.StrokeThickness = 1;
            Plot.Children.Add(gridLine);

            var val = yMax - span * t / ticks;
            var label = new TextBlock
            {
                Text = val.ToString("0", CultureInfo.InvariantCulture),
                Foreground = labelBrush,
                FontSize = 10,
                FontFamily = new FontFamily("Consolas"),
            };
            Canvas.SetLeft(label, 4);
            // Moving up by 7 roughly centres the 10-point label on its grid line.
            Canvas.SetTop(label, gy - 7);
            Plot.Children.Add(label);
        }

        // ---------- filled area (under the curve) ----------
        var fillBrush = new SolidColorBrush(Color.FromArgb(0x24, LineColor.R, LineColor.G, LineColor.B));
        var fill = new Path { Fill = fillBrush };
        var fig = new PathFigure { IsClosed = true, IsFilled = true };
        // Starts bottom-left (index 0 at yMin), climbs to the first sample, follows every sample,
        // drops to bottom-right and closes, so the fill lies between the curve and the yMin
        // baseline.
        fig.StartPoint = Map(0, (float)yMin);
        fig.Segments.Add(new LineSegment(Map(0, data[0]), isStroked: true));
        for (var i = 1; i < n; i++)
        {
            fig.Segments.Add(new LineSegment(Map(i, data[i]), isStroked: true));
        }

        fig.Segments.Add(new LineSegment(Map(n - 1, (float)yMin), isStroked: true));
        fill.Data = new PathGeometry([fig]);
        Plot.Children.Add(fill);

        // ---------- data line ----------
        var line = new Polyline();
        line.Stroke = new SolidColorBrush(LineColor);
        line.StrokeThickness = 2;
        line.StrokeLineJoin = PenLineJoin.Round;
        for (var i = 0; i < n; i++)
        {
            line.Points.Add(Map(i, data[i]));
        }

        // Added last so it paints over the grid and the filled area.
        Plot.Children.Add(line);
    }
}
