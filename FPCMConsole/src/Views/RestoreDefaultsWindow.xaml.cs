/*
 * Lists the given presets and selects the first one. Apply is enabled only while a TuningPreset is
 * selected. Apply then asks for a second OK/Cancel confirmation that defaults to Cancel, and only
 * after OK does it set Selected and close with DialogResult true.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using FPCMCore;
using FPCMConsole.Services;

namespace FPCMConsole.Views;

/// <summary>
/// Asks the user which preset to overwrite the current settings with. The
/// destructive part (the actual write) is done by the caller afterwards; this
/// window only selects and confirms.
/// </summary>
public partial class RestoreDefaultsWindow : Window
{
    /// <summary>
    /// Stays null unless the user confirms, so callers should read it only after a true dialog
    /// result.
    /// </summary>
    public TuningPreset? Selected { get; private set; }

    public RestoreDefaultsWindow(IReadOnlyList<TuningPreset> presets)
    {
        InitializeComponent();
        WindowChromeHelper.ApplyDarkTitleBar(this);

        PresetList.ItemsSource = presets;
        // An empty list leaves nothing selected, which keeps Apply disabled.
        if (presets.Count > 0) PresetList.SelectedIndex = 0;
        ApplyButton.IsEnabled = PresetList.SelectedItem is TuningPreset;
    }

    private void PresetList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        => ApplyButton.IsEnabled = PresetList.SelectedItem is TuningPreset;

    private void Apply_Click(object sender, RoutedEventArgs e)
    {
        if (PresetList.SelectedItem is not TuningPreset p) return;
        var confirm = MessageBox.Show(this,
            $"Apply \"{p.Name}\"?\n\nThis will OVERWRITE all current settings on the module " +
            "(calibration, feed-forward curve and pressure table) and burn them to EEPROM.\n\n" +
            "A backup of your current settings is saved first.",
            "Overwrite current settings?",
            MessageBoxButton.OKCancel, MessageBoxImage.Warning, MessageBoxResult.Cancel);
        // Cancel or dismissing the message box leaves this dialog open and Selected unchanged.
        if (confirm != MessageBoxResult.OK) return;
        Selected = p;
        // Setting DialogResult closes a window opened with ShowDialog; a window shown modelessly
        // would throw instead.
        DialogResult = true;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}
