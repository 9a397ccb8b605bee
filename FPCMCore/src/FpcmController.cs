/*
 * Drives the module's line-based command protocol over a serial port that it shares with a
 * TelemetryListener: the controller writes commands, and the listener reads telemetry and reply
 * lines. Each command first drains stale replies, then sends one newline-terminated line, then
 * waits for a reply whose prefix marks success or error. Reads of the fuel-factor map, the
 * calibration scalars and the desired-pressure row collect lines up to a terminator and parse them
 * into FfMap, CalParams or DesPressTable. When a read fails with a timeout, an auth gate or a
 * firmware error, the reason goes into LastReadError. Writes and EEPROM saves need a live session
 * from Authenticate, and each one the firmware acknowledges pushes the session expiry another 25
 * seconds out.
 */
using System.Globalization;
using System.IO.Ports;
using System.Text;

namespace FPCMCore;

/// <summary>
/// High-level command client for the module firmware on a connected COM port.
///
/// Telemetry is delegated to <see cref="TelemetryListener"/>; this class owns the write side of
/// the serial line plus the request/reply handling for each command type.
/// </summary>
public sealed class FpcmController : IDisposable
{
    /// <summary>
    /// The same port object is handed to the listener, so reply lines arrive through _listener,
    /// never through reads on this field.
    /// </summary>
    readonly SerialPort _port;
    readonly TelemetryListener _listener;

    /// <summary>
    /// Set from the device serial stamp during Authenticate and then used as the key for the nonce
    /// response; it stays set after a failed attempt.
    /// </summary>
    byte[]? _sessionToken;
    bool _authenticated;
    /// <summary>
    /// A sliding deadline: Authenticate sets it and TouchSession moves it forward. IsAuthenticated
    /// compares against it, so _authenticated alone does not mean the session is usable.
    /// </summary>
    DateTimeOffset _authExpires;
    static readonly TimeSpan AuthIdle = TimeSpan.FromSeconds(25);

    public event Action<TelemetrySnapshot>? SnapshotReceived;
    public event Action<string>? Log;

    public TelemetrySnapshot? Latest => _listener.Latest;
    /// <summary>
    /// Both conditions must hold. Once 25 s pass with no acknowledged write or save, this reads
    /// false even though _authenticated is still true, and every gated command is then refused
    /// locally without sending anything.
    /// </summary>
    public bool IsAuthenticated => _authenticated && DateTimeOffset.UtcNow < _authExpires;

    /// <summary>
    /// Cleared at the start of each of the three block reads. It then holds "timeout",
    /// "needs_auth2", or the full firmware error terminator line.
    /// </summary>
    public string? LastReadError { get; private set; }

    public FpcmController(SerialPort port)
    {
        _port = port;
        _listener = new TelemetryListener(port);
        // Listener events are re-raised here, so callers subscribe only to the controller.
        _listener.SnapshotReceived += s => SnapshotReceived?.Invoke(s);
        _listener.Log += m => Log?.Invoke(m);
    }

    public void Start() => _listener.Start();
    public void Stop() => _listener.Stop();
    public void Dispose()
    {
        Stop();
        _listener.Dispose();
    }

    void Send(string cmd)
    {
        // A newline is appended only when the caller did not supply one, so "F?" and "F?\n" put
        // the same bytes on the wire.
        if (!cmd.EndsWith('\n'))
            cmd += '\n';
        _port.Write(cmd);
    }

    /// <summary>
    /// Reads the firmware's <c>SERIAL:</c> stamp. Stale reply lines are drained before the
    /// request is sent. Returns the stamp string on success, or <c>null</c> on timeout.
    /// </summary>
    public string? ReadDeviceSerial(int timeoutMs = 1500)
    {
        // Draining before the request keeps a SERIAL: line left over from earlier traffic from
        // being taken as this reply.
        _listener.DrainReplies();
        Send("SERIAL?");
        string? line = _listener.WaitForReplyStartingWith(new[] { "SERIAL:" }, timeoutMs);
        if (line is null) return null;
        // The reply prefix is cut off and whitespace is trimmed, so "SERIAL: ABC123 " yields
        // "ABC123".
        return line.Substring("SERIAL:".Length).Trim();
    }

