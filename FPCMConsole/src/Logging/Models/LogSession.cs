using System;
using System.Collections.Generic;

namespace FPCMConsole.Logging.Models;

/// <summary>A fully-loaded log session.</summary>
public sealed class LogSession
{
    public required string FilePath { get; init; }
    public required string FileName { get; init; }
    /// <summary>
    /// Samples are kept in file row order. Start, End and Duration read the first and last entries,
    /// not the min and max, so Elapsed_s of 2.5 first and 62.5 last gives 60.
    /// </summary>
    public required IReadOnlyList<LogSample> Samples { get; init; }

    /// <summary>First wall-clock timestamp in the file.</summary>
    public DateTimeOffset?        StartTime  => Samples.Count > 0 ? Samples[0].Timestamp                                  : null;
    /// <summary>Last wall-clock timestamp in the file.</summary>
    public DateTimeOffset?        EndTime    => Samples.Count > 0 ? Samples[Samples.Count - 1].Timestamp                  : null;
    /// <summary>Duration = last sample's <see cref="LogSample.ElapsedS"/> minus first.</summary>
    public double                 DurationS  => Samples.Count > 0 ? Samples[Samples.Count - 1].ElapsedS - Samples[0].ElapsedS : 0;
    public int                    SampleCount => Samples.Count;
}
