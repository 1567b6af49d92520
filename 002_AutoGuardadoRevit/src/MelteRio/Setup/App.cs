/*
 * Starts the setup window, in uninstall mode when any startup argument is exactly `--uninstall`.
 */
using System;
using System.Windows;

namespace MelteRio.Setup
{
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            MainWindow = new InstallerWindow(Array.IndexOf(e.Args, "--uninstall") >= 0);
            MainWindow.Show();
        }
    }
}
