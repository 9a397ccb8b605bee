// Stand-in for the FPCM module, a device that is not attached here. It reads command lines on
// standard input and answers on standard output as the module's bootloader and application do
// (see MODULE-PROTOCOL.md); start.sh joins it to a pseudo-terminal that SerialPort opens.
//
// Options: --serial <10 hex digits>  --firmware <x.y.z, blank stays in the bootloader>
//          --fw-key <key file as FpkPackageBuilder.LoadKeyFile reads it>
//          --device-key <USERROW Intel HEX as Provisioning writes it; default BootloaderSeedKey.Bytes>
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using FPCMCore;

var opt = new Dictionary<string, string>();
for (int i = 0; i + 1 < args.Length; i += 2) opt[args[i]] = args[i + 1];

byte[]? deviceKey = BootloaderSeedKey.Bytes;
if (opt.TryGetValue("--device-key", out var userrow))
{
    var image = HexParser.ToPages(HexParser.Parse(userrow), Provisioning.UserrowSize)[0].Data;
    deviceKey = Encoding.ASCII.GetString(image, 0, 4) == "FPCM" ? image[8..40] : null;
}
var module = new Module(
    opt.GetValueOrDefault("--serial", "0011223344").ToUpperInvariant(),
    FirmwareVersionInfo.ParseOrNull(opt.GetValueOrDefault("--firmware")),
    opt.TryGetValue("--fw-key", out var fwKey) ? FpkPackageBuilder.LoadKeyFile(fwKey) : null,
    deviceKey);
module.Run();

sealed class Module(string serial, FirmwareVersionInfo? firmware, byte[]? fwKey, byte[]? deviceKey)
{
    const int AppStart = FpkPackageBuilder.AppStart, MarkerAddr = FpkPackageBuilder.MarkerAddr, Page = FirmwareCrypto.PageSize;
    static readonly string[] AppWrites = { "FAM:", "FW:", "FS", "DW:", "DS", "CW", "CS" };

    readonly object _out = new();
    readonly object _state = new();

    // Bootloader
    bool _inApp;
    byte[]? _authNonce;
    bool _authed;
    int _authFails;
    DateTime _lockedUntil;
    byte[]? _eraseNonce;
    readonly SortedDictionary<int, byte[]> _pages = new();
    FirmwareVersionInfo? _image = firmware;   // the version of the valid stored image, if any

    // Application
    Settings _eeprom = Settings.Defaults(firmware ?? new FirmwareVersionInfo(1, 0, 15));
    Settings _ram = null!;
    byte[]? _auth2Nonce;
    DateTime _auth2Until;
    double _t, _act, _integral, _lastErr;
    float[] _adapt = Array.Empty<float>();
    readonly Queue<double> _mapHistory = new();

    public void Run()
    {
        if (_image is { } v) StartApp(v); else Banner();
        new Thread(Telemetry) { IsBackground = true }.Start();
        string? line;
        while ((line = Console.In.ReadLine()) != null)
        {
            line = line.Trim();
            if (line.Length == 0) continue;
            lock (_state)
            {
                if (_inApp) App(line); else Bootloader(line);
            }
        }
    }

    void Out(string line)
    {
        lock (_out) { Console.Out.Write(line + "\n"); Console.Out.Flush(); }
    }

    void Banner() => Out($"BL:3208 SN:{serial} PAGE={Page}");

    // ---- Bootloader --------------------------------------------------------------------------

