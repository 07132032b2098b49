using System.Windows;

namespace GarlaTec.Launcher.Desktop;

public partial class App : Application
{
}
