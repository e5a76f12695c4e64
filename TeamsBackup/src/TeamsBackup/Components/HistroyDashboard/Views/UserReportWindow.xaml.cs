/*
 * One user's chat-partner report for a session, opened from the history page.
 */
using System.Windows;
using TeamsBackup.Components.HistroyDashboard.Models;
using TeamsBackup.Components.HistroyDashboard.Services;
using TeamsBackup.Components.HistroyDashboard.ViewModel;

namespace TeamsBackup.Components.HistroyDashboard.Views;

public partial class UserReportWindow : Window
{
    public UserReportWindow(UserSessionItemViewModel user, string jobId, string sessionId, ITeamsMigrationDataService data)
    {
        InitializeComponent();
        DataContext = new UserReportViewModel(user, jobId, sessionId, data);
    }
}
