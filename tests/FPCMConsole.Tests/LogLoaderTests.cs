/*
 * Round-trips telemetry through TelemetryCsvLogger and CsvLogLoader. A recorded session is saved
 * to a temporary file, loaded back, and its fields are checked. Hand-written files that lack an
 * Elapsed_s column, or that have a header but no data rows, must be refused with
 * InvalidDataException. TestFiles owns the temporary paths and is disposed after each test.
 */
using FPCMConsole.Logging.Services;
using FPCMCore;
using FPCMCore.Tests;

namespace FPCMConsole.Tests;

public class LogLoaderTests : IDisposable
{
    private readonly TestFiles _files = new();

    public void Dispose() => _files.Dispose();

    /// <summary>
    /// Builds a snapshot in which only the time, the MAP value and the engine-running flag vary;
    /// map is passed twice, so one value fills two fields.
    /// </summary>
    private static TelemetrySnapshot Snap(DateTimeOffset at, float map, bool running) => new(at, FpcmMode.Transition, map, 60, 59.5f, 0.5f, 40,
        1, 2, 3, 45, 45, 20, 5, 1.5f, 1, 0.25f, true, running, map, 1, 0.5f, 4.7f, 0, new[] { 0f });

    [Fact]
    public void Load_ReadsWhatTheLiveRecorderSaved()
    {
        var csv = new TelemetryCsvLogger();
        csv.Start();
        var start = csv.SessionStart!.Value;
        csv.Append(Snap(start.AddSeconds(1), 3.5f, false));
        csv.Append(Snap(start.AddSeconds(2.25), -4, true));
        csv.SaveAs(_files.Path("live.csv"));

        var session = CsvLogLoader.Load(_files.Path("live.csv"));
        Assert.Equal("live.csv", session.FileName);
        Assert.Equal(2, session.SampleCount);
        // Samples at elapsed 1 s and 2.25 s give a duration of 2.25 − 1 = 1.25 s, compared to
        // three decimals.
        Assert.Equal(1.25, session.DurationS, 3);
        var s = session.Samples[1];
        // Ki is rounded to three places because the float 4.7f does not equal the double 4.7
        // exactly.
        Assert.Equal((2.25, "Transition", true, -4.0, 1.5, 5.0, 4.7), (s.ElapsedS, s.Mode, s.EngineRunning, s.MapPsi, s.M2, s.P3Pct, Math.Round(s.Ki, 3)));
        Assert.Equal(start.AddSeconds(2.25), s.Timestamp);
    }

    [Fact]
    public void Load_RefusesAFileWithoutElapsedOrWithoutRows()
    {
        // This file has a header and a row but no Elapsed_s column, and the message must name that
        // column.
        File.WriteAllText(_files.Path("other.csv"), "Time,MAP_psi\n1,2\n");
        Assert.Contains("Elapsed_s", Assert.Throws<InvalidDataException>(() => CsvLogLoader.Load(_files.Path("other.csv"))).Message);
        File.WriteAllText(_files.Path("empty.csv"), "Elapsed_s,MAP_psi\n");
        Assert.Throws<InvalidDataException>(() => CsvLogLoader.Load(_files.Path("empty.csv")));
    }
}
