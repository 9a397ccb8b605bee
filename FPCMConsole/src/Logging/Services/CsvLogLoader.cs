/*
 * Reads a whole CSV log into memory and turns each data row into a LogSample, then wraps the rows
 * in a LogSession with the file's full path and name. The header row is mapped to column indexes
 * by trimmed, case-insensitive name. Each row's fields are then fetched through local helpers that
 * fall back to defaults when a column is absent, empty or unparseable. Only Elapsed_s must appear
 * in the header. A file with fewer than two lines, or with no usable rows, throws
 * InvalidDataException.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using FPCMConsole.Logging.Models;

namespace FPCMConsole.Logging.Services;

/// <summary>
/// Parses live-data log CSV files into a <see cref="LogSession"/>.
/// The <c>Elapsed_s</c> column is required.
/// </summary>
public static class CsvLogLoader
{
    public static LogSession Load(string path)
    {
        string[] lines = File.ReadAllLines(path);
        // This checks the raw line count, so a header followed only by blank lines passes here and
        // fails at the final check instead.
        if (lines.Length < 2)
            throw new InvalidDataException("File has no data rows.");

        string[] headerCells = SplitCsvLine(lines[0]);
        var col = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        for (int i = 0; i < headerCells.Length; i++)
            col[headerCells[i].Trim()] = i;

        Require(col, "Elapsed_s");

        var samples = new List<LogSample>(Math.Max(0, lines.Length - 1));
        CultureInfo inv = CultureInfo.InvariantCulture;

        for (int li = 1; li < lines.Length; li++)
        {
            string line = lines[li].Trim();
            if (line.Length == 0) continue;

            string[] cells = SplitCsvLine(line);
            // A row with fewer than two cells, such as a line with no comma, is skipped as not
            // data.
            if (cells.Length < 2) continue;

            // If there is no Timestamp column or the cell is empty, the row gets the load-time
            // clock value.
            DateTimeOffset ts = DateTimeOffset.Now;
            string? tsCell = Cell("Timestamp", "");
            // Parsing first tries invariant culture with round-trip handling, then the current
            // culture assuming local time. If both fail, TryParse leaves ts at DateTimeOffset's
            // default value, not at the load time.
            if (!string.IsNullOrEmpty(tsCell) &&
                !DateTimeOffset.TryParse(tsCell, inv, DateTimeStyles.RoundtripKind, out ts))
            {
                DateTimeOffset.TryParse(tsCell, CultureInfo.CurrentCulture,
                    DateTimeStyles.AssumeLocal, out ts);
            }

            // The column is required by the header check, but an empty or non-numeric cell still
            // yields 0 rather than an error.
            double elapsed = CellF("Elapsed_s");

            string mode         = Cell("Mode", "");
            bool   engineRunning = CellBool("EngineRunning");
            double mapPsi       = CellF("MAP_psi");
            double desPsi       = CellF("Des_psi");
            double actPsi       = CellF("Act_psi");
            double errPsi       = CellF("Err_psi");
            double ffDc         = CellF("FF_dc");
            double pVal         = CellF("P");
            double iVal         = CellF("I");
            double dVal         = CellF("D");
            double dcPct        = CellF("DC_pct");
            double p1Pct        = CellF("P1_pct");
            double p2Pct        = CellF("P2_pct");
            double p3Pct        = CellF("P3_pct");
            // The multipliers default to 1 rather than 0, so a log without these columns reports a
            // factor of 1.
            double m2           = CellF("M2", 1);
            double m3           = CellF("M3", 1);
            double adapt        = CellF("Adapt");
            bool   adaptEn      = CellBool("AdEn");
            double mapMu        = CellF("MapMu_psi");
            double mapPp        = CellF("MapPP_psi");
            double kp           = CellF("Kp");
            double ki           = CellF("Ki");
            double kd           = CellF("Kd");

            samples.Add(new LogSample
            {
                Timestamp       = ts,
                ElapsedS        = elapsed,
                Mode            = string.IsNullOrEmpty(mode) ? "—" : mode,
                EngineRunning   = engineRunning,
                MapPsi          = mapPsi,
                DesPsi          = desPsi,
                ActPsi          = actPsi,
                ErrPsi          = errPsi,
                FfDc            = ffDc,
                P               = pVal,
                I               = iVal,
                D               = dVal,
                DcPct           = dcPct,
                P1Pct           = p1Pct,
                P2Pct           = p2Pct,
                P3Pct           = p3Pct,
                M2              = m2,
                M3              = m3,
                Adapt           = adapt,
                AdaptEnabled    = adaptEn,
                MapMuPsi        = mapMu,
                MapPpPsi        = mapPp,
                Kp              = kp,
                Ki              = ki,
                Kd              = kd,
            });

            // These local functions capture the current row's cells. A column index past the end
            // of a short row returns the default value, and cell text is trimmed and stripped of
            // any leftover surrounding quotes.
            string? Cell(string name, string? def = "")
            {
                if (!col.TryGetValue(name, out int ix) || ix >= cells.Length) return def;
                return cells[ix].Trim().Trim('"');
            }

            double CellF(string name, double def = 0)
            {
                string? t = Cell(name, "");
                if (string.IsNullOrEmpty(t)) return def;
                // Parsing uses invariant culture with NumberStyles.Float, which needs a dot as the
                // decimal mark and rejects grouping. For example, a quoted "1,5" fails and the
                // default is returned.
                return double.TryParse(t, NumberStyles.Float, inv, out double v) ? v : def;
            }

            bool CellBool(string name)
            {
                string? t = Cell(name, "");
                // Only these exact spellings count as true. "TRUE", "yes", "2" or a missing column
                // all read as false.
                return t == "1" || t == "true" || t == "True" || t == "T" || t == "t";
            }
        }

        // This check is reached when every row was blank or had fewer than two cells.
        if (samples.Count == 0)
            throw new InvalidDataException("No valid samples found in CSV.");

        return new LogSession
        {
            FilePath = Path.GetFullPath(path),
            FileName = Path.GetFileName(path),
            Samples  = samples,
        };
    }

    private static void Require(Dictionary<string, int> col, string name)
    {
        if (!col.ContainsKey(name))
            throw new InvalidDataException($"Missing required column '{name}'. Not an FPCM live-data log?");
    }

    /// <summary>
    /// Split a single CSV line, honouring RFC-4180 quoting.
    /// Handles embedded commas / doubled quotes inside quoted cells; unquoted cells are returned as-is.
    /// </summary>
    private static string[] SplitCsvLine(string line)
    {
        // A quote switches to quoted mode wherever it appears, and the quote characters are not
        // kept. For example, a,"b,c",d gives a | b,c | d, and "x""y" gives x"y. An unclosed quote
        // keeps every later comma inside the last cell.
        var cells = new List<string>();
        var sb    = new StringBuilder();
        bool inQuotes = false;

        for (int i = 0; i < line.Length; i++)
        {
            char c = line[i];
            if (inQuotes)
            {
                if (c == '"')
                {
                    if (i + 1 < line.Length && line[i + 1] == '"') { sb.Append('"'); i++; }
                    else inQuotes = false;
                }
                else sb.Append(c);
                continue;
            }

            if (c == '"') { inQuotes = true; continue; }
            if (c == ',') { cells.Add(sb.ToString()); sb.Clear(); continue; }
            sb.Append(c);
        }

        // The final cell is added after the loop, so a trailing comma produces an empty last cell.
        cells.Add(sb.ToString());
        return cells.ToArray();
    }
}
