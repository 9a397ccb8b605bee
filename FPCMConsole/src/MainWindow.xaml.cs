/*
 * Hosts the main window, giving it a dark title bar, and opens the user guide as one owned,
 * modeless window that is reused while it stays open.
 */
using System.Windows;
using FPCMConsole.Services;
using FPCMConsole.Views;

namespace FPCMConsole;

public partial class MainWindow : Window
{
    // Single shared guide instance – revisiting just brings it back on top.
    private UserGuideWindow? _guideWindow;

    public MainWindow()
    {
        InitializeComponent();
        WindowChromeHelper.ApplyDarkTitleBar(this);
    }

    private void Help_Click(object sender, RoutedEventArgs e)
    {
        if (_guideWindow is { IsLoaded: true })
        {
            _guideWindow.Activate();
            return;
        }
        _guideWindow = new UserGuideWindow { Owner = this };
        // A closed WPF window cannot be shown again, so clearing the field makes the next Help
        // click build a fresh guide.
        _guideWindow.Closed += (_, _) => _guideWindow = null;
        _guideWindow.Show();
    }
}
