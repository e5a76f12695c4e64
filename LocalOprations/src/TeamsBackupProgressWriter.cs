/*
 * Tracks a Teams backup job through three JSON files per job id: a progress report with one entry
 * per team channel or user chat, the job's execution state, and the list of items being worked on.
 * SeedInitial writes all three fresh, and ResetProgress returns entries to Queued for a rerun.
 * Each status method goes through UpdateEntry, which finds the entry by kind and name, creates it
 * if missing, and applies a mutation inside the writer's Update callback. Active items and the job
 * status are changed the same way through their own writers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CommonApi;

namespace LocalOprations
{
    public class TeamsBackupProgressWriter
    {
        private readonly string _jobId;
        private readonly JsonWriter<GenericProgressReport<TeamsEntryItem>> _progressWriter;
        private readonly JsonWriter<JobExecutionStateModel> _stateWriter;
        private readonly JsonWriter<List<TeamsEntryItemActive>> _activeWriter;

        public TeamsBackupProgressWriter(string jobId)
        {
            _jobId = jobId;
            _progressWriter = new JsonWriter<GenericProgressReport<TeamsEntryItem>>(TeamDashboardPathHelper.GetProgressFilePath(jobId));
            _stateWriter = new JsonWriter<JobExecutionStateModel>(TeamDashboardPathHelper.GetExecutionStatePath(jobId));
            _activeWriter = new JsonWriter<List<TeamsEntryItemActive>>(TeamDashboardPathHelper.GetActiveItemsFilePath(jobId));
        }

        public void ResetProgress()
        {
            _activeWriter.Write(new List<TeamsEntryItemActive>());
            // Only per-run fields are cleared; kind, names and destinations survive, and a report
            // with no Files is left as is, timestamp included.
            _progressWriter.Update(report =>
            {
                if (report.Files == null) return;
                foreach (var f in report.Files)
                {
                    f.Status = TeamsEntryItemsStatus.Queued;
                    f.InProgress = false;
                    f.Remark = null;
                    f.NumOfFailed = null;
                    f.NumOfSuccess = null;
                    f.TotalChats = null;
                }
                report.LastUpdated = DateTime.UtcNow;
            });
        }

        public void SeedInitial(IEnumerable<(string teamName, string emailOwner)> teams,
                                IEnumerable<(string userName, string emailOwner)> users,
                                string destinationDomain, string destinationPath)
        {
            var entries = new List<TeamsEntryItem>();
            // A null teams or users sequence is treated as empty, so either list may be omitted.
            foreach (var t in teams ?? Enumerable.Empty<(string, string)>())
            {
                // The subfolder name is appended to destinationPath with no separator, so D:\bk\
                // gives D:\bk\Teams but D:\bk gives D:\bkTeams.
                entries.Add(new TeamsEntryItem
                {
                    Kind = TeamsEntryItemKind.Channel,
                    TeamName = t.teamName,
                    emailOwner = t.emailOwner,
                    DestinationPath = destinationPath + "Teams",
                    DestinationDomain = destinationDomain,
                    NumOfSuccess = null,
                    NumOfFailed = null,
                    TotalChats = null,
                    Status = TeamsEntryItemsStatus.Queued,
                    InProgress = false
                });
            }
            foreach (var u in users ?? Enumerable.Empty<(string, string)>())
            {
                // Chat entries store the user's email in emailOwner, which is the field Matches()
                // keys chats on, so later calls must pass that email rather than the user name.
                entries.Add(new TeamsEntryItem
                {
                    Kind = TeamsEntryItemKind.Chat,
                    UserName = u.userName,
                    emailOwner = u.emailOwner,
                    DestinationPath = destinationPath + "Users-Chat",
                    DestinationDomain = destinationDomain,
                    NumOfSuccess = null,
                    NumOfFailed = null,
                    TotalChats = null,
                    Status = TeamsEntryItemsStatus.Queued,
                    InProgress = false
                });
            }

            _progressWriter.Write(new GenericProgressReport<TeamsEntryItem>
            {
                JobId = _jobId,
                LastUpdated = DateTime.UtcNow,
                Files = entries
            });
            _stateWriter.Write(new JobExecutionStateModel
            {
                Status = JobExecutionStateEnum.Ready,
                LastUpdated = DateTime.UtcNow
            });
            _activeWriter.Write(new List<TeamsEntryItemActive>());
        }

        public void UpdateEntry(TeamsEntryItemKind kind, string name, Action<TeamsEntryItem> mutate)
        {
            _progressWriter.Update(report =>
            {
                // A report read without JobId or Files is repaired first so the lookup and Add
                // below have a list to work on.
                if (report.JobId == null) report.JobId = _jobId;
                if (report.Files == null) report.Files = new List<TeamsEntryItem>();
                report.LastUpdated = DateTime.UtcNow;

                var entry = report.Files.FirstOrDefault(f => Matches(f, kind, name));
                if (entry == null)
                {
                    // A new entry stores name where Matches() reads it, so later updates find it.
                    entry = new TeamsEntryItem { Kind = kind };
                    if (kind == TeamsEntryItemKind.Channel) entry.TeamName = name;
                    else entry.emailOwner = name;
                    report.Files.Add(entry);
                }
                mutate(entry);
            });
        }

        /// <summary>
        /// Channels are keyed by TeamName and chats by emailOwner; entries of the other kind never
        /// match, even with the same name.
        /// </summary>
        private static bool Matches(TeamsEntryItem e, TeamsEntryItemKind kind, string name)
        {
            if (e.Kind != kind) return false;
            return kind == TeamsEntryItemKind.Channel
                ? e.TeamName == name
                : e.emailOwner == name;
        }

        public void MarkInProgress(TeamsEntryItemKind kind, string name, string totalConnection)
        {
            UpdateEntry(kind, name, e =>
            {
                e.Status = TeamsEntryItemsStatus.Syncing;
                e.InProgress = true;
                e.Remark = null;
                // totalConnection is stored in TotalChats, the same field the other status methods
                // set.
                e.TotalChats = totalConnection;
            });
        }

        /// <summary>
        /// Leaves the status at Syncing and only clears InProgress, unlike MarkSuccess which moves
        /// it to Success.
        /// </summary>
        public void MarkSynced(TeamsEntryItemKind kind, string name, string totalChats)
        {
            UpdateEntry(kind, name, e =>
            {
                e.Status = TeamsEntryItemsStatus.Syncing;
                e.InProgress = false;
               e.TotalChats = totalChats;
            });
        }
        /// <summary>
        /// Counts, remark and TotalChats are kept as they were.
        /// </summary>
        public void MarkSuccess(TeamsEntryItemKind kind, string name)
        {
            UpdateEntry(kind, name, e =>
            {
                e.Status = TeamsEntryItemsStatus.Success;
                e.InProgress = false;
            });
        }

        public void updateCount(TeamsEntryItemKind kind, string name,int TotalSuccess,int TotalFailed)
        {
            UpdateEntry(kind, name, e =>
            {
                // Counts are stored as strings, so 12 successes and 0 failures become "12" and
                // "0"; they replace rather than add to earlier values.
                e.NumOfFailed = TotalFailed.ToString();
                e.NumOfSuccess = TotalSuccess.ToString();

            });
        }

        /// <summary>
        /// Keeps any earlier remark, unlike MarkInProgress which clears it.
        /// </summary>
        public void MarkPause(TeamsEntryItemKind kind, string name,string totalChats)
        {
            UpdateEntry(kind, name, e =>
            {
                e.Status = TeamsEntryItemsStatus.Paused;
                e.InProgress = false;
                e.TotalChats = totalChats;
            });
        }

        /// <summary>
        /// The remark is replaced, so only the latest failure reason is kept.
        /// </summary>
        public void MarkFailed(TeamsEntryItemKind kind, string name, string remark)
        {
            UpdateEntry(kind, name, e =>
            {
                e.Status = TeamsEntryItemsStatus.Failed;
                e.InProgress = false;
                e.Remark = remark;
            });
        }




        public void MarkStopped(TeamsEntryItemKind kind, string name,string remark)
        {
            UpdateEntry(kind, name, e =>
            {
                e.Status = TeamsEntryItemsStatus.Stopped;
                e.InProgress = false;
                e.Remark = remark;
            });
        }


        /// <summary>
        /// Changes only TotalChats, leaving status and InProgress untouched.
        /// </summary>
        public void UpdateChatCount(TeamsEntryItemKind kind, string name, string totalChats)
        {
            UpdateEntry(kind, name, e => e.TotalChats = totalChats);
        }

        public void SetActiveItem(TeamsEntryItemActive item)
        {
            _activeWriter.Update(list =>
            {
                // Upsert by ChannelKey: an item with a known key replaces the old one in place,
                // and others are appended.
                var idx = list.FindIndex(x => x.ChannelKey == item.ChannelKey);
                if (idx >= 0) list[idx] = item;
                else list.Add(item);
            });
        }

        public void RemoveActiveItem(string channelKey)
        {
            _activeWriter.Update(list =>
            {
                // Removes every item with that key; an unknown key leaves the list unchanged.
                list.RemoveAll(x => x.ChannelKey == channelKey);
            });
        }

        public void SetJobStatus(JobExecutionStateEnum status)
        {
            // Only the status and timestamp are set here.
            _stateWriter.Update(s =>
            {
                s.Status = status;
                s.LastUpdated = DateTime.UtcNow;
            });
        }
    }
}
