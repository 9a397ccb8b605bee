/*
 * Backs a settings page that shares the main view model's settings store and log. The constructor
 * takes a one-time snapshot of the version, last port, log options and paths. Toggling the
 * detailed-log flag pushes it to both settings and logger and persists it. The commands open the
 * log folder, copy the support log to a user-chosen file, and re-read the last port, reporting
 * failures through the shared log.
 */
using System.Diagnostics;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using FPCMConsole.Services;

namespace FPCMConsole.ViewModels
{
    public partial class SettingsViewModel : ObservableObject
    {
        private readonly MainViewModel _main;

        [ObservableProperty] private string _appVersion = "";
        [ObservableProperty] private string _lastPort = "—";
        [ObservableProperty] private bool _showDetailedLog = true;
        [ObservableProperty] private string _logFolder = "";
        [ObservableProperty] private string _supportLogName = "";

        public SettingsViewModel(MainViewModel main)
        {
            _main = main;
            var v = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
            AppVersion = v == null ? "1.0.0" : $"{v.Major}.{v.Minor}.{v.Build}";
            LastPort = string.IsNullOrEmpty(main.Settings.LastPort) ? "—" : main.Settings.LastPort;
            ShowDetailedLog = main.Settings.ShowDetailedLog;
            LogFolder = main.Log.LogDirectory;
            SupportLogName = Path.GetFileName(main.Log.SupportLogPath);
        }

        /// <summary>
        /// The field starts as true, so when the stored setting is false the constructor's
        /// assignment triggers this hook. That means opening the page can save settings once.
        /// </summary>
        partial void OnShowDetailedLogChanged(bool value)
        {
            _main.Settings.ShowDetailedLog = value;
            _main.Log.ShowDetailedLog = value;
            _main.Settings.Save();
        }

        [RelayCommand]
        private void OpenLogFolder()
        {
            // Shell execution lets the folder path open in the system file browser instead of
            // being launched as an executable.
            try { Process.Start(new ProcessStartInfo { FileName = LogFolder, UseShellExecute = true }); }
            catch (System.Exception ex)
            {
                _main.Log.Error("Couldn’t open the log folder.");
                _main.Log.Detail(ex.ToString());
            }
        }

        [RelayCommand]
        private void ExportSupportLog()
        {
            string src = _main.Log.SupportLogPath;
            if (!File.Exists(src))
            {
                _main.Log.Warn("No support log yet.");
                return;
            }
            var dlg = new SaveFileDialog
            {
                Filter = "Support log (*.mmxlog)|*.mmxlog",
                FileName = Path.GetFileName(src),
                Title = "Save support log to send to WELRETEC",
            };
            // ShowDialog returns a nullable bool, so both cancel and close give a non-true result
            // and nothing is copied.
            if (dlg.ShowDialog() != true) return;
            try
            {
                // The log writer keeps the file open for writing, so it is read with ReadWrite
                // sharing; an existing file at the chosen path is replaced.
                using (var from = new FileStream(src, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (var to = new FileStream(dlg.FileName, FileMode.Create, FileAccess.Write))
                    from.CopyTo(to);
                _main.Log.Success("Support log saved — send that file to WELRETEC");
                _main.Log.Detail("Exported support log → " + dlg.FileName);
            }
            catch (System.Exception ex)
            {
                _main.Log.Error("Couldn’t save the support log.");
                _main.Log.Detail(ex.ToString());
            }
        }

        [RelayCommand]
        private void RefreshLastPort()
        {
            // Re-reads the stored port, because the constructor value is only a snapshot and does
            // not follow later changes to settings.
            LastPort = string.IsNullOrEmpty(_main.Settings.LastPort) ? "—" : _main.Settings.LastPort;
        }
    }
}
