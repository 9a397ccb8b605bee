using System;

namespace FPCMCore;

/// <summary>
/// One TLM frame: what the FPCM is doing right now, in engineering units. The
/// Fuel Tuning tab charts these against time so you can see how hard the controller is
/// working to hold manifold minus setpoint, and how close it's running to saturation.
/// </summary>
public readonly record struct TelemetrySnapshot(
    DateTimeOffset Timestamp,
    FpcmMode Mode,
    float ManifoldPsi,
    float DesiredFuelPsi,
    float ActualFuelPsi,
    float PressureErrorPsi,
    float FeedForwardDc,
    float ProportionalTerm,
    float IntegralTerm,
    float DerivativeTerm,
    float PumpDcPct,
    float Pump1DcPct,
    float Pump2DcPct,
    float Pump3DcPct,
    float Pump2Multiplier,
    float Pump3Multiplier,
    float AdaptOffset,
    bool AdaptEnabled,
    bool EngineRunning,
    float MapMean500ms,
    float MapPeakToPeak500ms,

    // --- Live PID gains --------------------------------------------------
    // The gains the firmware is currently running with. The P and D
    // contributions themselves are ProportionalTerm and DerivativeTerm above.
    float KpLive,
    float KiLive,
    float KdLive,

    // The live 4x4 (map x rpm) adaptive-delta surface, row-major, in DC%.
    float[] AdaptTableRowMajor
)
{
    /// <summary>The FPCM mode on the TLM wire: one letter, either case.</summary>
    public static FpcmMode ParseMode(string s) => string.IsNullOrEmpty(s) ? FpcmMode.Unknown : s[0] switch
    {
        'P' or 'p' => FpcmMode.Prime,
        'S' or 's' => FpcmMode.Start,
        'N' or 'n' => FpcmMode.Normal,
        'T' or 't' => FpcmMode.Transition,
        'O' or 'o' => FpcmMode.Off,
        _ => FpcmMode.Unknown,
    };

    /// <summary>One mode's strip text. "—" for Unknown, so the strip never shows a bare code and is never empty.</summary>
    public static string ModeDisplayName(FpcmMode m) => m switch
    {
        FpcmMode.Prime => "Prime",
        FpcmMode.Start => "Start",
        FpcmMode.Normal => "Normal",
        FpcmMode.Transition => "Transition",
        FpcmMode.Off => "Off",
        _ => "—",
    };
}
