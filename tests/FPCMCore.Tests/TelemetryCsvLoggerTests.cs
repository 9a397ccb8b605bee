/*
 * Checks that the telemetry logger keeps samples only between Start and Stop, refuses to save an
 * empty session, and writes a header plus one CSV row per kept sample, with elapsed seconds
 * counted from the session start.
 */
namespace FPCMCore.Tests;

public class TelemetryCsvLoggerTests : IDisposable
{
    private readonly TestFiles _files = new();

    public void Dispose() => _files.Dispose();

    /// <summary>
    /// Builds a snapshot whose MAP value is passed in two places, with every other field fixed.
    /// </summary>
    internal static TelemetrySnapshot Snap(DateTimeOffset at, float map) => new(at, FpcmMode.Normal, map, 60, 59.5f, 0.5f, 40,
        1, 2, 3, 45, 45, 20, 0, 1, 1, 0.25f, true, true, map, 1, 0.5f, 4.7f, 0, new[] { 0f, 0.5f });

    [Fact]
    public void Logger_KeepsOnlySamplesWhileRecordingAndSavesHeaderAndRows()
    {
        var log = new TelemetryCsvLogger();
        var t0 = DateTimeOffset.UtcNow;
        log.Append(Snap(t0, 1));
        Assert.Equal(0, log.SampleCount);
        Assert.Throws<InvalidOperationException>(() => log.SaveAs(_files.Path("none.csv")));

        log.Start();
        var start = log.SessionStart!.Value;
        log.Append(Snap(start.AddSeconds(0.5), 2.25f));
        log.Append(Snap(start.AddSeconds(1.5), 3));
        log.Stop();
        log.Append(Snap(start.AddSeconds(2), 4));

        Assert.Equal(2, log.SaveAs(_files.Path("s.csv")));
        var lines = File.ReadAllLines(_files.Path("s.csv"));
        Assert.Equal(3, lines.Length);
        Assert.StartsWith("Timestamp,Elapsed_s,Mode,EngineRunning,MAP_psi,", lines[0]);
        Assert.EndsWith(",Kp,Ki,Kd", lines[0]);
        var row = lines[1].Split(',');
        Assert.Equal(25, row.Length);
        // Columns 1 to 4 hold elapsed time with three decimals, the mode name, EngineRunning as 1,
        // and MAP.
        Assert.Equal(new[] { "0.500", "Normal", "1", "2.25" }, row[1..5]);
        Assert.StartsWith("1.500,", lines[2].Split(',', 2)[1]);
    }
}
