/*
 * Holds the inputs for backing up one group chat: its messages, a temporary folder and a
 * user-level folder, group and user identity, and the relative prefix to shared resources.
 */
using CommonApi;
using System.Collections.Generic;

namespace EnumTeamsBackup
{
    public class GroupContext
    {
        public List<BackupMessage> GroupChatMessages { get; set; }
        public string TempGroupBackupFolder { get; set; }
        public string UserGroupFolderPath { get; set; }
        public string GroupId { get; set; }
        public string GroupName { get; set; }
        public string UserName { get; set; }
        public string UserEmail { get; set; }
        public string UserId { get; set; }
        public string RelativePathToResource { get; set; } // Path to global resources
    }
}
