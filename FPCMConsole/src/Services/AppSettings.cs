/*
 * Keeps the last used port and the detailed-log switch in a JSON file under the local application
 * data folder; Load and Save swallow every error.
 */
using System.IO;
using System.Text.Json;

namespace FPCMConsole.Services;

public sealed class AppSettings
{
    public string? LastPort { get; set; }
    public bool ShowDetailedLog { get; set; } = true;

    private static string FilePath =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "WELRETEC",
            "FPCMConsole",
            "settings.json");

    public static AppSettings Load()
    {
        try
        {
            if (File.Exists(FilePath))
            {
                var json = File.ReadAllText(FilePath);
                // A JSON null gives defaults, and a read or parse failure also ends in defaults
                // through the catch.
                return JsonSerializer.Deserialize<AppSettings>(json) ?? new AppSettings();
            }
        }
        catch
        {
            // ignore
        }

        return new AppSettings();
    }

    public void Save()
    {
        try
        {
            // The folder is created first because WriteAllText needs it to exist.
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.WriteAllText(FilePath,
                JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch
        {
            // ignore
        }
    }
}
