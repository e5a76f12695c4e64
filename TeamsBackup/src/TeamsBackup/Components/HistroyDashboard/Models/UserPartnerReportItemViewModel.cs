/*
 * Plain row for one chat partner in a user report, with no change notifications. Attachment counts
 * are strings because UserReportViewModel fills them with ToString, while MessagesExchanged stays
 * an int so it can be summed.
 */
namespace TeamsBackup.Components.HistroyDashboard.Models;

public class UserPartnerReportItemViewModel
{
    public string UserName { get; set; }
    public string UserEmail { get; set; }
    public string PatnerUserName { get; set; }
    public string PatnerUserEmail { get; set; }
    public string AttachmentsSkippedBackedUp { get; set; }
    public string AttachmentsBackedUp { get; set; }
    public string AttachmentsFailedBackedUp { get; set; }
    public string ChatType { get; set; }
    public int MessagesExchanged { get; set; }
    public string Status { get; set; }
    public string Remark { get; set; }
}
