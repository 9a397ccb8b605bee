/*
 * Describes each plottable log column: its key, label, unit, group, colour, starting visibility,
 * and a selector that reads its value from a LogSample. All is built once by the static
 * initializer from a fixed list of 22 entries, and every read returns that same list.
 * ChannelViewModel takes one definition, copies DefaultVisible into its own visibility, and runs
 * the selector over samples to compute statistics. The keys match the header names that
 * CsvLogLoader reads for the same LogSample fields.
 */
using System;
using System.Collections.Generic;
using System.Windows.Media;

namespace FPCMConsole.Logging.Models;

/// <summary>
/// One logged channel (column). Describes display name, colour, unit, and how to extract
/// the value from a <see cref="LogSample"/>.
/// </summary>
public sealed class ChannelDefinition
{
    /// <summary>
    /// This is the same text as the CSV column name the loader uses for this field; for example,
    /// "AdEn" feeds AdaptEnabled.
    /// </summary>
    public required string Key          { get; init; }
    public required string DisplayName  { get; init; }
    public required string Unit         { get; init; }
    public required string Group        { get; init; }
    public required Color  Color        { get; init; }
    /// <summary>
    /// The selector must turn any sample into a double. Boolean fields are mapped to 1 or 0, so
    /// status flags plot on the same numeric axis and give averages that read as the fraction of
    /// samples where the flag was set.
    /// </summary>
    public required Func<LogSample, double> Selector { get; init; }

    /// <summary>
    /// Formats only R, G and B as two uppercase hex digits each and drops alpha. For example, R=56,
    /// G=189 and B=248 give #38BDF8. The presets are all six-digit strings that parse with full
    /// alpha, so nothing is lost for them.
    /// </summary>
    public string ColorHex => $"#{Color.R:X2}{Color.G:X2}{Color.B:X2}";

    /// <summary>Preset channel list.</summary>
    public static IReadOnlyList<ChannelDefinition> All { get; } = Build();

    /// <summary>
    /// The property is not required, so an entry that leaves it out starts hidden. Four presets set
    /// it true: MAP, desired rail, actual rail and pump DC.
    /// </summary>
    public bool DefaultVisible { get; init; }

