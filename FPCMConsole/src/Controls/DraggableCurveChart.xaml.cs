/*
 * Draws a line chart of Values against MapAxis on a canvas and lets the user drag each point up or
 * down to edit its value. Most dependency property callbacks and the collection and cell change
 * subscriptions call Redraw, which clears the canvas and rebuilds the grid, labels, filled area,
 * curve, optional dashed overlay and drag handles from scratch. A mouse press picks the nearest
 * point through HitTest and captures the mouse. Mouse moves turn the pointer height back into a
 * value using the same Y scale and write it into the cell. Releasing the button, or leaving the
 * plot without capture, ends the drag held in _dragIndex.
 */
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Color = System.Windows.Media.Color;
using WpfBrushes = System.Windows.Media.Brushes;
using WpfCursors = System.Windows.Input.Cursors;
using FPCMConsole.ViewModels;

namespace FPCMConsole.Controls;

/// <summary>Draggable scatter locked to the MAP grid of the selected table region (1D curves).</summary>
public partial class DraggableCurveChart : System.Windows.Controls.UserControl
{
    /// <summary>
    /// Pixel margins between the canvas edge and the plot area; the left margin leaves room for the
    /// Y tick labels drawn at x = 4, and the bottom margin holds the MAP tick labels.
    /// </summary>
    private const double PadL = 44;
    private const double PadR = 16;
    private const double PadT = 12;
    private const double PadB = 28;
    /// <summary>
    /// Serves both as the diameter of each drag handle and as the maximum pointer distance in
    /// pixels that HitTest accepts, so a grab can start up to one diameter away from a point's
    /// centre.
    /// </summary>
    private const double HitRadius = 14;

    /// <summary>
    /// Set by OnSeriesChanged to the collection last assigned to each series property; Redraw reads
    /// _overlayValues before falling back to OverlayValues.
    /// </summary>
    private ObservableCollection<FloatCell>? _map;
    private ObservableCollection<FloatCell>? _values;
    private ObservableCollection<FloatCell>? _overlayValues;

    public DraggableCurveChart()
    {
        InitializeComponent();
        // Text and hint are applied again on Loaded because the named elements from the XAML only
        // then hold the final property values, and Redraw needs a laid-out Plot with a real
        // ActualWidth and ActualHeight.
        Loaded += (_, _) =>
        {
            TitleText.Text = Title;
            if (!string.IsNullOrEmpty(Hint))
                HintText.Text = Hint;
            else if (!IsInteractive)
                HintText.Text = "Locked by mode — use controls below";
            Redraw();
        };
    }

    // -----------------------------------------------------------------------
    // Dependency properties
    // -----------------------------------------------------------------------
    public static readonly DependencyProperty TitleProperty =
        DependencyProperty.Register(nameof(Title), typeof(string), typeof(DraggableCurveChart),
            new PropertyMetadata("CURVE", (d, e) =>
            {
                ((DraggableCurveChart)d).TitleText.Text = e.NewValue as string ?? "";
            }));

    /// <summary>
    /// Unit text appended to the readout after the value; it has no change callback because only
    /// UpdateReadout reads it.
    /// </summary>
    public static readonly DependencyProperty YUnitProperty =
        DependencyProperty.Register(nameof(YUnit), typeof(string), typeof(DraggableCurveChart),
            new PropertyMetadata(""));

    /// <summary>
    /// Configured lower bound of the Y scale; GetYScale widens the scale past it to fit the data
    /// unless ClampToRange is set.
    /// </summary>
    public static readonly DependencyProperty YMinProperty =
        DependencyProperty.Register(nameof(YMin), typeof(double), typeof(DraggableCurveChart),
            new PropertyMetadata(0.0, (d, _) => ((DraggableCurveChart)d).Redraw()));

    /// <summary>
    /// Configured upper bound of the Y scale, default 100; it is widened the same way as YMin.
    /// </summary>
    public static readonly DependencyProperty YMaxProperty =
        DependencyProperty.Register(nameof(YMax), typeof(double), typeof(DraggableCurveChart),
            new PropertyMetadata(100.0, (d, _) => ((DraggableCurveChart)d).Redraw()));

