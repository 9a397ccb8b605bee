/*
 * Code-behind for the tuning view, which only loads its XAML-defined content.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace FPCMConsole.Views;

public partial class TuningView : UserControl
{
    public TuningView()
    {
        InitializeComponent();
    }
}
