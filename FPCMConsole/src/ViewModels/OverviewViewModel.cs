/*
 * Runs the connection and live-readout screen for a module reached over a serial port. It lists
 * the ports and pre-selects the last-used port from settings. Its commands connect, disconnect,
 * start the application or switch pages through the shared main view model. OnSessionChanged turns
 * the connection state into view flags and clears the readouts on disconnect. Telemetry snapshots
 * arrive through an event and are copied into bindable properties on the UI thread.
 */
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using FPCMConsole.Models;
using FPCMConsole.Services;
using FPCMCore;

namespace FPCMConsole.ViewModels;

public partial class OverviewViewModel : ObservableObject
{
    private readonly MainViewModel _main;

    /// <summary>
    /// Reads through to the main log's line collection on every access instead of keeping a list of
    /// its own.
    /// </summary>
    public ObservableCollection<string> ActivityLines => _main.Log.Lines;
    public ObservableCollection<string> Ports { get; } = new();

    [ObservableProperty] private string? _selectedPort;
    /// <summary>
    /// Starts true so the view shows the disconnected state before the first OnSessionChanged call.
    /// </summary>
    [ObservableProperty] private bool _isDisconnected = true;
    [ObservableProperty] private bool _isBootloader;
    [ObservableProperty] private bool _isApplication;
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private bool _isConnecting;

    [ObservableProperty] private string _modeText = "—";
    [ObservableProperty] private float _actualPsi;
    [ObservableProperty] private float _desiredPsi;
    [ObservableProperty] private float _mapPsi;
    [ObservableProperty] private float _dutyPct;
    [ObservableProperty] private float _errorPsi;
    [ObservableProperty] private float _feedForwardDc;
    [ObservableProperty] private float _pump1Pct;
    [ObservableProperty] private float _pump2Pct;
    [ObservableProperty] private float _pump3Pct;
    [ObservableProperty] private float _adaptOffset;
    [ObservableProperty] private bool _adaptEnabled;
    [ObservableProperty] private bool _engineRunning;

    [ObservableProperty] private string _firmwareVersion = "—";
    [ObservableProperty] private string _portName = "—";

    public OverviewViewModel(MainViewModel main)
    {
        _main = main;
        // SelectedPort is still null here, so RefreshPorts falls back to the saved port. The check
        // below keeps the saved port only if it is still listed, else picks the first port, or
        // null when none exist.
        RefreshPorts();
        if (!string.IsNullOrEmpty(main.Settings.LastPort) && Ports.Contains(main.Settings.LastPort))
            SelectedPort = main.Settings.LastPort;
        else
            SelectedPort = Ports.FirstOrDefault();

        main.Telemetry.SnapshotReceived += OnSnapshot;
    }

    public void OnSessionChanged()
    {
        var state = _main.Connection.State;
        IsDisconnected = state == ModuleSessionState.Disconnected;
        IsBootloader = state == ModuleSessionState.Bootloader;
        IsApplication = state == ModuleSessionState.Application;
        IsBusy = state == ModuleSessionState.Busy;
        IsConnecting = state == ModuleSessionState.Busy;
        // A dash replaces a null or empty value, so the field is never blank.
        FirmwareVersion = string.IsNullOrEmpty(_main.Connection.FirmwareVersion) ? "—" : _main.Connection.FirmwareVersion;
        PortName = string.IsNullOrEmpty(_main.Connection.PortName) ? "—" : _main.Connection.PortName;
        if (state == ModuleSessionState.Disconnected)
        {
            ModeText = "—";
            // Chained assignment sets every readout to zero through its property setter, so each
            // raises a change notice and no stale values remain after a disconnect.
            ActualPsi = DesiredPsi = MapPsi = DutyPct = ErrorPsi = 0;
            FeedForwardDc = Pump1Pct = Pump2Pct = Pump3Pct = AdaptOffset = 0;
            AdaptEnabled = EngineRunning = false;
        }
    }

    private void OnSnapshot(TelemetrySnapshot snap)
    {
        var disp = System.Windows.Application.Current?.Dispatcher;
        // When the event is raised off the UI thread, Invoke re-runs this method on the dispatcher
        // thread and blocks the caller until it finishes. With no current application, the
        // properties are set on the calling thread.
        if (disp != null && !disp.CheckAccess())
        {
            disp.Invoke(() => OnSnapshot(snap));
            return;
        }

        ModeText = TelemetrySnapshot.ModeDisplayName(snap.Mode);
        ActualPsi = snap.ActualFuelPsi;
        DesiredPsi = snap.DesiredFuelPsi;
        MapPsi = snap.ManifoldPsi;
        DutyPct = snap.PumpDcPct;
        ErrorPsi = snap.PressureErrorPsi;
        FeedForwardDc = snap.FeedForwardDc;
        Pump1Pct = snap.Pump1DcPct;
        Pump2Pct = snap.Pump2DcPct;
        Pump3Pct = snap.Pump3DcPct;
        AdaptOffset = snap.AdaptOffset;
        AdaptEnabled = snap.AdaptEnabled;
        EngineRunning = snap.EngineRunning;
    }

    [RelayCommand]
    private void RefreshPorts()
    {
        // The current choice, or else the saved port, is kept and applied again only if it appears
        // in the new list. For example, with COM5 selected and a refresh returning COM3 and COM7,
        // COM3 is selected.
        var preferred = SelectedPort;
        if (string.IsNullOrEmpty(preferred))
            preferred = _main.Settings.LastPort;
        SelectedPort = null;
        var all = _main.Connection.ListPorts();
        Ports.Clear();
        foreach (var p in all)
            Ports.Add(p);
        if (preferred != null && Ports.Contains(preferred))
            SelectedPort = preferred;
        else
            SelectedPort = Ports.FirstOrDefault();
        _main.Log.Detail(Ports.Count > 0
            ? $"Port refresh: {string.Join(", ", Ports)} (selected={SelectedPort ?? "none"})"
            : "Port refresh: no COM ports found.");
    }

    [RelayCommand]
    private async Task ConnectAsync()
    {
        if (string.IsNullOrEmpty(SelectedPort))
            return;
        try
        {
            // The port is saved to settings only after the connect completes without throwing, so
            // a failed attempt leaves the stored port unchanged.
            await _main.Connection.ConnectAsync(SelectedPort, 115200, false);
            _main.Settings.LastPort = SelectedPort;
            _main.Settings.Save();
        }
        catch { }
    }

    [RelayCommand]
    private void Disconnect() => _main.UserDisconnect();

    [RelayCommand]
    private async Task RunAppAsync() => await _main.Connection.RunApplicationAsync();

    /// <summary>
    /// The string is the page key handed to the main view model's navigation command.
    /// </summary>
    [RelayCommand]
    private void GoToFirmware() => _main.NavigateCommand.Execute("Updates");

    [RelayCommand]
    private void GoToTuning() => _main.NavigateCommand.Execute("Tuning");

    [RelayCommand]
    private void GoToLogs() => _main.NavigateCommand.Execute("Logs");
}
