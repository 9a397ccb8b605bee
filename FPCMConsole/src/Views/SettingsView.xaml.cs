/*
 * Code-behind for the settings view, which only loads its XAML content.
 */
using System.Windows.Controls;

namespace FPCMConsole.Views;

public partial class SettingsView : UserControl
{
    public SettingsView()
    {
        InitializeComponent();
    }
}
