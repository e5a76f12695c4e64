/*
 * Row for one user in a session's user list, built once from the user mapping file.
 */
using TeamsBackup.Models;
using TeamsBackup.ViewModels.BaseViewModel;

namespace TeamsBackup.Components.HistroyDashboard.Models;

public class UserSessionItemViewModel : ViewModelBase
{
    public string UserId { get; set; }
    public string UserName { get; set; }
    public string Email { get; set; }
    public string DestinationDomain { get; set; }
    public JobStatus Status { get; set; }
    public string StatusDisplay { get; set; }
    public string Remark { get; set; }
}