    public bool Authenticate(int timeoutMs = 2500)
    {
        // The handshake runs in this order: read the serial stamp, derive the session token from
        // it, request a nonce, send the keyed response, then wait for the verdict. A failure at
        // any step logs and returns false, and the session state is left as it was.
        string? serial = ReadDeviceSerial(timeoutMs);
        if (serial is null) { Log?.Invoke("AUTH2: no SERIAL reply."); return false; }

        _sessionToken = HmacSha1.DeriveDeviceToken(MasterDlogKey.Bytes, serial);
        // Drained again so that a NONCE2: line left from an earlier attempt is not answered
        // instead of the fresh nonce.
        _listener.DrainReplies();
        Send("NONCE2?");
        string? nonce = _listener.WaitForReplyStartingWith(new[] { "NONCE2:" }, timeoutMs);
        if (nonce is null) { Log?.Invoke("AUTH2: no NONCE2 reply."); return false; }

        string hex = nonce.Substring("NONCE2:".Length).Trim();
        // A valid nonce is exactly 16 hex characters, which is 8 bytes; any other length is
        // rejected before hex decoding.
        if (hex.Length != 16) { Log?.Invoke($"AUTH2: bad nonce length {hex.Length}."); return false; }

        byte[] nonceBytes = HmacSha256.FromHex(hex);
        // ComputeTruncated gets the derived token, the decoded nonce and a length of 10, and the
        // result goes out as hex after "AUTH2:".
        byte[] resp = HmacSha1.ComputeTruncated(_sessionToken, nonceBytes, 10);
        Send("AUTH2:" + HmacSha256.ToHex(resp));

        // No drain happens between the send and this wait, because draining at that point could
        // throw away a verdict that has already arrived.
        string? verdict = _listener.WaitForReplyStartingWith(new[] { "AUTH2:" }, timeoutMs);
        if (verdict is null) { Log?.Invoke("AUTH2: no verdict."); return false; }
        // Only an exact "AUTH2:OK" (any letter case) unlocks the session; any other AUTH2: line
        // clears the flag.
        if (verdict.Equals("AUTH2:OK", StringComparison.OrdinalIgnoreCase))
        {
            _authenticated = true;
            _authExpires = DateTimeOffset.UtcNow + AuthIdle;
            Log?.Invoke("AUTH2:OK -- calibration unlocked for ~25 s of idle.");
            return true;
        }
        Log?.Invoke("AUTH2 failed: " + verdict);
        _authenticated = false;
        return false;
    }

    /// <summary>
    /// Called only after the firmware acknowledges a write or save. Reads and resets never extend
    /// the session.
    /// </summary>
    void TouchSession() => _authExpires = DateTimeOffset.UtcNow + AuthIdle;

    // ---- Fuel-Factor map ----

    public sealed class FfMap
    {
        /// <summary>
        /// MapAxisPsi holds the map axis values, and Cols follows its length. ReadFfMap pads or
        /// cuts Duty to that same length.
        /// </summary>
        public required float[] MapAxisPsi  { get; init; }
        public required float[] Duty        { get; init; }
        public int Cols => MapAxisPsi.Length;
    }

