/*
 * The shell window; its header, side bar and page area bind to MainViewModel.
 */
using System.Windows;

namespace TeamsBackup.Views
{
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
        }
    }
}
