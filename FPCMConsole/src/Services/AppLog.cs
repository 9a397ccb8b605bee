using System;
using System.Collections.ObjectModel;
using System.IO;
using FPCMCore;

namespace FPCMConsole.Services;

/// <summary>
/// Shows user-facing messages in the console's activity list and appends all entries,
/// including technical details, to an encrypted daily file with SupportLogWriter.
/// </summary>
public sealed class AppLog : IAppLog, IDisposable
{
private readonly SupportLogWriter _writer;
/// <summary>
/// Serialises appends from UI and background threads onto the one writer.
/// </summary>
private readonly object _gate = new();

public ObservableCollection<string> Lines { get; } = new();

/// <summary>Per-user log folder. Files in it are written encrypted by SupportLogWriter.</summary>
public string LogDirectory { get; }
public string SupportLogPath { get; }

public AppLog()
{
LogDirectory = Path.Combine(
Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
"WELRETEC", "FPCMConsole", "logs");
Directory.CreateDirectory(LogDirectory);
// no key passed: the writer uses its default
SupportLogPath = Path.Combine(LogDirectory, $"support-{DateTime.Now:yyyyMMdd}{SupportLogFormat.FileExtension}");
_writer = new SupportLogWriter(SupportLogPath);
WriteEncrypted("INFO", $"FPCM Console session start {DateTime.Now:O}  machine={Environment.MachineName}  user={Environment.UserName}");
}

public void Info(string userMessage) => WriteUiAndFile("INFO", userMessage);
public void Success(string userMessage) => WriteUiAndFile("OK", userMessage);
public void Warn(string userMessage) => WriteUiAndFile("WARN", userMessage);
public void Error(string userMessage) => WriteUiAndFile("ERR", userMessage);
public bool ShowDetailedLog { get; set; } = true;
public void Detail(string technicalMessage)
{
// Blank details are dropped, and all details while the detailed log is off.
if (!ShowDetailedLog || string.IsNullOrWhiteSpace(technicalMessage)) return;
WriteEncrypted("DETAIL", technicalMessage);
}

private void WriteUiAndFile(string level, string userMessage)
{
if (string.IsNullOrWhiteSpace(userMessage)) return;
var uiLine = $"{DateTime.Now:HH:mm}  {userMessage.Trim()}";
var app = System.Windows.Application.Current;
var dispatcher = app?.Dispatcher;
// The UI collection is only touched on the dispatcher thread. Invoke blocks the caller until the
// line is added. With no application, the line is added on the current thread.
if (dispatcher != null && !dispatcher.CheckAccess())
{
dispatcher.Invoke(() => AppendUi(uiLine));
}
else
{
AppendUi(uiLine);
}

// The file gets the untrimmed message, while the UI shows the trimmed one.
WriteEncrypted(level, userMessage);
}

private void WriteEncrypted(string level, string message)
{
try
{
var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {message}";
lock (_gate) _writer.AppendLine(line);
}
catch
{
// never let logging faults take the app down
}
}

private void AppendUi(string line)
{
// Newest first, capped at 12 lines. The file keeps every entry.
Lines.Insert(0, line);
while (Lines.Count > 12) Lines.RemoveAt(Lines.Count - 1);
}

public void Dispose()
{
try
{
WriteEncrypted("INFO", "FPCM Console session end");
_writer.Dispose();
}
catch { /* best-effort */ }
}
}
