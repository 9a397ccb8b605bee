/*
 * Lets the operator pick a local .fpk firmware package, shows its version summary, and programs it
 * into the connected module through the MainViewModel's connection, telemetry, update service and
 * log. BrowsePackage fills _packageInfo through LoadPackageInfo, and both the version gate and the
 * post-flash restore later read it. ProgramAsync runs a fixed order: input checks, a best-effort
 * settings backup, ConfirmVersionGate, stopping telemetry, flashing with progress, a reconnect,
 * recording the installed package, and finally RestoreSettingsAfterFlashAsync. CanProgram is
 * derived from HasPackage, IsConnected and IsBusy, and several paths raise its change notification
 * by hand.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using FPCMConsole.Models;
using FPCMCore;
using Microsoft.Win32;
using System.Windows;

namespace FPCMConsole.ViewModels;

public partial class UpdatesViewModel : ObservableObject
{
/// <summary>
/// Every connection, telemetry, update and logging call goes through this object; the view model
/// holds no connection of its own.
/// </summary>
private readonly MainViewModel _main;
[ObservableProperty] private double _progress;
[ObservableProperty] private bool _isBusy;
[ObservableProperty] private bool _isConnected;
[ObservableProperty] private string _selectedPackagePath;
/// <summary>
/// Only HasPackage gets a generated CanProgram notification; IsBusy and IsConnected raise it in
/// OnIsBusyChanged and OnSessionChanged.
/// </summary>
[ObservableProperty, NotifyPropertyChangedFor(nameof(CanProgram))] private bool _hasPackage;

// Version info of the selected package (null when none is selected).
private PackageVersionInfo _packageInfo;

/// <summary>
/// Example: with a package selected and the module in Application state, this is true until IsBusy
/// is set at the start of ProgramAsync.
/// </summary>
public bool CanProgram => HasPackage && IsConnected && !IsBusy;

partial void OnIsBusyChanged(bool value) => OnPropertyChanged(nameof(CanProgram));

/// <summary>Updates IsConnected from the MainViewModel connection state.</summary>
public void OnSessionChanged()
{
// Only the Connection's session state is read here.
var s = _main.Connection.State;
// Programming is possible only in the Application or Bootloader session states. Any
// other state clears IsConnected.
IsConnected = s == ModuleSessionState.Application || s == ModuleSessionState.Bootloader;
OnPropertyChanged(nameof(CanProgram));
}

public ObservableCollection<FlashHistoryEntry> History { get; } = new();
[ObservableProperty] private string _statusTitle = "Firmware";
[ObservableProperty] private string _statusDetail = "Select a local .fpk package, then press Program to install.";
[ObservableProperty] private string _progressText = "";
[ObservableProperty] private string _selectedPackageLabel = "No file selected";
[ObservableProperty] private string _packageInfoText = "";

public UpdatesViewModel(MainViewModel main)
{
_main = main;
}

[RelayCommand]
private void BrowsePackage()
{
var dlg = new OpenFileDialog
{
Filter = "FPCM firmware (*.fpk)|*.fpk|All files (*.*)|*.*",
Title = "Select firmware package",
};
// Cancelling the dialog leaves the current selection and status untouched.
if (dlg.ShowDialog() != true) return;
SelectedPackagePath = dlg.FileName;
SelectedPackageLabel = Path.GetFileName(dlg.FileName);
HasPackage = true;
// Runs before StatusDetail is built, because that text appends the PackageInfoText this call sets.
LoadPackageInfo(dlg.FileName);
StatusTitle = "Firmware";
StatusDetail = "Package selected. Connect the module and press Program when ready."
+ (string.IsNullOrEmpty(PackageInfoText) ? "" : " " + PackageInfoText);
Progress = 0;
ProgressText = "";
_main.Log.Info("Package selected");
_main.Log.Detail("Selected package: " + dlg.FileName);
OnPropertyChanged(nameof(CanProgram));
}

/// <summary>
/// Reads the package version info (metadata, or legacy file-name
/// parsing) and builds the human-readable summary line.
/// </summary>
private void LoadPackageInfo(string path)
{
    // md stays null when TryRead throws or returns null, and Resolve is then given only the path.
    FpkMetadata md = null;
    try { md = FpkMetadata.TryRead(path); }
    catch (System.Exception ex)
    {
        _main.Log.Warn("The package's version information is damaged.");
        _main.Log.Detail("Metadata: " + ex.Message);
    }

    _packageInfo = PackageVersionInfo.Resolve(path, md);
    string ver = _packageInfo.Version?.ToString() ?? "unknown";

    // Only the first line of the release notes is shown, e.g. notes "Faster start\nMinor fixes"
    // with version 1.2.3 give "Firmware 1.2.3 – Faster start".
    PackageInfoText = md == null
        ? $"Firmware {ver} (from file name; older package without version info)."
        : $"Firmware {ver}" + (string.IsNullOrEmpty(md.ReleaseNotes) ? "." : " – " + md.ReleaseNotes.Split('\n')[0].Trim());

    _main.Log.Detail($"Package version {ver} via {_packageInfo.Source}" +
        (md?.MinFlashBackVersion != null ? $", min flash-back {md.MinFlashBackVersion}" : "") +
        (md?.MinConsoleVersion != null ? $", min console {md.MinConsoleVersion}" : "") +
        (md?.TargetBoard != null ? $", board {md.TargetBoard}" : ""));
}

/// <summary>
/// Version of the console assembly, passed to DowngradePolicy. Build is clamped to 0 because
/// System.Version reports -1 for an unset build, so 2.1 becomes 2.1.0.
/// </summary>
private static FirmwareVersionInfo? ConsoleVersion
{
get
{
var v = typeof(UpdatesViewModel).Assembly.GetName().Version;
return v == null ? null : new FirmwareVersionInfo(v.Major, v.Minor, System.Math.Max(0, v.Build));
}
}

/// <summary>
/// Installed-firmware gate: evaluates the downgrade policy, confirms
/// unusual jumps and downgrades, and blocks impossible installs. Returns
/// false if the user cancels (or the install is blocked).
/// </summary>
private bool ConfirmVersionGate(string moduleVersion, TuningProfile tune)
{
    // If no info was loaded for the current path, it is resolved from the path with no metadata.
    if (_packageInfo == null)
        _packageInfo = PackageVersionInfo.Resolve(SelectedPackagePath, null);

    // The decision takes the module's reported version, the package info, the console version, the
    // pre-update settings backup (which may be null) and the stored record for the installed
    // version.
    var decision = DowngradePolicy.Evaluate(
        moduleVersion, _packageInfo, ConsoleVersion, tune,
        InstalledPackageStore.Find(moduleVersion), null);

    foreach (var reason in decision.Reasons)
        _main.Log.Detail("Version check: " + reason);

    switch (decision.Gate)
    {
        case FlashGate.Block:
            _main.Log.Error("This firmware can’t be installed on this module.");
            StatusTitle = "Update blocked";
            // The status line shows the first reason, while the dialog shows the full decision
            // message.
            StatusDetail = decision.Reasons[0];
            System.Windows.MessageBox.Show(decision.Message, "Firmware update blocked",
                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            return false;

        case FlashGate.Confirm:
            string title = decision.IsDowngrade ? "Install OLDER firmware?" : "Confirm firmware update";
            // The dialog's default button is No, so the flash goes ahead only on an explicit Yes.
            if (System.Windows.MessageBox.Show(decision.Message +
                "\n\nA backup of your settings is saved first.\n\nContinue anyway?",
                title, System.Windows.MessageBoxButton.YesNo,
                System.Windows.MessageBoxImage.Warning, System.Windows.MessageBoxResult.No)
                != System.Windows.MessageBoxResult.Yes)
            {
                _main.Log.Info("Update cancelled");
                StatusTitle = "Firmware";
                StatusDetail = "Update cancelled. Nothing was changed.";
                return false;
            }
            _main.Log.Warn(decision.IsDowngrade ? "Downgrade confirmed by user" : "Update confirmed by user");
            return true;
    }
    // Any gate other than Block or Confirm proceeds with no prompt.
    return true; // Allow
}

[RelayCommand]
private void ClearPackage()
{
_packageInfo = null;
PackageInfoText = "";
SelectedPackagePath = null;
SelectedPackageLabel = "No file selected";
HasPackage = false;
Progress = 0;
ProgressText = "";
StatusTitle = "Firmware";
StatusDetail = "Select a local .fpk package, then press Program to install.";
OnPropertyChanged(nameof(CanProgram));
}

[RelayCommand]
private async Task ProgramAsync()
{
// The file is checked again here because it may have been moved or deleted since it was selected.
if (string.IsNullOrEmpty(SelectedPackagePath) || !File.Exists(SelectedPackagePath))
{
_main.Log.Warn("Choose a package first.");
StatusDetail = "Select a local firmware package before programming.";
return;
}

var programmer = _main.Connection.Programmer;
if (programmer == null || !_main.Connection.IsOpen)
{
_main.Log.Warn("Connect the module first.");
StatusDetail = "Connect the module before programming.";
return;
}

// Set before the first await, so CanProgram turns false while the backup and gate are still
// running.
IsBusy = true;
OnPropertyChanged(nameof(CanProgram));
Progress = 0;
ProgressText = "Preparing…";
StatusTitle = "Programming…";
StatusDetail = "Do not unplug the module until this finishes.";

// Capture settings to re-apply after the update. Never blocks the update.
TuningProfile settingsBackup = null;
// The backup is taken only when a live controller exists; any failure leaves it null and
// programming still goes ahead.
try
{
    var live = _main.Telemetry.Controller;
    if (live != null)
    {
        var fwNow = _main.Connection.FirmwareVersion ?? "";
        settingsBackup = await Task.Run(() => SettingsPreservation.Capture(live, fwNow, "Pre-update backup"));
        if (settingsBackup != null)
        {
            var saved = SettingsPreservation.SaveBackup(settingsBackup);
            _main.Log.Detail("Settings backup → " + saved);
        }
        else _main.Log.Warn("Couldn’t back up your settings before the update.");
    }
}
catch (System.Exception bex)
{
    settingsBackup = null;
    _main.Log.Detail("Settings backup failed: " + bex.Message);
}

// Installed-firmware gate
if (!ConfirmVersionGate(_main.Connection.FirmwareVersion ?? "", settingsBackup))
{
    // Telemetry has not been stopped yet at this point, so undoing the busy state is all that is
    // needed.
    IsBusy = false;
    Progress = 0;
    ProgressText = "";
    OnPropertyChanged(nameof(CanProgram));
    return;
}

// Stop telemetry for the duration of the flash.
_main.StopTelemetryForFlash();

try
{
// Progress<int> raises its callback on the context it was created on, so these property sets
// happen there; 42 shows "Programming… 42%" and 100 shows "Finishing…".
var progress = new Progress<int>(p =>
{
Progress = p;
ProgressText = p >= 100 ? "Finishing…" : $"Programming… {p}%";
});

var ok = await _main.Updates.FlashLocalFpkAsync(_main.Connection.Programmer, SelectedPackagePath, progress);
// Refresh the visible history list
History.Clear();
// The history list is refreshed whether or not the flash succeeded.
foreach (var e in _main.Updates.History) History.Add(e);

if (ok)
{
Progress = 100;
ProgressText = "Complete";
StatusTitle = "Programming complete";
StatusDetail = "Reconnecting to refresh firmware version…";
// The port is captured before Disconnect, falling back to the preferred port when no port name is
// set.
var port = _main.Connection.PortName ?? _main.Connection.PreferredPort;

try
{
    _main.Telemetry.Stop();
    _main.Connection.UpdateInProgress = false; // allow normal close after success
    _main.Connection.Disconnect();           // leave program mode; close COM cleanly
    await Task.Delay(600);
    if (!string.IsNullOrEmpty(port))
    {
        // Full reconnect so we read the new build's version
        await _main.Connection.ConnectAsync(port);
        // Telemetry resumes only if the module came back in Application state; after a Bootloader
        // reconnect it stays stopped.
        if (_main.Connection.State == ModuleSessionState.Application)
        {
            _main.ResumeTelemetryAfterFlash();
        }
    }
    // Shows "—" when the reconnect did not yield a version.
    var newVer = _main.Connection.FirmwareVersion ?? "—";
    StatusDetail = $"Running FPCM {newVer}.";
    _main.Log.Success("Firmware now v" + newVer);

    // Record what was installed
    var installedMetadata = _packageInfo?.Metadata;
    // Packages resolved without metadata are not recorded.
    if (installedMetadata != null)
    {
        try { InstalledPackageStore.Record(installedMetadata); }
        catch (System.Exception pex) { _main.Log.Detail("Couldn’t record package info: " + pex.Message); }
    }

    // Re-apply saved settings
    if (settingsBackup != null)
        await RestoreSettingsAfterFlashAsync(settingsBackup, newVer);
}
catch (Exception rex)
{
    // A failure after a successful flash is still reported as complete, only with a reconnect
    // hint.
    StatusDetail = "Programming complete. Disconnect and reconnect once to refresh the version.";
    _main.Log.Detail("Post-flash reconnect: " + rex.Message);
    try { _main.ResumeTelemetryAfterFlash(); } catch { /* best-effort */ }
}
}
else
{
// A false result from the flash is reported as failed, and telemetry is restarted.
ProgressText = "Failed";
StatusTitle = "Programming failed";
StatusDetail = "Programming didn’t finish. Check the cable and try again.";
_main.ResumeTelemetryAfterFlash();
}
}
catch (Exception ex)
{
ProgressText = "Failed";
StatusTitle = "Programming failed";
StatusDetail = "Programming didn’t finish. Check the cable and try again.";
_main.Log.Error("Programming failed.");
_main.Log.Detail(ex.ToString());
_main.ResumeTelemetryAfterFlash();
}
finally
{
// Runs on every path out of the try, including the early returns after it, so the view never stays
// busy.
IsBusy = false;
OnPropertyChanged(nameof(CanProgram));
}
}

