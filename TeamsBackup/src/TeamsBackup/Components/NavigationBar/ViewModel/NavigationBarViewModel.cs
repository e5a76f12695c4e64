/*
 * The main window's side bar: one command per page, and the about window. It opens the home page
 * when the shell is built.
 */
using System.Windows;
using System.Windows.Input;
using TeamsBackup.Components.JobLists.Services;
using TeamsBackup.ViewModels;
using TeamsBackup.ViewModels.BaseViewModel;
using TeamsBackup.Views;

namespace TeamsBackup.Components.NavigationBar.ViewModel
{
    /// <summary>
    /// Each command only forwards to the navigation service, except About, which opens a window
    /// itself.
    /// </summary>
    public class NavigationBarViewModel : ViewModelBase
    {
        public MainViewModel Main { get; }
        public ICommand HomeCommand { get; }
        public ICommand NewJobCommand { get; }
        public ICommand JobsCommand { get; }
        public ICommand HistoryCommand { get; }
        public ICommand AboutCommand { get; }

        public NavigationBarViewModel(MainViewModel main, IJobNavigationService navigation)
        {
            Main = main;
            HomeCommand = new RelayCommand(navigation.NavigateToHome);
            NewJobCommand = new RelayCommand(navigation.NavigateToNewProject);
            // A lambda is needed here because a method with an optional parameter cannot be
            // converted to a parameterless action.
            JobsCommand = new RelayCommand(() => navigation.NavigateToJobs());
            HistoryCommand = new RelayCommand(() => navigation.NavigateToHistory());
            // The about window is modal and owned by the main window, so the call blocks until it
            // closes.
            AboutCommand = new RelayCommand(() => new AboutUsWindow { Owner = Application.Current.MainWindow }.ShowDialog());
            // Building this view model switches the page to home as a side effect, so the start
            // page depends on the navigation passed in.
            navigation.NavigateToHome();
        }
    }
}