    /// <summary>
    /// All exposes the entries in this order. Grouping comes only from each Group string and not
    /// from the section comments; for example, Adapt sits with the PID terms but is grouped under
    /// Control.
    /// </summary>
    private static IReadOnlyList<ChannelDefinition> Build() =>
    [
        // ── Pressure ─────────────────────────────────────────────────
        new() { Key = "MAP_psi",      DisplayName = "MAP",          Unit = "psi", Group = "Pressure",   Color = ParseColor("#38BDF8"), DefaultVisible = true,  Selector = s => s.MapPsi  },
        new() { Key = "Des_psi",      DisplayName = "Desired rail", Unit = "psi", Group = "Pressure",   Color = ParseColor("#A78BFA"), DefaultVisible = true,  Selector = s => s.DesPsi  },
        new() { Key = "Act_psi",      DisplayName = "Actual rail",  Unit = "psi", Group = "Pressure",   Color = ParseColor("#34D399"), DefaultVisible = true,  Selector = s => s.ActPsi  },
        new() { Key = "Err_psi",      DisplayName = "Error",        Unit = "psi", Group = "Pressure",   Color = ParseColor("#F472B6"), DefaultVisible = false, Selector = s => s.ErrPsi  },

        // ── Duty ─────────────────────────────────────────────────────
        new() { Key = "DC_pct",       DisplayName = "Pump DC",      Unit = "%",   Group = "Duty",       Color = ParseColor("#FBBF24"), DefaultVisible = true,  Selector = s => s.DcPct   },
        new() { Key = "FF_dc",        DisplayName = "Feed-forward", Unit = "%",   Group = "Duty",       Color = ParseColor("#FB923C"), DefaultVisible = false, Selector = s => s.FfDc    },
        new() { Key = "P1_pct",       DisplayName = "Pump 1",       Unit = "%",   Group = "Duty",       Color = ParseColor("#FDE68A"), DefaultVisible = false, Selector = s => s.P1Pct   },
        new() { Key = "P2_pct",       DisplayName = "Pump 2",       Unit = "%",   Group = "Duty",       Color = ParseColor("#FCD34D"), DefaultVisible = false, Selector = s => s.P2Pct   },
        new() { Key = "P3_pct",       DisplayName = "Pump 3",       Unit = "%",   Group = "Duty",       Color = ParseColor("#F59E0B"), DefaultVisible = false, Selector = s => s.P3Pct   },

        // ── PID terms ────────────────────────────────────────────────
        new() { Key = "P",            DisplayName = "P term",       Unit = "",    Group = "PID",        Color = ParseColor("#67E8F9"), DefaultVisible = false, Selector = s => s.P     },
        new() { Key = "I",            DisplayName = "I term",       Unit = "",    Group = "PID",        Color = ParseColor("#22D3EE"), DefaultVisible = false, Selector = s => s.I     },
        new() { Key = "D",            DisplayName = "D term",       Unit = "",    Group = "PID",        Color = ParseColor("#06B6D4"), DefaultVisible = false, Selector = s => s.D     },
        new() { Key = "Adapt",        DisplayName = "Adapt offset", Unit = "%",   Group = "Control",    Color = ParseColor("#C084FC"), DefaultVisible = false, Selector = s => s.Adapt },

        // ── MAP activity ──────────────────────────────────────────────
        new() { Key = "MapMu_psi",    DisplayName = "MAP mean",     Unit = "psi", Group = "MAP activity", Color = ParseColor("#7DD3FC"), DefaultVisible = false, Selector = s => s.MapMuPsi },
        new() { Key = "MapPP_psi",    DisplayName = "MAP pk-pk",    Unit = "psi", Group = "MAP activity", Color = ParseColor("#BAE6FD"), DefaultVisible = false, Selector = s => s.MapPpPsi },

        // ── Gains ─────────────────────────────────────────────────────
        new() { Key = "Kp",           DisplayName = "Kp live",      Unit = "",    Group = "Gains",      Color = ParseColor("#86EFAC"), DefaultVisible = false, Selector = s => s.Kp },
        new() { Key = "Ki",           DisplayName = "Ki live",      Unit = "",    Group = "Gains",      Color = ParseColor("#4ADE80"), DefaultVisible = false, Selector = s => s.Ki },
        new() { Key = "Kd",           DisplayName = "Kd live",      Unit = "",    Group = "Gains",      Color = ParseColor("#22C55E"), DefaultVisible = false, Selector = s => s.Kd },

        // ── Multipliers & status ──────────────────────────────────────
        new() { Key = "M2",           DisplayName = "Pump 2 mult",  Unit = "×",   Group = "Multipliers",Color = ParseColor("#E879F9"), DefaultVisible = false, Selector = s => s.M2   },
        new() { Key = "M3",           DisplayName = "Pump 3 mult",  Unit = "×",   Group = "Multipliers",Color = ParseColor("#D946EF"), DefaultVisible = false, Selector = s => s.M3   },
        new() { Key = "EngineRunning",DisplayName = "Engine run",   Unit = "0/1", Group = "Status",     Color = ParseColor("#4ADE80"), DefaultVisible = false, Selector = s => s.EngineRunning ? 1 : 0 },
        new() { Key = "AdEn",         DisplayName = "Adapt en",     Unit = "0/1", Group = "Status",     Color = ParseColor("#A3E635"), DefaultVisible = false, Selector = s => s.AdaptEnabled ? 1 : 0 },
    ];

    /// <summary>
    /// Uses the WPF ColorConverter, which accepts named colours and hex forms. Text it cannot parse
    /// makes the conversion throw, which would fail type initialisation of All.
    /// </summary>
    internal static Color ParseColor(string h)
        => (Color)ColorConverter.ConvertFromString(h);
}
