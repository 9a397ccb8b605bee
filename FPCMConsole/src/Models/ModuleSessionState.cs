namespace FPCMConsole.Models;

/// <summary>
/// Application-level module session state.
/// </summary>
public enum ModuleSessionState
{
    /// <summary>
    /// First member, so a default-initialised state reads as Disconnected.
    /// </summary>
    Disconnected,
    Application,
    Bootloader,
    Busy,
}
