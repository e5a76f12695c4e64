/*
 * The desktop program's start: the main window, driven by MainViewModel.
 */
using System.Windows;
using TeamsBackup.ViewModels;
using TeamsBackup.Views;

namespace TeamsBackup
{
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            MainWindow = new MainWindow { DataContext = new MainViewModel() };
            MainWindow.Show();
        }
    }
}
