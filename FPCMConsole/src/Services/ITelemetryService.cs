using FPCMCore;

namespace FPCMConsole.Services;

/// <summary>
/// Owns the application-mode telemetry poll loop. A single instance is shared
/// across Live View, the status strip, and every chart.
/// </summary>
public interface ITelemetryService : IDisposable
{
    TelemetrySnapshot? Latest { get; }

    DateTimeOffset? LastSnapshotUtc { get; }

    event Action<TelemetrySnapshot>? SnapshotReceived;

    /// <summary>
    /// Polls over this programmer's port, so it has to be stopped before anything else uses that
    /// port, such as a flash.
    /// </summary>
    void Start(FpcmProgrammer programmer);

    void Stop();

    FpcmController? Controller { get; }
}
