/*
 * The job list page: every job in the shared job status file, polled so the engine's status and
 * last run show, with run, stop, pause/resume and delete, and the dashboard of the selected job.
 * Stop and pause are written to the job's execution-state file, which the running engine reads.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows;
using CommonApi;
using Dashboard;
using Dashboard.Modules;
using Dashboard.Services;
using LocalOprations;
using TeamsBackup.Components.JobLists.Services;
using TeamsBackup.Services;
using TeamsBackup.ViewModels.BaseViewModel;

namespace TeamsBackup.Components.JobLists.ViewModel
{
    public class JobListViewModel : ViewModelBase, IDisposable
    {
        private readonly IJobStatusStore _store = new JobStatusMetaWriterAdapter();
        private readonly TaskSchedulerService _tasks = new TaskSchedulerService();
        private readonly FilePollingService<JobStateStore> _poller;
        private JobListItem _selectedJob;
        /// <summary>
        /// The dashboard runs pollers of its own, so it is only ever replaced through the Dashboard
        /// setter.
        /// </summary>
        private DashboardViewModel<TeamsEntryItem, TeamsEntryItemActive> _dashboard;

        public ObservableCollection<JobListItem> Jobs { get; } = new ObservableCollection<JobListItem>();
        public RelayCommand<JobListItem> RunCommand { get; }
        public RelayCommand<JobListItem> StopCommand { get; }
        public RelayCommand<JobListItem> PauseCommand { get; }
        public RelayCommand<JobListItem> DeleteCommand { get; }
        public RelayCommand<JobListItem> HistoryCommand { get; }
        public RelayCommand NewJobCommand { get; }

        public DashboardViewModel<TeamsEntryItem, TeamsEntryItemActive> Dashboard
        {
            get => _dashboard;
            // The old dashboard is disposed before it is replaced, so its pollers stop. Setting
            // null, as Dispose does, just stops it.
            private set { _dashboard?.Dispose(); _dashboard = value; OnPropertyChanged(); }
        }

        public JobListItem SelectedJob
        {
            get => _selectedJob;
            set
            {
                // The same JobId, including both being null, keeps the current dashboard and only
                // swaps the reference. Load puts new item objects into Jobs on every poll, and
                // without this check each poll would tear down and rebuild the dashboard.
                if (_selectedJob?.JobId == value?.JobId) { _selectedJob = value; return; }
                _selectedJob = value;
                OnPropertyChanged();
                Dashboard = value == null ? null
                    : new DashboardViewModel<TeamsEntryItem, TeamsEntryItemActive>(new TeamsBackupModule(), value.JobId, value.Name);
            }
        }

        public JobListViewModel(IJobNavigationService navigation, string selectJobId = null)
        {
            RunCommand = new RelayCommand<JobListItem>(Run, j => j != null);
            StopCommand = new RelayCommand<JobListItem>(j => SetState(j, JobExecutionStateEnum.Stopped), j => j != null);
            // Pause toggles: a Paused item goes back to Active and any other status goes to
            // Paused. It reads the item's Status, which Load refreshes from the file.
            PauseCommand = new RelayCommand<JobListItem>(j => SetState(j, j.Status == JobExecutionStateEnum.Paused
                ? JobExecutionStateEnum.Active : JobExecutionStateEnum.Paused), j => j != null);
            DeleteCommand = new RelayCommand<JobListItem>(Delete, j => j != null);
            // There is no can-execute check here; a null item opens the history with no job
            // chosen.
            HistoryCommand = new RelayCommand<JobListItem>(j => navigation.NavigateToHistory(j?.JobId));
            NewJobCommand = new RelayCommand(navigation.NavigateToNewProject);

            // The first load is synchronous, before polling starts. An unknown or null selectJobId
            // falls back to the first job, and an empty list leaves no selection and no dashboard.
            Load(_store.Read());
            SelectedJob = Jobs.FirstOrDefault(j => j.JobId == selectJobId) ?? Jobs.FirstOrDefault();
            _poller = new FilePollingService<JobStateStore>(PathHelper.GetJobStatusMetaDataPath());
            _poller.OnUpdate += Load;
            _poller.Start();
        }

        private void Load(JobStateStore state)
        {
            // The selection is remembered by JobId, because Clear drops the old item objects.
            string selected = SelectedJob?.JobId;
            Jobs.Clear();
            foreach (var job in state.ListOfJobs)
            {
                // LastRun is shown in local time as day-month-year with 24-hour time, or "Never"
                // when it is null.
                job.LastRunDisplay = job.LastRun?.ToLocalTime().ToString("dd-MM-yyyy HH:mm") ?? "Never";
                Jobs.Add(job);
            }
            // A job that is no longer in the file, for example one just deleted, moves the
            // selection to the first job or to null.
            SelectedJob = Jobs.FirstOrDefault(j => j.JobId == selected) ?? Jobs.FirstOrDefault();
        }

        private void Run(JobListItem job) => _tasks.RunMigrationTask(job.JobId);

        private void SetState(JobListItem job, JobExecutionStateEnum state)
        {
            // The state goes first to the job's execution-state file, which the engine reads, and
            // then into the shared list so the page shows it on the next poll.
            new TeamsBackupProgressWriter(job.JobId).SetJobStatus(state);
            // Every entry with this JobId gets the new status, not only the first.
            _store.Update(s => s.ListOfJobs.Where(j => j.JobId == job.JobId).ToList().ForEach(j => j.Status = state));
        }

        private void Delete(JobListItem job)
        {
            // Any answer other than Yes leaves the job untouched.
            if (MessageBox.Show($"Delete the job '{job.Name}'?", "Delete Job", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;
            // Removal order: the scheduled task, then the job file, then the list entry.
            // File.Delete does nothing when the file is already gone.
            _tasks.DeleteMigrationTask(job.JobId);
            File.Delete(PathHelper.GetJobFilePath(job.JobId));
            // The poller sees the changed file and calls Load, which drops the row and moves the
            // selection.
            _store.Update(s => s.ListOfJobs.RemoveAll(j => j.JobId == job.JobId));
        }

        public void Dispose()
        {
            // The poller stops first, then clearing Dashboard disposes the dashboard's own
            // pollers.
            _poller.Stop();
            Dashboard = null;
        }
    }
}