    public FfMap? ReadFfMap(int timeoutMs = 3000)
    {
        // The reply block is collected up to one of three terminators, and each terminator gets
        // its own LastReadError value.
        LastReadError = null;
        _listener.DrainReplies();
        Send("F?");

        string? terminator;
        List<string>? block = _listener.CollectUntilAny(
            new[] { "FFEND", "ERR:NEEDS_AUTH2", "FFERR" },
            timeoutMs, out terminator);

        if (block is null) { Log?.Invoke("F?: no terminator received."); LastReadError = "timeout"; return null; }
        if (terminator.Equals("ERR:NEEDS_AUTH2", StringComparison.OrdinalIgnoreCase))
        { Log?.Invoke("F?: module reports NEEDS_AUTH2 (authenticate first)."); LastReadError = "needs_auth2"; return null; }
        if (terminator.StartsWith("FFERR", StringComparison.OrdinalIgnoreCase))
        { Log?.Invoke("F?: firmware error: " + terminator); LastReadError = terminator; return null; }

        float[]? axis = null;
        float[]? duty = null;
        // Every line in the block is scanned, so a later FFAXES:M or FFCURVE line replaces an
        // earlier one. All other lines are ignored.
        foreach (string line in block)
        {
            if (line.StartsWith("FFAXES:M", StringComparison.OrdinalIgnoreCase))
                axis = ParseFloats(line, "FFAXES:M");
            else if (line.StartsWith("FFCURVE", StringComparison.OrdinalIgnoreCase))
                duty = ParseFloats(line, "FFCURVE");
        }
        // Both lines are required and the axis must be non-empty, while an empty curve is accepted
        // and becomes all zeros below.
        if (axis is null || duty is null || axis.Length == 0)
        { Log?.Invoke("F?: incomplete reply (axis or curve missing)."); return null; }
        // With a 5-point axis, a 3-value curve [a,b,c] becomes [a,b,c,0,0], and a 7-value curve
        // keeps only its first 5 values.
        if (duty.Length != axis.Length)
        {
            // Pad/truncate the curve to the axis length.
            float[] adjusted = new float[axis.Length];
            for (int i = 0; i < adjusted.Length; i++)
                adjusted[i] = i < duty.Length ? duty[i] : 0f;
            duty = adjusted;
        }
        return new FfMap { MapAxisPsi = axis, Duty = duty };
    }

    public bool WriteFfCurve(IReadOnlyList<float> values, int timeoutMs = 1500)
    {
        if (!IsAuthenticated) { Log?.Invoke("FW: not authenticated."); return false; }
        // Values are written with at most two decimals in invariant culture, so [12.5, 40] goes
        // out as "FW:12.5,40". Extra precision is rounded away before the firmware sees it.
        StringBuilder sb = new();
        sb.Append("FW:");
        for (int i = 0; i < values.Count; i++)
        {
            if (i > 0) sb.Append(',');
            sb.Append(values[i].ToString("0.##", CultureInfo.InvariantCulture));
        }
        _listener.DrainReplies();
        Send(sb.ToString());
        // The firmware may acknowledge by echoing the curve (FFCURVE) or with FFOK; both count as
        // success and refresh the session.
        string? r = _listener.WaitForReplyStartingWith(new[] { "FFCURVE", "FFOK", "FFERR" }, timeoutMs);
        if (r is null) { Log?.Invoke("FW: no reply."); return false; }
        if (r.StartsWith("FFCURVE", StringComparison.OrdinalIgnoreCase) || r.StartsWith("FFOK", StringComparison.OrdinalIgnoreCase))
        { TouchSession(); return true; }
        Log?.Invoke("FW: " + r);
        return false;
    }

    public bool WriteFfMapAxis(IReadOnlyList<float> values, int timeoutMs = 1500)
    {
        if (!IsAuthenticated) { Log?.Invoke("FAM: not authenticated."); return false; }
        // Same formatting as WriteFfCurve. The only success reply is the FFAXES echo.
        StringBuilder sb = new();
        sb.Append("FAM:");
        for (int i = 0; i < values.Count; i++)
        {
            if (i > 0) sb.Append(',');
            sb.Append(values[i].ToString("0.##", CultureInfo.InvariantCulture));
        }
        _listener.DrainReplies();
        Send(sb.ToString());
        string? r = _listener.WaitForReplyStartingWith(new[] { "FFAXES", "FFERR" }, timeoutMs);
        if (r is null) { Log?.Invoke("FAM: no reply."); return false; }
        if (r.StartsWith("FFAXES", StringComparison.OrdinalIgnoreCase))
        { TouchSession(); return true; }
        Log?.Invoke("FAM: " + r);
        return false;
    }

