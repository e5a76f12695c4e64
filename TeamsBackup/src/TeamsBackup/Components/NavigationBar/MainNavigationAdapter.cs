/*
 * Moves the main window between its pages by setting MainViewModel.CurrentView: the home page,
 * the new-job wizard, the job list with its dashboard, and the history.
 */
using TeamsBackup.Components.HistroyDashboard.ViewModel;
using TeamsBackup.Components.JobLists.Services;
using TeamsBackup.Components.JobLists.ViewModel;
using TeamsBackup.ViewModels;

namespace TeamsBackup.Components.NavigationBar
{
    public class MainNavigationAdapter : IJobNavigationService
    {
        private readonly MainViewModel _main;

        public MainNavigationAdapter(MainViewModel main) => _main = main;

        public void NavigateToHome() => _main.CurrentView = new TeamsBackupHomeViewModel(this);

        public void NavigateToNewProject()
        {
            var wizard = new JobViewModel();
            wizard.JobCreated += (jobId, _) => NavigateToJobs(jobId);
            wizard.Cancelled += NavigateToHome;
            _main.CurrentView = wizard;
        }

        public void NavigateToJobs(string jobId = null) => _main.CurrentView = new JobListViewModel(this, jobId);

        public void NavigateToHistory(string jobId = null) => _main.CurrentView = new TeamsHistroyViewModel(jobId);
    }
}
