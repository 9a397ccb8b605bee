/*
 * Drives a serial-connected bootloader over a line-based text protocol: opening and resetting the
 * port, detecting the bootloader banner, authenticating with a per-module key, erasing, writing
 * encrypted pages and starting the application. All exchanges share the single SerialPort held in
 * _port, and the high-level methods open it themselves when needed. Protocol commands go out
 * through WriteLine, which discards pending input first. Replies are then collected by polling
 * loops (WaitForBanner, WaitForLineStartingWithAny, ExpectOk) that build up ASCII text until a
 * matching line arrives or a timeout passes. FlashFirmware chains these steps in order: Handshake,
 * optional Authenticate, ERASE, one write per page, then RUN, reporting progress and device
 * traffic through the Log event.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Text;
using System.Threading;

namespace FPCMCore;

public sealed class FpcmProgrammer : IDisposable
{
    /// <summary>
    /// Null until Open creates it and again after Close; every read and write helper checks it, and
    /// IsOpen reports false while it is null.
    /// </summary>
    private SerialPort? _port;
    private readonly string _portName;
    private readonly int _baud;

    private const int PageSize = 128;
    /// <summary>
    /// Outcomes of Authenticate. NoResponse covers silence, an unexpected first reply, a malformed
    /// nonce and a missing verdict; NoLocalKey is returned without any traffic when the key is not
    /// 32 bytes.
    /// </summary>
    public enum AuthResult { Ok, Fail, Locked, NoResponse, NotProvisioned, NoLocalKey }
    /// <summary>
    /// Last banner line seen by a successful detection path; FlashFirmware reads the serial from
    /// it, including the fallback reply that only has to start with BL:.
    /// </summary>
    public string LastBanner { get; private set; } = string.Empty;

    /// <summary>
    /// Receives status text plus device traffic, with sent lines prefixed "&gt; " and received
    /// lines "&lt; "; it is invoked synchronously on the calling thread.
    /// </summary>
    public event Action<string>? Log;

    public FpcmProgrammer(string portName, int baud = 115200)
    {
        _portName = portName;
        _baud = baud;
    }

    public bool IsOpen => _port?.IsOpen == true;

    /// <summary>Underlying <see cref="SerialPort"/> for other serial clients sharing the same open link.</summary>
    public SerialPort? UnderlyingPort => _port;

    /// <summary>
    /// Raw send for other callers: it appends a newline if one is missing but, unlike WriteLine,
    /// neither discards pending input nor logs, and silently does nothing when the port is closed.
    /// </summary>
    public void WriteCommand(string command)
    {
        if (_port is null || !_port.IsOpen) return;
        if (!command.EndsWith("\n")) command += "\n";
        _port.Write(command);
    }

    /// <summary>
    /// Replaces any existing port with a fresh 8N1 one, with RTS and DTR held low and no flow
    /// control. ReadTimeout bounds the Read in ReadAvailable, which only asks for bytes already
    /// reported as buffered.
    /// </summary>
    public void Open()
    {
        Close();
        _port = new SerialPort(_portName, _baud, Parity.None, 8, StopBits.One)
        {
            DtrEnable  = false,
            RtsEnable  = false,
            ReadTimeout = 800,
            WriteTimeout = 2000,
            Handshake = System.IO.Ports.Handshake.None
        };
        _port.Open();
        Log?.Invoke($"Opened {_portName} @ {_baud} 8N1");
        // Waits briefly, then drops whatever arrived while the port was opening, so later banner
        // scans start from fresh input.
        Thread.Sleep(150);
        _port.DiscardInBuffer();
    }

    /// <summary>
    /// Drives RTS and DTR low for 20 ms, high for holdMs, then low again, and waits 150 ms before
    /// returning. Both buffers are cleared first, so any unread reply is lost; callers send HELLO
    /// afterwards.
    /// </summary>
    public void PulseReset(int holdMs = 80)
    {
        if (_port is null || !_port.IsOpen) throw new InvalidOperationException("Port is not open.");

        Log?.Invoke("Pulsing RTS+DTR to reset the module...");
        _port.DiscardInBuffer();
        _port.DiscardOutBuffer();
        _port.RtsEnable = false;
        _port.DtrEnable = false;
        Thread.Sleep(20);
        _port.RtsEnable = true;
        _port.DtrEnable = true;
        Thread.Sleep(holdMs);
        _port.RtsEnable = false;
        _port.DtrEnable = false;
        Thread.Sleep(150);
    }

    /// <summary>
    /// Errors while closing are swallowed, but the port is still disposed and cleared, so IsOpen
    /// reports false and a later Open builds a new port.
    /// </summary>
    public void Close()
    {
        if (_port is not null)
        {
            try { if (_port.IsOpen) _port.Close(); } catch { }
            _port.Dispose();
            _port = null;
        }
    }

    // --------------------------------------------------------------
    // Low-level helpers
    // --------------------------------------------------------------
    public string ReadAvailable()
    {
        // Reads exactly what is already buffered without waiting for more; it returns empty when
        // the port is closed or idle. ASCII decoding turns any byte above 0x7F into '?'.
        if (_port is null || _port.BytesToRead == 0) return string.Empty;
        var buf = new byte[_port.BytesToRead];
        int n = _port.Read(buf, 0, buf.Length);
        return Encoding.ASCII.GetString(buf, 0, n);
    }

    /// <summary>
    /// Unread input is cleared before sending, so the next read only sees replies to this command,
    /// and any reply still pending from an earlier command is lost. Callers that already end the
    /// string with a newline, as every HELLO send does, get no second one.
    /// </summary>
    private void WriteLine(string s)
    {
        if (_port is null) return;
        // Flush anything pending before issuing commands so framing stays sane.
        _port.DiscardInBuffer();
        var bytes = (s.EndsWith("\n") ? s : s + "\n");
        _port.Write(bytes);
        Log?.Invoke("> " + s);
    }

    /// <summary>
    /// Polls every 5 ms until a newline has arrived or maxWaitMs passes, then returns the last
    /// non-empty line of everything collected. For input "OK\r\nBL:" the result is the partial
    /// "BL:", not "OK".
    /// </summary>
    private string ReadLastLine(int maxWaitMs = 150)
    {
        var sw = Stopwatch.StartNew();
        string sofar = "";
        while (sw.ElapsedMilliseconds < maxWaitMs)
        {
            string s = ReadAvailable();
            if (!string.IsNullOrEmpty(s)) sofar += s;
            if (sofar.Contains('\n')) break;
            Thread.Sleep(5);
        }
        if (string.IsNullOrEmpty(sofar)) return "";
        var lines = sofar.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
        return lines.Length > 0 ? lines[^1].Trim() : "";
    }

    /// <summary>
    /// Returns true on the first line starting with OK, and false on ERR or BAD or once timeoutMs
    /// passes; every other line is skipped. The trailing unterminated fragment is inspected on each
    /// pass too, so an OK that has not yet received its newline already counts.
    /// </summary>
    private bool ExpectOk(int timeoutMs = 400)
    {
        var sw = Stopwatch.StartNew();
        string sofar = "";
        while (sw.ElapsedMilliseconds < timeoutMs)
        {
            string s = ReadAvailable();
            if (!string.IsNullOrEmpty(s)) sofar += s;
            // Drain ANY complete lines we have so far and inspect each one
            // individually -- the module may send other chatter before
            // the actual reply.
            var lines = sofar.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var raw in lines)
            {
                var line = raw.Trim();
                if (string.IsNullOrEmpty(line)) continue;
                Log?.Invoke("< " + line);
                if (line.StartsWith("OK", StringComparison.OrdinalIgnoreCase)) return true;
                if (line.StartsWith("ERR", StringComparison.OrdinalIgnoreCase) ||
                    line.StartsWith("BAD", StringComparison.OrdinalIgnoreCase))
                {
                    Log?.Invoke("ERROR from device: " + line);
                    return false;
                }
                // Ignore banner-style chatter and keep waiting.
                if (line.StartsWith("BL:",    StringComparison.OrdinalIgnoreCase)) continue;
                if (line.StartsWith("STATUS:", StringComparison.OrdinalIgnoreCase)) continue;
                if (line.StartsWith("INFO:",   StringComparison.OrdinalIgnoreCase)) continue;
            }
            // Trim consumed prefix so we don't re-parse it next iteration,
            // and keep any partially-received line for the next read.
            if (sofar.Contains('\n'))
            {
                int last = sofar.LastIndexOf('\n');
                if (last >= 0) sofar = sofar.Substring(last + 1);
            }
            Thread.Sleep(10);
        }
        return false;
    }

    private void WriteBytes(byte[] data)
    {
        _port?.Write(data, 0, data.Length);
    }

    // --------------------------------------------------------------
    // High-level operations
    // --------------------------------------------------------------

    public string Handshake()
    {
        // Makes up to three waits: 400 ms for a banner the module is already printing (then HELLO
        // is sent to claim it), otherwise a reset pulse followed by HELLO and an 800 ms wait, then
        // one more HELLO and 1200 ms. Returns the banner line, or empty with LastBanner unchanged
        // when none appears.
        if (!IsOpen) Open();

        Log?.Invoke("Listening for bootloader banner...");
        string banner = WaitForBanner(400);
        if (IsBootBanner(banner))
        {
            Log?.Invoke("< " + banner);
            LastBanner = banner;
            // The banner was already seen, so the reply to this HELLO is not awaited; the caller's
            // next WriteLine discards it.
            WriteLine("HELLO\n");
            Thread.Sleep(60);
            return banner;
        }

        PulseReset();

        Log?.Invoke("Claiming bootloader (HELLO)...");
        WriteLine("HELLO\n");
        banner = WaitForBanner(800);
        if (IsBootBanner(banner))
        {
            Log?.Invoke("< " + banner);
            LastBanner = banner;
            return banner;
        }

        Log?.Invoke("No banner yet; resending HELLO...");
        WriteLine("HELLO\n");
        banner = WaitForBanner(1200);
        if (IsBootBanner(banner))
        {
            Log?.Invoke("< " + banner);
            LastBanner = banner;
            return banner;
        }

        Log?.Invoke("Bootloader banner not detected. Verify baud rate, module power, and that BURN BOOTLOADER has been run.");
        return string.Empty;
    }

    /// <summary>
    /// Splits incoming text on newlines and returns the first complete line starting with BL:3208
    /// (case-insensitive) with trailing CR and whitespace removed. Other lines are dropped
    /// unlogged, and an unterminated fragment is kept for the next poll.
    /// </summary>
    private string WaitForBanner(int timeoutMs)
    {
        var sw = Stopwatch.StartNew();
        string sofar = "";
        while (sw.ElapsedMilliseconds < timeoutMs)
        {
            string s = ReadAvailable();
            if (s.Length > 0) sofar += s;
            int nl;
            while ((nl = sofar.IndexOf('\n')) >= 0)
            {
                var line = sofar.Substring(0, nl).TrimEnd('\r', ' ', '\t');
                sofar = sofar.Substring(nl + 1);
                if (line.StartsWith("BL:3208", StringComparison.OrdinalIgnoreCase)) return line;
            }
            Thread.Sleep(20);
        }
        return string.Empty;
    }

    /// <summary>
    /// Accepts the marker anywhere in the string, while WaitForBanner only returns lines that start
    /// with it.
    /// </summary>
    private static bool IsBootBanner(string? s) =>
        !string.IsNullOrEmpty(s) && s.Contains("BL:3208", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Case-sensitive check that accepts either marker; FlashFirmware applies it to the Handshake
    /// result, which is empty when no banner was found.
    /// </summary>
    public bool IsInBootloader(string banner) =>
        banner.Contains("BL:3208") || banner.Contains("PAGE=128");

    /// <summary>Pulls the 10-hex-digit serial out of a bootloader banner.</summary>
    public static string ParseSerialFromBanner(string banner)
    {
        if (string.IsNullOrEmpty(banner)) return string.Empty;
        // Takes the first 10 hex digits after SN:, so "SN:00a1b2c3d4" yields "00A1B2C3D4"; fewer
        // than 10 digits gives empty.
        var m = System.Text.RegularExpressions.Regex.Match(banner, @"SN:([0-9A-Fa-f]{10})");
        return m.Success ? m.Groups[1].Value.ToUpperInvariant() : string.Empty;
    }

    /// <summary>
    /// Quick presence check: listens for a bootloader banner, then sends HELLO and returns the banner
    /// if one comes back within roughly <paramref name="listenMs"/>. Returns empty string when nothing answers.
    /// </summary>
    public string ProbeBootloaderBanner(int listenMs = 2000)
    {
        if (!IsOpen) Open();
        _port!.DiscardInBuffer();
        // First attempt: module may already be running bootloader from a previous visit.
        int firstSlice = Math.Min(900, listenMs);
        string banner = WaitForBanner(firstSlice);
        if (IsBootBanner(banner))
        {
            Log?.Invoke("< " + banner);
            LastBanner = banner;
            return banner;
        }
        int retrySlice = Math.Max(300, (listenMs - firstSlice) / 2);
        for (int attempt = 0; attempt < 2; attempt++)
        {
            WriteLine("HELLO\n");
            banner = WaitForBanner(retrySlice);
            if (IsBootBanner(banner))
            {
                Log?.Invoke("< " + banner);
                LastBanner = banner;
                return banner;
            }
        }
        return string.Empty;
    }

    /// <summary>
    /// Sends RUN and waits for a line starting with OK or ERR:, logging any lines that arrive
    /// before it. It returns true only for OK, after a 120 ms pause, and false when the port is
    /// closed, nothing matches in time, or ERR: arrives.
    /// </summary>
    public bool RunApplication(int timeoutMs = 1500)
    {
        if (!IsOpen) return false;
        _port!.DiscardInBuffer();
        WriteLine("RUN\n");
        string line = WaitForLineStartingWithAny(new[] { "OK", "ERR:" }, timeoutMs);
        if (string.IsNullOrEmpty(line))
        {
            return false;
        }
        Log?.Invoke("< " + line);
        if (!line.StartsWith("OK", StringComparison.OrdinalIgnoreCase)) return false;
        Thread.Sleep(120);
        return true;
    }

    public bool AuthenticateAndRunApplication(byte[] deviceKey, int timeoutMs = 1500)
    {
        if (!IsOpen) return false;

        // Rejects a null or non-32-byte key before any traffic; Authenticate would return
        // NoLocalKey for the same input.
        if (deviceKey is not { Length: 32 })
        {
            Log?.Invoke("AUTH+RUN: missing device key.");
            return false;
        }

        AuthResult auth = Authenticate(deviceKey);
        // NoResponse is let through to RUN, so a bootloader that never answers AUTH? still gets
        // started; every other result except Ok stops here.
        switch (auth)
        {
            case AuthResult.Ok:
                Log?.Invoke("AUTH:OK — starting application.");
                break;
            case AuthResult.NoResponse:
                Log?.Invoke("AUTH: no response; attempting RUN anyway.");
                break;
            case AuthResult.Locked:
                Log?.Invoke("AUTH locked — wait and retry connect.");
                return false;
            case AuthResult.Fail:
            case AuthResult.NotProvisioned:
            case AuthResult.NoLocalKey:
                Log?.Invoke($"AUTH failed ({auth}); cannot RUN.");
                return false;
        }

        return RunApplication(timeoutMs);
    }

    /// <summary>Calls <see cref="Open"/> with retries while the port is busy or reports an IO error,
    /// rethrowing the last OS-level error when all attempts fail.</summary>
    public void OpenWithRetry(int attempts = 5, int delayMs = 250)
    {
        Exception? last = null;
        // Delays grow linearly; with the defaults they are 250, 500, 750, 1000 and 1250 ms.
        // UnauthorizedAccessException is caught and delayed on every attempt, including the last,
        // and rethrown after the loop. An IOException on the final attempt escapes the filter and
        // propagates directly.
        for (int i = 1; i <= attempts; i++)
        {
            try { Open(); return; }
            catch (UnauthorizedAccessException ex)
            {
                last = ex;
                Log?.Invoke($"Port busy (attempt {i}/{attempts}); retrying…");
                try { Close(); } catch { }
                Thread.Sleep(delayMs * i);
            }
            catch (IOException ex) when (i < attempts)
            {
                last = ex;
                Log?.Invoke($"Port open IO error (attempt {i}/{attempts}); retrying…");
                try { Close(); } catch { }
                Thread.Sleep(delayMs * i);
            }
        }
        // Reached after a final UnauthorizedAccessException, or when attempts is zero or less, in
        // which case no exception was stored and a new IOException is thrown.
        throw last ?? new IOException("Could not open " + _portName + ".");
    }

    /// <summary>
    /// Pulses RTS+DTR to reset the module, then sends HELLO. If no banner
    /// arrives, HELLO is resent, up to three waits in total, before giving up.
    /// </summary>
    public string ForceBootloader()
    {
        // After the reset, HELLO is sent and then re-sent after each of three 800 ms waits, so up
        // to four HELLOs go out over about 2.4 s before it gives up.
        if (!IsOpen) Open();
        Log?.Invoke("Forcing bootloader entry (RTS reset)...");
        PulseReset();

        _port!.DiscardInBuffer();
        WriteLine("HELLO\n");
        for (int tries = 0; tries < 3; tries++)
        {
            string banner = WaitForBanner(800);
            if (IsBootBanner(banner))
            {
                Log?.Invoke("< " + banner);
                LastBanner = banner;
                return banner;
            }
            WriteLine("HELLO\n");
        }
        Log?.Invoke("Could not enter the bootloader. Re-plug the module and click Force Bootloader within 3 seconds.");
        return string.Empty;
    }

    /// <summary>
    /// Production flash path: encrypted, AUTH-gated transfer.
    /// <para/>
    /// <b>keyLookup</b> is called after the banner has been read, with the
    /// per-module serial the bootloader prints in <c>SN:hhhhhhhhhh</c>.
    /// </summary>
    /// <param name="fpkPath">Path to an .fpk package.</param>
    /// <param name="keyLookup">Serial -> 32-byte device key.</param>
    public bool FlashFirmware(
        string fpkPath,
        IProgress<int>? progress = null,
        Func<string, byte[]?>? keyLookup = null)
    {
        if (!IsOpen) Open();

        FirmwareImage image;
        // The package is parsed before any bootloader traffic, so an unreadable file aborts
        // without resetting the module.
        try { image = FirmwareImage.Read(fpkPath); }
        catch (Exception ex)
        {
            Log?.Invoke("Could not read encrypted firmware: " + ex.Message);
            return false;
        }
        Log?.Invoke($"Loaded encrypted firmware v{image.FirmwareVersion}: {image.Pages.Count} pages.");

        // ---- Step 1: find the bootloader (try twice before giving up) ----
        string banner = Handshake();
        // Handshake returns empty on failure, so this falls through to one more HELLO that accepts
        // any line starting with BL:, not only the full banner marker.
        bool enteredBootloader = IsInBootloader(banner);
        if (!enteredBootloader)
        {
            Log?.Invoke("Banner not detected; probing for a structured reply...");
            WriteLine("HELLO\n");
            string resp = WaitForLineStartingWith("BL:", 1500);
            if (!string.IsNullOrEmpty(resp))
            {
                Log?.Invoke("< " + resp);
                LastBanner = resp;
                enteredBootloader = true;
            }
        }
        if (!enteredBootloader)
        {
            Log?.Invoke("Bootloader did not respond. Aborting.");
            return false;
        }

        // ---- Step 2: AUTH (per-physical-module secret) ----
        // The serial printed by the bootloader (SN:hhhhhhhhhh) is the lookup key.
        byte[]? deviceKey = null;
        // Without a serial no lookup is attempted and deviceKey stays null, so flashing continues
        // without AUTH, as it also does when keyLookup is null or returns null.
        if (keyLookup is not null)
        {
            string serial = ParseSerialFromBanner(LastBanner);
            if (string.IsNullOrEmpty(serial))
            {
                Log?.Invoke("Banner did not contain a serial number; skipping AUTH lookup.");
            }
            else
            {
                deviceKey = keyLookup(serial);
                if (deviceKey is null)
                    Log?.Invoke("No device key on file for SN " + serial + ".");
                else
                    Log?.Invoke("Device key for SN " + serial + " loaded.");
            }
        }

        if (deviceKey is not null)
        {
            Log?.Invoke("Authenticating to module...");
            // Any result other than Ok or NoResponse aborts before the flash is erased.
            switch (Authenticate(deviceKey))
            {
                case AuthResult.Ok:               Log?.Invoke("Authenticated."); break;
                case AuthResult.Fail:             Log?.Invoke("Authentication failed: the host key does not match this module. Aborting."); return false;
                case AuthResult.Locked:           Log?.Invoke("Module reports AUTH lockout. Wait 10 seconds and retry. Aborting."); return false;
                case AuthResult.NotProvisioned:   Log?.Invoke("Module reports no key. Aborting."); return false;
                case AuthResult.NoLocalKey:       Log?.Invoke("No device key available on the host. Aborting."); return false;
                case AuthResult.NoResponse:       Log?.Invoke("Bootloader did not respond to AUTH; assuming legacy (unsecured) bootloader."); break;
            }
        }
        else
        {
            Log?.Invoke("Warning: flashing without AUTH (no device key supplied).");
        }

        // ---- Step 3: ERASE binds the per-file nonce ----
        WriteLine("ERASE:" + HmacSha256.ToHex(image.FileNonce) + "\n");
        // FileNonce was sent hex-encoded with the erase command; once this is acknowledged,
        // aborting later leaves the flash erased.
        if (!ExpectOk(1500))
        {
            Log?.Invoke("ERASE not acknowledged. Aborting.");
            return false;
        }
        Log?.Invoke("Flash erased; module will stay in bootloader until a valid image is committed.");

        // ---- Step 4: write encrypted payload (3 retries per page) ----
        int written = 0;
        // Each page line is sent up to three times with a 1500 ms acknowledgement wait, with input
        // cleared and 50 ms paused between tries. Progress reaches 97 percent here, truncated:
        // page 50 of 200 reports (int)24.25 = 24.
        foreach (var (addr, data) in image.Pages)
        {
            string line = HexParser.BuildWriteLine(addr, data);
            bool ok = false;
            for (int attempt = 1; attempt <= 3; attempt++)
            {
                WriteLine(line);
                if (ExpectOk(1500)) { ok = true; break; }
                Log?.Invoke($"  Page 0x{addr:X6} attempt {attempt} not acknowledged; retrying...");
                _port?.DiscardInBuffer();
                Thread.Sleep(50);
            }
            if (!ok)
            {
                Log?.Invoke($"Page 0x{addr:X6} write failed after 3 attempts. Aborting.");
                return false;
            }
            written++;
            progress?.Report((int)(written * 97.0 / image.Pages.Count));
        }

        // ---- Step 5: start the application ----
        Log?.Invoke("Starting application...");
        // The RUN reply is read for up to 500 ms and only logged; once every page has been
        // acknowledged the method returns true whatever the module answers.
        WriteLine("RUN\n");
        string last = ReadLastLine(500);
        if (!string.IsNullOrEmpty(last)) Log?.Invoke("< " + last);

        progress?.Report(100);
        Log?.Invoke("Update complete.");
        return true;
    }

    /// <summary>
    /// Sends AUTH?, answers the bootloader's NONCE with an HMAC keyed by the
    /// device key, and returns the bootloader's verdict.
    /// </summary>
    public AuthResult Authenticate(byte[]? deviceKey)
    {
        // Throws when the port is closed instead of opening it, so callers must have the link up;
        // a key that is not 32 bytes returns NoLocalKey without sending anything.
        if (!IsOpen) throw new InvalidOperationException("Port is not open.");
        if (deviceKey is null || deviceKey.Length != 32) return AuthResult.NoLocalKey;

        _port!.DiscardInBuffer();
        WriteLine("AUTH?\n");

        // Bootloader prints AUTH:NOKEY / AUTH:LOCKED **or** NONCE: — wait for the
        // **first** of those, not for a fixed line count.
        string nonceLine = WaitForLineStartingWithAny(new[] { "NONCE:", "AUTH:" }, 1500);
        if (string.IsNullOrEmpty(nonceLine))
        {
            // Bootloader without AUTH support (legacy build). Caller decides
            // whether to abort or allow the legacy path.
            Log?.Invoke("AUTH: no response (bootloader may be a legacy build without AUTH support).");
            return AuthResult.NoResponse;
        }
        Log?.Invoke("< " + nonceLine);

        if (nonceLine.StartsWith("AUTH:NOKEY", StringComparison.OrdinalIgnoreCase))
            return AuthResult.NotProvisioned;
        if (nonceLine.StartsWith("AUTH:LOCKED", StringComparison.OrdinalIgnoreCase))
            return AuthResult.Locked;
        if (!nonceLine.StartsWith("NONCE:", StringComparison.OrdinalIgnoreCase))
        {
            Log?.Invoke("AUTH: unexpected reply to AUTH?: " + nonceLine);
            return AuthResult.NoResponse;
        }

        // ---- Compute HMAC over the nonce and send it back. ----
        string nonceHex = nonceLine.Substring("NONCE:".Length).Trim();
        // The nonce must be exactly 32 hex characters (16 bytes). Any other length is reported as
        // NoResponse, so callers handle it the same way as a bootloader that stays silent.
        if (nonceHex.Length != 32)
        {
            Log?.Invoke($"AUTH: malformed nonce length {nonceHex.Length}.");
            return AuthResult.NoResponse;
        }
        byte[] nonce = HmacSha256.FromHex(nonceHex);
        // The answer is the HmacSha256.Compute result over the raw nonce bytes, keyed by the
        // device key, sent as AUTH: followed by hex.
        byte[] resp = HmacSha256.Compute(deviceKey, nonce);
        WriteLine("AUTH:" + HmacSha256.ToHex(resp) + "\n");

        // Non-AUTH lines that arrive first are logged and skipped; the verdict prefix decides the
        // result, and anything unrecognised maps to Fail.
        string verdict = WaitForLineStartingWithAny(new[] { "AUTH:" }, 2000);
        if (string.IsNullOrEmpty(verdict))
        {
            Log?.Invoke("AUTH: no verdict received.");
            return AuthResult.NoResponse;
        }
        Log?.Invoke("< " + verdict);
        if (verdict.StartsWith("AUTH:OK",   StringComparison.OrdinalIgnoreCase)) return AuthResult.Ok;
        if (verdict.StartsWith("AUTH:LOCKED", StringComparison.OrdinalIgnoreCase)) return AuthResult.Locked;
        if (verdict.StartsWith("AUTH:NOKEY", StringComparison.OrdinalIgnoreCase)) return AuthResult.NotProvisioned;
        return AuthResult.Fail; // AUTH:FAIL or anything else.
    }

    /// <summary>
    /// Read bytes until we see a line that starts with one of the given prefixes.
    /// <paramref name="prefixes"/> are checked in order; returns the matched line (without line ending)
    /// or empty on timeout. Non-matching full lines are logged.
    /// </summary>
    private string WaitForLineStartingWithAny(string[] prefixes, int timeoutMs)
    {
        var sw = Stopwatch.StartNew();
        string sofar = "";
        while (sw.ElapsedMilliseconds < timeoutMs)
        {
            string s = ReadAvailable();
            if (s.Length > 0) sofar += s;
            int nl;
            while ((nl = sofar.IndexOf('\n')) >= 0)
            {
                string line = sofar.Substring(0, nl).TrimEnd('\r', '\n', ' ', '\t');
                sofar = sofar.Substring(nl + 1);
                // Blank lines, such as those left by stray CRs, are skipped; matching lines are
                // returned without being logged, so callers log them themselves.
                if (line.Length == 0) continue;

                foreach (string p in prefixes)
                {
                    if (line.StartsWith(p, StringComparison.OrdinalIgnoreCase)) return line;
                }
                Log?.Invoke("< " + line);
            }
            Thread.Sleep(10);
        }
        return string.Empty;
    }

    private string WaitForLineStartingWith(string prefix, int timeoutMs) =>
        WaitForLineStartingWithAny(new[] { prefix }, timeoutMs);

    /// <summary>
    /// Disposing only closes the port, so the same instance can be opened again with Open.
    /// </summary>
    public void Dispose() => Close();
}