    public bool SaveFfToEeprom(int timeoutMs = 3000)
    {
        // Acknowledged only by FFOK; an FFERR line is logged and the session is not extended.
        if (!IsAuthenticated) { Log?.Invoke("FS: not authenticated."); return false; }
        _listener.DrainReplies();
        Send("FS");
        string? r = _listener.WaitForReplyStartingWith(new[] { "FFOK", "FFERR" }, timeoutMs);
        if (r is null) { Log?.Invoke("FS: no reply."); return false; }
        if (r.StartsWith("FFOK", StringComparison.OrdinalIgnoreCase))
        { TouchSession(); return true; }
        Log?.Invoke("FS: " + r);
        return false;
    }

    public bool ResetFfDefaults(int timeoutMs = 1500)
    {
        // FR = FF-map reset to defaults; sent without an authentication check.
        _listener.DrainReplies();
        Send("FR");
        string? r = _listener.WaitForReplyStartingWith(new[] { "FFOK", "FFERR" }, timeoutMs);
        if (r is null) { Log?.Invoke("FR: no reply."); return false; }
        // Only FFOK counts as success, and the session timer is not touched.
        return r.StartsWith("FFOK", StringComparison.OrdinalIgnoreCase);
    }

    public bool ResetAdaptation(int timeoutMs = 2000)
    {
        // Sent without an authentication check. Any line that starts with either prefix counts as
        // success.
        _listener.DrainReplies();
        Send("R");
        string? r = _listener.WaitForReplyStartingWith(new[] { "OK", "Adapt table reset" }, timeoutMs);
        if (r is null) { Log?.Invoke("R: no reply."); return false; }
        return true;
    }

    // ---- Expert calibration scalars (C? / CW<key>:<v> / CS / CR protocol) ----

    /// <summary>
    /// The firmware's calibration scalars as read by <see cref="ReadCalParams"/>.
    /// </summary>
    public sealed class CalParams
    {
        /// <summary>
        /// Scalars without an initializer default to 0. Any key missing from a C? reply keeps that
        /// default or the initializer value.
        /// </summary>
        public float BasePressPsi        { get; set; }
        public float MapPressGain        { get; set; }
        public float DesStartPressPsi    { get; set; }
        public float PrimeDcPct          { get; set; }
        public float Kp                  { get; set; }
        public float Ki                  { get; set; }
        public float Kd                  { get; set; }
        public float PrimeHandoffPsi     { get; set; }
        public float FpGain              { get; set; } = 1.0f;

        // Staged-pump control. StageEnable is a bit set: bit 0 = staged mode,
        // bit 1 = start on one pump.
        public float StageOnPct          { get; set; } = 60.0f;
        public float StageOffPct         { get; set; } = 50.0f;
        public float Stage3OnPct         { get; set; } = 85.0f;
        public float StageP2MinPct       { get; set; } = 30.0f;
        public float NumPumps            { get; set; } = 2f;
        public float StageEnable         { get; set; } = 3.0f;   // default: staged + start on one pump

        /// <summary>
        /// StageEnable is rounded before the bit test: 3.0 sets both flags, 2.6 rounds to 3 and
        /// also sets both, and 1.4 rounds to 1 and sets staged only.
        /// </summary>
        public bool IsStaged        => ((int)System.Math.Round(StageEnable) & 1) != 0;
        public bool IsStartOnePump  => ((int)System.Math.Round(StageEnable) & 2) != 0;

        /// <summary>
        /// Gives the value for the StageEnable float: (true, false) gives 1, (false, true) gives 2,
        /// and both true gives 3.
        /// </summary>
        public static float EncodeStageEnable(bool staged, bool startOnePump)
            => (staged ? 1f : 0f) + (startOnePump ? 2f : 0f);
    }