    void Bootloader(string cmd)
    {
        if (cmd == "HELLO") Banner();
        else if (cmd == "AUTH?")
        {
            if (deviceKey is null) { Out("AUTH:NOKEY"); return; }
            if (DateTime.UtcNow < _lockedUntil) { Out("AUTH:LOCKED"); return; }
            _authNonce = RandomNumberGenerator.GetBytes(16);
            Out("NONCE:" + Convert.ToHexString(_authNonce));
        }
        else if (cmd.StartsWith("AUTH:"))
        {
            if (deviceKey is null || _authNonce is null) { Out("AUTH:FAIL"); return; }
            if (DateTime.UtcNow < _lockedUntil) { Out("AUTH:LOCKED"); return; }
            _authed = Hex(cmd[5..]) is { } mac && HmacSha256.FixedTimeEquals(mac, HmacSha256.Compute(deviceKey, _authNonce));
            _authNonce = null;
            if (_authed) { _authFails = 0; Out("AUTH:OK"); return; }
            if (++_authFails >= 3) { _lockedUntil = DateTime.UtcNow.AddSeconds(10); _authFails = 0; }
            Out("AUTH:FAIL");
        }
        else if (cmd.StartsWith("ERASE:"))
        {
            if (!_authed) { Out("ERR:AUTH"); return; }
            if (Hex(cmd[6..]) is not { Length: 16 } nonce) { Out("ERR:NONCE"); return; }
            _eraseNonce = nonce;
            _pages.Clear();
            _image = null;
            Out("OK");
        }
        else if (cmd.StartsWith("WRITE:"))
        {
            var parts = cmd.Split(':');
            if (!_authed || _eraseNonce is null) { Out("ERR:NOT_ERASED"); return; }
            if (parts.Length != 3 || !int.TryParse(parts[1], NumberStyles.HexNumber, null, out int addr)
                || addr < AppStart || addr > MarkerAddr || (addr - AppStart) % Page != 0) { Out("ERR:ADDR"); return; }
            if (Hex(parts[2]) is not { Length: Page } data) { Out("ERR:LEN"); return; }
            _pages[addr] = data;
            Out("OK");
        }
        else if (cmd == "RUN")
        {
            if (_eraseNonce != null && _image is null) _image = CheckImage();
            if (_image is not { } v) { Out("ERR:NO_VALID_APP"); return; }
            Out("OK");
            if (_eraseNonce != null) _eeprom = Settings.Defaults(v);   // a new image resets the settings
            _eraseNonce = null;
            StartApp(v);
        }
        else Out("ERR:UNKNOWN");
    }

    /// <summary>Decrypts the stored pages and returns the version in a valid marker, else null.</summary>
    FirmwareVersionInfo? CheckImage()
    {
        if (fwKey is null || !_pages.ContainsKey(MarkerAddr)) return null;
        var plain = _pages.Select(p =>
        {
            var b = (byte[])p.Value.Clone();
            FirmwareCrypto.XorPage(fwKey, _eraseNonce, p.Key, b);
            return (Addr: p.Key, Bytes: b);
        }).ToList();
        var marker = plain.Single(p => p.Addr == MarkerAddr).Bytes;
        uint packed = BitConverter.ToUInt32(marker, 16);
        var expected = AppMarker.Build(plain.Where(p => p.Addr < MarkerAddr), AppStart, MarkerAddr, packed);
        if (!marker.AsSpan().SequenceEqual(expected)) return null;
        return new FirmwareVersionInfo((int)(packed >> 16), (int)(packed >> 8) & 0xFF, (int)packed & 0xFF);
    }

    // ---- Application -------------------------------------------------------------------------

    void StartApp(FirmwareVersionInfo v)
    {
        firmware = v;
        _ram = _eeprom.Clone();
        _adapt = new float[_ram.Axis.Length];
        _t = _integral = _lastErr = 0;
        _act = 0;
        _auth2Until = default;
        _inApp = true;
    }

