/*
 * Backs up the channels of every selected team in a job. For each channel it fetches message
 * history (full or delta), merges it into a cached rolling window, downloads attachments, renders
 * one HTML page, and saves the cache and sync state. The constructor builds one shared
 * GlobalContext. backup walks the teams, BackupSingleTeam walks each team's channels and builds a
 * ChannelContext for each, and BackupChannelThreadItems does the per-channel work.
 * CheckCanContinue is polled between teams, between channels and at channel start, so stop and
 * pause requests take effect at those boundaries.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using CommonApi;
using AldeNor;
using LocalOprations;

using BackupMessage = CommonApi.BackupMessage;
using BackupAttachment = CommonApi.BackupAttachment;

namespace EnumTeamsBackup
{
    /// <summary>
    /// Per-channel values built by BackupSingleTeam. RelativePathToResource holds a run of "../"
    /// segments that climbs from the channel folder back to the job's destination root.
    /// </summary>
    public class ChannelContext
    {
        public string ChannelId { get; set; }
        public string TeamsDisplayName { get; set; }
        public string TeamsId { get; set; }
        public string ChannelDisplayName { get; set; }
        public List<ChannelThread> Threads { get; set; }
        public List<BackupTab> ChannelTabs { get; set; }
        public string ChannelBackupFolder { get; set; }   // Folder for this channel
        public string RelativePathToResource { get; set; } // Path to global resources

    }
    /// <summary>
    /// One instance is created per team and shared by all its channels, so the counts sent to
    /// updateCount are running totals for that team.
    /// </summary>
    public class StatisticalCount
    {
        public int SuccessCount {get;set;}
        public int FailureCount { get; set; }

    }
    public class EnumChannelsBackup
    {
        const string StatusProcessing = "Processing";
        const string StatusFailed = "Failed";
        const string StatusStopped = "Stopped";
        const string StatusCompleted = "Completed";

        /// <summary>
        /// Holds every collaborator and job setting; it is built once in the constructor and read
        /// by all other methods.
        /// </summary>
        private readonly GlobalContext Context;
        public EnumChannelsBackup(JobModel job,ExecutionController executionController,LogGenerator logger, bool isDemo,
            AttachmentManifest attachmentManifest, TeamsBackupProgressWriter progressWrite, GenericMappingFileStore<TeamsMapping> teamsMappingWriter, MigrationHistoryService historyReportWrite)
        {
            // Built from the job's source tenant credentials and shared by the channel services.
            var tokkenHandler = new TokkenHandler(
                job.SourceCredential.TenantId,
                job.SourceCredential.ClientId,
                job.SourceCredential.ClientSecret,
                logger
            );

           string resourceFolder = PathHelper.getResourceFolder(job.DestinationPath);
           string recoderResourcePath = Path.Combine(resourceFolder, "RecodeResource.json");
            // Per-channel message caches live under DestinationPath/MessageCache and are loaded
            // and saved by channel ID.
            string messageCacheRoot = Path.Combine(job.DestinationPath, "MessageCache");

            var channelsBackupServices = new ChannelsBackupServices(tokkenHandler,logger, executionController);
            // Sync state is scoped to this job; entries are looked up by job ID, resource type and
            // channel ID.
            var jsonSyncStateRepository = new JsonSyncStateRepository( job.Id);
            var messageCacheRepository = new MessageCacheRepository(messageCacheRoot);

            Context = new GlobalContext()
            {
                Job = job,
                ExecutionController = executionController,
                IsDemo = isDemo,
                Logger = logger,
                ChannelsBackupServices = channelsBackupServices,
                ResourceFolder = resourceFolder,
                RecoderResourcePath = recoderResourcePath,
                TokkenHandler = tokkenHandler,
                AttachmentManifest = attachmentManifest,
                teamsBackupProgressWriter = progressWrite,
                TeamsMappingWriter = teamsMappingWriter,
                error = null,
                HistroyReportWriter = historyReportWrite,
                MessageCacheRepository = messageCacheRepository,
                JsonSyncStateRepository = jsonSyncStateRepository
            };

        }
        /// <summary>
        /// Teams run in TeamsSelected order. A stop is checked after each team, so the current team
        /// finishes its own stop handling before the loop ends. An exception that reaches this
        /// catch is logged, and the remaining teams are skipped.
        /// </summary>
        public void backup()
        {
            try
            {
                foreach (var teams in Context.Job.TeamsSelected)
                {
                    BackupSingleTeam(teams);
                    if (!CheckCanContinue())
                        return;
                }
            }
            catch (Exception ex) {
                LogError(ex);
            }
        }
        private void BackupSingleTeam(TeamWithChannels teams)
        {
            StatisticalCount statisticalCount = new StatisticalCount() { SuccessCount =0,FailureCount =0};
            // Set only by the catch, so that the finally block does not overwrite a Failed status
            // with Completed or Stopped.
            bool teamFailed = false;
            try
            {
                if (!CheckCanContinue()) return;

                // The channel count is passed as a string for the team-level progress entry.
                Context.teamsBackupProgressWriter.MarkInProgress(TeamsEntryItemKind.Channel, teams.TeamDisplayName, teams.Channels.Count().ToString());
                UpdateTeamMapping(teams, StatusProcessing);

                foreach (var channel in teams.Channels)
                {
                    try
                    {
                        // Returning here still runs the finally block. FinalizeTeamStatus then
                        // checks again and records Stopped while the stop holds.
                        if (!CheckCanContinue()) return;
                        string channelBackupFolder = PathHelper.getChannelsFolder(Context.Job.DestinationPath, teams.TeamDisplayName, channel.ChannelDisplayName);

                        ChannelContext channelCtx = new ChannelContext()
                        {
                            ChannelId = channel.ChannelId,
                            ChannelDisplayName = channel.ChannelDisplayName,
                            TeamsDisplayName = teams.TeamDisplayName,
                            TeamsId = teams.TeamId,
                            RelativePathToResource = GetRelativePrefixToRoot(channelBackupFolder, Context.Job.DestinationPath),
                            ChannelBackupFolder = channelBackupFolder
                        };
                        // The same StatisticalCount is passed to every channel of the team.
                        BackupChannelThreadItems(channelCtx, statisticalCount);
                    }
                    catch (Exception ex) {
                        // A channel failure is logged and the loop moves to the next channel; the
                        // team is not marked Failed for it.
                        LogError(ex);
                    }
                }
            }
            catch (Exception ex) {
                // Reached only for failures outside the per-channel try, such as in
                // MarkInProgress, UpdateTeamMapping or enumerating teams.Channels.
                teamFailed = true;
                Context.teamsBackupProgressWriter.MarkFailed(TeamsEntryItemKind.Channel, teams.TeamDisplayName, ex.Message);
                UpdateTeamMapping(teams, StatusFailed);
            }
            finally {
                // A team marked Failed in the catch above keeps that status; every other path
                // ends as Completed or Stopped.
                if (!teamFailed) FinalizeTeamStatus(teams);
            }
        }
        /// <summary>
        /// Chooses between Stopped and Completed by checking continuation again. Completed is
        /// recorded even when some channels failed, because those failures only raise FailureCount.
        /// </summary>
        private void FinalizeTeamStatus(TeamWithChannels teams)
        {
            if (!CheckCanContinue())
            {
                UpdateTeamMapping(teams, StatusStopped);
                Context.teamsBackupProgressWriter.MarkStopped( TeamsEntryItemKind.Channel, teams.TeamDisplayName, "Job is Stopped By User");
                return;
            }

            UpdateTeamMapping(teams, StatusCompleted);
            Context.teamsBackupProgressWriter.MarkSuccess(TeamsEntryItemKind.Channel, teams.TeamDisplayName);
        }

        private void UpdateTeamMapping(TeamWithChannels teams, string status)
        {
            // Passes the mapping store three delegates: one that matches the entry by TeamId, one
            // that sets Status, and one that fills TeamId, TeamName and Kind "Teams".
            Context.TeamsMappingWriter.UpdateItem(t => t.TeamId == teams.TeamId,
                t => t.Status = status,
              t => {
                  t.TeamId = teams.TeamId;
                  t.TeamName = teams.TeamDisplayName;
                  t.Kind = "Teams";
              });
        }



        /// <summary>
        /// Order matters. The sync state and message cache are saved only after the HTML file is
        /// written. If any earlier step throws, the stored DeltaLink does not advance, and the next
        /// differential run fetches from the previous position. The finally block records the
        /// report row and clears the active item on every path, including an early stop.
        /// </summary>
        private void BackupChannelThreadItems(ChannelContext channelCtx, StatisticalCount count)
        {
            TeamsEntryItemActive activeEntry = new TeamsEntryItemActive()
            {
                ChannelKey = channelCtx.ChannelId,
                ChannelName = channelCtx.ChannelDisplayName,
                Kind = TeamsEntryActiveItemKind.Channel,
                DestinationDomain = channelCtx.ChannelBackupFolder,
                Status = TeamsEntryActiveItemsStatus.Process
            };
            // Status stays null unless the success or failure path sets it. A channel stopped
            // before work reaches the history report with a null Status.
            TeamsReportItems teamsReportItems = new TeamsReportItems() 
            { 
                ChannelName = channelCtx.ChannelDisplayName,
                MessageCount = 0,
                DownloadedAttachmentCount = 0,
                FailedAttachmentCount = 0,
                SkippedAttachmentCount = 0,
                Status = null,
                Remark = null
            };
            // This default state is the one used in Full mode. It is also the state saved by the
            // catch if the failure comes before the repository lookup.
            ResourceSyncState state = new ResourceSyncState()
            {
                JobId = Context.Job.Id,
                ResourceType = SyncResourceType.ChannelMessages,
                ResourceId = channelCtx.ChannelId
            };
            try
            {
                Context.teamsBackupProgressWriter.SetActiveItem(activeEntry);
                // The stop is recorded at team level under the team's display name.
                if (!CheckCanContinue()) {
                    Context.teamsBackupProgressWriter.MarkStopped(TeamsEntryItemKind.Channel, channelCtx.TeamsDisplayName, "Job is Stopped By User");
                    return;
                }

                // Only Full mode ignores the persisted state and cache; every other mode resumes
                // from the stored delta link.
                bool isFreshFullBackup = Context.Job.FilterOptions.Mode == BackupMode.Full;
                if (isFreshFullBackup)
                {
                    state.DeltaLink = null;
                }
                else
                {
                    state = Context.JsonSyncStateRepository.Get(Context.Job.Id, SyncResourceType.ChannelMessages, channelCtx.ChannelId);
                    // On the first differential run for a channel no state exists yet. A fresh
                    // state with a null DeltaLink is created, and its identity fields are filled
                    // so that Save can store it.
                    if (state == null)
                    {
                        state = new ResourceSyncState();
                        state.JobId = Context.Job.Id;
                        state.ResourceType = SyncResourceType.ChannelMessages;
                        state.ResourceId = channelCtx.ChannelId;
                    }
                }


                var (fetchedThreads, newDeltaLink) = Context.ChannelsBackupServices.GetFullChannelHistory(channelCtx.TeamsId, channelCtx.ChannelId, Context.Job.FilterOptions.FromDate, Context.Job.FilterOptions.ToDate, state.DeltaLink);

                // Each thread contributes its root, then its replies. Two threads with 3 and 0
                // replies flatten to 5 messages.
                List<BackupMessage> upstreamFlatMessages = fetchedThreads
                    .SelectMany(t => new List<BackupMessage> { t.RootMessage }.Concat(t.Replies))
                    .ToList();

                // Full backup replaces the cache entirely.
                // Differential backup merges the upstream delta into the persisted rolling window so
                // every export is a complete, self-contained snapshot.
                List<BackupMessage> cachedMessages = isFreshFullBackup
                    ? new List<BackupMessage>()
                    : Context.MessageCacheRepository.Load(channelCtx.ChannelId);

                List<string> deletedMessageIds = new List<string>();
                List<BackupMessage> mergedFlatMessages = MessageCacheMerger.Merge(
                    cachedMessages, upstreamFlatMessages, deletedMessageIds);

                // Threads are rebuilt from the merged flat list rather than taken from
                // fetchedThreads, so cached messages appear in the page as well.
                List<ChannelThread> mergedThreads = BuildThreadsFromFlatMessages(mergedFlatMessages);

                List<BackupTab> channelTabs = Context.ChannelsBackupServices
                    .GetChannelTabs(channelCtx.TeamsId, channelCtx.ChannelId);

                // Rewrite attachment links to absolute local resource paths
                int totalDownloads = 0; int totalDedupSkips = 0; int failedCount = 0;

                // The counters start at zero here, so they count this channel only. The manifest
                // is shared across channels, so content already saved earlier in the run is
                // counted as a dedup skip.
                AttachmentDownloadHelper.DownloadAttachmentsForMessages(Context.ChannelsBackupServices, upstreamFlatMessages, Context.ResourceFolder,
                    Context.AttachmentManifest, channelCtx.RelativePathToResource, Context.Logger, ref totalDownloads, ref totalDedupSkips, ref failedCount);

                teamsReportItems.DownloadedAttachmentCount = totalDownloads;
                teamsReportItems.SkippedAttachmentCount = totalDedupSkips;
                teamsReportItems.FailedAttachmentCount = failedCount;

                // Must run before BuildChannel so that tab references carry their WebUrl into the
                // rendered HTML.
                MapHelper.AttachTabWebUrls(mergedFlatMessages, channelTabs);
                string channelHtml = ChatHtmlBuilder.BuildChannel(
                    channelCtx.TeamsDisplayName,
                    channelCtx.ChannelDisplayName,
                    mergedThreads,
                    channelTabs
                );

                // Written as UTF-8 without a BOM. The file name is the display name with invalid
                // file-name characters replaced by '_', so "Q1/Q2" becomes "Q1_Q2.html".
                File.WriteAllText(
                    Path.Combine(channelCtx.ChannelBackupFolder, ToFileName(channelCtx.ChannelDisplayName) + ".html"),
                    channelHtml,
                    new UTF8Encoding(false)
                );

                // Persist the merged window + advance the delta link.
                Context.MessageCacheRepository.Save(channelCtx.ChannelId, mergedFlatMessages);
                // When the fetch returns no new delta link, the previous link is kept so that the
                // next run does not start over.
                state.DeltaLink = newDeltaLink ?? state.DeltaLink;
                state.LastSyncedAt = DateTime.UtcNow;
                state.Status = SyncStatus.Synced;
                state.ErrorMessage = null;
                Context.JsonSyncStateRepository.Save(state);

                teamsReportItems.MessageCount = mergedFlatMessages.Count;
                activeEntry.Status = TeamsEntryActiveItemsStatus.Success;
                activeEntry.totalMsg = mergedFlatMessages.Count.ToString();
                teamsReportItems.Status = "Success";
                Context.teamsBackupProgressWriter.SetActiveItem(activeEntry);
                // The pre-increment makes the reported total include this channel: the team's
                // second successful channel reports 2.
                Context.teamsBackupProgressWriter.updateCount(TeamsEntryItemKind.Channel, channelCtx.TeamsDisplayName, ++count.SuccessCount , count.FailureCount);
            }
            catch ( Exception ex)
            {
                teamsReportItems.Status = StatusFailed;
                teamsReportItems.Remark = ex.Message;
                activeEntry.Status = TeamsEntryActiveItemsStatus.Failed;
                // Only Status and ErrorMessage change here, and the cache is not saved. In Full
                // mode the saved state is the fresh one, whose DeltaLink is null.
                state.Status = SyncStatus.Failed;
                state.ErrorMessage = ex.Message;
                Context.JsonSyncStateRepository.Save(state);
                Context.teamsBackupProgressWriter.updateCount(TeamsEntryItemKind.Channel, channelCtx.TeamsDisplayName, count.SuccessCount, ++count.FailureCount);
                Context.teamsBackupProgressWriter.SetActiveItem(activeEntry);
                LogError(ex);
            }
            finally 
            {
                // Runs after success, failure and an early stop alike, so every channel that got
                // this far gets one history row.
                Context.HistroyReportWriter.AddTeamItem(channelCtx.TeamsId, teamsReportItems);
                Context.teamsBackupProgressWriter.RemoveActiveItem(channelCtx.ChannelId);
            }

        }
        /// <summary>
        /// Roots are messages with an empty ReplyToId, sorted by CreatedDateTime. Replies are
        /// grouped by ReplyToId and sorted the same way. Replies whose parent is not among the
        /// roots are left out of every thread. For example, roots A (10:00) and B (09:00) with
        /// replies to A at 10:05 and 10:01 give B with no replies, then A with the replies at 10:01
        /// and 10:05.
        /// </summary>
        private List<ChannelThread> BuildThreadsFromFlatMessages(List<BackupMessage> flatMessages)
        {
            var rootMessages = flatMessages
                .Where(m => string.IsNullOrEmpty(m.ReplyToId))
                .OrderBy(m => m.CreatedDateTime)
                .ToList();

            var repliesByParent = flatMessages
                .Where(m => !string.IsNullOrEmpty(m.ReplyToId))
                .GroupBy(m => m.ReplyToId)
                .ToDictionary(
                    g => g.Key,
                    g => g.OrderBy(m => m.CreatedDateTime).ToList()
                );

            var organizedThreads = new List<ChannelThread>();
            foreach (var root in rootMessages)
            {
                // Leaves childMessages null when the root has no replies; the next statement swaps
                // that for an empty list.
                repliesByParent.TryGetValue(root.MessageId, out var childMessages);

                organizedThreads.Add(new ChannelThread
                {
                    RootMessage = root,
                    Replies = childMessages ?? new List<BackupMessage>()
                });
            }
            return organizedThreads;
        }


        /// <summary>
        /// Counts the folder levels of the leaf below the root, using only string length. Root
        /// C:\out with leaf C:\out\Teams\Sales\General leaves "Teams\Sales\General", which is 3
        /// levels and gives "../../../". A leaf no longer than the root, or any exception, yields
        /// "".
        /// </summary>
        private static string GetRelativePrefixToRoot(string leafFolder, string outputRoot)
        {
            try {
                string fullRoot = Path.GetFullPath(outputRoot);
                string fullLeaf = Path.GetFullPath(leafFolder);
                string relative = fullLeaf.Length > fullRoot.Length ? fullLeaf.Substring(fullRoot.Length) : "";
                relative = relative.Trim(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

                if (string.IsNullOrEmpty(relative))
                    return "";

                int levels = relative.Split(new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar },
                    StringSplitOptions.RemoveEmptyEntries).Length;
                return string.Concat(Enumerable.Repeat("../", levels));
            }
            catch (Exception ex) { 
                return string.Empty;
            }
        }

        /// <summary>
        /// Replaces each invalid file-name character with '_', the same rule used for attachment
        /// names.
        /// </summary>
        private static string ToFileName(string name)
        {
            foreach (var character in Path.GetInvalidFileNameChars())
            {
                name = name.Replace(character, '_');
            }
            return name;
        }

        private void LogError(Exception ex)
        {
            // Logging failures are swallowed so that error handling can never throw from inside a
            // catch or finally.
            try { Context?.Logger?.WriteLog("[Exception] " + ex.Message, 852, "LogError"); } catch { }
        }
        /// <summary>
        /// A null controller means no external control, so work always continues. Stop is checked
        /// both before and after WaitIfPaused, so a stop requested during a pause returns false.
        /// </summary>
        private bool CheckCanContinue()
        {
            ExecutionController executionController = Context?.ExecutionController;
            if (executionController == null) return true;
            executionController.CheckExecutionState();
            if (executionController.ShouldStop()) return false;
            executionController.WaitIfPaused();
            return !executionController.ShouldStop();
        }
    }
}