    /// <summary>
    /// Issues <c>C?</c> and reassembles the <c>CAL:&lt;key&gt;,&lt;value&gt; ... CALEND</c> block.
    /// Returns null on timeout, auth gate, or firmware error — check <see cref="LastReadError"/>.
    /// </summary>
    public CalParams? ReadCalParams(int timeoutMs = 2000)
    {
        LastReadError = null;
        _listener.DrainReplies();
        Send("C?");

        string? terminator;
        List<string>? block = _listener.CollectUntilAny(
            new[] { "CALEND", "ERR:NEEDS_AUTH2", "CALERR" },
            timeoutMs, out terminator);

        if (block is null)
        { Log?.Invoke("C?: no terminator received."); LastReadError = "timeout"; return null; }
        if (terminator.Equals("ERR:NEEDS_AUTH2", StringComparison.OrdinalIgnoreCase))
        { Log?.Invoke("C?: module reports NEEDS_AUTH2 (authenticate first)."); LastReadError = "needs_auth2"; return null; }
        if (terminator.StartsWith("CALERR", StringComparison.OrdinalIgnoreCase))
        { Log?.Invoke("C?: firmware error: " + terminator); LastReadError = terminator; return null; }

        // Defaults are taken from a fresh CalParams, and only keys that are present overwrite
        // them.
        var p = new CalParams();
        foreach (string line in block)
        {
            if (!line.StartsWith("CAL:", StringComparison.OrdinalIgnoreCase)) continue;
            // A line such as "CAL:KP,1.25" splits at the first comma into key "KP" and value
            // "1.25". Lines without a comma are skipped.
            int comma = line.IndexOf(',');
            if (comma < 0) continue;
            string key = line.Substring("CAL:".Length, comma - "CAL:".Length).Trim();
            string val = line.Substring(comma + 1).Trim();
            // Keys match in any letter case, unknown keys are ignored, a repeated key keeps its
            // last value, and a value that will not parse becomes 0 through ParseSingle.
            switch (key.ToUpperInvariant())
            {
                case "BASE":     p.BasePressPsi      = ParseSingle(val); break;
                case "GAIN":     p.MapPressGain      = ParseSingle(val); break;
                case "START":    p.DesStartPressPsi  = ParseSingle(val); break;
                case "PRIME":    p.PrimeDcPct        = ParseSingle(val); break;
                case "KP":       p.Kp                = ParseSingle(val); break;
                case "KI":       p.Ki                = ParseSingle(val); break;
                case "KD":       p.Kd                = ParseSingle(val); break;
                case "HANDOFF":  p.PrimeHandoffPsi   = ParseSingle(val); break;
                case "FPGAIN":   p.FpGain            = ParseSingle(val); break;
                case "STAGEON":  p.StageOnPct        = ParseSingle(val); break;
                case "STAGEOFF": p.StageOffPct       = ParseSingle(val); break;
                case "STAGE3ON": p.Stage3OnPct       = ParseSingle(val); break;
                case "P2MIN":    p.StageP2MinPct     = ParseSingle(val); break;
                case "NPUMPS":   p.NumPumps          = ParseSingle(val); break;
                case "STAGEEN":  p.StageEnable       = ParseSingle(val); break;
            }
        }
        return p;
    }

    /// <summary>
    /// Send a single <c>CW&lt;key&gt;:&lt;value&gt;</c> write (RAM only until <see cref="SaveCalToEeprom"/>
    /// fires). Returns true on <c>CALOK</c>, false on <c>CALERR</c>, timeout, or non-auth.
    /// </summary>
    public bool WriteCalScalar(string key, float value, int timeoutMs = 1500)
    {
        if (!IsAuthenticated) { Log?.Invoke($"CW{key}: not authenticated."); return false; }
        _listener.DrainReplies();

        // Up to three decimals in invariant culture: key "KP" with 0.125f sends "CWKP:0.125". The
        // key is placed into the command exactly as the caller gave it.
        string valStr = value.ToString("0.###", CultureInfo.InvariantCulture);
        string cmd = $"CW{key}:{valStr}";

        Send(cmd);
        string? r = _listener.WaitForReplyStartingWith(new[] { "CALOK", "CALERR" }, timeoutMs);
        if (r is null) { Log?.Invoke($"CW{key}: no reply."); return false; }
        if (r.StartsWith("CALOK", StringComparison.OrdinalIgnoreCase))
        { TouchSession(); return true; }
        Log?.Invoke($"CW{key}: {r}");
        return false;
    }

