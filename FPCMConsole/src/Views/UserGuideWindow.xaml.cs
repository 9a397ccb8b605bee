/*
 * Shows the user guide in a window with a dark title bar and a Close button. MainWindow keeps one
 * instance and clears it when the window closes.
 */
using System.Windows;
using FPCMConsole.Services;

namespace FPCMConsole.Views;

public partial class UserGuideWindow : Window
{
    public UserGuideWindow()
    {
        InitializeComponent();
        WindowChromeHelper.ApplyDarkTitleBar(this);
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
