using FPCMConsole.Models;
using FPCMCore;

namespace FPCMConsole.Services;

/// <summary>
/// Firmware update history + local .fpk flash.
/// </summary>
public interface IUpdateService
{
    IReadOnlyList<FlashHistoryEntry> History { get; }

    /// <summary>
    /// Flash a local .fpk to the module in bootloader mode.
    /// Caller must stop telemetry first (sharing the port during
    /// flash corrupts the wire).
    /// </summary>
    Task<bool> FlashLocalFpkAsync(FpcmProgrammer programmer, string fpkPath,
        IProgress<int> progress);
}
