/*
 * Code-behind for the updates view, which only loads its XAML content.
 */
using System.Windows.Controls;

namespace FPCMConsole.Views;

public partial class UpdatesView : UserControl
{
    public UpdatesView()
    {
        InitializeComponent();
    }
}