    public bool SaveCalToEeprom(int timeoutMs = 3000)
    {
        if (!IsAuthenticated) { Log?.Invoke("CS: not authenticated."); return false; }
        _listener.DrainReplies();
        // Only CALOK counts as success and refreshes the session.
        Send("CS");
        string? r = _listener.WaitForReplyStartingWith(new[] { "CALOK", "CALERR" }, timeoutMs);
        if (r is null) { Log?.Invoke("CS: no reply."); return false; }
        if (r.StartsWith("CALOK", StringComparison.OrdinalIgnoreCase))
        { TouchSession(); return true; }
        Log?.Invoke("CS: " + r);
        return false;
    }

    public bool ResetCalDefaults(int timeoutMs = 1500)
    {
        // Sent without an authentication check, and success does not extend the session.
        _listener.DrainReplies();
        Send("CR");
        string? r = _listener.WaitForReplyStartingWith(new[] { "CALOK", "CALERR" }, timeoutMs);
        if (r is null) { Log?.Invoke("CR: no reply."); return false; }
        return r.StartsWith("CALOK", StringComparison.OrdinalIgnoreCase);
    }

    // ---- Desired-pressure 1-D table (D? / DW<v1,...> / DS / DR protocol) ----

    /// <summary>
    /// Mirrors <see cref="FfMap"/> but for the 1-D desired-pressure-by-rpm row.
    /// <see cref="Cells"/> holds the target pressures in PSI.
    /// </summary>
    public sealed class DesPressTable
    {
        /// <summary>
        /// Cells has whatever length the firmware sent; there is no fixed column count to pad
        /// against.
        /// </summary>
        public required float[] Cells { get; init; }
    }

    /// <summary>
    /// Read the desired-pressure row via <c>D?</c>. Returns the cells on
    /// <c>DPROW…</c>, or <c>null</c> on timeout / NEEDS_AUTH2 / firmware error —
    /// check <see cref="LastReadError"/> for the reason.
    /// </summary>
    public DesPressTable? ReadDesPressTable(int timeoutMs = 2000)
    {
        LastReadError = null;
        _listener.DrainReplies();
        Send("D?");

        string? terminator;
        var block = _listener.CollectUntilAny(
            new[] { "DPEND", "ERR:NEEDS_AUTH2", "DPERR" }, timeoutMs, out terminator);
        if (block is null)
        { Log?.Invoke("D?: no terminator received."); LastReadError = "timeout"; return null; }
        if (terminator.Equals("ERR:NEEDS_AUTH2", StringComparison.OrdinalIgnoreCase))
        { Log?.Invoke("D?: module reports NEEDS_AUTH2 (authenticate first)."); LastReadError = "needs_auth2"; return null; }
        if (terminator.StartsWith("DPERR", StringComparison.OrdinalIgnoreCase))
        { Log?.Invoke("D?: firmware error: " + terminator); LastReadError = terminator; return null; }

        // The first DPROW line with at least one parsable value wins. An empty or unparsable DPROW
        // is skipped and the scan continues.
        foreach (string line in block)
        {
            if (line.StartsWith("DPROW", StringComparison.OrdinalIgnoreCase))
            {
                var values = ParseFloats(line, "DPROW");
                if (values is { Length: > 0 })
                    return new DesPressTable { Cells = values };
            }
        }
        // This path returns null without setting LastReadError, so LastReadError is still null
        // here.
        Log?.Invoke("D?: no DPROW line received.");
        return null;
    }

