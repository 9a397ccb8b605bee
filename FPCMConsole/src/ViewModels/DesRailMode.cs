namespace FPCMConsole.ViewModels;

/// <summary>
/// DES commanded rail target mapping:
/// 1:1 boost, 1.25×, 1.5×, 2×, static, or custom multiplier.
/// </summary>
public enum DesRailMode
{
    OneToOne,      // 1.0×
    Ratio1p25,     // 1.25×
    Ratio1p5,      // 1.5×
    Ratio2,        // 2.0×
    /// <summary>
    /// Static and Custom carry no multiplier in the enum itself.
    /// </summary>
    Static,
    Custom,
}