    /// <summary>
    /// Colour shared by the curve, its translucent area fill and the drag handles.
    /// </summary>
    public static readonly DependencyProperty LineColorProperty =
        DependencyProperty.Register(nameof(LineColor), typeof(Color), typeof(DraggableCurveChart),
            new PropertyMetadata(Color.FromRgb(0xFF, 0x2D, 0x2D),
                (d, _) => ((DraggableCurveChart)d).Redraw()));

    /// <summary>Read-only MAP (psi, X axis). Same grid position used to drag Y values.</summary>
    public static readonly DependencyProperty MapAxisProperty =
        DependencyProperty.Register(nameof(MapAxis), typeof(ObservableCollection<FloatCell>),
            typeof(DraggableCurveChart),
            new PropertyMetadata(null, (d, e) => ((DraggableCurveChart)d).OnSeriesChanged(
                e.OldValue as ObservableCollection<FloatCell>,
                e.NewValue as ObservableCollection<FloatCell>, seriesIsMap: true)));

    /// <summary>
    /// Editable series: each cell's Value is the Y of the point at the same index in MapAxis, and
    /// drags write back into these cells.
    /// </summary>
    public static readonly DependencyProperty ValuesProperty =
        DependencyProperty.Register(nameof(Values), typeof(ObservableCollection<FloatCell>),
            typeof(DraggableCurveChart),
            new PropertyMetadata(null, (d, e) => ((DraggableCurveChart)d).OnSeriesChanged(
                e.OldValue as ObservableCollection<FloatCell>,
                e.NewValue as ObservableCollection<FloatCell>, seriesIsMap: false)));

    /// <summary>Optional read-only second curve (e.g. learned AFR over MAP) drawn dashed over the base.</summary>
    public static readonly DependencyProperty OverlayValuesProperty =
        DependencyProperty.Register(nameof(OverlayValues), typeof(ObservableCollection<FloatCell>),
            typeof(DraggableCurveChart),
            new PropertyMetadata(null, (d, e) => ((DraggableCurveChart)d).OnSeriesChanged(
                e.OldValue as ObservableCollection<FloatCell>,
                e.NewValue as ObservableCollection<FloatCell>, seriesIsMap: false, isOverlay: true)));

    /// <summary>
    /// Colour of the dashed overlay line; only used when OverlayValues supplies at least two
    /// points.
    /// </summary>
    public static readonly DependencyProperty OverlayLineColorProperty =
        DependencyProperty.Register(nameof(OverlayLineColor), typeof(Color), typeof(DraggableCurveChart),
            new PropertyMetadata(Color.FromRgb(0x34, 0xD3, 0x99),
                (d, _) => ((DraggableCurveChart)d).Redraw()));

    /// <summary>
    /// Only a non-empty hint is copied to HintText, so clearing Hint leaves whatever text was shown
    /// before in place.
    /// </summary>
    public static readonly DependencyProperty HintProperty =
        DependencyProperty.Register(nameof(Hint), typeof(string), typeof(DraggableCurveChart),
            new PropertyMetadata("", (d, e) =>
            {
                var c = (DraggableCurveChart)d;
                if (c.HintText != null && !string.IsNullOrEmpty(e.NewValue as string))
                    c.HintText.Text = (string)e.NewValue;
            }));

    /// <summary>Drag handles and hit-testing. False = read-only preview (defaults vs learned).</summary>
    public static readonly DependencyProperty IsInteractiveProperty =
        DependencyProperty.Register(nameof(IsInteractive), typeof(bool), typeof(DraggableCurveChart),
            new PropertyMetadata(true, (d, e) =>
            {
                // Switching mode updates the default hint only when no custom Hint is set, dims
                // the control slightly when locked, and redraws so the drag handles appear or
                // vanish.
                var c = (DraggableCurveChart)d;
                var interactive = (bool)e.NewValue;
                c.Cursor = interactive ? WpfCursors.Arrow : WpfCursors.Arrow;
                if (c.HintText != null && string.IsNullOrEmpty(c.Hint))
                    c.HintText.Text = interactive
                        ? "Drag points to adjust"
                        : "Locked by mode — use controls below";
                c.Opacity = interactive ? 1.0 : 0.95;
                c.Redraw();
            }));

