using System.Text.Json;
using System.Text.Json.Serialization;

namespace FPCMCore;

/// <summary>
/// The settings set of a module (fuel curve, pressure table, calibration scalars), saved as a
/// <c>.fpt</c> file (JSON). Scalar defaults are those of <see cref="FpcmController.CalParams"/>.
/// </summary>
public sealed class TuningProfile
{
    /// <summary>
    /// Save and Load share these options, so a saved file loads back. Field names are matched in
    /// any case on read.
    /// </summary>
    private static readonly JsonSerializerOptions Opts = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
    };

    /// <summary>
    /// Built with nameof, so renaming a table property keeps this list in step.
    /// </summary>
    private static readonly string[] Tables = { nameof(MapAxisPsi), nameof(FfDutyPct), nameof(DesPressPsi) };

    public string Notes { get; set; } = "";
    public string FirmwareVersion { get; set; } = "";

    public float[] MapAxisPsi { get; set; } = Array.Empty<float>();
    public float[] FfDutyPct { get; set; } = Array.Empty<float>();
    public float[] DesPressPsi { get; set; } = Array.Empty<float>();

    /// <summary>
    /// A scalar missing from the file reads as its initializer, e.g. NumPumps 2 or FpGain 1, or as
    /// 0 where there is none.
    /// </summary>
    public float BasePressPsi { get; set; }
    public float MapPressGain { get; set; }
    public float DesStartPressPsi { get; set; }
    public float PrimeDcPct { get; set; }
    public float PrimeHandoffPsi { get; set; }
    public float FpGain { get; set; } = 1.0f;
    public float Kp { get; set; }
    public float Ki { get; set; }
    public float Kd { get; set; }
    public float StageOnPct { get; set; } = 60.0f;
    public float StageOffPct { get; set; } = 50.0f;
    public float Stage3OnPct { get; set; } = 85.0f;
    public float StageP2MinPct { get; set; } = 30.0f;
    public float NumPumps { get; set; } = 2f;
    public float StageEnable { get; set; } = 3.0f;

    /// <summary>What <see cref="Load"/> had to fill in or drop; empty for a complete file.</summary>
    [JsonIgnore]
    public IReadOnlyList<string> LoadNotes { get; private set; } = Array.Empty<string>();

    /// <summary>
    /// Overwrites any existing file. LoadNotes is not written.
    /// </summary>
    public void Save(string path) => File.WriteAllText(path, JsonSerializer.Serialize(this, Opts));

    /// <summary>Reads a <c>.fpt</c> file; throws <see cref="InvalidDataException"/> when it is not a profile.</summary>
    public static TuningProfile Load(string path)
    {
        JsonElement root;
        TuningProfile? p;
        try
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(path));
            // The clone keeps the root usable after the document is disposed at the end of the try
            // block.
            root = doc.RootElement.Clone();
            // A root that is not an object, such as an array or a number, leaves p null and is
            // rejected below.
            p = root.ValueKind == JsonValueKind.Object ? root.Deserialize<TuningProfile>(Opts) : null;
        }
        catch (JsonException ex)
        {
            throw new InvalidDataException($"Not a tuning profile: {ex.Message}", ex);
        }

        var known = typeof(TuningProfile).GetProperties().Select(x => x.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var names = p == null ? new List<string>() : root.EnumerateObject().Select(x => x.Name).ToList();
        // At least one known field is required, so {"foo":1} is rejected while {"Kp":0.5} loads
        // with everything else at its default.
        if (p == null || !names.Any(known.Contains))
            throw new InvalidDataException("Not a tuning profile.");

        var notes = names.Where(n => !known.Contains(n)).Select(n => $"Unknown field '{n}' ignored.").ToList();
        foreach (var t in Tables)
        {
            var prop = typeof(TuningProfile).GetProperty(t)!;
            // A table that is absent or given as JSON null becomes an empty array and adds a note.
            if (prop.GetValue(p) != null && names.Contains(t, StringComparer.OrdinalIgnoreCase)) continue;
            prop.SetValue(p, Array.Empty<float>());
            notes.Add($"{t} missing; read as empty.");
        }
        p.LoadNotes = notes;
        return p;
    }
}
