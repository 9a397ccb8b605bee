using FPCMConsole.Models;
using FPCMCore;

namespace FPCMConsole.Services;

/// <summary>
/// Owns the physical serial session lifecycle, boot-mode detection, and
/// module identity reads. All callers that need a connected FPCM obtain
/// <see cref="Programmer"/> from here — never construct dual serial sessions.
/// </summary>
public interface IConnectionService : IDisposable
{
    bool IsOpen { get; }

    ModuleSessionState State { get; }

    /// <summary>
    /// Current COM port name (e.g. COM7) when <see cref="IsOpen"/> is true.
    /// </summary>
    string PortName { get; }

    /// <summary>Cached from the last successful identity read (e.g. 0.0.5.0), without 'v'.</summary>
    string FirmwareVersion { get; }

    /// <summary>Cached serial from the last successful identity read.</summary>
    string DeviceSerial { get; }

    /// <summary>
    /// There is one programmer per serial session; callers share this instance instead of opening
    /// the port a second time.
    /// </summary>
    FpcmProgrammer Programmer { get; }

    bool UpdateInProgress { get; set; }

    /// <summary>Last opened port when available (for auto-reconnect).</summary>
    string PreferredPort { get; }

    /// <summary>
    /// Whether the connection should be kept up.
    /// </summary>
    bool StayConnected { get; }

    /// <summary>
    /// When the module last entered application mode (UTC).
    /// </summary>
    DateTimeOffset? ApplicationSinceUtc { get; }

    /// <summary>Fires on any observable property change (log/status strips).</summary>
    event Action? StateChanged;

    IReadOnlyList<string> ListPorts();

    Task ConnectAsync(string portName, int baud = 115200, bool quiet = false);

    /// <summary>
    /// Pass false to keep PreferredPort so that TryAutoReconnectAsync still has a port to reopen.
    /// </summary>
    void Disconnect(bool clearPreferred = true);

    /// <summary>Asks the bootloader to run the application.</summary>
    Task<bool> RunApplicationAsync();

    void MarkApplicationRunning(string? firmwareVersion = null);

    Task<bool> TryAutoReconnectAsync();
}
