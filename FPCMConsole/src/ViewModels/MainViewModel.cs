/*
 * Builds the app's services and page view models, then keeps the shell's navigation flags, current
 * page and status text in step with the connection session. Every connection state change goes
 * through one handler. It moves onto the UI thread, starts or stops telemetry, refreshes the
 * status pill and notifies each page view model. A two-second dispatcher timer acts as a link
 * watchdog: while staying connected to a preferred port, it drops a stale application link and
 * attempts a reconnect, with an interlocked flag so only one attempt runs at a time. The flash and
 * user-disconnect methods set the UpdateInProgress flag, which the watchdog checks.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using FPCMConsole.Models;
using FPCMConsole.Services;

namespace FPCMConsole.ViewModels;

public partial class MainViewModel : ObservableObject
{
    public IAppLog Log { get; }
    public IConnectionService Connection { get; }
    public ITelemetryService Telemetry { get; }
    public ITuningService TuningService { get; }
    public IUpdateService Updates { get; }
    public AppSettings Settings { get; }

    public OverviewViewModel Overview { get; }
    public LiveViewModel Live { get; }
    public LogsViewModel Logs { get; }
    public TuningViewModel Tuning { get; }
    public UpdatesViewModel UpdatesVm { get; }
    public SettingsViewModel SettingsVm { get; }

    [ObservableProperty]
    private object _currentPage;

    [ObservableProperty]
    private string _selectedNav = "Overview";

    [ObservableProperty]
    private string _statusPill = "Disconnected";

    [ObservableProperty]
    private string _statusBadge = "Offline";

    [ObservableProperty]
    private string _statusGlyph = "–";

    [ObservableProperty]
    private string _statusTone = "offline";

    [ObservableProperty]
    private bool _isConnected;

    [ObservableProperty]
    private bool _navOverviewActive = true;

    [ObservableProperty]
    private bool _navLogsActive;

    [ObservableProperty]
    private bool _navTuningActive;

    [ObservableProperty]
    private bool _navUpdatesActive;

    [ObservableProperty]
    private bool _navSettingsActive;

    public MainViewModel()
    {
        Log = new AppLog();
        Settings = AppSettings.Load();
        // Settings are loaded before the services are built, so the log's detail flag is already
        // set when the services receive the log.
        Log.ShowDetailedLog = Settings.ShowDetailedLog;
        Connection = new ConnectionService(Log);
        Telemetry = new TelemetryService();
        TuningService = new TuningService(Log);
        Updates = new UpdateService(Log);

        // Each page view model receives this instance and is created after every service property
        // is assigned, so the services are set when its constructor runs.
        Overview = new OverviewViewModel(this);
        Live = new LiveViewModel(this);
        Logs = new LogsViewModel(this);
        Tuning = new TuningViewModel(this);
        UpdatesVm = new UpdatesViewModel(this);
        SettingsVm = new SettingsViewModel(this);

        // The handler is subscribed before the first RefreshStatusPill call, and the timer is
        // started last, once every dependency exists.
        Connection.StateChanged += OnConnectionStateChanged;
        CurrentPage = Overview;
        RefreshStatusPill();

        _linkWatchdog = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
        _linkWatchdog.Tick += async (_, _) => await LinkWatchdogTickAsync();
        _linkWatchdog.Start();
    }

    private readonly DispatcherTimer _linkWatchdog;
    /// <summary>
    /// Set to 1 while a watchdog tick is working and back to 0 when it finishes; read and written
    /// only through Interlocked.
    /// </summary>
    private int _reconnectBusy;

    [RelayCommand]
    private void Navigate(string page)
    {
        // Tuning requires a connection, so a request for it while disconnected is redirected to
        // Overview.
        if (page == "Tuning" && !IsConnected)
        {
            page = "Overview";
        }

        SelectedNav = page;
        NavOverviewActive = page == "Overview";
        NavLogsActive = page == "Logs";
        NavTuningActive = page == "Tuning";
        NavUpdatesActive = page == "Updates";
        NavSettingsActive = page == "Settings";

        // "Live" shows the Logs page, but none of the Nav flags above becomes true for it.
        CurrentPage = page switch
        {
            "Logs" => Logs,
            "Live" => Logs,
            "Tuning" => Tuning,
            "Updates" => UpdatesVm,
            "Settings" => SettingsVm,
            _ => Overview
        };

        if (page == "Tuning")
            Tuning.EnsureLoaded();
    }

    private void OnConnectionStateChanged()
    {
        // With no current Application the dispatcher is null, and the handler runs on the calling
        // thread; otherwise, calls from other threads are re-invoked synchronously on the UI
        // thread.
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher != null && !dispatcher.CheckAccess())
        {
            dispatcher.Invoke(OnConnectionStateChanged);
            return;
        }

        var state = Connection.State;
        // Busy and Bootloader count as connected, so Tuning stays reachable in those states.
        IsConnected = state is ModuleSessionState.Application or ModuleSessionState.Busy
            or ModuleSessionState.Bootloader;

        if (Connection.State == ModuleSessionState.Application && Connection.Programmer != null)
        {
            try
            {
                // Telemetry starts only when no controller exists yet, so repeated Application
                // notifications do not restart it.
                if (Telemetry.Controller == null)
                    Telemetry.Start(Connection.Programmer);
            }
            catch (Exception ex)
            {
                Log.Detail("Telemetry start: " + ex.Message);
            }
        }
        else if (Connection.State == ModuleSessionState.Disconnected
                 || Connection.State == ModuleSessionState.Bootloader)
        {
            Telemetry.Stop();
        }

        RefreshStatusPill();
        Overview.OnSessionChanged();
        Live.OnSessionChanged();
        Logs.OnSessionChanged();
        Tuning.OnSessionChanged();
        UpdatesVm.OnSessionChanged();

        // The Tuning page is left only when no preferred port remains; with one set, the watchdog
        // may restore the link while the user stays on the page.
        if (Connection.State == ModuleSessionState.Disconnected
            && string.IsNullOrEmpty(Connection.PreferredPort)
            && SelectedNav == "Tuning")
        {
            Navigate("Overview");
        }
    }

    private async Task LinkWatchdogTickAsync()
    {
        // No reconnect work happens during flashing, when stay-connected is off, when no preferred
        // port is set, or while a connect is already in progress.
        if (Connection.UpdateInProgress || !Connection.StayConnected ||
            string.IsNullOrEmpty(Connection.PreferredPort) ||
            Connection.State == ModuleSessionState.Busy)
            return;

        // Ticks keep firing while an earlier async tick is still awaiting a reconnect; the flag
        // moves from 0 to 1 only once, so overlapping ticks return here.
        if (Interlocked.CompareExchange(ref _reconnectBusy, 1, 0) != 0)
            return;

        try
        {
            if (Connection.State == ModuleSessionState.Application)
            {
                try
                {
                    if (Connection.Programmer?.UnderlyingPort?.IsOpen == true)
                    {
                        // The link is stale only if both thresholds are passed. For example, 30 s
                        // in Application with the last snapshot 16 s old is stale, but with the
                        // snapshot 10 s old it is not. A null since or last time means not stale.
                        var stale = Connection.ApplicationSinceUtc is { } since &&
                                    DateTimeOffset.UtcNow - since > TimeSpan.FromSeconds(20) &&
                                    Telemetry.LastSnapshotUtc is { } last &&
                                    DateTimeOffset.UtcNow - last > TimeSpan.FromSeconds(15);
                        // A healthy open port ends the tick. A null or closed port, or an
                        // exception while checking, falls through to the disconnect.
                        if (!stale)
                            return;
                    }
                }
                catch
                {
                    // continue
                }

                // Stale or port gone: close the link but keep the preferred port, so the branch
                // below reconnects.
                Connection.Disconnect(clearPreferred: false);
            }

            // Bootloader is also treated as a state to reconnect from, not only Disconnected.
            if (Connection.State == ModuleSessionState.Disconnected ||
                Connection.State == ModuleSessionState.Bootloader)
            {
                await Connection.TryAutoReconnectAsync();
            }
        }
        catch (Exception ex)
        {
            Log.Detail("Reconnect watchdog: " + ex.Message);
        }
        finally
        {
            // Runs even when the reconnect throws, so a failed attempt does not block later ticks.
            Interlocked.Exchange(ref _reconnectBusy, 0);
        }
    }

    public void StopTelemetryForFlash()
    {
        // The flag makes the watchdog skip its ticks while the module is being flashed.
        Connection.UpdateInProgress = true;
        Telemetry.Stop();
    }

    public void ResumeTelemetryAfterFlash()
    {
        Connection.UpdateInProgress = false;
        if (Connection.State == ModuleSessionState.Application && Connection.Programmer != null)
        {
            try
            {
                // Unlike the state handler, this starts telemetry without checking for an existing
                // controller.
                Telemetry.Start(Connection.Programmer);
            }
            catch (Exception ex)
            {
                Log.Detail("Telemetry resume: " + ex.Message);
            }
        }
    }

    public void UserDisconnect()
    {
        Connection.UpdateInProgress = false;
        Telemetry.Stop();
        // Passes true for clearing the preferred port, whereas the watchdog passes clearPreferred:
        // false to keep it.
        Connection.Disconnect(true);
    }

    private void RefreshStatusPill()
    {
        // Disconnected has two looks: "Reconnecting" when the watchdog would retry the preferred
        // port, otherwise plain offline.
        if (Connection.State == ModuleSessionState.Disconnected)
        {
            if (Connection.StayConnected && !string.IsNullOrEmpty(Connection.PreferredPort))
            {
                StatusTone = "busy";
                StatusBadge = "Reconnecting";
                StatusGlyph = "…";
                StatusPill = "Waiting for " + Connection.PreferredPort;
            }
            else
            {
                StatusTone = "offline";
                StatusBadge = "Offline";
                StatusGlyph = "○";
                StatusPill = "Not connected";
            }

            return;
        }

        if (Connection.State == ModuleSessionState.Busy)
        {
            StatusTone = "busy";
            StatusBadge = "Connecting";
            StatusGlyph = "…";
            StatusPill = "Connecting…";
            return;
        }

        if (Connection.State == ModuleSessionState.Bootloader)
        {
            StatusTone = "boot";
            StatusBadge = "Bootloader";
            StatusGlyph = "↑";
            // Without a serial number, the pill says only update mode is available.
            StatusPill = string.IsNullOrEmpty(Connection.DeviceSerial)
                ? Connection.PortName + " · update mode only"
                : Connection.PortName + " · SN " + Connection.DeviceSerial;
            return;
        }

        if (Connection.State == ModuleSessionState.Application)
        {
            StatusTone = "live";
            StatusBadge = "Live";
            StatusGlyph = "✓";
            StatusPill = string.IsNullOrEmpty(Connection.FirmwareVersion)
                ? Connection.PortName + " · application"
                : Connection.PortName + " · FPCM " + Connection.FirmwareVersion;
            return;
        }

        // Any state not matched above gets neutral dashes.
        StatusTone = "offline";
        StatusBadge = "—";
        StatusGlyph = "–";
        StatusPill = "—";
    }
}
