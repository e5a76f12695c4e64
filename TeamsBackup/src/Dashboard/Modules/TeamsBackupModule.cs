/*
 * Adapts Teams backup progress records to the generic dashboard. It supplies column headings and
 * per-job file paths, copies each team, user or group record onto a DashboardRowViewModel, and
 * copies each active channel or chat record onto an ActiveRowViewModel. GetFileKey and
 * GetActiveKey give the keys that identify those rows. IsActiveDtoValid rejects active records
 * that have no channel key. ParseStatus turns free-text status strings into the shared
 * DashboardItemsStatus enum. CheckHealth asks the task scheduler service about the job, and
 * IsInProgress together with MarkFailedOnCrash lets in-progress records be rewritten as errors.
 */
using CommonApi;
using Dashboard.Common;
using Dashboard.Model;
using System;
using System.Text.Json;
using TeamsBackup.Services;

namespace Dashboard.Modules
{
    public class  TeamsBackupModule : IDashboardModule<TeamsEntryItem, TeamsEntryItemActive>
    {
       
        public string JobTypeName => "Teams Backup";
        public string FilesSectionLabel => "BACKUPS";  
        public string ActiveSectionLabel => "ACTIVE CHANNELS";
        public string NameColumnHeader => "TEAM / USER";
        public string OwnerColumnHeader => "DESTINATION O365";
        public string SizeColumnHeader => "MESSAGES";
        public string CategoryColumnHeader => "CHANNEL / PARTNER";

        /// <summary>
        /// The three path getters only forward the job id to TeamDashboardPathHelper.
        /// </summary>
        public string GetFileProgressPath(string jobId) =>
            TeamDashboardPathHelper.GetProgressFilePath(jobId);

        public string GetExecutionStatePath(string jobId) =>
            TeamDashboardPathHelper.GetExecutionStatePath(jobId);

        public string GetActiveItemsPath(string jobId) =>
            TeamDashboardPathHelper.GetActiveItemsFilePath(jobId);

     
        public void MapFile(TeamsEntryItem dto, DashboardRowViewModel target)
        {
            // Any kind other than Team or User falls through to the fixed "Common Groups" labels,
            // and the record's own names are ignored.
            if (dto.Kind == TeamsEntryItemKind.Channel)
            {
                target.PrimaryText = dto.TeamName;
                target.SecondaryText = "Teams";
            }
            else if (dto.Kind == TeamsEntryItemKind.Chat)
            {
                target.PrimaryText = dto.UserName;
                target.SecondaryText = "User : " + dto.emailOwner;
            }
            else
            {
                target.PrimaryText = "Common Groups";
                target.SecondaryText = "Groups";
            }

            // Destination, counts and remark are copied as they are, with no conversion or
            // defaulting.
            target.DestinationName = dto.DestinationPath;
            target.TotalCount = dto.TotalChats;
            target.SuccessCount = dto.NumOfSuccess;
            target.FailedCount = dto.NumOfFailed;
            target.Status = Enum.Parse<DashboardItemsStatus>(dto.Status.ToString());
            target.StatusDisplay = ParseStatus(target.Status);
            target.Remark = dto.Remark;
        }

      
        public string GetActiveKey(TeamsEntryItemActive dto) => dto.ChannelKey;
        /// <summary>
        /// This has to hold before GetActiveKey is used, because that method returns ChannelKey
        /// unchecked.
        /// </summary>
        public bool IsActiveDtoValid(TeamsEntryItemActive dto) => !string.IsNullOrEmpty(dto.ChannelKey);

        /// <summary>
        /// Team records are keyed as "channel|" plus the team name, and users or any other kind as
        /// "chat|" plus the user name; for example, a team named Sales gives "channel|Sales".
        /// </summary>
        public string GetFileKey(TeamsEntryItem e)
        {
            if (e.Kind == TeamsEntryItemKind.Channel)
                return $"channel|{e.TeamName}";
            return $"chat|{e.UserName}";
        }
   