    /// <summary>
    /// When true, the Y scale is fixed to YMin..YMax and dragged and overlay values are clamped
    /// into that range.
    /// </summary>
    public static readonly DependencyProperty ClampToRangeProperty =
        DependencyProperty.Register(nameof(ClampToRange), typeof(bool), typeof(DraggableCurveChart),
            new PropertyMetadata(false, (d, _) => ((DraggableCurveChart)d).Redraw()));

    /// <summary>
    /// Enables the dashed zero line, but Redraw draws it only when zero lies strictly inside the
    /// computed Y scale.
    /// </summary>
    public static readonly DependencyProperty ShowZeroLineProperty =
        DependencyProperty.Register(nameof(ShowZeroLine), typeof(bool), typeof(DraggableCurveChart),
            new PropertyMetadata(false, (d, _) => ((DraggableCurveChart)d).Redraw()));

    /// <summary>
    /// The fill reaches down to zero only when zero lies strictly inside the Y scale; otherwise it
    /// reaches the bottom of the plot.
    /// </summary>
    public static readonly DependencyProperty FillFromZeroProperty =
        DependencyProperty.Register(nameof(FillFromZero), typeof(bool), typeof(DraggableCurveChart),
            new PropertyMetadata(false, (d, _) => ((DraggableCurveChart)d).Redraw()));

    /// <summary>
    /// The CLR wrappers below only go through GetValue and SetValue, so bindings and the registered
    /// callbacks see every change.
    /// </summary>
    public string Title
    {
        get => (string)GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }
    public string YUnit
    {
        get => (string)GetValue(YUnitProperty);
        set => SetValue(YUnitProperty, value);
    }
    public double YMin
    {
        get => (double)GetValue(YMinProperty);
        set => SetValue(YMinProperty, value);
    }
    public double YMax
    {
        get => (double)GetValue(YMaxProperty);
        set => SetValue(YMaxProperty, value);
    }
    public Color LineColor
    {
        get => (Color)GetValue(LineColorProperty);
        set => SetValue(LineColorProperty, value);
    }
    public ObservableCollection<FloatCell>? MapAxis
    {
        get => (ObservableCollection<FloatCell>?)GetValue(MapAxisProperty);
        set => SetValue(MapAxisProperty, value);
    }
    public ObservableCollection<FloatCell>? Values
    {
        get => (ObservableCollection<FloatCell>?)GetValue(ValuesProperty);
        set => SetValue(ValuesProperty, value);
    }
    public ObservableCollection<FloatCell>? OverlayValues
    {
        get => (ObservableCollection<FloatCell>?)GetValue(OverlayValuesProperty);
        set => SetValue(OverlayValuesProperty, value);
    }
    public Color OverlayLineColor
    {
        get => (Color)GetValue(OverlayLineColorProperty);
        set => SetValue(OverlayLineColorProperty, value);
    }
    public string Hint
    {
        get => (string)GetValue(HintProperty);
        set => SetValue(HintProperty, value);
    }
    public bool IsInteractive
    {
        get => (bool)GetValue(IsInteractiveProperty);
        set => SetValue(IsInteractiveProperty, value);
    }

    public bool ClampToRange
    {
        get => (bool)GetValue(ClampToRangeProperty);
        set => SetValue(ClampToRangeProperty, value);
    }

    public bool ShowZeroLine
    {
        get => (bool)GetValue(ShowZeroLineProperty);
        set => SetValue(ShowZeroLineProperty, value);
    }

