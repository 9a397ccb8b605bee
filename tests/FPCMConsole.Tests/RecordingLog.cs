/*
 * Implements IAppLog in memory. Each call stores "LEVEL message" in Entries while holding a lock
 * on that list, and Has searches the list the same way, so entries written from other threads can
 * be checked afterwards. Lines stays empty and both paths are empty strings.
 */
using System.Collections.ObjectModel;
using FPCMConsole.Services;

namespace FPCMConsole.Tests;

/// <summary>Stands in for the WPF activity log: keeps every entry with its level.</summary>
public sealed class RecordingLog : IAppLog
{
    public List<string> Entries { get; } = new();
    public ObservableCollection<string> Lines { get; } = new();
    public string LogDirectory => "";
    public string SupportLogPath => "";

    public void Info(string userMessage) => Add("INFO", userMessage);
    public void Success(string userMessage) => Add("OK", userMessage);
    public void Warn(string userMessage) => Add("WARN", userMessage);
    public void Error(string userMessage) => Add("ERR", userMessage);
    public bool ShowDetailedLog { get; set; } = true;
    public void Detail(string technicalMessage) => Add("DETAIL", technicalMessage);

    private void Add(string level, string message)
    {
        // Locking on Entries itself lets tests that read the list directly, such as the update
        // test, take the same lock.
        lock (Entries) Entries.Add($"{level} {message}");
    }

    public bool Has(string level, string text)
    {
        // The level must be followed by a space, so a search for "OK" matches only entries logged
        // at that level.
        lock (Entries) return Entries.Any(e => e.StartsWith(level + " ") && e.Contains(text));
    }
}
