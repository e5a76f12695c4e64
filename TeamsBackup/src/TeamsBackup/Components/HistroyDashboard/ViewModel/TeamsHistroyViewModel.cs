/*
 * Drives the Teams history dashboard. For the selected job it loads the sessions from the job's
 * XML session store. For the selected session it fills the team list (DetailItems, also exposed as
 * Teams) and the Users list from ITeamsMigrationDataService. Before showing them, each load asks
 * the task scheduler service for the job's health; when the job was killed or crashed, entries
 * still marked running are ended and written back, so they show as ended. The two commands open a
 * separate report window for one team or one user of the selected session, and both windows get
 * the same data service.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using TeamsBackup.Components.HistroyDashboard.Core;
using TeamsBackup.Components.HistroyDashboard.Models;
using TeamsBackup.Components.HistroyDashboard.Services;
using TeamsBackup.Components.HistroyDashboard.Views;
using TeamsBackup.Services;
using TeamsBackup.ViewModels.BaseViewModel;

namespace TeamsBackup.Components.HistroyDashboard.ViewModel;

public class TeamsHistroyViewModel : BaseHistroyDashboardViewModel<TeamSessionItemViewModel>
{
    /// <summary>
    /// Used both to read the lists and to save crash status; the same instance is handed to every
    /// report window this view model opens.
    /// </summary>
    private readonly ITeamsMigrationDataService _teamsData;

    /// <summary>
    /// Alias for the base class's DetailItems, so team rows can be bound by name; both names refer
    /// to the same collection.
    /// </summary>
    public ObservableCollection<TeamSessionItemViewModel> Teams => DetailItems;

    /// <summary>
    /// Cleared and filled next to the teams for the same session, since the base class only manages
    /// DetailItems.
    /// </summary>
    public ObservableCollection<UserSessionItemViewModel> Users { get; } =
        new ObservableCollection<UserSessionItemViewModel>();

    public ICommand ViewReportCommand { get; }

    public ICommand ViewUserReportCommand { get; }

    /// <summary>
    /// Chains to the main constructor with no job to preselect.
    /// </summary>
    public TeamsHistroyViewModel(ITeamsMigrationDataService teamsData = null)
        : this(initialJobId: null, teamsData)
    {
    }

    public TeamsHistroyViewModel(string initialJobId, ITeamsMigrationDataService teamsData = null)
    {
        // With no service passed in, a TeamsMigrationDataService is created, which reads the
        // mapping files on disk.
        _teamsData = teamsData ?? new TeamsMigrationDataService();
        ViewReportCommand = new RelayCommand<TeamSessionItemViewModel>(ViewReport);
        ViewUserReportCommand = new RelayCommand<UserSessionItemViewModel>(ViewUserReport);

        // Auto-select the specified job if provided
        if (!string.IsNullOrEmpty(initialJobId))
        {
            SelectJobById(initialJobId);
        }
    }

    /// <summary>
    /// Auto-select a job by its ID.
    /// </summary>
    private void SelectJobById(string jobId)
    {
        // Find the job name that corresponds to this job ID
        var jobName = _jobIdByName.FirstOrDefault(kvp =>
            string.Equals(kvp.Value, jobId, StringComparison.OrdinalIgnoreCase)).Key;

        // FirstOrDefault yields a default pair when no ID matches, and that pair's Key is null. So
        // an unknown ID, or a _jobIdByName that is still empty when the constructor runs, leaves
        // the selection unchanged. The ID comparison ignores case.
        if (jobName == null)
        {
            return;
        }

        // Selection is made by job name, the map's key, not by the ID that was passed in.
        SelectedJob = jobName;
    }

    private void ViewReport(TeamSessionItemViewModel team)
    {
        // Both a row and a selected session are needed, because the report is looked up by job,
        // session and team together.
        if (team == null || SelectedSession == null)
        {
            return;
        }

        // The session number comes from the selected session, not from the row; the ! only
        // silences the nullable warning and performs no null check.
        var reportWindow = new TeamsReportWindow(
            team,
            SelectedJobId,
            SelectedSession.SessionNumber!,
            _teamsData);

        // Show is non-modal, so each click opens another window and the dashboard stays usable.
        reportWindow.Show();
    }

    private void ViewUserReport(UserSessionItemViewModel user)
    {
        if (user == null || SelectedSession == null)
        {
            return;
        }

        // Same as ViewReport, but for a user row, opening the chat-partner report.
        var reportWindow = new UserReportWindow(
            user,
            SelectedJobId,
            SelectedSession.SessionNumber!,
            _teamsData);

        reportWindow.Show();
    }

    /// <summary>
    /// Reads the sessions again from the XML store on every call; with no job selected, Sessions
    /// keeps its current contents.
    /// </summary>
    protected override async Task LoadSessionsAsync()
    {
        if (string.IsNullOrEmpty(SelectedJob))
        {
            return;
        }

        // Any exception, including one thrown by EndSession part-way through the loop, empties
        // Sessions, so no other job's sessions stay listed; sessions already ended in the file stay ended.
        try
        {
            // A new XmlSessionService is built for each load, bound to the selected job's ID.
            var sessionService = new LocalOprations.XmlSessionService(SelectedJobId);
            var sessions = sessionService.GetAllSessions();
            
            // Check if the job crashed or was killed and end any running sessions as "Failed" or "Stopped"
            var jobHealth = _taskSchedulerService.CheckJobHealth(SelectedJobId);
            // Only Killed and Crashed trigger the cleanup; any other health leaves the sessions as
            // recorded.
            if (jobHealth == JobHealthStatus.Killed || jobHealth == JobHealthStatus.Crashed)
            {
                // Killed maps to Stopped and Crashed to Failed; the remark text is the same in
                // both cases.
                string newStatus = jobHealth == JobHealthStatus.Killed ? "Stopped" : "Failed";
                string reason = "Job crashed during backup";
                
                // A session counts as unfinished when its status is Running or begins with
                // Migrating, ignoring case, so "MIGRATING users" matches. Null statuses are
                // filtered out first so StartsWith is never called on null.
                foreach (var session in sessions.Where(s => 
                    s.Status != null && 
                    (string.Equals(s.Status, "Running", StringComparison.OrdinalIgnoreCase) ||
                     s.Status.StartsWith("Migrating", StringComparison.OrdinalIgnoreCase))))
                {
                    // End the session in the XML file
                    sessionService.EndSession(session.SessionId, newStatus, reason);
                    
                    // Update local copy for display
                    session.Status = newStatus;
                    // The local copy is changed to match what was written, so this load shows the
                    // new status without reading the file again. EndTime is taken in UTC here and
                    // converted to local time in the projection below.
                    session.EndTime = DateTime.UtcNow;
                    session.Remark = reason;
                }
            }
            
            // Times go through ToLocalTime: a UTC start of 10:00 on a machine at UTC+2 shows as
            // 12:00. Status holds the parsed value, while StatusDisplay keeps the raw text, so a
            // status such as "Migrating users" keeps its wording on screen.
            Sessions = new ObservableCollection<SessionModel>(
                sessions.Select(s => new SessionModel
                {
                    SessionNumber = s.SessionId,
                    StartTime = s.StartTime.ToLocalTime(),
                    EndTime = s.EndTime?.ToLocalTime(),
                    Status = ParseStatus(s.Status),
                    Remark = s.Remark,
                    StatusDisplay = s.Status
                }));
        }
        catch (Exception ex)
        {
            Sessions = new ObservableCollection<SessionModel>();
        }
    }

    protected override async Task LoadDetailItemsAsync(SessionModel session)
    {
        // A null session, for example when the selection is cleared, empties both lists.
        if (session == null)
        {
            DetailItems.Clear();
            Users.Clear();
            return;
        }

        // Teams load before users, and each has its own try, so a failure in one does not stop the
        // other.
        LoadTeams(session);
        LoadUsers(session);
    }

    private void LoadTeams(SessionModel session)
    {
        try
        {
            // Returns an empty list when the mapping file cannot be loaded, so a missing file
            // shows no teams instead of raising an error.
            var teams = _teamsData.GetTeamsForSession(SelectedJobId, session.SessionNumber);

            // Check if job crashed and mark any "Processing" teams as "Failed"
            var jobHealth = _taskSchedulerService.CheckJobHealth(SelectedJobId);
            // Health is asked again here instead of reusing the result from LoadSessionsAsync, so
            // it reflects the job at the moment the session is opened.
            if (jobHealth == JobHealthStatus.Killed || jobHealth == JobHealthStatus.Crashed)
            {
                // Only Processing counts as in progress, and such teams always become Failed,
                // whether the job was killed or crashed. Each one is changed in memory and also
                // saved through MarkTeamAsFailed, which loads and rewrites the whole mapping file
                // once per team.
                foreach (var team in teams.Where(t => IsInProgressStatus(t.Status)))
                {
                    team.Status = "Failed";
                    team.Remark = "Job crashed during backup";
                    _teamsData.MarkTeamAsFailed(SelectedJobId, session.SessionNumber, team.TeamId, "Job crashed during backup");
                }
            }

            // Cleared after the fetch and health check, and also when either throws, so the
            // previous session's teams never stay on screen.
            DetailItems.Clear();
            foreach (var teamSession in teams)
            {
                // StatusDisplay keeps the stored text next to the parsed Status, as for sessions.
                DetailItems.Add(new TeamSessionItemViewModel
                {
                    TeamId = teamSession.TeamId,
                    TeamName = teamSession.TeamName,
                    Members = teamSession.Members,
                    DestinationDomain = teamSession.DestinationTenantDomain,
                    Status = ParseStatus(teamSession.Status),
                    StatusDisplay = teamSession.Status,
                    Remark = teamSession.Remark
                });
            }
        }
        catch (Exception ex)
        {
            DetailItems.Clear();
        }
    }

    private void LoadUsers(SessionModel session)
    {
        try
        {
            // Same empty-list fallback as for teams when the users mapping file cannot be loaded.
            var list = _teamsData.GetUsersForSession(SelectedJobId, session.SessionNumber);

            // Check if job crashed and mark any "Processing" users as "Failed"
            var jobHealth = _taskSchedulerService.CheckJobHealth(SelectedJobId);
            if (jobHealth == JobHealthStatus.Killed || jobHealth == JobHealthStatus.Crashed)
            {
                // Same rule as for teams: Processing users become Failed, both in memory and in
                // the file, one file rewrite per user.
                foreach (var user in list.Where(u => IsInProgressStatus(u.Status)))
                {
                    user.Status = "Failed";
                    user.Remark = "Job crashed during backup";
                    _teamsData.MarkUserAsFailed(SelectedJobId, session.SessionNumber, user.UserId, "Job crashed during backup");
                }
            }

            // As with teams, the old rows are also cleared if anything above throws.
            Users.Clear();
            foreach (var u in list)
            {
                Users.Add(new UserSessionItemViewModel
                {
                    UserId = u.UserId,
                    UserName = u.UserName,
                    Email = u.Email,
                    DestinationDomain = u.DestinationTenantDomain,
                    Status = ParseStatus(u.Status),
                    StatusDisplay = u.Status,
                    Remark = u.Remark
                });
            }
        }
        catch (Exception ex)
        {
            Users.Clear();
        }
    }

    /// <summary>
    /// Exact match on Processing, ignoring case; null or empty is never in progress, and values
    /// such as Running or Migrating do not match here.
    /// </summary>
    private static bool IsInProgressStatus(string status)
    {
        if (string.IsNullOrEmpty(status)) return false;
        return string.Equals(status, "Processing", StringComparison.OrdinalIgnoreCase);
    }
}
