using System.Windows;

namespace Konigsturm.Launcher;

public partial class App : Application
{
}
