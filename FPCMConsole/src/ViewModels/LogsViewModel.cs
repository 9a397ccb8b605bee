using System.Collections.ObjectModel;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using FPCMConsole.Logging;
using FPCMConsole.Logging.Models;
using FPCMConsole.Logging.Services;
using FPCMConsole.Models;
using FPCMCore;
using Microsoft.Win32;

namespace FPCMConsole.ViewModels;

/// <summary>
/// The Logs page: a recorded live-data CSV plotted by channel, or the module's telemetry plotted
/// live while the application session runs.
/// </summary>
public partial class LogsViewModel : ObservableObject
{
    /// <summary>Live samples kept for the chart; the oldest drop first.</summary>
    private const int LiveCapacity = 3000;

    private readonly MainViewModel _main;
    private readonly List<LogSample> _live = new();
    private DateTimeOffset _liveStart;

    public ObservableCollection<ChannelViewModel> Channels { get; } = new();

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasSession))] private LogSession? _session;
    [ObservableProperty] private bool _isLivePlotting;
    [ObservableProperty] private bool _canPlotLive;
    [ObservableProperty] private string _sessionText = "Open a recorded CSV log, drop one here, or plot live data.";
    [ObservableProperty] private string _cursorText = "";

    public bool HasSession => Session is not null;

    public event Action? ChartInvalidated;
    public event Action? VisibilityChanged;

    public LogsViewModel(MainViewModel main)
    {
        _main = main;
        foreach (var def in ChannelDefinition.All)
        {
            var ch = new ChannelViewModel(def);
            ch.VisibilityChanged += _ => VisibilityChanged?.Invoke();
            Channels.Add(ch);
        }
        main.Telemetry.SnapshotReceived += OnSnapshot;
    }

    public void OnSessionChanged()
    {
        CanPlotLive = _main.Connection.State == ModuleSessionState.Application;
        if (!CanPlotLive && IsLivePlotting)
            StopLive();
    }

    [RelayCommand]
    private void Open()
    {
        var dlg = new OpenFileDialog { Filter = "Live-data logs (*.csv)|*.csv|All files (*.*)|*.*" };
        if (dlg.ShowDialog() == true)
            LoadPath(dlg.FileName);
    }

    public void LoadPath(string path)
    {
        LogSession loaded;
        try
        {
            loaded = CsvLogLoader.Load(path);
        }
        catch (Exception ex)
        {
            // The session already shown stays on screen.
            _main.Log.Error("Couldn’t open that log.");
            _main.Log.Detail($"Log load failed ({path}): {ex.Message}");
            return;
        }

        if (IsLivePlotting) StopLive();
        Session = loaded;
        foreach (var ch in Channels) ch.ComputeStats(loaded.Samples);
        ClearCursor();
        SessionText = $"{loaded.FileName} · {loaded.SampleCount} samples · {loaded.DurationS:0.0} s";
        _main.Log.Info("Log opened");
        _main.Log.Detail("Log ← " + path);
        ChartInvalidated?.Invoke();
    }

    /// <summary>Shows on each channel the value of the sample nearest <paramref name="time"/>.</summary>
    public void UpdateCursor(double time)
    {
        var samples = Session?.Samples;
        if (samples is not { Count: > 0 }) return;
        var nearest = samples.MinBy(s => Math.Abs(s.ElapsedS - time))!;
        foreach (var ch in Channels) ch.SetCursorValue(ch.Definition.Selector(nearest), true);
        CursorText = $"t = {nearest.ElapsedS:0.00} s · {nearest.Mode}";
    }

    public void ClearCursor()
    {
        foreach (var ch in Channels) ch.SetCursorValue(double.NaN, false);
        CursorText = "";
    }

    [RelayCommand]
    private void ToggleLive()
    {
        if (IsLivePlotting) { StopLive(); return; }
        if (!CanPlotLive)
        {
            _main.Log.Warn("Connect the module to plot live data.");
            return;
        }
        _live.Clear();
        _liveStart = DateTimeOffset.UtcNow;
        Session = new LogSession { FilePath = "", FileName = "Live", Samples = _live };
        IsLivePlotting = true;
        ClearCursor();
        SessionText = "Live data · last 30 s";
        ChartInvalidated?.Invoke();
    }

    private void StopLive()
    {
        IsLivePlotting = false;
        // The live samples stay on screen as a session of their own until the next load.
        Session = new LogSession { FilePath = "", FileName = "Live", Samples = _live.ToList() };
        SessionText = $"Live data stopped · {_live.Count} samples";
        ChartInvalidated?.Invoke();
    }

    private void OnSnapshot(TelemetrySnapshot s)
    {
        if (!IsLivePlotting) return;
        var d = System.Windows.Application.Current?.Dispatcher;
        if (d is not null && !d.CheckAccess())
        {
            d.BeginInvoke(() => OnSnapshot(s));
            return;
        }

        _live.Add(new LogSample
        {
            Timestamp = s.Timestamp, ElapsedS = (s.Timestamp - _liveStart).TotalSeconds,
            Mode = TelemetrySnapshot.ModeDisplayName(s.Mode), EngineRunning = s.EngineRunning,
            MapPsi = s.ManifoldPsi, DesPsi = s.DesiredFuelPsi, ActPsi = s.ActualFuelPsi, ErrPsi = s.PressureErrorPsi,
            FfDc = s.FeedForwardDc, P = s.ProportionalTerm, I = s.IntegralTerm, D = s.DerivativeTerm,
            DcPct = s.PumpDcPct, P1Pct = s.Pump1DcPct, P2Pct = s.Pump2DcPct, P3Pct = s.Pump3DcPct,
            M2 = s.Pump2Multiplier, M3 = s.Pump3Multiplier, Adapt = s.AdaptOffset, AdaptEnabled = s.AdaptEnabled,
            MapMuPsi = s.MapMean500ms, MapPpPsi = s.MapPeakToPeak500ms, Kp = s.KpLive, Ki = s.KiLive, Kd = s.KdLive,
        });
        if (_live.Count > LiveCapacity) _live.RemoveAt(0);
        foreach (var ch in Channels) ch.ComputeStats(_live);
        ChartInvalidated?.Invoke();
    }
}