    void App(string cmd)
    {
        bool unlocked = DateTime.UtcNow < _auth2Until;
        if (cmd == "HELLO")
        {
            // A pseudo-terminal carries no reset pulse, so HELLO stands for the reset into the bootloader.
            _inApp = false;
            _authed = false;
            _eraseNonce = null;
            Banner();
            return;
        }
        if (AppWrites.Any(cmd.StartsWith) && !unlocked)
        {
            Out(cmd[0] == 'F' ? "FFERR:NEEDS_AUTH2" : cmd[0] == 'D' ? "DPERR:NEEDS_AUTH2" : "CALERR:NEEDS_AUTH2");
            return;
        }
        if (cmd is "F?" or "D?" or "C?" && !unlocked) { Out("ERR:NEEDS_AUTH2"); return; }
        if (unlocked) _auth2Until = DateTime.UtcNow.AddSeconds(25);

        var cap = FirmwareCapabilities.For(firmware!.Value);
        switch (cmd)
        {
            case "ID?": Out("FPCM:" + firmware); return;
            case "SERIAL?": Out("SERIAL:" + serial); return;
            case "NONCE2?":
                _auth2Nonce = RandomNumberGenerator.GetBytes(8);
                Out("NONCE2:" + Convert.ToHexString(_auth2Nonce));
                return;
            case "F?":
                Out("FFAXES:M," + Join(_ram.Axis));
                Out("FFCURVE," + Join(_ram.Duty));
                Out("FFEND");
                return;
            case "D?": Out("DPROW," + Join(_ram.Des)); Out("DPEND"); return;
            case "C?":
                foreach (var s in cap.Settings) Out($"CAL:{s.Key},{F(_ram.Cal[s.Key])}");
                Out("CALEND");
                return;
            case "FS": _eeprom.Axis = _ram.Axis; _eeprom.Duty = _ram.Duty; Out("FFOK"); return;
            case "FR": var d1 = Settings.Defaults(firmware.Value); _ram.Axis = d1.Axis; _ram.Duty = d1.Duty; ResizeAdapt(); Out("FFOK"); return;
            case "DS": _eeprom.Des = _ram.Des; Out("DPOK"); return;
            case "DR": _ram.Des = Settings.Defaults(firmware.Value).Des; Out("DPOK"); return;
            case "CS": _eeprom.Cal = new(_ram.Cal, StringComparer.OrdinalIgnoreCase); Out("CALOK"); return;
            case "CR": _ram.Cal = Settings.Defaults(firmware.Value).Cal; Out("CALOK"); return;
            case "R": Array.Clear(_adapt); Out("Adapt table reset"); return;
        }

        if (cmd.StartsWith("AUTH2:"))
        {
            var token = HmacSha1.DeriveDeviceToken(MasterDlogKey.Bytes, serial);
            bool ok = _auth2Nonce != null && Hex(cmd[6..]) is { } mac
                      && HmacSha256.FixedTimeEquals(mac, HmacSha1.ComputeTruncated(token, _auth2Nonce, 10));
            _auth2Nonce = null;
            _auth2Until = ok ? DateTime.UtcNow.AddSeconds(25) : default;
            Out(ok ? "AUTH2:OK" : "AUTH2:FAIL");
        }
        else if (cmd.StartsWith("FAM:"))
        {
            var v = Floats(cmd[4..]);
            if (v is null || v.Length != _ram.Axis.Length) { Out("FFERR:COUNT"); return; }
            if (v.Where((a, i) => a < SettingsPreservation.AxisMinPsi || a > SettingsPreservation.AxisMaxPsi || (i > 0 && a < v[i - 1])).Any()) { Out("FFERR:RANGE"); return; }
            _ram.Axis = v;
            Out("FFAXES:M," + Join(v));
        }
        else if (cmd.StartsWith("FW:"))
        {
            var v = Floats(cmd[3..]);
            if (v is null || v.Length != _ram.Duty.Length) { Out("FFERR:COUNT"); return; }
            if (v.Any(x => x < 0 || x > 100)) { Out("FFERR:RANGE"); return; }
            _ram.Duty = v;
            Out("FFCURVE," + Join(v));
        }
        else if (cmd.StartsWith("DW:"))
        {
            var v = Floats(cmd[3..]);
            if (v is null || v.Length != _ram.Des.Length) { Out("DPERR:COUNT"); return; }
            if (v.Any(x => x < SettingsPreservation.DesPressMinPsi || x > SettingsPreservation.DesPressMaxPsi)) { Out("DPERR:RANGE"); return; }
            _ram.Des = v;
            Out("DPROW," + Join(v));
        }
        else if (cmd.StartsWith("CW") && cmd.IndexOf(':') is int colon and > 2)
        {
            var spec = cap.Get(cmd[2..colon]);
            if (spec is null) { Out("CALERR:UNKNOWN_KEY"); return; }
            if (!float.TryParse(cmd[(colon + 1)..], NumberStyles.Float, CultureInfo.InvariantCulture, out float value)
                || value < spec.Min || value > spec.Max) { Out("CALERR:RANGE"); return; }
            _ram.Cal[spec.Key] = value;
            Out("CALOK");
        }
        else Out("ERR:UNKNOWN");
    }

    void ResizeAdapt() => _adapt = new float[_ram.Axis.Length];

