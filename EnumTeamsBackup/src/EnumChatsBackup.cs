/*
 * Backs up the Teams chats of every user selected in a job, one user after another, into HTML
 * files under the job's destination path. For each user it lists one-on-one and group chats and
 * fetches each chat's messages, either all of them or only those since the last saved sync. It
 * merges them with cached messages, downloads attachments, writes the HTML and then saves the
 * cache and sync state. The constructor builds one GlobalContext that every method reads, and
 * Context.error carries a per-user failure through to FinalizeUserStatus. CheckCanContinue is
 * asked before each user and each chat, so a stop or pause takes effect between items, not in the
 * middle of one.
 */
using CommonApi;
using LocalOprations;
using AldeNor;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace EnumTeamsBackup
{
    public class EnumChatsBackup
    {
        /// <summary>
        /// Shared state for the whole run: services, repositories, writers and the per-user error
        /// text, all set once in the constructor except error, which backup and the per-user
        /// methods overwrite.
        /// </summary>
        private GlobalContext Context;
        /// <summary>
        /// Status strings written to the user mapping; StatusFailed is also used as a report row
        /// status, while a successful row gets the literal "Success" instead.
        /// </summary>
        private const string StatusProcessing = "Processing";
        private const string StatusFailed = "Failed";
        private const string StatusStopped = "Stopped";
        private const string StatusCompleted = "Completed";
        /// <summary>
        /// Wires every service from the job: one token handler, built from the source credential,
        /// is shared by the one-on-one and group chat services, so both authenticate as the same
        /// app.
        /// </summary>
        public EnumChatsBackup(JobModel job,
                                ExecutionController executionController,
                                CommonApi.LogGenerator logger,
                                bool isDemo,
                                AttachmentManifest attachmentManifest,
                                TeamsBackupProgressWriter progressWrite,
                                GenericMappingFileStore<UserMapping> UsersMappingWriter,
                                MigrationHistoryService histroyReportWrite,
                                Dictionary<string, string> groupProcessDict)
        {
            var tokkenHandler = new TokkenHandler(job.SourceCredential.TenantId,
                                                  job.SourceCredential.ClientId,
                                                  job.SourceCredential.ClientSecret,
                                                  logger);

            // Attachments from all chats go into this one resource folder, and HTML pages link to
            // it through the relative prefixes computed below.
            var resourceFolder = PathHelper.getResourceFolder(job.DestinationPath);

            var recoderPath = Path.Combine(resourceFolder, "RecodeResource.json");
            var chatBackupService = new ChatOneToOneService(tokkenHandler, logger, executionController);
            var groupChatsBackup = new GroupChatsBackup(tokkenHandler, logger, executionController);
            // Sync state is keyed by job id, so incremental runs of the same job resume from the
            // times stored here.
            var jsonSyncRepository = new JsonSyncStateRepository(job.Id);
            // Merged messages per chat are kept under the destination's MessageCache folder and
            // reloaded in incremental mode, so messages from earlier runs stay in the HTML.
            var messageCacheRepository = new MessageCacheRepository(Path.Combine(job.DestinationPath, "MessageCache"));
            Context = new GlobalContext
            {
                Job = job,
                ExecutionController = executionController,
                IsDemo = isDemo,
                Logger = logger,
                ChatBackupService = chatBackupService,
                GroupChatsBackupServices = groupChatsBackup,
                ResourceFolder = resourceFolder,
                RecoderResourcePath = recoderPath,
                TokkenHandler = tokkenHandler,
                AttachmentManifest = attachmentManifest,
                teamsBackupProgressWriter = progressWrite,
                UsersMappingWriter = UsersMappingWriter,
                error = null,
                ProcessedGroupChatKeys = groupProcessDict,
                HistroyReportWriter = histroyReportWrite,
                JsonSyncStateRepository = jsonSyncRepository,
                MessageCacheRepository = messageCacheRepository
            };
        }
        /// <summary>
        /// Entry point: walks the selected users in order and stops early when the job is stopped;
        /// an exception escaping the loop is logged and ends the remaining users.
        /// </summary>
        public void backup()
        {
            try
            {
                foreach (var user in Context.Job.UsersSelected)
                {
                    if (!CheckCanContinue())
                        break;

                    // Cleared per user, or one user's failure would make every later user finish
                    // as Failed.
                    Context.error = null;

                    BackupSingleUser(user);
                }
            }
            catch (Exception ex)
            {
                LogError(ex);
            }
        }



        /// <summary>
        /// Backs up both kinds of chat for one user with a single counter, so successes and
        /// failures add up across one-on-one and group chats; whatever happens, the finally block
        /// settles the user's final status.
        /// </summary>
        private void BackupSingleUser(CommonApi.User user)
        {
            // Passed by reference into every chat backup, which pre-increments it and reports the
            // running totals to the progress writer.
            var count = new StatisticalCount { SuccessCount = 0, FailureCount = 0 };

            try
            {
                var userChatsFolder = PathHelper.getUserChatsFolder(Context.Job.DestinationPath, user.Email);

                // Marked once with no total so the user shows as started before the chat lists are
                // fetched.
                Context.teamsBackupProgressWriter.MarkInProgress(TeamsEntryItemKind.Chat, user.Email, null);

                UpdateUserMapping(user, StatusProcessing);

                List<ChatSummary> chats;
                List<GroupChatSummary> groupChat;

                try
                {
                    // A listing failure sets Context.error and returns; the finally block then
                    // records the user as Failed, and group chats are not listed at all if this
                    // call fails.
                    chats = Context.ChatBackupService.ListOneOnOneChats(user.Email);
                }
                catch (InvalidOperationException ex)
                {
                    Context.error = ex.Message;
                    return;
                }
                try
                {
                    groupChat = Context.GroupChatsBackupServices.ListGroupChats(user.Email);
                }
                catch (InvalidOperationException ex)
                {
                    Context.error = ex.Message;
                    return;
                }



                // The relative prefix is taken from the user's chats folder; one-on-one chats
                // compute their own from the partner subfolder instead.
                var chatCtx = new ChatsContext
                {
                    Chats = chats,
                    ChatsBackupFolder = userChatsFolder,
                    UserDisplayName = user.Name,
                    UserEmail = user.Email,
                    UserId = user.UserId,
                    RelativePathToResource = GetRelativePrefixToRoot(
                            userChatsFolder,
                            Context.Job.DestinationPath)
                };
                // The total sent to progress counts both kinds, e.g. 3 one-on-one chats and 2
                // group chats give "5".
                int total = chats.Count + groupChat.Count;
                Context.teamsBackupProgressWriter.MarkInProgress(TeamsEntryItemKind.Chat, user.Email, total.ToString());

                // One-on-one chats run before group chats; a stop during the first loop also ends
                // the second at its first check.
                ChatsItemsBackup(chatCtx, count);
                GroupItemsBackup(groupChat, chatCtx, count);
            }
            catch (Exception ex)
            {
                Context.error = ex.Message;
                LogError(ex);
            }
            finally
            {

                // Ensure user status is finalized
                FinalizeUserStatus(user);
            }
        }
        /// <summary>
        /// Picks the user's final state in priority order: a stop wins over an error, and only with
        /// neither is the user Completed. CheckCanContinue may wait here if the job is paused.
        /// </summary>
        private void FinalizeUserStatus(CommonApi.User user)
        {


            if (!CheckCanContinue())
            {
                UpdateUserMapping(user, StatusStopped);
                Context.teamsBackupProgressWriter.MarkStopped(TeamsEntryItemKind.Chat, user.Email, "Job is Stopped By User");
            }
            else if (!string.IsNullOrEmpty(Context.error))
            {
                UpdateUserMapping(user, StatusFailed, Context.error);
                Context.teamsBackupProgressWriter.MarkFailed(TeamsEntryItemKind.Chat, user.Email, Context.error);
            }
            else
            {
                UpdateUserMapping(user, StatusCompleted);
                Context.teamsBackupProgressWriter.MarkSuccess(TeamsEntryItemKind.Chat, user.Email);
            }
        }
        /// <summary>
        /// Finds the mapping row by UserId; the second lambda sets Status and changes Remark only
        /// when one is given, so an earlier remark survives a later status without one. The third
        /// lambda sets id, name and Kind "Users".
        /// </summary>
        private void UpdateUserMapping(CommonApi.User user, string status, string remark = null)
        {
            Context.UsersMappingWriter.UpdateItem(
                   t => t.UserId == user.UserId,
                   t =>
                   {
                       t.Status = status;
                       if (remark != null)
                           t.Remark = remark;
                   },
                   t => { t.UserId = user.UserId; t.UserName = user.Name; t.Kind = "Users"; }
               );
        }


        /// <summary>
        /// Backs up a user's group chats; any exception escaping the loop sets Context.error, so
        /// the user ends Failed and the remaining group chats are skipped.
        /// </summary>
        private void GroupItemsBackup(List<GroupChatSummary> groupChats,
                                        ChatsContext chatCtx, StatisticalCount count)
        {
            try
            {
                // Two chats of this user with the same name get apart: the later one adds its chat id.
                var usedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // Backup group chats
                foreach (var group in groupChats)
                {
                    if (!CheckCanContinue())
                        break;
                    var groupDisplayName = GetGroupChatDisplayName(group);
                    if (!usedNames.Add(groupDisplayName))
                        groupDisplayName = $"{groupDisplayName} {group.ChatId}";
                    var userGroupFolder = PathHelper.getUserGroupFolder(Context.Job.DestinationPath,
                                                                                chatCtx.UserEmail,
                                                                                groupDisplayName);

                    // When this chat id already has a file in ProcessedGroupChatKeys, that file is
                    // copied into this user's group folder, overwriting any existing one. No
                    // messages are fetched, and no count or report row is added.
                    if (Context.ProcessedGroupChatKeys.TryGetValue(group.ChatId, out string sourcePath))
                    {
                        string fileName = Path.GetFileName(sourcePath);
                        string destinationPath = Path.Combine(userGroupFolder, fileName);

                        File.Copy(sourcePath, destinationPath, true);
                    }
                    else
                    {
                        // Passed on as TempGroupBackupFolder; the backup below writes its HTML to
                        // UserGroupFolderPath.
                        var groupsFolder = PathHelper.getGroupChatsFolder(Context.Job.DestinationPath,
                                                                                groupDisplayName);

                        GroupContext Groupctx = new GroupContext
                        {
                            GroupId = group.ChatId,
                            GroupName = groupDisplayName,
                            UserEmail = chatCtx.UserEmail,
                            UserName = chatCtx.UserDisplayName,
                            UserId = chatCtx.UserId,
                            UserGroupFolderPath = userGroupFolder,
                            TempGroupBackupFolder = groupsFolder,

                            RelativePathToResource = GetRelativePrefixToRoot(
                                userGroupFolder,
                                Context.Job.DestinationPath)
                        };

                        BackupSingleChat(Groupctx, count);
                    }

                }
            }
            catch (Exception ex)
            {
                Context.error = ex.Message;
                LogError(ex);
            }
        }
        /// <summary>
        /// Backs up a user's one-on-one chats in order. Errors escaping the loop are only logged
        /// and do not set Context.error, so they alone do not mark the user Failed.
        /// </summary>
        private void ChatsItemsBackup(ChatsContext chatCtx, StatisticalCount count)
        {
            try
            {


                // Backup one-on-one chats
                foreach (var chat in chatCtx.Chats)
                {
                    if (!CheckCanContinue())
                        break;
                    // Per-chat failures are caught inside BackupSingleChat and counted there, so
                    // one bad chat does not end the loop.
                    BackupSingleChat(chatCtx, chat, count);
                }
            }
            catch (Exception ex)
            {
                LogError(ex);
            }
        }

        /// <summary>
        /// Backs up one group chat. The chat is shown as active first, then the messages are
        /// fetched and merged with the cache, attachments downloaded, HTML written, and cache and
        /// sync state saved in that order. Any failure is counted and recorded in the sync state,
        /// and the finally block always adds a report row and clears the active item.
        /// </summary>
        private void BackupSingleChat(GroupContext chatGroupCtx, StatisticalCount count)
        {
            var active = new TeamsEntryItemActive
            {
                ChannelKey = chatGroupCtx.GroupId,
                ChannelName = chatGroupCtx.GroupName,
                Kind = TeamsEntryActiveItemKind.GroupChat,
                DestinationDomain = chatGroupCtx.UserGroupFolderPath,
                Status = TeamsEntryActiveItemsStatus.Process
            };

            // Report row for the history writer; a group has no single email, so Email stays null.
            var userCount = new UsersReportItems
            {
                DisplayName = chatGroupCtx.GroupName,
                Email = null,
                DownloadedAttachmentCount = 0,
                FailedAttachmentCount = 0,
                SkippedAttachmentCount = 0,
                MessageCount = 0,
                Status = null,
                Remark = ""
            };

            // Default state used in full mode; in incremental mode it is replaced by the stored
            // state or a fresh one.
            var syncState = new ResourceSyncState
            {
                JobId = Context.Job.Id,
                ResourceType = SyncResourceType.Groups,
                ResourceId =  chatGroupCtx.GroupId                
            };

            try
            {

                Context.teamsBackupProgressWriter.SetActiveItem(active);

                // On stop it returns without touching sync state or counts; the finally block
                // still adds a report row, with null status, and removes the active item.
                if (!CheckCanContinue())
                {
                    Context.teamsBackupProgressWriter.MarkStopped(TeamsEntryItemKind.Chat, chatGroupCtx.UserEmail, "Job is Stopped By User");
                    return;
                }

                bool isFullBackup =
                    Context.Job.FilterOptions.Mode == BackupMode.Full;

                if (isFullBackup)
                {
                    // FULL BACKUP → ignore previous sync
                    syncState.LastSyncedAt = null;
                }
                else
                {
                    // INCREMENTAL → load previous sync state
                    var previous = Context.JsonSyncStateRepository.Get(
                    Context.Job.Id,SyncResourceType.Groups, chatGroupCtx.GroupId);

                    // With no stored state the fresh one has no LastSyncedAt, so the first
                    // incremental run passes a null syncDate, as in full mode.
                    syncState = previous ?? new ResourceSyncState
                    {
                        JobId = Context.Job.Id,
                        ResourceType = SyncResourceType.Groups,
                        ResourceId = chatGroupCtx.GroupId
                    };
                }


                List<BackupMessage> messages;
                try
                {
                    messages = Context.GroupChatsBackupServices.GetMessages(
                    chatId: chatGroupCtx.GroupId,
                    fromDate: Context.Job.FilterOptions.FromDate,
                    toDate: Context.Job.FilterOptions.ToDate,
                    syncDate: isFullBackup ? null : syncState.LastSyncedAt
                );
                }
                catch (Exception)
                {

                    throw;
                }

                List<BackupTab> tabs;
                try
                {
                    tabs = Context.GroupChatsBackupServices.GetChatTabs(chatGroupCtx.GroupId);
                }
                catch (Exception)
                {

                    throw;
                }

                // The newest LastModifiedDateTime in UTC becomes the next sync point, e.g.
                // messages modified at 10:00Z and 10:05Z give 10:05Z. With no messages the old
                // sync time is kept, and if every time is null the result is null and UtcNow is
                // used later.
                DateTime? lastMessageTime =
                        messages.Count > 0
                        ? messages
                            .Max(m => m.LastModifiedDateTime)?


            .UtcDateTime

                        : syncState.LastSyncedAt;


                //Deleted msg only available in incremental backup
                var cachedMessages = isFullBackup
                        ? new List<BackupMessage>()
                        : Context.MessageCacheRepository.Load(chatGroupCtx .GroupId);


                // Fetched messages that carry a DeletedDateTime are passed to the merger as
                // deletions, so earlier cached copies of them can be dropped.
                List<string> deletedMessageIds = messages
                    .Where(m => m.DeletedDateTime.HasValue==true)
                    .Select(m => m.MessageId)
                    .ToList();


                var mergedMessages = MessageCacheMerger.Merge(
                    cachedMessages,
                    messages,
                    deletedMessageIds);


                // Counts the merged messages, cached ones included, not just the ones fetched this
                // run.
                userCount.MessageCount = mergedMessages.Count;

                int downloaded = 0;
                int skipped = 0;
                int failed = 0;

                // Only freshly fetched messages get their attachments downloaded; cached messages
                // are assumed to have theirs from an earlier run. The three counters are filled by
                // reference.
                AttachmentDownloadHelper.DownloadAttachmentsForMessages(
                    Context.ChatBackupService,
                    messages,
                    Context.ResourceFolder,
                    Context.AttachmentManifest,
                    chatGroupCtx.RelativePathToResource,
                    Context.Logger,
                    ref downloaded,
                    ref skipped,
                    ref failed);


                userCount.DownloadedAttachmentCount = downloaded;
                userCount.FailedAttachmentCount = failed;
                userCount.SkippedAttachmentCount = skipped;

                // Tab links are attached to the merged list before building the HTML so that
                // cached messages get them too.
                MapHelper.AttachTabWebUrls(mergedMessages, tabs);


                var html = ChatHtmlBuilder.BuildGroupChat(
                    chatGroupCtx.GroupName,
                    mergedMessages,
                    tabs);
                // The file name is sanitized after adding the prefix, e.g. group "A/B" gives
                // "Group_A_B.html" on a platform where '/' is invalid; it is written as UTF-8
                // without a byte-order mark.
                File.WriteAllText(
                    Path.Combine(
                        chatGroupCtx.UserGroupFolderPath,
                        SanitizeForPath($"Group_{chatGroupCtx.GroupName}.html")),
                    html,
                     new System.Text.UTF8Encoding(false));


                // The cache is saved before the sync time moves forward, so the next incremental
                // run never starts after messages that were not cached.
                Context.MessageCacheRepository.Save(
                    chatGroupCtx.GroupId,
                    mergedMessages);

                // Falls back to the current UTC time when no message time is known.
                syncState.LastSyncedAt =
                     lastMessageTime ?? DateTime.UtcNow;
                syncState.Status = SyncStatus.Synced;
                syncState.ErrorMessage = null;

                Context.JsonSyncStateRepository.Save(syncState);

                active.Status = TeamsEntryActiveItemsStatus.Success;
                active.totalMsg = mergedMessages.Count.ToString();
                userCount.Status = "Success";
                // Pre-increment sends the new total, e.g. the third success reports 3.
                Context.teamsBackupProgressWriter.updateCount(TeamsEntryItemKind.Chat,
                    chatGroupCtx.UserEmail, ++count.SuccessCount, count.FailureCount);
                Context.teamsBackupProgressWriter.SetActiveItem(active);

            }
            catch (Exception ex)
            {
                // A failure before the sync time is set saves the previous LastSyncedAt with
                // status Failed, so the next incremental run fetches again from the same point.
                userCount.Status = StatusFailed;
                userCount.Remark = ex.Message;

                active.Status = TeamsEntryActiveItemsStatus.Failed;
                syncState.Status = SyncStatus.Failed;
                syncState.ErrorMessage = ex.Message;
                Context.JsonSyncStateRepository.Save(syncState);
                Context.teamsBackupProgressWriter.updateCount(TeamsEntryItemKind.Chat,
                    chatGroupCtx.UserEmail, count.SuccessCount, ++count.FailureCount);
                Context.teamsBackupProgressWriter.SetActiveItem(active);
                LogError(ex);
            }
            finally
            {
                // Runs on success, failure and stop alike, so every attempted chat gets one report
                // row.
                Context.HistroyReportWriter.AddUserItem(chatGroupCtx.UserId, userCount);
                Context.teamsBackupProgressWriter.RemoveActiveItem(chatGroupCtx.GroupId);
            }
        }

        /// <summary>
        /// Backs up one one-on-one chat, with the same sequence as the group version. It differs in
        /// that each chat gets a subfolder named after the partner's email, with its own relative
        /// prefix, and its tabs come from the group chat service.
        /// </summary>
        private void BackupSingleChat(ChatsContext chatCtx, ChatSummary chat, StatisticalCount count)
        {

            // The active item shows the user as channel name and the partner's display name as
            // destination.
            var active = new TeamsEntryItemActive
            {
                ChannelKey = chat.ChatId,
                ChannelName = chatCtx.UserDisplayName,
                Kind = TeamsEntryActiveItemKind.ChatOneToOne,
                DestinationDomain = chat.PartnerDisplayName,
                Status = TeamsEntryActiveItemsStatus.Process
            };

            var userCount = new UsersReportItems
            {
                DisplayName = chat.PartnerDisplayName,
                Email = chat.PartnerEmail,
                DownloadedAttachmentCount = 0,
                FailedAttachmentCount = 0,
                SkippedAttachmentCount = 0,
                MessageCount = 0,
                Status = null,
                Remark = ""
            };

            var syncState = new ResourceSyncState
            {
                JobId = Context.Job.Id,
                ResourceType = SyncResourceType.Chat,
                ResourceId = chat.ChatId
            };

                
            try
            {
                Context.teamsBackupProgressWriter.SetActiveItem(active);
                if (!CheckCanContinue())
                {
                    Context.teamsBackupProgressWriter.MarkStopped(TeamsEntryItemKind.Chat, chatCtx.UserEmail,"Job is Stopped By User");
                    return;
                }

                bool isFullBackup =
                    Context.Job.FilterOptions.Mode == BackupMode.Full;

                if (isFullBackup)
                {
                    // FULL BACKUP → ignore previous sync
                    syncState.LastSyncedAt = null;
                }
                else
                {
                    // INCREMENTAL → load previous sync state
                    var previous = Context.JsonSyncStateRepository.Get(
                            Context.Job.Id, SyncResourceType.Chat, chat.ChatId);

                    // A missing stored state gives a fresh one with no LastSyncedAt, so the first
                    // incremental fetch passes a null syncDate.
                    syncState = previous ?? new ResourceSyncState
                    {
                        JobId = Context.Job.Id,
                        ResourceType = SyncResourceType.Chat,
                        ResourceId = chat.ChatId
                    };
                }

                List<BackupMessage> messages = Context.ChatBackupService.GetMessages(
                        chatId: chat.ChatId,
                        fromDate: Context.Job.FilterOptions.FromDate,
                        toDate: Context.Job.FilterOptions.ToDate,
                        syncDate: isFullBackup ? null : syncState.LastSyncedAt );
                // Same rule as for groups: newest modification time in UTC, or the previous sync
                // time when nothing was fetched.
                DateTime? lastMessageTime =
                        messages.Count > 0
                        ? messages
                            .Max(m => m.LastModifiedDateTime)?
            .            UtcDateTime
                        : syncState.LastSyncedAt;

                //Deleted msg only available in incremental backup
                var cachedMessages = isFullBackup
                        ? new List<BackupMessage>()
                        : Context.MessageCacheRepository.Load(chat.ChatId);


                List<string> deletedMessageIds = messages
                    .Where(m => m.DeletedDateTime.HasValue==true)
                    .Select(m => m.MessageId)
                    .ToList();


                var mergedMessages = MessageCacheMerger.Merge(
                    cachedMessages,
                    messages,
                    deletedMessageIds);


                // Tabs are fetched after the merge; a failure here still lands in the catch and
                // marks the chat Failed.
                List<BackupTab> tabs =
                    Context.GroupChatsBackupServices.GetChatTabs(chat.ChatId);

                userCount.MessageCount = mergedMessages.Count;
                // One folder per partner email; a null PartnerEmail throws inside SanitizeForPath
                // and the chat is counted as failed.
                var folder = Path.Combine(chatCtx.ChatsBackupFolder, SanitizeForPath(chat.PartnerEmail));

                Directory.CreateDirectory(folder);

                // The folder is one level below the chats folder, so its prefix has one more "../"
                // than the user's.
                var relativePath = GetRelativePrefixToRoot(
                          folder,
                          Context.Job.DestinationPath);

                int downloaded = 0;
                int skipped = 0;
                int failed = 0;

                AttachmentDownloadHelper.DownloadAttachmentsForMessages(
                    Context.ChatBackupService,
                    messages,
                    Context.ResourceFolder ,
                    Context.AttachmentManifest,
                    relativePath,
                    Context.Logger,
                    ref downloaded,
                    ref skipped,
                    ref failed);


                userCount.DownloadedAttachmentCount = downloaded;
                userCount.FailedAttachmentCount = failed;
                userCount.SkippedAttachmentCount = skipped;

                MapHelper.AttachTabWebUrls(mergedMessages, tabs);

                var html = ChatHtmlBuilder.Build(
                    chatCtx.UserDisplayName,
                    chat.PartnerDisplayName,
                    mergedMessages,
                    tabs);
                // No separator follows "Chat", e.g. user "Ann" and partner "Bob" give
                // "ChatAnn_Bob.html".
                File.WriteAllText(
                    Path.Combine(folder, SanitizeForPath("Chat" +
                                chatCtx.UserDisplayName + "_" + chat.PartnerDisplayName + ".html")),
                    html,
                    new System.Text.UTF8Encoding(false));

                Context.MessageCacheRepository.Save(
                            chat.ChatId,
                            mergedMessages);

                // Moves the sync point only after the HTML and the cache are written.
                syncState.LastSyncedAt =
                    lastMessageTime ?? DateTime.UtcNow;
                syncState.Status = SyncStatus.Synced;
                syncState.ErrorMessage = null;

                Context.JsonSyncStateRepository.Save(syncState);

                active.Status = TeamsEntryActiveItemsStatus.Success;
                active.totalMsg = mergedMessages.Count.ToString();
                userCount.Status = "Success";
                Context.teamsBackupProgressWriter.updateCount(TeamsEntryItemKind.Chat,
                    chatCtx.UserEmail, ++count.SuccessCount, count.FailureCount);
                Context.teamsBackupProgressWriter.SetActiveItem(active);
            }
            catch (Exception ex)
            {
                userCount.Status = StatusFailed;
                userCount.Remark = ex.Message;

                active.Status = TeamsEntryActiveItemsStatus.Failed;
                syncState.Status = SyncStatus.Failed;
                syncState.ErrorMessage = ex.Message;
                // In incremental mode this saves the stored state unchanged except for status and
                // error, so the next run retries from the same time.
                Context.JsonSyncStateRepository.Save(syncState);
                Context.teamsBackupProgressWriter.updateCount(TeamsEntryItemKind.Chat,
                    chatCtx.UserEmail, count.SuccessCount, ++count.FailureCount);
                Context.teamsBackupProgressWriter.SetActiveItem(active);
                LogError(ex);
            }
            finally
            {

                Context.HistroyReportWriter.AddUserItem(chatCtx.UserId, userCount);
                Context.teamsBackupProgressWriter.RemoveActiveItem(chat.ChatId);

            }
        }

        /// <summary>
        /// Replaces each character the running platform forbids in file names with '_', e.g. "a:b"
        /// becomes "a_b" where ':' is invalid; the input is treated as one file name.
        /// </summary>
        private static string SanitizeForPath(string input)
        {
            foreach (char c in Path.GetInvalidFileNameChars())
                input = input.Replace(c, '_');
            return input;
        }

        /// <summary>
        /// Returns one "../" per folder level from leafFolder up to outputRoot, e.g. root C:\out
        /// with leaf C:\out\Chats\ann gives "Chats\ann", depth 2, so "../../". The leaf is assumed
        /// to lie inside the root: only the root's length is cut off, and a leaf no longer than the
        /// root gives "".
        /// </summary>
        private static string GetRelativePrefixToRoot(string leafFolder, string outputRoot)
        {
            var root = Path.GetFullPath(outputRoot);
            var leaf = Path.GetFullPath(leafFolder);
            var rel = (leaf.Length > root.Length ? leaf.Substring(root.Length) : "")
                .Trim(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

            if (string.IsNullOrEmpty(rel))
                return "";

            int depth = rel.Split(
                new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar },
                StringSplitOptions.RemoveEmptyEntries).Length;

            return string.Concat(Enumerable.Repeat("../", depth));
        }
        /// <summary>
        /// Says whether work may go on; with no controller it always continues. After WaitIfPaused
        /// returns, ShouldStop is asked again, so a stop requested during a pause still ends the
        /// work.
        /// </summary>
        private bool CheckCanContinue()
        {
            var controller = Context?.ExecutionController;
            if (controller == null)
                return true;

            controller.CheckExecutionState();

            if (controller.ShouldStop())
                return false;

            controller.WaitIfPaused();

            return !controller.ShouldStop();
        }
        /// <summary>
        /// Logs only the exception message, and swallows any failure of the logger itself.
        /// </summary>
        private void LogError(Exception ex)
        {
            try
            {
                Context?.Logger?.WriteLog("[Exception] " + ex.Message, 766, "LogError");
            }
            catch
            {
                //logs should never break the main flow
            }
        }

        /// <summary>
        /// Picks a readable group name: the topic if set, else "Group chat &lt;id&gt;" when there
        /// are no members, else up to four member names. For example, members A to F give "A, B, C,
        /// D and 2 more".
        /// </summary>
        private static string GetGroupChatDisplayName(GroupChatSummary group)
        {
            if (!string.IsNullOrWhiteSpace(group.Topic))
            {
                return group.Topic;
            }

            if (group.MemberDisplayNames.Count == 0)
            {
                return $"Group chat {group.ChatId}";
            }

            var members = group.MemberDisplayNames.Take(4).ToList();
            var label = string.Join(", ", members);

            if (group.MemberDisplayNames.Count > 4)
            {
                label += $" and {group.MemberDisplayNames.Count - 4} more";
            }

            return label;
        }
    }
}
