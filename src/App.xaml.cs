/*
 * Creates and shows the main window once the WPF application starts.
 */
using System.Windows;

namespace MBMPlayer;

public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        var main = new MainWindow();
        main.Show();
    }
}
