/*
 * Runs a background thread that reads serial bytes, splits them into lines and routes each line
 * one of three ways. Status lines beginning "M:" that parse become snapshots, stored in Latest and
 * raised through SnapshotReceived. Lines starting "LIVE " are dropped. Every other line is queued
 * as a command reply. Other threads consume that queue with WaitForReplyStartingWith or
 * CollectUntilAny, and DrainReplies discards whatever is queued. Stop sets a flag the loop polls
 * and waits briefly for the thread to end.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.IO.Ports;
using System.Text;

namespace FPCMCore;

public sealed class TelemetryListener : IDisposable
{
    private readonly SerialPort _port;
    private readonly Thread _reader;

    /// <summary>
    /// Reply lines in arrival order; only the reader thread adds to it, and caller threads take
    /// from it.
    /// </summary>
    private readonly BlockingCollection<string> _replyQueue =
        new(new ConcurrentQueue<string>());
    /// <summary>
    /// Volatile so the reader thread sees the value Stop sets without taking a lock.
    /// </summary>
    private volatile bool _stop;

    public TelemetryListener(SerialPort port)
    {
        _port = port;
        _reader = new Thread(ReaderLoop) { Name = "FPCM-Telemetry", IsBackground = true };
    }

    public event Action<TelemetrySnapshot>? SnapshotReceived;
    public event Action<string>? Log;

    public TelemetrySnapshot? Latest { get; private set; }

    public bool IsRunning { get; private set; }

    public void Start()
    {
        if (IsRunning) return;
        IsRunning = true;
        _reader.Start();
    }

    public void Stop()
    {
        if (!IsRunning) return;
        _stop = true;
        IsRunning = false;
        // Waits at most 500 ms; the loop only checks _stop between iterations, after any sleep or
        // read in progress.
        try { _reader.Join(500); } catch { }
    }

    public void Dispose()
    {
        Stop();
        _replyQueue.Dispose();
    }

    public void DrainReplies()
    {
        while (_replyQueue.TryTake(out _)) { }
    }

    public string? WaitForReplyStartingWith(string[] prefixes, int timeoutMs)
    {
        // The deadline is fixed once, so the total wait stays near timeoutMs however many lines
        // arrive; unmatched lines are taken and logged, not requeued, so later waits never see
        // them.
        var deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
        while (DateTime.UtcNow < deadline)
        {
            // Clamped to at least 1 ms so TryTake never gets zero or a negative timeout, e.g. 0.4
            // ms left becomes 1.
            int remaining = (int)Math.Max(1, (deadline - DateTime.UtcNow).TotalMilliseconds);
            if (_replyQueue.TryTake(out var line, remaining))
            {
                foreach (var p in prefixes)
                    if (line.StartsWith(p, StringComparison.OrdinalIgnoreCase)) return line;
                Log?.Invoke("(unmatched) " + line);
            }
        }
        return null;
    }

    public List<string>? CollectUntil(string terminator, int timeoutMs)
    {
        return CollectUntilAny(new[] { terminator }, timeoutMs, out _);
    }

    public List<string>? CollectUntilAny(string[] terminators, int timeoutMs, out string matchedTerminator)
    {
        // The terminating line is the last element of the result; null means no terminator arrived
        // before the deadline, and the lines collected so far are discarded.
        matchedTerminator = "";
        var result = new List<string>();
        var deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
        while (DateTime.UtcNow < deadline)
        {
            int remaining = (int)Math.Max(1, (deadline - DateTime.UtcNow).TotalMilliseconds);
            if (!_replyQueue.TryTake(out var line, remaining)) continue;
            result.Add(line);
            foreach (var t in terminators)
            {
                if (line.StartsWith(t, StringComparison.OrdinalIgnoreCase))
                {
                    matchedTerminator = t;
                    return result;
                }
            }
        }
        return null;
    }

    private void ReaderLoop()
    {
        var sb = new StringBuilder(512);
        var buf = new byte[256];
        while (!_stop)
        {
            try
            {
                if (!_port.IsOpen)
                {
                    Thread.Sleep(50);
                    continue;
                }

                int avail = _port.BytesToRead;
                if (avail <= 0)
                {
                    Thread.Sleep(10);
                    continue;
                }

                if (avail > buf.Length) avail = buf.Length;
                int n = _port.Read(buf, 0, avail);
                for (int i = 0; i < n; i++)
                {
                    byte b = buf[i];
                    // Each byte becomes one char, so multi-byte UTF-8 is not decoded; CR is
                    // dropped so both CRLF and LF end a line at LF, and characters past 512 are
                    // discarded until the next LF.
                    if (b == '\r') continue;
                    if (b == '\n')
                    {
                        if (sb.Length > 0) HandleLine(sb.ToString());
                        sb.Clear();
                    }
                    else if (sb.Length < 512)
                    {
                        sb.Append((char)b);
                    }
                }
            }
            catch (TimeoutException) { }
            catch (Exception ex)
            {
                // Other errors are logged and the loop pauses 100 ms before retrying, so a lasting
                // fault does not spin the thread.
                Log?.Invoke("Telemetry reader error: " + ex.Message);
                Thread.Sleep(100);
            }
        }
    }

    private void HandleLine(string line)
    {
        line = line.Trim();
        if (line.Length == 0) return;

        // A line that looks like status but fails to parse falls through and is queued as a reply.
        if (line.Length >= 4 && line[0] == 'M' && line[1] == ':')
        {
            var snap = TryParseStatus(line);
            if (snap.HasValue)
            {
                Latest = snap;
                SnapshotReceived?.Invoke(snap.Value);
                return;
            }
        }

        // Lines starting "LIVE " are neither snapshots nor replies and are discarded.
        if (line.StartsWith("LIVE ", StringComparison.OrdinalIgnoreCase))
            return;

        _replyQueue.Add(line);
    }

    private static TelemetrySnapshot? TryParseStatus(string line)
    {
        try
        {
            float[]? at = null;
            // The "AT:" tail is parsed as a comma-separated float list; if any element is bad,
            // the adaptation table is null while the other fields still parse.
            int atIdx = line.IndexOf("AT:", StringComparison.OrdinalIgnoreCase);
            // Example: "M:Closed MAP:14.7 AT:0.1,0.2" gives body "M:Closed MAP:14.7" and table
            // [0.1, 0.2]; everything after "AT:" goes to the table, so fields placed after it are
            // not read as fields.
            string body = line;
            if (atIdx >= 0)
            {
                body = line[..atIdx].TrimEnd();
                var parts = line[(atIdx + 3)..].Split(',', StringSplitOptions.TrimEntries);
                at = new float[parts.Length];
                for (int i = 0; i < parts.Length; i++)
                {
                    if (!float.TryParse(parts[i], NumberStyles.Float, CultureInfo.InvariantCulture, out at[i]))
                    {
                        at = null;
                        break;
                    }
                }
            }

            var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var tok in body.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            {
                int colon = tok.IndexOf(':');
                // Tokens with no key or no value (":x", "x:") are skipped; a repeated key keeps
                // its last value.
                if (colon <= 0 || colon == tok.Length - 1) continue;
                map[tok[..colon]] = tok[(colon + 1)..];
            }

            // Without an M field the line is not a status line and null is returned.
            if (!map.TryGetValue("M", out var m)) return null;

            // Missing or unparsable numbers take the default 0, except M2 and M3, which default to
            // 1.
            float f(string key, float def = 0f) =>
                map.TryGetValue(key, out var s) && float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : def;
            bool b(string key)
            {
                if (!map.TryGetValue(key, out var s) || s.Length == 0) return false;
                // True only when the value starts with '1', 'T' or 't', so "0", "F" or "yes" read
                // as false.
                return s[0] == '1' || s[0] == 'T' || s[0] == 't';
            }

            // The timestamp is the UTC time of parsing on this machine, not a time sent by the
            // device.
            return new TelemetrySnapshot(
                Timestamp: DateTimeOffset.UtcNow,
                Mode: TelemetrySnapshot.ParseMode(m),
                ManifoldPsi: f("MAP"),
                DesiredFuelPsi: f("Des"),
                ActualFuelPsi: f("Act"),
                PressureErrorPsi: f("Err"),
                FeedForwardDc: f("FF"),
                ProportionalTerm: f("P"),
                IntegralTerm: f("I"),
                DerivativeTerm: f("D"),
                PumpDcPct: f("DC"),
                Pump1DcPct: f("P1"),
                Pump2DcPct: f("P2"),
                Pump3DcPct: f("P3"),
                Pump2Multiplier: f("M2", 1f),
                Pump3Multiplier: f("M3", 1f),
                AdaptOffset: f("Adpt"),
                AdaptEnabled: b("AdEn"),
                EngineRunning: b("Run"),
                MapMean500ms: f("MapMu"),
                MapPeakToPeak500ms: f("MapPP"),
                KpLive: f("Kp"),
                KiLive: f("Ki"),
                KdLive: f("Kd"),
                AdaptTableRowMajor: at);
        }
        catch
        {
            // Any exception during parsing is treated as "not a status line".
            return null;
        }
    }
}