    /// <summary>
    /// Stage an edited desired-pressure row into firmware RAM via <c>DW:&lt;v1,...&gt;</c>.
    /// Returns true on <c>DPROW</c> / <c>DPOK</c> ack, false on <c>DPERR</c> / non-auth /
    /// timeout.
    /// </summary>
    public bool WriteDesPressTable(IReadOnlyList<float> values, int timeoutMs = 1500)
    {
        if (!IsAuthenticated) { Log?.Invoke("DW: not authenticated."); return false; }
        // Same two-decimal invariant formatting as the FF writes, so [45, 47.25] goes out as
        // "DW:45,47.25".
        var sb = new StringBuilder();
        sb.Append("DW:");
        for (int i = 0; i < values.Count; i++)
        {
            if (i > 0) sb.Append(',');
            sb.Append(values[i].ToString("0.##", CultureInfo.InvariantCulture));
        }
        _listener.DrainReplies();
        Send(sb.ToString());

        // The firmware may echo the row back (DPROW) or reply DPOK; both count as success.
        string? r = _listener.WaitForReplyStartingWith(new[] { "DPROW", "DPOK", "DPERR" }, timeoutMs);
        if (r is null) { Log?.Invoke("DW: no reply."); return false; }
        if (r.StartsWith("DPROW", StringComparison.OrdinalIgnoreCase) ||
            r.StartsWith("DPOK", StringComparison.OrdinalIgnoreCase))
        { TouchSession(); return true; }
        Log?.Invoke("DW: " + r);
        return false;
    }

    /// <summary>
    /// Commit the firmware's staged desired-pressure row to EEPROM via
    /// <c>DS</c>. Counts as session activity.
    /// </summary>
    public bool SaveDesPressToEeprom(int timeoutMs = 3000)
    {
        if (!IsAuthenticated) { Log?.Invoke("DS: not authenticated."); return false; }
        _listener.DrainReplies();
        Send("DS");
        // Only DPOK counts as success and refreshes the session.
        string? r = _listener.WaitForReplyStartingWith(new[] { "DPOK", "DPERR" }, timeoutMs);
        if (r is null) { Log?.Invoke("DS: no reply."); return false; }
        if (r.StartsWith("DPOK", StringComparison.OrdinalIgnoreCase))
        { TouchSession(); return true; }
        Log?.Invoke("DS: " + r);
        return false;
    }

    /// <summary>
    /// Reset the desired-pressure row to its default via <c>DR</c>.
    /// </summary>
    public bool ResetDesPressDefaults(int timeoutMs = 1500)
    {
        // No authentication check and no session refresh; only DPOK returns true.
        _listener.DrainReplies();
        Send("DR");
        string? r = _listener.WaitForReplyStartingWith(new[] { "DPOK", "DPERR" }, timeoutMs);
        if (r is null) { Log?.Invoke("DR: no reply."); return false; }
        return r.StartsWith("DPOK", StringComparison.OrdinalIgnoreCase);
    }

    static float ParseSingle(string s)
    {
        // Parse failure yields 0, so a garbled calibration value shows up as zero instead of
        // aborting the whole read.
        if (!float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out float v))
            return 0f;
        return v;
    }

    static float[]? ParseFloats(string text, string leadingTag)
    {
        // The tag is removed from the front, then any leading commas and surrounding whitespace,
        // so "FFCURVE,10, 20.5" leaves "10, 20.5", which parses to [10, 20.5].
        if (!string.IsNullOrEmpty(leadingTag) && text.StartsWith(leadingTag, StringComparison.OrdinalIgnoreCase))
            text = text.Substring(leadingTag.Length);
        text = text.TrimStart(',').Trim();
        // An empty remainder gives an empty array rather than null. ReadFfMap accepts that as a
        // curve, and ReadDesPressTable skips it.
        if (text.Length == 0) return Array.Empty<float>();
        string[] pieces = text.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var result = new float[pieces.Length];
        // A single piece that does not parse makes the whole line null, unlike ParseSingle, which
        // falls back to 0.
        for (int i = 0; i < pieces.Length; i++)
            if (!float.TryParse(pieces[i], NumberStyles.Float, CultureInfo.InvariantCulture, out result[i]))
                return null;
        return result;
    }
}