    /// <summary>Light fill from zero line to curve (ignition timing).</summary>
    public bool FillFromZero
    {
        get => (bool)GetValue(FillFromZeroProperty);
        set => SetValue(FillFromZeroProperty, value);
    }

    /// <summary>
    /// Starts from the configured YMin..YMax and widens it to take in the first n values, so the
    /// scale never shrinks below the configured range. Example: YMin 0, YMax 100 and a value of 120
    /// give a span of 120, a pad of max(1, 9.6) = 9.6 and a scale of -9.6..129.6.
    /// </summary>
    private (double yMin, double yMax) GetYScale(int n, ObservableCollection<FloatCell> vals)
    {
        var yMin = YMin;
        var yMax = YMax;
        // A fixed range or one with almost no span is returned as configured, with no data fit and
        // no padding.
        if (ClampToRange || Math.Abs(yMax - yMin) < 1e-6)
            return (YMin, YMax);

        for (var i = 0; i < n; i++)
        {
            yMin = Math.Min(yMin, vals[i].Value);
            yMax = Math.Max(yMax, vals[i].Value);
        }

        // The pad is 8 % of the span but at least one unit, so points at the extremes are not
        // drawn on the plot edge.
        var pad = Math.Max(1, (yMax - yMin) * 0.08);
        return (yMin - pad, yMax + pad);
    }

    /// <summary>
    /// Returns v unchanged unless ClampToRange is set, in which case it is limited to YMin..YMax.
    /// </summary>
    private float ClampValue(float v)
    {
        if (!ClampToRange) return v;
        return Math.Clamp(v, (float)YMin, (float)YMax);
    }

    /// <summary>
    /// Moves the change subscriptions from the old collection and its cells to the new one, so
    /// edits to any of the three series trigger a redraw; unsubscribing first stops a replaced
    /// collection from still calling into this control.
    /// </summary>
    private void OnSeriesChanged(
        ObservableCollection<FloatCell>? oldC,
        ObservableCollection<FloatCell>? newC,
        bool seriesIsMap,
        bool isOverlay = false)
    {
        if (oldC != null)
        {
            oldC.CollectionChanged -= Cells_CollectionChanged;
            foreach (var c in oldC) c.PropertyChanged -= Cell_PropertyChanged;
        }
        if (newC != null)
        {
            newC.CollectionChanged += Cells_CollectionChanged;
            foreach (var c in newC) c.PropertyChanged += Cell_PropertyChanged;
        }

        // The flags pick which field records the new collection: the MAP axis, the overlay, or the
        // editable values.
        if (seriesIsMap) _map = newC;
        else if (isOverlay) _overlayValues = newC;
        else _values = newC;

        Redraw();
    }

