using FPCMCore;

namespace FPCMConsole.Services;

/// <summary>Controller auth for tuning writes (EnsureAuthAsync).</summary>
public interface ITuningService
{
    /// <summary>
    /// Await this before tuning writes; a false result means auth was not obtained.
    /// </summary>
    Task<bool> EnsureAuthAsync(FpcmController controller);
}
