using System;

namespace FPCMConsole.Logging.Models;

/// <summary>
/// One data point parsed from a live-data log CSV.
/// </summary>
public sealed class LogSample
{
    /// <summary>Wall-clock when the row was written.</summary>
    public DateTimeOffset Timestamp { get; init; }

    /// <summary>Elapsed time in seconds from the <c>Elapsed_s</c> column.</summary>
    public double ElapsedS { get; init; }

    /// <summary>
    /// Same placeholder the loader puts in for an empty Mode cell.
    /// </summary>
    public string Mode           { get; init; } = "—";
    /// <summary>
    /// Plotted as 1 or 0 by the EngineRunning channel selector.
    /// </summary>
    public bool   EngineRunning  { get; init; }

    public double MapPsi { get; init; }
    public double DesPsi { get; init; }
    public double ActPsi { get; init; }
    public double ErrPsi { get; init; }
    public double FfDc   { get; init; }

    public double P { get; init; }
    public double I { get; init; }
    public double D { get; init; }

    public double DcPct { get; init; }
    public double P1Pct { get; init; }
    public double P2Pct { get; init; }
    public double P3Pct { get; init; }
    /// <summary>
    /// The loader fills in 1 for these when the column is missing.
    /// </summary>
    public double M2    { get; init; }
    public double M3    { get; init; }

    public double Adapt      { get; init; }
    public bool   AdaptEnabled { get; init; }
    public double MapMuPsi   { get; init; }
    public double MapPpPsi   { get; init; }

    public double Kp { get; init; }
    public double Ki { get; init; }
    public double Kd { get; init; }
}