    /// <summary>
    /// Keeps per-cell subscriptions in step with items added to or removed from a series
    /// collection, then redraws.
    /// </summary>
    private void Cells_CollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        if (e.OldItems != null)
            foreach (FloatCell c in e.OldItems) c.PropertyChanged -= Cell_PropertyChanged;
        if (e.NewItems != null)
            foreach (FloatCell c in e.NewItems) c.PropertyChanged += Cell_PropertyChanged;
        Redraw();
    }

    private void Cell_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // A null property name is the INotifyPropertyChanged convention for all properties
        // changed, so it redraws as well.
        if (e.PropertyName == nameof(FloatCell.Value) || e.PropertyName is null)
            Redraw();
    }

    private void Plot_SizeChanged(object sender, SizeChangedEventArgs e) => Redraw();

    /// <summary>
    /// Rebuilds every visual on each call, so nothing drawn earlier has to be tracked or updated.
    /// Drawing order sets stacking: grid and labels, then the area fill, the base line, the
    /// overlay, and finally the handles on top.
    /// </summary>
    private void Redraw()
    {
        if (Plot == null) return;
        Plot.Children.Clear();

        var w = Plot.ActualWidth;
        var h = Plot.ActualHeight;
        // Below 40 px in either direction the padding would leave little or no plot area, so the
        // canvas is left empty.
        if (w < 40 || h < 40) return;

        var mapAxis = MapAxis;
        var values = Values;
        // Only indices present in both MapAxis and Values are drawn, so a longer series is cut to
        // the shorter one.
        var n = Math.Min(mapAxis?.Count ?? 0, values?.Count ?? 0);
        if (n == 0)
        {
            var hint = new TextBlock
            {
                Text = "Connect to load curve…",
                Foreground = new SolidColorBrush(Color.FromRgb(0x8B, 0x93, 0xA0)),
                FontSize = 13
            };
            System.Windows.Controls.Canvas.SetLeft(hint, PadL);
            System.Windows.Controls.Canvas.SetTop(hint, h / 2 - 8);
            Plot.Children.Add(hint);
            ReadoutText.Text = "";
            return;
        }

        // X = MAP (psi), Y = same value the PCM stores in this table
        double xMin = mapAxis![0].Value, xMax = mapAxis[0].Value;
        for (var i = 1; i < n; i++)
        {
            xMin = Math.Min(xMin, mapAxis[i].Value);
            xMax = Math.Max(xMax, mapAxis[i].Value);
        }
        // Equal MAP values would put zero in the divisor of the X mapping, so the range is widened
        // by one on each side; all points at 14.7 give an X range of 13.7..15.7.
        if (Math.Abs(xMax - xMin) < 0.001)
        {
            xMin -= 1;
            xMax += 1;
        }

        var (yMin, yMax) = GetYScale(n, values!);

        var plotW = w - PadL - PadR;
        var plotH = h - PadT - PadB;

        // Maps a (MAP, value) pair to canvas pixels, with Y flipped so that larger values are
        // drawn higher; yMax lands on PadT and yMin on PadT + plotH.
        Point MapToPx(double mapVal, double val) => new(
            PadL + (mapVal - xMin) / (xMax - xMin) * plotW,
            PadT + (1 - (val - yMin) / (yMax - yMin)) * plotH);

        var grid = new SolidColorBrush(Color.FromRgb(0x2A, 0x30, 0x3A));
        var axis = new SolidColorBrush(Color.FromRgb(0x8B, 0x93, 0xA0));

        // With a zero line only the top and bottom ticks are gridded, leaving the dashed zero line
        // as the middle reference; otherwise five evenly spaced ticks are drawn.
        var drawZero = ShowZeroLine && yMin < 0 && yMax > 0;
        double[] yTicks;
        if (drawZero)
        {
            yTicks = [yMax, yMin];
        }
        else
        {
            yTicks =
            [
                yMax,
                yMax - (yMax - yMin) * 0.25,
                yMax - (yMax - yMin) * 0.5,
                yMax - (yMax - yMin) * 0.75,
                yMin
            ];
        }
        foreach (var v in yTicks)
        {
            var py = PadT + (1 - (v - yMin) / (yMax - yMin)) * plotH;
            Plot.Children.Add(new System.Windows.Shapes.Line
            {
                X1 = PadL, Y1 = py, X2 = PadL + plotW, Y2 = py,
                Stroke = grid, StrokeThickness = 1
            });
            // In zero-line mode labels are whole numbers with a sign, so 12.3 shows as +12 and -5
            // as -5; otherwise a value under 10 with a fractional part keeps one decimal (2.5),
            // and larger values are rounded (37.4 shows as 37).
            var yLabel = drawZero
                ? v.ToString(v > 0 ? "+0" : "0", CultureInfo.InvariantCulture)
                : v.ToString(Math.Abs(v) < 10 && Math.Abs(v - Math.Round(v)) > 1e-6 ? "0.#" : "0",
                    CultureInfo.InvariantCulture);
            var t = new TextBlock
            {
                Text = yLabel,
                Foreground = axis,
                FontSize = 10,
                FontFamily = new System.Windows.Media.FontFamily("Consolas")
            };
            System.Windows.Controls.Canvas.SetLeft(t, 4);
            System.Windows.Controls.Canvas.SetTop(t, py - 7);
            Plot.Children.Add(t);
        }

        if (drawZero)
        {
            // Any X value works here because only the Y pixel of the value 0 is used.
            var zeroPy = MapToPx(xMin, 0).Y;
            Plot.Children.Add(new System.Windows.Shapes.Line
            {
                X1 = PadL,
                Y1 = zeroPy,
                X2 = PadL + plotW,
                Y2 = zeroPy,
                Stroke = new SolidColorBrush(Color.FromRgb(0xC0, 0xC8, 0xD0)),
                StrokeThickness = 1.5,
                StrokeDashArray = [4, 3]
            });
            var zl = new TextBlock
            {
                Text = "0",
                Foreground = new SolidColorBrush(Color.FromRgb(0xD0, 0xD6, 0xDE)),
                FontSize = 10,
                FontWeight = FontWeights.SemiBold,
                FontFamily = new System.Windows.Media.FontFamily("Consolas")
            };
            System.Windows.Controls.Canvas.SetLeft(zl, 4);
            System.Windows.Controls.Canvas.SetTop(zl, zeroPy - 7);
            Plot.Children.Add(zl);
        }

        // One label per MAP point, measured first so it can be centred under its point at the
        // bottom of the plot.
        for (var i = 0; i < n; i++)
        {
            var px = MapToPx(mapAxis[i].Value, yMin);
            var t = new TextBlock
            {
                Text = mapAxis[i].Value.ToString("0.#", CultureInfo.InvariantCulture),
                Foreground = axis,
                FontSize = 10,
                FontFamily = new System.Windows.Media.FontFamily("Consolas")
            };
            t.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            System.Windows.Controls.Canvas.SetLeft(t, px.X - t.DesiredSize.Width / 2);
            System.Windows.Controls.Canvas.SetTop(t, PadT + plotH + 6);
            Plot.Children.Add(t);
        }

        var xAxisLabel = new TextBlock
        {
            Text = "MAP (psi)",
            Foreground = axis,
            FontSize = 10
        };
        // The offset of 30 roughly centres the axis title, which is placed 14 px above the canvas
        // bottom.
        System.Windows.Controls.Canvas.SetLeft(xAxisLabel, PadL + plotW / 2 - 30);
        System.Windows.Controls.Canvas.SetTop(xAxisLabel, h - HitRadius);
        Plot.Children.Add(xAxisLabel);

        // Area fill under curve (MAP axis)
        var fillBase = FillFromZero && yMin < 0 && yMax > 0 ? 0.0 : yMin;
        // Closed polygon running from the base at the first MAP value up through every curve point
        // and back down to the base at the last MAP value, filled with the line colour at alpha 40
        // of 255.
        var area = new System.Windows.Shapes.Path
        {
            Fill = new SolidColorBrush(Color.FromArgb(40, LineColor.R, LineColor.G, LineColor.B)),
            StrokeThickness = 0
        };
        var geo = new System.Windows.Media.PathGeometry();
        var fig = new System.Windows.Media.PathFigure { IsClosed = true, IsFilled = true };
        fig.StartPoint = MapToPx(mapAxis[0].Value, fillBase);
        fig.Segments.Add(new System.Windows.Media.LineSegment(MapToPx(mapAxis[0].Value, values![0].Value), true));
        for (var i = 1; i < n; i++)
            fig.Segments.Add(new System.Windows.Media.LineSegment(
                MapToPx(mapAxis[i].Value, values[i].Value), true));
        var last = MapToPx(mapAxis[n - 1].Value, fillBase);
        fig.Segments.Add(new System.Windows.Media.LineSegment(last, true));
        geo.Figures.Add(fig);
        area.Data = geo;
        Plot.Children.Add(area);

        var line = new System.Windows.Shapes.Polyline
        {
            Stroke = new SolidColorBrush(LineColor),
            StrokeThickness = 2.5,
            StrokeLineJoin = PenLineJoin.Round
        };
        for (var i = 0; i < n; i++)
            line.Points.Add(MapToPx(mapAxis[i].Value, values[i].Value));
        Plot.Children.Add(line);

        // The overlay is cut to the base curve's point count n, because its X positions come from
        // MapAxis.
        var overlayValues = _overlayValues ?? OverlayValues;
        var overlayN = Math.Min(n, overlayValues?.Count ?? 0);
        // A single point would not form a line, so the overlay and its legend need at least two
        // points.
        if (overlayN >= 2)
        {
            var overlayLine = new System.Windows.Shapes.Polyline
            {
                Stroke = new SolidColorBrush(OverlayLineColor),
                StrokeThickness = 2.2,
                StrokeLineJoin = PenLineJoin.Round,
                StrokeDashArray = [5, 3]
            };
            for (var i = 0; i < overlayN; i++)
            {
                var v = overlayValues![i].Value;
                // The overlay is clamped to the same fixed range as the base curve so it stays
                // inside the plot.
                if (ClampToRange)
                    v = Math.Clamp(v, (float)YMin, (float)YMax);
                overlayLine.Points.Add(MapToPx(mapAxis[i].Value, v));
            }

            Plot.Children.Add(overlayLine);

            var overlayHint = new TextBlock
            {
                Text = "—— base (drag)   – – learned (fixed until adapt updates)",
                Foreground = axis,
                FontSize = 10
            };
            System.Windows.Controls.Canvas.SetLeft(overlayHint, PadL);
            System.Windows.Controls.Canvas.SetTop(overlayHint, PadT);
            Plot.Children.Add(overlayHint);
        }

        // Handles are drawn only in interactive mode; Tag holds the point index, though hits are
        // found geometrically by HitTest rather than through these shapes.
        if (IsInteractive)
        {
            for (var i = 0; i < n; i++)
            {
                var px = MapToPx(mapAxis[i].Value, values[i].Value);
                var dot = new System.Windows.Shapes.Ellipse
                {
                    Width = HitRadius,
                    Height = HitRadius,
                    Fill = new SolidColorBrush(LineColor),
                    Stroke = WpfBrushes.White,
                    StrokeThickness = 2,
                    Cursor = WpfCursors.SizeNS,
                    Tag = i
                };
                // Offsetting by half the diameter centres the ellipse on the data point.
                System.Windows.Controls.Canvas.SetLeft(dot, px.X - HitRadius / 2);
                System.Windows.Controls.Canvas.SetTop(dot, px.Y - HitRadius / 2);
                Plot.Children.Add(dot);
            }
        }
    }

    // -----------------------------------------------------------------------
    // Drag handling
    // -----------------------------------------------------------------------
    private int _dragIndex = -1;

    /// <summary>
    /// Starts a drag only on a press near a point; capturing the mouse keeps move and release
    /// events arriving when the pointer leaves the plot, and marking the event handled stops it
    /// going further.
    /// </summary>
    private void Plot_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (!IsInteractive) return;
        var n = Math.Min(MapAxis?.Count ?? 0, Values?.Count ?? 0);
        if (n == 0) return;

        var pos = e.GetPosition(Plot);
        _dragIndex = HitTest(pos, n);
        if (_dragIndex >= 0)
        {
            Plot.CaptureMouse();
            UpdateReadout(_dragIndex);
            e.Handled = true;
        }
    }

    private void Plot_MouseMove(object sender, MouseEventArgs e)
    {
        // Moves only matter during an active drag with the left button still held.
        if (_dragIndex < 0 || Values == null || MapAxis == null) return;
        if (e.LeftButton != MouseButtonState.Pressed) return;

        var pos = e.GetPosition(Plot);
        var plotH = Plot.ActualHeight - PadT - PadB;
        if (plotH <= 1) return;

        var n = Math.Min(MapAxis.Count, Values.Count);
        // The scale is recomputed on every move from the current values, so it follows the drag:
        // pulling a point to the top edge sets it to the padded yMax, which widens the scale on
        // the next move and lets the point keep rising.
        var (yMin, yMax) = GetYScale(n, Values);

        // Inverts the pixel mapping: with PadT 12 and plotH 200, a pointer at y 62 gives t = 1 -
        // 50/200 = 0.75, three quarters of the way from yMin to yMax; t is clamped so dragging
        // past the plot edges stops at the scale limits.
        var t = 1.0 - (pos.Y - PadT) / plotH;
        t = Math.Clamp(t, 0.0, 1.0);
        var newVal = (float)(yMin + t * (yMax - yMin));
        // A fixed range clamps to YMin..YMax; otherwise the value may rise to the larger of YMax
        // and the data-fitted top, but never drops below YMin.
        if (ClampToRange)
            newVal = Math.Clamp(newVal, (float)YMin, (float)YMax);
        else
            newVal = Math.Clamp(newVal, (float)YMin, (float)Math.Max(YMax, yMax));

        // Values are stored rounded to one decimal; any redraw comes from the cell subscription in
        // Cell_PropertyChanged, not from this handler.
        Values[_dragIndex].Value = (float)Math.Round(newVal, 1);
        UpdateReadout(_dragIndex);
    }

    /// <summary>
    /// Ends an active drag and releases the capture taken on mouse down.
    /// </summary>
    private void Plot_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (_dragIndex >= 0)
        {
            _dragIndex = -1;
            Plot.ReleaseMouseCapture();
            e.Handled = true;
        }
    }

    private void Plot_MouseLeave(object sender, MouseEventArgs e)
    {
        // While the mouse is captured, leaving the plot does not end the drag; without capture,
        // leaving cancels any pending drag index.
        if (!Plot.IsMouseCaptured) _dragIndex = -1;
    }

    /// <summary>
    /// Recomputes the same X range and Y scale that Redraw uses, so the pointer is compared with
    /// the positions the points are drawn at; changing one mapping without the other would make
    /// grabs miss.
    /// </summary>
    private int HitTest(Point pos, int n)
    {
        var mapAxis = MapAxis!;
        var values = Values!;
        var plotW = Plot.ActualWidth - PadL - PadR;
        var plotH = Plot.ActualHeight - PadT - PadB;

        double xMin = mapAxis[0].Value, xMax = mapAxis[0].Value;
        for (var i = 1; i < n; i++)
        {
            xMin = Math.Min(xMin, mapAxis[i].Value);
            xMax = Math.Max(xMax, mapAxis[i].Value);
        }
        if (Math.Abs(xMax - xMin) < 0.001) { xMin--; xMax++; }

        var (yMin, yMax) = GetYScale(n, values);

        var best = -1;
        // Squared distances avoid a square root; starting at 14 squared (196) means only points
        // within 14 px qualify, so a point 10 px away (100) is a hit.
        double bestDist = HitRadius * HitRadius;
        for (var i = 0; i < n; i++)
        {
            var px = PadL + (mapAxis[i].Value - xMin) / (xMax - xMin) * plotW;
            var py = PadT + (1 - (values[i].Value - yMin) / (yMax - yMin)) * plotH;
            var dx = pos.X - px;
            var dy = pos.Y - py;
            var d = dx * dx + dy * dy;
            // The <= comparison lets a later point at an equal distance win a tie.
            if (d <= bestDist)
            {
                bestDist = d;
                best = i;
            }
        }

        return best;
    }

    /// <summary>
    /// Shows the index, MAP and value of the dragged point to one decimal; with YUnit "%" point 3
    /// might read "[3]  MAP 14.7 psi  →  12.5 %". Indices outside Values leave the text unchanged.
    /// </summary>
    private void UpdateReadout(int i)
    {
        if (MapAxis == null || Values == null || i < 0 || i >= Values.Count) return;
        var unit = string.IsNullOrEmpty(YUnit) ? "" : " " + YUnit;
        ReadoutText.Text =
            $"[{i}]  MAP {MapAxis[i].Value:0.#} psi  →  {Values[i].Value:0.#}{unit}";
    }
}
