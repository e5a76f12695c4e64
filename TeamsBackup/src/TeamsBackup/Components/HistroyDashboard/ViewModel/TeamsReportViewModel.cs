/*
 * Builds the channel report for one team in one session. The constructor fetches the report
 * through ITeamsMigrationDataService and turns each channel into a row, and the totals are
 * computed from those rows every time they are read. Nothing reloads after construction.
 */
using System.Collections.ObjectModel;
using System.Linq;
using TeamsBackup.Components.HistroyDashboard.Models;
using TeamsBackup.Components.HistroyDashboard.Services;
using TeamsBackup.ViewModels.BaseViewModel;

namespace TeamsBackup.Components.HistroyDashboard.ViewModel;

public class TeamsReportViewModel : ViewModelBase
{
    public TeamSessionItemViewModel Team { get; }
    public string SessionId { get; }

    public ObservableCollection<ChannelReportItemViewModel> Channels { get; } =
        new ObservableCollection<ChannelReportItemViewModel>();

    public int TotalChannels => Channels.Count;
    /// <summary>
    /// Sum of MessagesBackedUp over all rows; channels with 120 and 30 messages give 150.
    /// </summary>
    public int TotalMessages => Channels.Sum(c => c.MessagesBackedUp);
    /// <summary>
    /// Counts rows whose Status is exactly "Failed"; the comparison is case-sensitive.
    /// </summary>
    public int FailedItems => Channels.Count(c => c.Status == "Failed");

    public TeamsReportViewModel(
        TeamSessionItemViewModel team,
        string jobId,
        string sessionId,
        ITeamsMigrationDataService teamsData)
    {
        Team = team;
        SessionId = sessionId;

        // Runs synchronously in the constructor, so an exception from the data service reaches
        // whoever creates this view model. team must not be null, because its TeamId is read here.
        var reportData = teamsData.GetReportForTeam(jobId, sessionId, team.TeamId);
        foreach (var channel in reportData.Channels)
        {
            Channels.Add(new ChannelReportItemViewModel
            {
                ChannelName = channel.ChannelName,
                ChannelType = channel.ChannelType,
                MessagesBackedUp = channel.MessageCount,
                AttachmentsBackedUp = channel.DownloadAttachmentCount,
                AttachmentsFailedBackedUp = channel.FailAttachmentCount,
                AttachmentsSkippedBackedUp = channel.SkippedAttamentCount,
                Status = channel.Status,
                Remark = channel.Remark
            });
        }

        // Raised once, after the rows are added; later changes to Channels are not announced for
        // these totals.
        OnPropertyChanged(nameof(TotalChannels));
        OnPropertyChanged(nameof(TotalMessages));
        OnPropertyChanged(nameof(FailedItems));
    }
}
