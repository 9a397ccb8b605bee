using System.Collections.ObjectModel;

namespace FPCMConsole.Services;

/// <summary>
/// Activity log for user messages plus technical detail output.
/// Does not depend on WPF bindings.
/// </summary>
public interface IAppLog
{
    ObservableCollection<string> Lines { get; }

    /// <summary>
    /// These four differ only by severity; technical text goes to Detail instead.
    /// </summary>
    void Info(string userMessage);

    void Success(string userMessage);

    void Warn(string userMessage);

    void Error(string userMessage);

    /// <summary>
    /// Technical-only detail, kept apart from the user messages. Written only while
    /// ShowDetailedLog is true.
    /// </summary>
    void Detail(string technicalMessage);

    /// <summary>The "detailed log" setting: whether Detail writes anything.</summary>
    bool ShowDetailedLog { get; set; }

    string LogDirectory { get; }

    string SupportLogPath { get; }
}
