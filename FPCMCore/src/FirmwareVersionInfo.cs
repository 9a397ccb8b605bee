using System.Globalization;
using System.Text.RegularExpressions;

namespace FPCMCore;

/// <summary>
/// Ordering is Major, then Minor, then Patch. Record equality compares the same three fields, so
/// CompareTo returning 0 agrees with Equals.
/// </summary>
public readonly record struct FirmwareVersionInfo(int Major, int Minor, int Patch) : IComparable<FirmwareVersionInfo>
{
    /// <summary>
    /// The digit lookarounds stop a match starting or ending inside a longer digit run, so
    /// "12345.1" gives no match at that spot. Each part is 1 to 4 digits. The leading "v" is
    /// optional and matched case-insensitively.
    /// </summary>
    private static readonly Regex Dotted = new(@"(?<!\d)v?(\d{1,4})\.(\d{1,4})(?:\.(\d{1,4}))?(?!\d)",
        RegexOptions.IgnoreCase);

    /// <summary>
    /// All three parts are required, so "1_2" never matches here and falls through to the dotted
    /// form.
    /// </summary>
    private static readonly Regex Underscored = new(@"(?<!\d)(\d{1,4})_(\d{1,4})_(\d{1,4})(?!\d)");

    public int CompareTo(FirmwareVersionInfo other)
    {
        int c = Major.CompareTo(other.Major);
        if (c != 0)
            return c;
        c = Minor.CompareTo(other.Minor);
        return c != 0 ? c : Patch.CompareTo(other.Patch);
    }

    public static bool operator <(FirmwareVersionInfo a, FirmwareVersionInfo b) => a.CompareTo(b) < 0;
    public static bool operator >(FirmwareVersionInfo a, FirmwareVersionInfo b) => a.CompareTo(b) > 0;

    public static bool operator <=(FirmwareVersionInfo a, FirmwareVersionInfo b) => a.CompareTo(b) <= 0;
    public static bool operator >=(FirmwareVersionInfo a, FirmwareVersionInfo b) => a.CompareTo(b) >= 0;

    public override string ToString() => $"{Major}.{Minor}.{Patch}";

    /// <summary>
    /// Packed uint32 form: (Major &lt;&lt; 16) | (Minor &lt;&lt; 8) | Patch. Major is clamped to
    /// 16 bits, Minor and Patch to 8 bits each.
    /// </summary>
    public uint Packed
    {
        get
        {
            // Out-of-range parts are clamped, not wrapped. For example, 1.300.2 packs as
            // 0x0001FF02 because Minor becomes 255, and negative parts become 0.
            int major = Math.Clamp(Major, 0, 0xFFFF);
            int minor = Math.Clamp(Minor, 0, 0xFF);
            int patch = Math.Clamp(Patch, 0, 0xFF);
            return (uint)((major << 16) | (minor << 8) | patch);
        }
    }

    public static bool TryParse(string? text, out FirmwareVersionInfo v)
    {
        v = default;
        if (string.IsNullOrWhiteSpace(text))
            return false;
        // The match can sit anywhere in the trimmed text, so "fw v2.10 build" parses as 2.10.0.
        Match m = Dotted.Match(text.Trim());
        if (!m.Success)
            return false;
        // Each group holds at most 4 digits, so int.Parse cannot overflow here.
        int major = int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
        int minor = int.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture);
        // A missing third part defaults Patch to 0, so "1.2" equals "1.2.0".
        int patch = m.Groups[3].Success ? int.Parse(m.Groups[3].Value, CultureInfo.InvariantCulture) : 0;
        v = new FirmwareVersionInfo(major, minor, patch);
        return true;
    }

    public static FirmwareVersionInfo? ParseOrNull(string? text) =>
        TryParse(text, out FirmwareVersionInfo v) ? v : null;

    /// <summary>
    /// Parses a firmware file path or filename. An underscored version
    /// (<c>{major}_{minor}_{patch}</c>) anywhere in the name is tried first. Otherwise a
    /// trailing <c>.hex</c> / <c>.fpk</c> extension (optionally preceded by <c>.ino</c>) is
    /// stripped, because <c>1.0.3.hex</c> would otherwise look like a 4-part dotted version,
    /// and the remaining name is parsed as a dotted version.
    /// </summary>
    public static FirmwareVersionInfo? FromFileName(string? path)
    {
        if (string.IsNullOrEmpty(path))
            return null;
        string name = Path.GetFileName(path);

        // Underscored major/minor/patch.
        Match m1 = Underscored.Match(name);
        // The underscored form wins even when the name also holds a dotted version. For example,
        // "fw_1_2_3_v4.5.hex" gives 1.2.3.
        if (m1.Success)
            return new FirmwareVersionInfo(
                int.Parse(m1.Groups[1].Value),
                int.Parse(m1.Groups[2].Value),
                int.Parse(m1.Groups[3].Value));

        // Dotted semver: strip the trailing extension (`.hex` etc.) so it doesn't bleed into
        // the dotted match, then try Dotted.
        string bareName = Regex.Replace(name, @"(\.ino)?\.(hex|fpk)$", "", RegexOptions.IgnoreCase);
        // Only an extension at the very end is removed, and anything earlier in the name is left
        // for the dotted match.
        return ParseOrNull(bareName);
    }

    /// <summary>Convenience: -1/0/1 comparison between two version strings, or null if either
    /// fails to parse.</summary>
    public static int? Compare(string? a, string? b)
    {
        // Returns null if either side fails to parse; otherwise it returns the sign result of
        // CompareTo.
        if (!TryParse(a, out FirmwareVersionInfo va) || !TryParse(b, out FirmwareVersionInfo vb))
            return null;
        return va.CompareTo(vb);
    }
}
