using System.Collections.Generic;
using CommonApi;

namespace EnumTeamsBackup
{
    /// <summary>
    /// Per-run values for a chat backup.
    /// </summary>
    public class ChatsContext
    {
        /// <summary>
        /// List of chats to back up.
        /// </summary>
        public List<ChatSummary> Chats { get; set; }

        /// <summary>
        /// Path to the chats folder inside the backup output directory.
        /// </summary>
        public string ChatsBackupFolder { get; set; }

        public string UserDisplayName { get; set; }
        public string UserId { get; set; }
        public string UserEmail { get; set; }

        /// <summary>
        /// Relative path prefix used for resource (media/attachment) linking.
        /// Mirrors ChannelContext.RelativePathToResource.
        /// </summary>
        public string RelativePathToResource { get; set; }
    }
}
