using System.Windows.Controls;

namespace FPCMConsole.Views;

public partial class OverviewView : UserControl
{
    /// <summary>
    /// Only loads the XAML; this constructor adds no behaviour.
    /// </summary>
    public OverviewView()
    {
        InitializeComponent();
    }
}
