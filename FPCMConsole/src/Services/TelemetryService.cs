/*
 * Runs an FpcmController on the programmer's already open port and passes on each telemetry
 * snapshot, keeping the latest one and when it arrived.
 */
using FPCMCore;

namespace FPCMConsole.Services;

public sealed class TelemetryService : ITelemetryService, IDisposable
{
    private FpcmController? _controller;

    public TelemetrySnapshot? Latest { get; private set; }
    public DateTimeOffset? LastSnapshotUtc { get; private set; }
    public FpcmController? Controller => _controller;

    public event Action<TelemetrySnapshot>? SnapshotReceived;

    /// <summary>
    /// Stops any earlier controller first so only one listens; throws if the programmer's port is
    /// missing or closed.
    /// </summary>
    public void Start(FpcmProgrammer programmer)
    {
        Stop();
        if (programmer.UnderlyingPort == null || !programmer.IsOpen)
            throw new InvalidOperationException("Programmer port is not open.");

        _controller = new FpcmController(programmer.UnderlyingPort);
        _controller.SnapshotReceived += snap =>
        {
            Latest = snap;
            LastSnapshotUtc = DateTimeOffset.UtcNow;
            SnapshotReceived?.Invoke(snap);
        };
        _controller.Start();
    }

    /// <summary>
    /// Dispose errors are ignored; Latest is cleared but LastSnapshotUtc keeps its value.
    /// </summary>
    public void Stop()
    {
        try { _controller?.Dispose(); } catch { }
        _controller = null;
        Latest = null;
    }

    public void Dispose() => Stop();
}
