using System.Windows;

namespace FPCMConsole;

public partial class App : Application
{
}
