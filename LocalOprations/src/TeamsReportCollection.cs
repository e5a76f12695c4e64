/*
 * Plain row types for the migration reports, one per channel for teams and one per chat for users,
 * each carrying message and attachment counts, a free-text status and a remark.
 */
namespace LocalOprations
{
    public class TeamsReportItems
    {
        public string ChannelName { get; set; }
        public string ChannelType { get; set; }
        public int MessageCount { get; set; }
        public int DownloadedAttachmentCount { get; set; }
        public int FailedAttachmentCount { get; set; }
        public int SkippedAttachmentCount { get; set; }
        /// <summary>
        /// Compared by exact string match when reports are filtered by status, so casing must match
        /// what was stored.
        /// </summary>
        public string Status { get; set; }
        public string Remark { get; set; }
    }
    public class UsersReportItems
    {
        public string DisplayName { get; set; }
        public string Email { get; set; }
        public string ChatType { get; set; }
        public int MessageCount { get; set; }
        public int DownloadedAttachmentCount { get; set; }
        public int FailedAttachmentCount { get; set; }
        public int SkippedAttachmentCount { get; set; }
        public string Status { get; set; }
        public string Remark { get; set; }
    }
}