    /// <summary>Streams status lines computed from the settings and a simulated engine, five a second.</summary>
    void Telemetry()
    {
        const double dt = 0.2;
        while (true)
        {
            Thread.Sleep(200);
            string line;
            lock (_state)
            {
                if (!_inApp) continue;
                _t += dt;
                var c = _ram.Cal;
                float Cal(string k) => c.GetValueOrDefault(k);
                double map = 8 + 10 * Math.Sin(_t * 0.6);
                _mapHistory.Enqueue(map);
                if (_mapHistory.Count > 3) _mapHistory.Dequeue();
                char mode = _t < 1 ? 'P' : _t < 2 ? 'S' : 'N';

                double des = mode == 'N' ? Interp(_ram.Des, map) : Cal("START");
                double err = des - _act;
                double p = Cal("KP") * err;
                _integral = Math.Clamp(_integral + Cal("KI") * err * dt, -20, 20);
                double d = Cal("KD") * (err - _lastErr) / dt;
                _lastErr = err;
                int near = NearestAxisPoint(map);
                if (mode == 'N' && near >= 0) _adapt[near] = (float)Math.Clamp(_adapt[near] + 0.02 * err, -10, 10);
                double adapt = _adapt.Length == 0 ? 0 : Interp(_adapt, map);
                double ff = Interp(_ram.Duty, map);
                double dc = mode == 'P' ? Cal("PRIME") : Math.Clamp(ff * Cal("FPGAIN") + p + _integral + d + adapt, 0, 100);
                _act += 0.35 * (des - _act);

                int pumps = (int)Math.Round(Cal("NPUMPS"));
                bool staged = ((int)Math.Round(Cal("STAGEEN")) & 1) != 0;
                double p2 = pumps < 2 ? 0 : !staged || dc >= Cal("STAGEON") ? dc : Math.Min(dc, Cal("P2MIN"));
                double p3 = pumps < 3 ? 0 : !staged || dc >= Cal("STAGE3ON") ? dc : 0;
                line = $"M:{mode} MAP:{F(map)} Des:{F(des)} Act:{F(_act)} Err:{F(err)} FF:{F(ff)} P:{F(p)} I:{F(_integral)} D:{F(d)} " +
                       $"DC:{F(dc)} P1:{F(dc)} P2:{F(p2)} P3:{F(p3)} M2:1 M3:1 Adpt:{F(adapt)} AdEn:{(mode == 'N' ? 1 : 0)} Run:{(mode == 'P' ? 0 : 1)} " +
                       $"MapMu:{F(_mapHistory.Average())} MapPP:{F(_mapHistory.Max() - _mapHistory.Min())} " +
                       $"Kp:{F(Cal("KP"))} Ki:{F(Cal("KI"))} Kd:{F(Cal("KD"))} AT:{Join(_adapt)}";
            }
            Out(line);
        }
    }

    int NearestAxisPoint(double map)
    {
        var a = _ram.Axis;
        return a.Length == 0 ? -1 : Enumerable.Range(0, a.Length).MinBy(i => Math.Abs(a[i] - map));
    }

    /// <summary>Linear interpolation of <paramref name="values"/> over the MAP axis, held at the ends.</summary>
    double Interp(float[] values, double map)
    {
        var a = _ram.Axis;
        int n = Math.Min(a.Length, values.Length);
        if (n == 0) return 0;
        if (map <= a[0]) return values[0];
        for (int i = 1; i < n; i++)
            if (map <= a[i])
                return a[i] == a[i - 1] ? values[i] : values[i - 1] + (values[i] - values[i - 1]) * (map - a[i - 1]) / (a[i] - a[i - 1]);
        return values[n - 1];
    }

    static string F(double v) => v.ToString("0.##", CultureInfo.InvariantCulture);
    static string Join(float[] v) => string.Join(",", v.Select(x => F(x)));

    static float[]? Floats(string text)
    {
        var parts = text.Split(',', StringSplitOptions.TrimEntries);
        var v = new float[parts.Length];
        for (int i = 0; i < parts.Length; i++)
            if (!float.TryParse(parts[i], NumberStyles.Float, CultureInfo.InvariantCulture, out v[i])) return null;
        return v;
    }

    static byte[]? Hex(string text)
    {
        try { return Convert.FromHexString(text.Trim()); } catch (FormatException) { return null; }
    }
}

/// <summary>The module's settings: calibration scalars and the three tables on the MAP axis.</summary>
sealed class Settings
{
    public Dictionary<string, float> Cal = new(StringComparer.OrdinalIgnoreCase);
    public float[] Axis = Array.Empty<float>(), Duty = Array.Empty<float>(), Des = Array.Empty<float>();

    /// <summary>The factory settings of a firmware version; unknown defaults take the low end of the range.</summary>
    public static Settings Defaults(FirmwareVersionInfo version)
    {
        var cap = FirmwareCapabilities.For(version);
        int n = cap.FfPoints ?? 10;
        float[] Line(float from, float to) => Enumerable.Range(0, n).Select(i => from + (to - from) * i / (n - 1)).ToArray();
        var axis = cap.FfAxisDefault ?? Line(-14, 32);
        return new Settings
        {
            Cal = cap.Settings.ToDictionary(s => s.Key, s => s.Default ?? s.Min, StringComparer.OrdinalIgnoreCase),
            Axis = (float[])axis.Clone(),
            Duty = (float[])(cap.FfDutyDefault ?? Line(36, 100)).Clone(),
            Des = (float[])(cap.DesPressDefault ?? axis.Select(a => Math.Max(0f, 58f + a)).ToArray()).Clone(),
        };
    }

    public Settings Clone() => new()
    {
        Cal = new(Cal, StringComparer.OrdinalIgnoreCase),
        Axis = (float[])Axis.Clone(), Duty = (float[])Duty.Clone(), Des = (float[])Des.Clone(),
    };
}
