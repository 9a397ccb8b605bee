/*
 * Flashes a local firmware package through an FpcmProgrammer on a worker thread and keeps an
 * in-memory history of attempts, newest first.
 */
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using FPCMConsole.Models;
using FPCMCore;

namespace FPCMConsole.Services;

public sealed class UpdateService : IUpdateService
{
    private readonly IAppLog _log;
    private readonly List<FlashHistoryEntry> _history = new();

    public IReadOnlyList<FlashHistoryEntry> History => _history;

    public UpdateService(IAppLog log)
    {
        _log = log;
    }

    public Task<bool> FlashLocalFpkAsync(FpcmProgrammer programmer, string fpkPath, IProgress<int>? progress)
    {
        return Task.Run(() =>
        {
            // A missing file returns false before flashing and adds no history entry.
            if (!File.Exists(fpkPath))
            {
                _log.Error("Firmware file not found.");
                _log.Detail("Missing package: " + fpkPath);
                return false;
            }

            // The key callback ignores its argument and always supplies BootloaderSeedKey.Bytes.
            var ok = programmer.FlashFirmware(fpkPath, progress,
                _ => BootloaderSeedKey.Bytes);

            var name = Path.GetFileName(fpkPath);
            // Inserted at index 0 so History lists the latest attempt first; it stores local time
            // and only the file name.
            _history.Insert(0, new FlashHistoryEntry(DateTimeOffset.Now, name, ok));

            if (ok)
                _log.Success("Firmware installed");
            else
                _log.Error("Programming didn’t finish. Try again.");
            _log.Detail(ok ? "Flash OK: " + name : "Flash failed: " + name);

            return ok;
        });
    }
}