        public void MapActive(TeamsEntryItemActive dto, ActiveRowViewModel target)
        {
            // Only channel rows get a CategoryLabel (the channel name), so chat and group rows
            // fall back to TotalLabel through CategoryOrTotalDisplay.
            if (dto.Kind == TeamsEntryActiveItemKind.Channel)
            {
                target.SecondaryText = " Channel";
                target.ItemType = " Channel";          
                target.CategoryLabel = dto.ChannelName;
            }
            else if (dto.Kind == TeamsEntryActiveItemKind.ChatOneToOne)
            {
                target.SecondaryText = "chat";
                target.ItemType = "Chat";
            }
            else
            {
                target.SecondaryText = "Group Chat";
                target.ItemType = "Group Chat";
            }

            target.PrimaryText = dto.ChannelName;
            target.DestinationName = dto.DestinationDomain;
            // StatusDisplay shows the raw enum name, while Status is reduced to Success, Failed or
            // Syncing.
            target.StatusDisplay = dto.Status.ToString();
            target.Status = MapActiveStatus(dto.Status); 
        }

        /// <summary>
        /// Every value other than Success or Failed, including any enum member added later, counts
        /// as Syncing.
        /// </summary>
        private static DashboardItemsStatus MapActiveStatus(
            TeamsEntryActiveItemsStatus status) => status switch
            {
                TeamsEntryActiveItemsStatus.Success => DashboardItemsStatus.Success,
                TeamsEntryActiveItemsStatus.Failed => DashboardItemsStatus.Failed,
                _ => DashboardItemsStatus.Syncing
            };

        private static string ActiveStatusDisplayText(TeamsEntryActiveItemsStatus status) => status switch
        {
            TeamsEntryActiveItemsStatus.Success => "Synced",
            TeamsEntryActiveItemsStatus.Failed => "Failed",
            _ => "Progress..",
        };

        // ─── Status ───────────────────────────────────────────────────────────
        public DashboardItemsStatus ParseStatus(string? status)
        {
            // Null, empty or whitespace-only text counts as Pending.
            if (string.IsNullOrWhiteSpace(status))
                return DashboardItemsStatus.Pending;

            // Input is trimmed and lower-cased first, so " Backing up channel 3 " becomes "backing
            // up channel 3" and maps to Syncing.
            string s = status.Trim().ToLowerInvariant();

            // The prefix checks come before the exact matches. For example, "Error: timeout" gives
            // Failed, and text that nothing matches, such as "done", gives Pending.
            if (s.StartsWith("backing up"))
                return DashboardItemsStatus.Syncing;

            if (s.StartsWith("error"))
                return DashboardItemsStatus.Failed;

            if (s == "synced" || s == "completed")
                return DashboardItemsStatus.Success;

            if (s == "queued")
                return DashboardItemsStatus.Pending;

            if (s == "paused")
                return DashboardItemsStatus.Paused;

            if (s == "stopped")
                return DashboardItemsStatus.Stopped;

            return DashboardItemsStatus.Pending;
        }
        /// <summary>
        /// The reverse direction shows Success as "Complete" and every other value as its enum
        /// name.
        /// </summary>
        public string ParseStatus(DashboardItemsStatus status) =>
           status == DashboardItemsStatus.Success ? "Complete" : status.ToString();

        // ─── Health / Crash ───────────────────────────────────────────────────

        public JobHealthStatus CheckHealth(string jobId)
        {
            // A new TaskSchedulerService is created on each call.
            var svc = new TaskSchedulerService();
            return svc.CheckJobHealth(jobId);
        }


        public bool IsInProgress(TeamsEntryItem dto) =>
            dto.Status == TeamsEntryItemsStatus.Syncing;
        /// <summary>
        /// Changes the record in place by setting its status to Error. An existing remark is kept,
        /// and only a blank one gets the crash text.
        /// </summary>
        public void MarkFailedOnCrash(TeamsEntryItem dto)
        {
            dto.Status = TeamsEntryItemsStatus.Failed;
            if (string.IsNullOrWhiteSpace(dto.Remark))
                dto.Remark = "Job crashed during backup";
        }

    }

}
