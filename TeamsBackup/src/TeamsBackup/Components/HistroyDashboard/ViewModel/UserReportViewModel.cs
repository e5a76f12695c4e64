/*
 * Builds the chat-partner report for one user in one session, the same way as the team report.
 * Rows are made once in the constructor from GetReportForUser, and the totals are computed from
 * them each time they are read.
 */
using System.Collections.ObjectModel;
using System.Linq;
using TeamsBackup.Components.HistroyDashboard.Models;
using TeamsBackup.Components.HistroyDashboard.Services;
using TeamsBackup.ViewModels.BaseViewModel;

namespace TeamsBackup.Components.HistroyDashboard.ViewModel;

public class UserReportViewModel : ViewModelBase
{
    public UserSessionItemViewModel User { get; }
    public string SessionId { get; }

    public ObservableCollection<UserPartnerReportItemViewModel> Partners { get; } =
        new ObservableCollection<UserPartnerReportItemViewModel>();

    public int TotalPartners => Partners.Count;
    /// <summary>
    /// Sums the integer message counts; partners with 40 and 2 messages give 42.
    /// </summary>
    public int TotalMessages => Partners.Sum(p => p.MessagesExchanged);
    /// <summary>
    /// Counts rows whose Status is exactly "Failed"; the comparison is case-sensitive.
    /// </summary>
    public int FailedItems => Partners.Count(p => p.Status == "Failed");

    public UserReportViewModel(
        UserSessionItemViewModel user,
        string jobId,
        string sessionId,
        ITeamsMigrationDataService teamsData)
    {
        User = user;
        SessionId = sessionId;

        // Runs synchronously; user must not be null, because its UserId is read here.
        var reportData = teamsData.GetReportForUser(jobId, sessionId, user.UserId);
        foreach (var partner in reportData.Partners)
        {
            Partners.Add(new UserPartnerReportItemViewModel
            {
                UserName = partner.DisplayName,
                UserEmail = partner.Email,
                ChatType = partner.ChatType,
                AttachmentsBackedUp = partner.DownloadAttachmentCount.ToString(),
                AttachmentsFailedBackedUp = partner.FailAttachmentCount.ToString(),
                AttachmentsSkippedBackedUp = partner.SkippedAttamentCount.ToString(),
                MessagesExchanged = partner.MessageCount,
                Status = partner.Status,
                Remark = partner.Remark
            });
        }

        // Raised once after the rows are added; later changes to Partners are not announced for
        // these totals.
        OnPropertyChanged(nameof(TotalPartners));
        OnPropertyChanged(nameof(TotalMessages));
        OnPropertyChanged(nameof(FailedItems));
    }
}
