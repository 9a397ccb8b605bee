using System.Globalization;
using System.Text;

namespace FPCMCore;

/// <summary>
/// Session telemetry recorder. While <see cref="IsRecording"/> is true, each live snapshot appended by
/// the caller is buffered; nothing is written to disk until the user saves. Exports CSV (UTF-8, Excel/Minitab friendly).
/// </summary>
/// <remarks>
/// <para><b>Column contract (CSV header row 1):</b></para>
/// <code>
/// Timestamp (ISO-8601 invariant), Elapsed_s, Mode, EngineRunning,
/// MAP_psi, Des_psi, Act_psi, Err_psi, FF_dc,
/// P, I, D, DC_pct, P1_pct, P2_pct, P3_pct,
/// M2, M3, Adapt, AdEn, MapMu_psi, MapPP_psi,
/// Kp, Ki, Kd
/// </code>
/// All floats use invariant <c>0.###</c> formatting; <c>Elapsed_s</c> uses <c>0.000</c>. <c>Timestamp</c> is offset-aware ISO-8601.
/// <para><b>Public surface:</b></para>
/// <list type="bullet">
///   <item><description><c>TelemetryCsvLogger()</c> — default constructor</description></item>
///   <item><description><c>bool IsRecording { get; }</c> — thread-safe read of recording flag</description></item>
///   <item><description><c>int SampleCount { get; }</c> — thread-safe count of buffered rows</description></item>
///   <item><description><c>bool HasUnsavedData { get; }</c> — thread-safe <c>SampleCount &gt; 0</c></description></item>
///   <item><description><c>DateTimeOffset? SessionStart { get; }</c> — thread-safe; null when no active buffer</description></item>
///   <item><description><c>void Start()</c> — clears prior buffer, sets session start = now, <c>IsRecording = true</c></description></item>
///   <item><description><c>void Stop()</c> — <c>IsRecording = false</c>; does not clear buffer</description></item>
///   <item><description><c>void Append(TelemetrySnapshot)</c> — no-op when not recording</description></item>
///   <item><description><c>void Clear()</c> — drops buffer, clears session start, <c>IsRecording = false</c></description></item>
///   <item><description><c>int SaveAs(string path)</c> — writes CSV, returns row count; throws when empty; <c>Elapsed_s</c> relative to session start (or first sample)</description></item>
/// </list>
/// Thread safety: all mutators and observers lock an internal gate (safe to call from UI + telemetry listener).
/// Save writes a snapshot copy so recording may continue after save.
/// </remarks>
public sealed class TelemetryCsvLogger
{
    /// <summary>
    /// Guards every field below; the public properties and mutators all take it.
    /// </summary>
    private readonly object _gate = new();
    private readonly List<TelemetrySnapshot> _samples = new();
    private DateTimeOffset? _sessionStart;
    private bool _recording;

    public bool IsRecording
    {
        get { lock (_gate) return _recording; }
    }

    public int SampleCount
    {
        get { lock (_gate) return _samples.Count; }
    }

    public bool HasUnsavedData
    {
        get { lock (_gate) return _samples.Count > 0; }
    }

    public DateTimeOffset? SessionStart
    {
        get { lock (_gate) return _sessionStart; }
    }

    public void Start()
    {
        lock (_gate)
        {
            _samples.Clear();
            // Local time with an offset, while the listener stamps snapshots in UTC; the elapsed
            // time subtracts instants, so the mixed offsets still give correct seconds.
            _sessionStart = DateTimeOffset.Now;
            _recording = true;
        }
    }

    public void Stop()
    {
        lock (_gate)
        {
            _recording = false;
        }
    }

    public void Append(TelemetrySnapshot snapshot)
    {
        lock (_gate)
        {
            // Snapshots that arrive after Stop or before Start are silently discarded.
            if (!_recording) return;
            _samples.Add(snapshot);
        }
    }

    public void Clear()
    {
        lock (_gate)
        {
            _samples.Clear();
            // With no session start, a later SaveAs measures elapsed time from the first buffered
            // sample.
            _sessionStart = null;
            _recording = false;
        }
    }

