/*
 * Owns the serial link to the module and tracks whether it is disconnected, busy, in bootloader or
 * in application mode. ConnectAsync closes any old link, then ConnectCore opens an FpcmProgrammer
 * on a worker thread, looks for a bootloader banner and either authenticates to start the
 * application or stays in bootloader mode. The resulting State decides whether the port is
 * remembered for TryAutoReconnectAsync, which checks ListPorts before reconnecting. Every state
 * change goes through SetState, which raises StateChanged.
 */
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using FPCMConsole.Models;
using FPCMCore;
using Microsoft.Win32;

namespace FPCMConsole.Services;

public sealed class ConnectionService : IConnectionService, IDisposable
{
    private readonly IAppLog _log;
    private FpcmProgrammer? _programmer;
    private readonly object _gate = new();
    /// <summary>
    /// 0 when idle and 1 while a ConnectAsync call runs; Interlocked makes an overlapping connect
    /// return at once instead of opening the port twice.
    /// </summary>
    private int _connectLock;
    /// <summary>
    /// Baud of the last ConnectAsync, reused by TryAutoReconnectAsync.
    /// </summary>
    private int _baud = 115200;

    public bool IsOpen => _programmer?.IsOpen ?? false;
    public ModuleSessionState State { get; private set; } = ModuleSessionState.Disconnected;
    public string? PortName { get; private set; }
    public string? FirmwareVersion { get; private set; }
    public string? DeviceSerial { get; private set; }
    public FpcmProgrammer? Programmer => _programmer;
    public bool UpdateInProgress { get; set; }

    public string? PreferredPort { get; private set; }
    public bool StayConnected { get; private set; }
    public DateTimeOffset? ApplicationSinceUtc { get; private set; }

    public event Action? StateChanged;

    public ConnectionService(IAppLog log)
    {
        _log = log;
    }

