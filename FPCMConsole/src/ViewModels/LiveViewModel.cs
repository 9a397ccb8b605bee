/*
 * Drives a live telemetry view: each snapshot from the main view model's telemetry source is
 * marshalled onto the UI dispatcher, copied into bindable properties, and its rail and manifold
 * pressures are smoothed and appended to bounded trace series. While CSV recording is on, the same
 * snapshot also goes to the logger. Session changes deactivate the view outside Application state,
 * ending any recording and clearing the traces and filter. Commands toggle recording, clear graphs
 * and save the logged rows through a file dialog.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using FPCMConsole.Models;
using FPCMCore;
using Microsoft.Win32;

namespace FPCMConsole.ViewModels;

public partial class LiveViewModel : ObservableObject
{
    /// <summary>
    /// Each trace keeps at most this many points; Push drops the oldest beyond it.
    /// </summary>
    private const int TraceCapacity = 300;
    /// <summary>
    /// Each sample moves the filtered value 22% of the way toward the raw reading.
    /// </summary>
    private const float FilterAlpha = 0.22f;

    private readonly MainViewModel _main;
    private readonly TelemetryCsvLogger _csv = new();

    /// <summary>
    /// False means the next snapshot seeds the filter directly instead of blending from zero or
    /// stale values.
    /// </summary>
    private bool _filterInit;
    private float _railFilt;
    private float _mapFilt;

    [ObservableProperty] private bool _isActive;
    [ObservableProperty] private string _modeText = "—";
    [ObservableProperty] private bool _engineRunning;
    [ObservableProperty] private float _manifoldPsi;
    [ObservableProperty] private float _actualFuelPsi;
    [ObservableProperty] private float _desiredFuelPsi;
    [ObservableProperty] private float _pressureErrorPsi;
    [ObservableProperty] private float _feedForwardDc;
    [ObservableProperty] private float _proportionalTerm;
    [ObservableProperty] private float _integralTerm;
    [ObservableProperty] private float _derivativeTerm;
    [ObservableProperty] private float _pumpDcPct;
    [ObservableProperty] private float _pump1DcPct;
    [ObservableProperty] private float _pump2DcPct;
    [ObservableProperty] private float _pump3DcPct;
    [ObservableProperty] private float _adaptOffset;
    [ObservableProperty] private float _kpLive;
    [ObservableProperty] private float _kiLive;
    [ObservableProperty] private float _kdLive;
    [ObservableProperty] private bool _isRecording;
    [ObservableProperty] private int _sampleCount;
    [ObservableProperty] private string _recordButtonText = "Record";
    [ObservableProperty] private float _railFiltered;
    [ObservableProperty] private float _mapFiltered;

    public ObservableCollection<float> RailTrace { get; } = new();
    public ObservableCollection<float> MapTrace { get; } = new();

    public LiveViewModel(MainViewModel main)
    {
        _main = main;
        // Snapshots can arrive off the UI thread, so OnSnapshot marshals itself onto the
        // dispatcher.
        main.Telemetry.SnapshotReceived += OnSnapshot;
    }

    public void OnSessionChanged()
    {
        // The view is active only in the Application session state.
        IsActive = _main.Connection.State == ModuleSessionState.Application;

        if (!IsActive)
        {
            // Leaving Application state ends recording and resets the button to match.
            if (_csv.IsRecording)
            {
                _csv.Stop();
                IsRecording = false;
                RecordButtonText = "Record";
            }
            ClearTraces();
        }
    }

    private void ClearTraces()
    {
        RailTrace.Clear();
        MapTrace.Clear();
        // Resetting this makes the next snapshot restart the filter from its own readings.
        _filterInit = false;
        RailFiltered = 0f;
        MapFiltered = 0f;
    }

    private void OnSnapshot(TelemetrySnapshot snap)
    {
        // With no WPF application the dispatcher is null and the update runs on the calling
        // thread.
        var d = System.Windows.Application.Current?.Dispatcher;
        if (d is not null && !d.CheckAccess())
        {
            // Invoke blocks until the re-entered call finishes on the UI thread, so snapshots are
            // applied in arrival order.
            d.Invoke(() => OnSnapshot(snap));
            return;
        }

        ModeText = TelemetrySnapshot.ModeDisplayName(snap.Mode);
        EngineRunning = snap.EngineRunning;
        ManifoldPsi = snap.ManifoldPsi;
        ActualFuelPsi = snap.ActualFuelPsi;
        DesiredFuelPsi = snap.DesiredFuelPsi;
        PressureErrorPsi = snap.PressureErrorPsi;
        FeedForwardDc = snap.FeedForwardDc;
        ProportionalTerm = snap.ProportionalTerm;
        IntegralTerm = snap.IntegralTerm;
        DerivativeTerm = snap.DerivativeTerm;
        PumpDcPct = snap.PumpDcPct;
        Pump1DcPct = snap.Pump1DcPct;
        Pump2DcPct = snap.Pump2DcPct;
        Pump3DcPct = snap.Pump3DcPct;
        AdaptOffset = snap.AdaptOffset;
        KpLive = snap.KpLive;
        KiLive = snap.KiLive;
        KdLive = snap.KdLive;

        // Without seeding, the filter would climb slowly from zero on the first samples.
        if (!_filterInit)
        {
            _railFilt = snap.ActualFuelPsi;
            _mapFilt = snap.ManifoldPsi;
            _filterInit = true;
        }
        else
        {
            // Exponential smoothing: filtered 40 and raw 50 give 40 + 0.22 × 10 = 42.2.
            _railFilt += FilterAlpha * (snap.ActualFuelPsi - _railFilt);
            _mapFilt += FilterAlpha * (snap.ManifoldPsi - _mapFilt);
        }
        RailFiltered = _railFilt;
        MapFiltered = _mapFilt;

        // The graphs plot the smoothed values, not the raw readings.
        Push(RailTrace, _railFilt);
        Push(MapTrace, _mapFilt);

        if (_csv.IsRecording)
        {
            _csv.Append(snap);
            // The shown count comes from the logger rather than being counted here.
            SampleCount = _csv.SampleCount;
        }
    }

    private static void Push(ObservableCollection<float> series, float value)
    {
        series.Add(value);
        // Usually one item is removed per add, keeping a rolling window of 300 points.
        while (series.Count > TraceCapacity)
            series.RemoveAt(0);
    }

    [RelayCommand]
    private void ClearGraphs() => ClearTraces();

    [RelayCommand]
    private void ToggleCsv()
    {
        if (_csv.IsRecording)
        {
            _csv.Stop();
            IsRecording = false;
            RecordButtonText = "Record";
            // Read after Stop so the display and log show the final sample count.
            SampleCount = _csv.SampleCount;
            _main.Log.Info("Recording stopped");
            _main.Log.Detail($"CSV stop, samples={SampleCount}");
        }
        else
        {
            _csv.Start();
            IsRecording = true;
            RecordButtonText = "Stop";
            // The display restarts at zero until the next recorded snapshot updates it from the
            // logger.
            SampleCount = 0;
            _main.Log.Info("Recording started");
        }
    }

    [RelayCommand]
    private void SaveCsv()
    {
        // Guards against opening a dialog when the logger reports nothing to write.
        if (!_csv.HasUnsavedData)
        {
            _main.Log.Warn("Nothing to save yet.");
            return;
        }

        var dlg = new SaveFileDialog
        {
            Filter = "CSV files (*.csv)|*.csv",
            FileName = $"fpcm-log-{DateTime.Now:yyyyMMdd-HHmmss}.csv"
        };
        // ShowDialog returns false or null on cancel, and nothing is saved.
        if (dlg.ShowDialog() != true) return;

        try
        {
            // SaveAs reports how many rows it wrote; any exception is logged with its message
            // instead of propagating.
            int rows = _csv.SaveAs(dlg.FileName);
            _main.Log.Success("Log saved");
            _main.Log.Detail($"CSV saved {rows} rows → {dlg.FileName}");
        }
        catch (Exception ex)
        {
            _main.Log.Error("Couldn’t save the log.");
            _main.Log.Detail("CSV save failed: " + ex.Message);
        }
    }
}