    public int SaveAs(string path)
    {
        List<TelemetrySnapshot> rows;
        DateTimeOffset start;
        lock (_gate)
        {
            if (_samples.Count == 0)
                throw new InvalidOperationException("No samples to save.");
            // The copy lets formatting and file I/O run outside the lock while recording
            // continues; the buffer is not cleared, so saved rows remain "unsaved".
            rows = new List<TelemetrySnapshot>(_samples);
            // Falls back to the first sample when there is no start time, so its Elapsed_s is
            // 0.000.
            start = _sessionStart ?? rows[0].Timestamp;
        }

        var inv = CultureInfo.InvariantCulture;
        // A rough pre-size of about 160 characters per row plus room for the header, e.g. 1000
        // rows gives 160,256 characters.
        var sb = new StringBuilder(rows.Count * 160 + 256);
        // The column order here must match the field order appended for each row below.
        sb.AppendLine(string.Join(",", new[]
        {
            "Timestamp", "Elapsed_s", "Mode", "EngineRunning",
            "MAP_psi", "Des_psi", "Act_psi", "Err_psi", "FF_dc",
            "P", "I", "D", "DC_pct", "P1_pct", "P2_pct", "P3_pct",
            "M2", "M3", "Adapt", "AdEn", "MapMu_psi", "MapPP_psi",
            "Kp", "Ki", "Kd"
        }));

        foreach (var s in rows)
        {
            double elapsed = (s.Timestamp - start).TotalSeconds;
            // The round-trip "o" format keeps the offset, e.g. 2024-01-01T12:00:00.1234567+00:00.
            sb.Append(s.Timestamp.ToString("o", inv)).Append(',');
            // The timestamp difference to start, e.g. 1.5 seconds is written as 1.500; this can be
            // negative if a sample predates the start.
            sb.Append(elapsed.ToString("0.000", inv)).Append(',');
            // Only the mode name is escaped; the numeric fields use the invariant culture, so they
            // never contain commas.
            sb.Append(CsvEscape(TelemetrySnapshot.ModeDisplayName(s.Mode))).Append(',');
            sb.Append(s.EngineRunning ? '1' : '0').Append(',');
            sb.Append(F(s.ManifoldPsi)).Append(',');
            sb.Append(F(s.DesiredFuelPsi)).Append(',');
            sb.Append(F(s.ActualFuelPsi)).Append(',');
            sb.Append(F(s.PressureErrorPsi)).Append(',');
            sb.Append(F(s.FeedForwardDc)).Append(',');
            sb.Append(F(s.ProportionalTerm)).Append(',');
            sb.Append(F(s.IntegralTerm)).Append(',');
            sb.Append(F(s.DerivativeTerm)).Append(',');
            sb.Append(F(s.PumpDcPct)).Append(',');
            sb.Append(F(s.Pump1DcPct)).Append(',');
            sb.Append(F(s.Pump2DcPct)).Append(',');
            sb.Append(F(s.Pump3DcPct)).Append(',');
            sb.Append(F(s.Pump2Multiplier)).Append(',');
            sb.Append(F(s.Pump3Multiplier)).Append(',');
            sb.Append(F(s.AdaptOffset)).Append(',');
            sb.Append(s.AdaptEnabled ? '1' : '0').Append(',');
            sb.Append(F(s.MapMean500ms)).Append(',');
            sb.Append(F(s.MapPeakToPeak500ms)).Append(',');
            sb.Append(F(s.KpLive)).Append(',');
            sb.Append(F(s.KiLive)).Append(',');
            sb.Append(F(s.KdLive));
            sb.AppendLine();
        }

        // UTF-8 without a BOM; this overwrites any existing file at the path.
        File.WriteAllText(path, sb.ToString(), new UTF8Encoding(false));
        return rows.Count;
    }

    /// <summary>
    /// Up to three decimals with trailing zeros dropped, e.g. 12.3456f gives 12.346 and 2.0f gives
    /// 2.
    /// </summary>
    private static string F(float v) => v.ToString("0.###", CultureInfo.InvariantCulture);

    private static string CsvEscape(string value)
    {
        // Quoting is needed only for a comma, a quote or a line break; embedded quotes are
        // doubled, so a"b becomes "a""b".
        if (value.IndexOfAny(new[] { ',', '"', '\r', '\n' }) < 0)
            return value;
        return "\"" + value.Replace("\"", "\"\"") + "\"";
    }
}
