namespace FPCMCore;

/// <summary>The module's operating mode, one letter on the status line (P S N T O).</summary>
public enum FpcmMode
{
    Unknown,
    Prime,
    Start,
    Normal,
    Transition,
    Off,
}