    /// <summary>
    /// Merges SerialPort.GetPortNames with the SERIALCOMM registry values into one trimmed,
    /// case-insensitive set; a failure of either source is only logged, so the list may be partial
    /// or empty.
    /// </summary>
    public IReadOnlyList<string> ListPorts()
    {
        var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            foreach (var p in SerialPort.GetPortNames())
            {
                if (!string.IsNullOrWhiteSpace(p))
                    set.Add(p.Trim());
            }
        }
        catch (Exception ex)
        {
            _log.Detail($"GetPortNames failed: {ex.Message}");
        }

        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DEVICEMAP\SERIALCOMM");
            if (key != null)
            {
                foreach (var name in key.GetValueNames())
                {
                    if (key.GetValue(name) is string com && !string.IsNullOrWhiteSpace(com))
                        set.Add(com.Trim());
                }
            }
        }
        catch (Exception ex)
        {
            _log.Detail($"SERIALCOMM registry read failed: {ex.Message}");
        }

        // COM names with a numeric tail sort by that number and all others go last, with ties
        // sorted by name; for example COM10, com3 and XYZ come out as com3, COM10, XYZ, and a bare
        // COM has no number so it sorts last.
        return set.OrderBy(p => p.StartsWith("COM", StringComparison.OrdinalIgnoreCase)
                          && int.TryParse(p.AsSpan(3), out var n)
            ? n
            : int.MaxValue)
            .ThenBy(p => p, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// A user (non-quiet) call clears UpdateInProgress first, so only quiet calls such as
    /// auto-reconnect are refused during an update.
    /// </summary>
    public async Task ConnectAsync(string portName, int baud = 115200, bool quiet = false)
    {
        if (UpdateInProgress && !quiet)
        {
            _log.Detail("Clearing UpdateInProgress for user connect.");
            UpdateInProgress = false;
        }

        if (UpdateInProgress)
            throw new InvalidOperationException("Firmware update in progress.");

        if (Interlocked.CompareExchange(ref _connectLock, 1, 0) != 0)
        {
            _log.Detail("Connect ignored — already connecting.");
            return;
        }

        try
        {
            lock (_gate)
                SoftClose();

            // The old programmer is disposed and 200 ms pass before State becomes Busy and the new
            // port opens.
            await Task.Delay(200);
            SetState(ModuleSessionState.Busy);
            _baud = baud;

            // ConnectCore does blocking serial I/O and sets State itself.
            await Task.Run(() => ConnectCore(portName, baud, quiet));

            // Application remembers the port and enables auto-reconnect; Bootloader remembers the
            // port with auto-reconnect off; any other state forgets both.
            if (State == ModuleSessionState.Application)
            {
                PreferredPort = portName;
                StayConnected = true;
                ApplicationSinceUtc = DateTimeOffset.UtcNow;
            }
            else if (State == ModuleSessionState.Bootloader)
            {
                PreferredPort = portName;
                StayConnected = false;
                ApplicationSinceUtc = null;
            }
            else
            {
                StayConnected = false;
                PreferredPort = null;
                ApplicationSinceUtc = null;
            }
        }
        catch (Exception ex)
        {
            if (!quiet)
            {
                if (ex is UnauthorizedAccessException)
                    _log.Error("Port is in use. Close other programs using the module and try again.");
                else if (ex is System.IO.FileNotFoundException || ex is ArgumentException)
                    _log.Error("Port not found. Plug in the module and refresh ports.");
                else
                    _log.Error("Couldn’t connect. Check the USB cable and try again.");
            }
            _log.Detail($"Connect failed on {portName}: {ex}");
            SoftClose();
            // A quiet failure keeps PreferredPort and StayConnected so later reconnect attempts
            // retry the same port; a user failure forgets them.
            if (!quiet)
            {
                StayConnected = false;
                PreferredPort = null;
            }
            ApplicationSinceUtc = null;
            SetState(ModuleSessionState.Disconnected);
            // Rethrown after the reset to Disconnected, so callers still see the failure.
            throw;
        }
        finally
        {
            // Released in finally so a failed connect never blocks later ones.
            Interlocked.Exchange(ref _connectLock, 0);
        }
    }

    /// <summary>
    /// Opens the port with OpenWithRetry(5, 300) and waits for a banner with a 1600 argument. A
    /// banner containing BL:3208 leads to an authenticate-and-run attempt; no such banner means the
    /// application is assumed to be running.
    /// </summary>
    private void ConnectCore(string portName, int baud, bool quiet)
    {
        _programmer = new FpcmProgrammer(portName, baud);
        _programmer.Log += m => _log.Detail(m);
        _programmer.OpenWithRetry(5, 300);

        try
        {
            var port = _programmer.UnderlyingPort;
            // Clears RTS and DTR on the open port; an error here is ignored and the connect goes
            // on.
            if (port is { IsOpen: true })
            {
                port.RtsEnable = false;
                port.DtrEnable = false;
            }
        }
        catch { }

        PortName = portName;
        var bannerAtOpen = _programmer.ProbeBootloaderBanner(1600);
        if (!string.IsNullOrEmpty(bannerAtOpen)
            && bannerAtOpen.Contains("BL:3208", StringComparison.OrdinalIgnoreCase))
        {
            // An unparsable banner keeps the earlier DeviceSerial.
            var sn = FpcmProgrammer.ParseSerialFromBanner(bannerAtOpen);
            if (!string.IsNullOrEmpty(sn))
                DeviceSerial = sn;
            _log.Detail("Bootloader banner: " + bannerAtOpen);

            // On success the module gets 250 ms before the ID probe and becomes Application; on
            // failure it stays Bootloader with the port still open.
            if (_programmer.AuthenticateAndRunApplication(BootloaderSeedKey.Bytes, 1500))
            {
                Thread.Sleep(250);
                ProbeAppIdentityQuiet();
                SetState(ModuleSessionState.Application);
                if (!quiet)
                    _log.Success("Connected");
                _log.Detail("AUTH+RUN → application.");
            }
            else
            {
                SetState(ModuleSessionState.Bootloader);
                if (!quiet)
                    _log.Warn("Module is in update mode and could not start. Open Firmware to program a package if needed.");
                _log.Detail("AUTH+RUN failed (locked, bad key, or bad marker).");
            }
        }
        else
        {
            ProbeAppIdentityQuiet();
            SetState(ModuleSessionState.Application);
            if (!quiet)
                _log.Success("Connected");
            _log.Detail("No BL banner; treating as application mode.");
        }
    }

    /// <summary>
    /// Sends ID?, reads after 300 ms and once more after 200 ms if nothing arrived; FirmwareVersion
    /// changes only when ParseFirmwareVersion finds a version. Errors are logged, not thrown, so a
    /// silent module does not fail the connect.
    /// </summary>
    private void ProbeAppIdentityQuiet()
    {
        if (_programmer == null)
            return;
        try
        {
            _programmer.WriteCommand("ID?");
            Thread.Sleep(300);
            string buf = _programmer.ReadAvailable();
            if (string.IsNullOrEmpty(buf))
            {
                Thread.Sleep(200);
                buf = _programmer.ReadAvailable();
            }

            var fw = ModuleProbe.ParseFirmwareVersion(buf);
            if (!string.IsNullOrEmpty(fw))
                FirmwareVersion = fw;
            _log.Detail("ID probe: " + (string.IsNullOrEmpty(buf) ? "(empty)" : buf.Replace('\n', '|')));
        }
        catch (Exception ex)
        {
            _log.Detail("ID probe failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Returns false without touching the port during an update, when auto-reconnect is off or has
    /// no port, while busy, or while a connect holds the lock.
    /// </summary>
    public async Task<bool> TryAutoReconnectAsync()
    {
        if (UpdateInProgress)
            return false;
        if (!StayConnected)
            return false;
        if (string.IsNullOrEmpty(PreferredPort))
            return false;
        if (State == ModuleSessionState.Busy)
            return false;
        if (_connectLock != 0)
            return false;

        var ports = ListPorts();
        if (!ports.Contains(PreferredPort, StringComparer.OrdinalIgnoreCase))
        {
            _log.Detail($"Auto-reconnect: {PreferredPort} not present.");
            return false;
        }

        // An application session whose port is still open counts as connected, so true is returned
        // without reopening.
        if (State == ModuleSessionState.Application && IsOpen)
        {
            try
            {
                if (Programmer?.UnderlyingPort?.IsOpen ?? false)
                    return true;
            }
            catch { }
        }

        try
        {
            _log.Detail($"Auto-reconnect to {PreferredPort}…");
            await ConnectAsync(PreferredPort, _baud, quiet: true);
            // A reconnect that lands in Bootloader returns false.
            if (State == ModuleSessionState.Application)
            {
                _log.Success("Connection restored");
                return true;
            }
            return false;
        }
        catch (Exception ex)
        {
            _log.Detail($"Auto-reconnect failed: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Starts the application from bootloader on the already open port; returns false with the
    /// state unchanged if no port is open or authentication fails. On success it probes identity
    /// and enables auto-reconnect, keeping an existing PreferredPort.
    /// </summary>
    public async Task<bool> RunApplicationAsync()
    {
        if (_programmer == null || !_programmer.IsOpen)
            return false;

        var ok = await Task.Run(() =>
            _programmer.AuthenticateAndRunApplication(BootloaderSeedKey.Bytes, 1500));

        if (!ok)
        {
            _log.Error("Couldn’t start the module software.");
            _log.Detail("AuthenticateAndRunApplication failed.");
            return false;
        }

        await Task.Delay(200);
        await Task.Run(ProbeAppIdentityQuiet);
        StayConnected = true;
        PreferredPort ??= PortName;
        ApplicationSinceUtc = DateTimeOffset.UtcNow;
        SetState(ModuleSessionState.Application);
        _log.Success("Connected");
        return true;
    }

    /// <summary>
    /// Drops the programmer, ignoring dispose errors, and clears PortName; State, the reconnect
    /// target and identity fields stay as they are and no event is raised.
    /// </summary>
    private void SoftClose()
    {
        try { _programmer?.Dispose(); } catch { }
        _programmer = null;
        PortName = null;
    }

    /// <summary>
    /// clearPreferred false closes only the link and keeps PreferredPort, StayConnected and
    /// identity so TryAutoReconnectAsync can reopen it; true forgets them all.
    /// </summary>
    public void Disconnect(bool clearPreferred = true)
    {
        SoftClose();
        ApplicationSinceUtc = null;
        if (clearPreferred)
        {
            PreferredPort = null;
            StayConnected = false;
            DeviceSerial = null;
            FirmwareVersion = null;
        }

        // StateChanged is raised and a message logged only when the state actually changes.
        if (State != ModuleSessionState.Disconnected)
        {
            SetState(ModuleSessionState.Disconnected);
            if (clearPreferred)
                _log.Info("Disconnected");
            else
                _log.Detail("Link closed; may auto-reconnect.");
        }
        else
        {
            State = ModuleSessionState.Disconnected;
        }
    }

    public void Dispose()
    {
        Disconnect();
    }

    /// <summary>
    /// Switches to Application without touching the port and enables auto-reconnect for the current
    /// port unless a PreferredPort is set; a null or empty version keeps the old FirmwareVersion.
    /// </summary>
    public void MarkApplicationRunning(string? firmwareVersion = null)
    {
        if (!string.IsNullOrEmpty(firmwareVersion))
            FirmwareVersion = firmwareVersion;
        StayConnected = true;
        PreferredPort ??= PortName;
        ApplicationSinceUtc = DateTimeOffset.UtcNow;
        SetState(ModuleSessionState.Application);
    }

    /// <summary>
    /// Application sets ApplicationSinceUtc only when it is empty, and Disconnected clears it;
    /// StateChanged fires on every call, even when the state is unchanged.
    /// </summary>
    private void SetState(ModuleSessionState state)
    {
        State = state;
        if (state == ModuleSessionState.Application)
            ApplicationSinceUtc ??= DateTimeOffset.UtcNow;
        if (state == ModuleSessionState.Disconnected)
            ApplicationSinceUtc = null;
        StateChanged?.Invoke();
    }
}
