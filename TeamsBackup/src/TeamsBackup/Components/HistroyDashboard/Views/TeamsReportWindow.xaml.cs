/*
 * One team's channel report for a session, opened from the history page.
 */
using System.Windows;
using TeamsBackup.Components.HistroyDashboard.Models;
using TeamsBackup.Components.HistroyDashboard.Services;
using TeamsBackup.Components.HistroyDashboard.ViewModel;

namespace TeamsBackup.Components.HistroyDashboard.Views;

public partial class TeamsReportWindow : Window
{
    public TeamsReportWindow(TeamSessionItemViewModel team, string jobId, string sessionId, ITeamsMigrationDataService data)
    {
        InitializeComponent();
        DataContext = new TeamsReportViewModel(team, jobId, sessionId, data);
    }
}
