using System.Collections.Generic;

namespace CommonApi
{
    public enum BackupMode { Full, Incremental }

    /// <summary>
    /// Backup filter chosen for a job.
    /// </summary>
    public class FilterOptionsData
    {
        public BackupMode Mode { get; set; }

        // Incremental date filter
        public System.DateTime? FromDate { get; set; }
        public System.DateTime? ToDate { get; set; }

        // Selected item types: "Team Channel", "Posts", "Posts Attachment", "Message", "Message Attachment"
        public List<string> SelectedItemTypes { get; set; } = new List<string>();
    }
}