/// <summary>
/// Re-applies operator settings after firmware programming, one-shot.
/// Waits for the fresh firmware's telemetry controller, then restores
/// the backup if the update reset the settings.
/// </summary>
private async Task RestoreSettingsAfterFlashAsync(TuningProfile backup, string newVersion)
{
try
{
FpcmController c = null;

// Polls for the new firmware's controller up to 20 times at 250 ms, about 5 seconds in total.
for (int i = 0; i < 20 && c == null; i++)
{
c = _main.Telemetry.Controller;
if (c == null) await Task.Delay(250);
}

if (c == null)
{
_main.Log.Warn("Couldn’t check your settings after the update. A backup was saved.");
return;
}

// Prefer the version the module reports over the package metadata.
FirmwareVersionInfo? target = FirmwareVersionInfo.ParseOrNull(newVersion) ?? _packageInfo?.Version;
// With a known version, the restore uses the capabilities of that version and package; without one
// it uses the overload with no capabilities, wrapped into the same report shape.
var restore = await Task.Run(() => target is { } installed
? SettingsPreservation.RestoreIfReset(c, backup, FirmwareCapabilities.For(installed, _packageInfo?.Metadata), msg => _main.Log.Detail(msg))
: SettingsPreservation.RestoreReport.Of(SettingsPreservation.RestoreIfReset(c, backup, msg => _main.Log.Detail(msg))));
var result = restore.Result;
var summary = restore.Summary;
// A non-null summary is both logged and appended to the status line.
if (summary != null)
{
    _main.Log.Warn(summary);
    StatusDetail = StatusDetail + " " + summary;
}

switch (result)
{
    case SettingsPreservation.RestoreResult.NothingToDo:
        _main.Log.Detail("Settings unchanged by the update.");
        break;

    case SettingsPreservation.RestoreResult.Restored:
        _main.Log.Success("Your settings were kept through the update");
        StatusDetail += " Your saved settings were restored.";
        break;

    // Any result other than NothingToDo or Restored lands here.
    default:
        _main.Log.Warn("Couldn’t restore your settings. Load the backup from the Tuning tab.");
        break;
}
}
catch (Exception ex)
{
// Restore errors are only written to the detailed log, so a successful flash is not reported as
// failed.
_main.Log.Detail("Settings restore failed: " + ex.Message);
}
}
}
