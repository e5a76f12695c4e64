/*
 * Plain row for one channel in a team report, filled once by TeamsReportViewModel; none of its
 * properties raise change notifications.
 */
namespace TeamsBackup.Components.HistroyDashboard.Models;

public class ChannelReportItemViewModel
{
    public string ChannelName { get; set; }
    public string ChannelType { get; set; }  
    public int MessagesBackedUp { get; set; }
    public int AttachmentsBackedUp { get; set; }
    public int AttachmentsFailedBackedUp { get; set; }
    public int AttachmentsSkippedBackedUp { get; set; }
    public string Status { get; set; }
    public string Remark { get; set; }
}
