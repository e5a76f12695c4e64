/*
 * Shared part of the history pages: the jobs by name from the job status file, the selected job's
 * sessions and the detail rows of the selected session. Choosing a job loads its sessions, choosing
 * a session loads its rows; the derived page says how.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using TeamsBackup.Components.HistroyDashboard.Models;
using TeamsBackup.Components.JobLists.Services;
using TeamsBackup.Models;
using TeamsBackup.Services;
using TeamsBackup.ViewModels.BaseViewModel;

namespace TeamsBackup.Components.HistroyDashboard.Core;

public abstract class BaseHistroyDashboardViewModel<TDetail> : ViewModelBase
{
    protected readonly Dictionary<string, string> _jobIdByName = new Dictionary<string, string>();
    protected readonly TaskSchedulerService _taskSchedulerService = new TaskSchedulerService();
    private string _selectedJob;
    private SessionModel _selectedSession;
    private ObservableCollection<SessionModel> _sessions = new ObservableCollection<SessionModel>();

    public ObservableCollection<string> JobNames { get; } = new ObservableCollection<string>();
    public ObservableCollection<TDetail> DetailItems { get; } = new ObservableCollection<TDetail>();
    public string SelectedJobId { get; private set; }
    public ICommand RefreshCommand { get; }

    public ObservableCollection<SessionModel> Sessions
    {
        get => _sessions;
        protected set => SetProperty(ref _sessions, value);
    }

    public string SelectedJob
    {
        get => _selectedJob;
        set
        {
            if (!SetProperty(ref _selectedJob, value)) return;
            SelectedJobId = value != null && _jobIdByName.TryGetValue(value, out var id) ? id : null;
            SelectedSession = null;
            _ = LoadSessionsAsync();
        }
    }

    public SessionModel SelectedSession
    {
        get => _selectedSession;
        set
        {
            SetProperty(ref _selectedSession, value);
            _ = LoadDetailItemsAsync(value);
        }
    }

    protected BaseHistroyDashboardViewModel()
    {
        foreach (var job in new JobStatusMetaWriterAdapter().Read().ListOfJobs)
        {
            if (job.Name == null || _jobIdByName.ContainsKey(job.Name)) continue;
            _jobIdByName[job.Name] = job.JobId;
            JobNames.Add(job.Name);
        }
        RefreshCommand = new RelayCommand(async () => { await LoadSessionsAsync(); await LoadDetailItemsAsync(SelectedSession); });
    }

    protected abstract Task LoadSessionsAsync();

    protected abstract Task LoadDetailItemsAsync(SessionModel session);

    /// <summary>
    /// Reads the engine's status text: "Running" and "Processing" are running, "Completed" and
    /// "Success" completed, "Failed" and "Stopped" as they say, anything else pending.
    /// </summary>
    protected static JobStatus ParseStatus(string status) => status?.Trim().ToLowerInvariant() switch
    {
        "running" or "processing" => JobStatus.Running,
        "completed" or "success" => JobStatus.Completed,
        "failed" => JobStatus.Failed,
        "stopped" => JobStatus.Stopped,
        _ => JobStatus.Pending
    };
}
