/*
 * Plain string checks on module replies: marker tests for a bootloader banner and an application
 * identity, plus extraction of the firmware version.
 */
using System;

namespace FPCMConsole.Services;

/// <summary>
/// Identity interpretation only — no transport or protocol logic (stays in FPCMCore).
/// </summary>
public static class ModuleProbe
{
    public static bool LooksLikeBootloaderBanner(string? s) =>
        !string.IsNullOrEmpty(s) && s.Contains("BL:3208", StringComparison.OrdinalIgnoreCase);

    public static bool LooksLikeAppIdentity(string? s) =>
        !string.IsNullOrEmpty(s) && s.Contains("FPCM:", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Returns the second colon field of the first line starting with FPCM: where that field is not
    /// blank; a line FPCM:1.4:X gives 1.4. Returns null when no line qualifies.
    /// </summary>
    public static string? ParseFirmwareVersion(string text)
    {
        foreach (var line in text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
        {
            var t = line.Trim();
            if (t.StartsWith("FPCM:", StringComparison.OrdinalIgnoreCase))
            {
                var parts = t.Split(':');
                if (parts.Length >= 2 && !string.IsNullOrWhiteSpace(parts[1]))
                    return parts[1].Trim();
            }
        }
        return null;
    }
}
