/*
 * Backs up the Teams group chats of each selected user into the job's destination path, and
 * reports all of them under one dashboard entry. The constructor builds a GlobalContext that holds
 * the token handler, the group-chat service and a shared dictionary of chats already written.
 * backup walks the users, lists each user's chats, downloads attachments, renders the messages to
 * HTML and writes the page both to a shared group-chats folder and to the user's own folder. The
 * dictionary maps a chat id to its shared HTML path, so a chat met again for a later user is
 * copied instead of being rendered again. Stop and pause requests are checked through
 * CheckCanContinue before each user and before each chat's files are written.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CommonApi;
using LocalOprations;
using AldeNor;

namespace EnumTeamsBackup
{
    public class EnumGroupBackup
    {
        /// <summary>
        /// The state every method reads. It is built once in the constructor and never replaced.
        /// </summary>
        private GlobalContext Context;
        /// <summary>
        /// The dashboard entry id. Every MarkInProgress, MarkFailed, MarkSuccess, MarkStopped and
        /// updateCount call passes it, so the chats of all users are counted under this single
        /// Group entry.
        /// </summary>
        private string _groupReadWriteIdDashBoard = "Group123";
        /// <summary>
        /// Creates the token handler from the source credential and derives the resource folder and
        /// RecodeResource.json path from the destination. groupProcessDict is stored as
        /// ProcessedGroupChatKeys, so entries added during backup land in the dictionary the caller
        /// passed in.
        /// </summary>
        public EnumGroupBackup(JobModel job, ExecutionController executionController, LogGenerator logger, bool isDemo, AttachmentManifest attachmentManifest, Dictionary<string, string> groupProcessDict, TeamsBackupProgressWriter progressWrite)
        {
            var tokkenHandler = new TokkenHandler(job.SourceCredential.TenantId, job.SourceCredential.ClientId, job.SourceCredential.ClientSecret,logger);
            string resourceFolder = PathHelper.getResourceFolder(job.DestinationPath);
            string recoderResourcePath = Path.Combine(resourceFolder, "RecodeResource.json");
            var groupChatsBackupServices = new GroupChatsBackup(tokkenHandler, logger,executionController);
            Context = new GlobalContext
            {
                Job = job,
                ExecutionController = executionController,
                IsDemo = isDemo,
                Logger = logger,
                GroupChatsBackupServices = groupChatsBackupServices,
                ResourceFolder = resourceFolder,
                RecoderResourcePath = recoderResourcePath,
                TokkenHandler = tokkenHandler,
                AttachmentManifest = attachmentManifest,
                ProcessedGroupChatKeys = groupProcessDict,
                teamsBackupProgressWriter = progressWrite,
                error=null
            };
        }
        /// <summary>
        /// Processes users in the order of Job.UsersSelected. Any exception that escapes the
        /// per-user handling is logged by the outer catch and ends the run without rethrowing.
        /// </summary>
        public void backup()
        {
            try
            {
                foreach (var user in Context.Job.UsersSelected)
                {
                    string error = null;
                    // The counts restart at zero for each user while the dashboard id stays the
                    // same, so each updateCount reports only the current user's totals.
                    StatisticalCount statisticalCount = new StatisticalCount{SuccessCount=0,FailureCount=0};
                    // This check comes before the per-user try, so returning here ends the whole
                    // run and this user's finally does not run.
                    if (!CheckCanContinue())
                    {
                        return;
                    }
                    PathHelper.getUserChatsFolder(Context.Job.DestinationPath, user.Email);
                    Context.teamsBackupProgressWriter.MarkInProgress(TeamsEntryItemKind.Group, _groupReadWriteIdDashBoard, null);
                    try
                    {
                        //get the group chats
                        List<GroupChatSummary> groups;
                        try
                        {
                            groups = Context.GroupChatsBackupServices.ListGroupChats(user.Email);

                            if (!string.IsNullOrEmpty(error))
                            {
                                Context.teamsBackupProgressWriter.MarkFailed(TeamsEntryItemKind.Group, _groupReadWriteIdDashBoard, error);
                                groups = new List<GroupChatSummary>();
                                return;
                            }
                        }
                        catch (InvalidOperationException ex)
                        {
                            error = ex.Message;
                            Context.teamsBackupProgressWriter.MarkFailed(TeamsEntryItemKind.Group, _groupReadWriteIdDashBoard, ex.Message);
                            groups = new List<GroupChatSummary>();
                            // This user is left and the next one runs; the finally below still
                            // marks the entry.
                            continue;
                        }

                        // Marks the entry in progress again, now with the chat count as text, for
                        // example "7" for seven chats.
                        Context.teamsBackupProgressWriter.MarkInProgress(TeamsEntryItemKind.Group, _groupReadWriteIdDashBoard, groups.Count().ToString());

                        // backup each group chat

                        foreach (var group in groups)
                        {
                            string displayName = GetGroupChatDisplayName(group);
                            string folderName = SanitizeForPath(displayName);
                            // Another chat already saved under this name keeps it; this one is told apart by its chat id.
                            if (Context.ProcessedGroupChatKeys.Any(p => p.Key != group.ChatId && Path.GetFileName(Path.GetDirectoryName(p.Value)) == folderName))
                                folderName = SanitizeForPath($"{displayName} {group.ChatId}");
                            // The user folder and the shared folder are both built from the same
                            // folderName, so a renamed collision applies to both.
                            string groupFolder = PathHelper.getUserGroupFolder(Context.Job.DestinationPath, user.Email, folderName);
                            string groupChatsFolder = PathHelper.getGroupChatsFolder(Context.Job.DestinationPath, folderName);
                            TeamsEntryItemActive teamsItem = new TeamsEntryItemActive()
                            {
                                ChannelKey = group.ChatId,
                                ChannelName = displayName,
                                Kind = TeamsEntryActiveItemKind.GroupChat,
                                DestinationDomain = groupFolder,
                                Status=TeamsEntryActiveItemsStatus.Process,
                            };
                            try
                            {
                                // The chat is shown as active before its messages are fetched. The
                                // finally below removes it by ChatId on every path, including
                                // continue and return.
                                Context.teamsBackupProgressWriter.SetActiveItem(teamsItem);
                                var messages = Context.GroupChatsBackupServices.GetMessages(group.ChatId);
                                
                                if (!string.IsNullOrEmpty(error))
                                {
                                    Context.teamsBackupProgressWriter.updateCount(TeamsEntryItemKind.Group, _groupReadWriteIdDashBoard, statisticalCount.SuccessCount, ++statisticalCount.FailureCount);
                                    teamsItem.Status=TeamsEntryActiveItemsStatus.Failed;
                                    Context.teamsBackupProgressWriter.SetActiveItem(teamsItem);
                                    groups = new List<GroupChatSummary>();
                                    return;
                                }

                                //Checking can continue or not before downloading attachment and writing html fils
                                if (!CheckCanContinue())
                                {
                                    // This return ends the whole backup. The enclosing finally
                                    // still runs, finds the stop request and marks the entry
                                    // stopped.
                                    return;
                                }

                                // A chat already written for an earlier user is copied from its
                                // shared HTML. The continue skips the success count and the status
                                // update for that chat.
                                if (Context.ProcessedGroupChatKeys.TryGetValue(group.ChatId, out var existingHtml))
                                {
                                    // Deduped: copy the existing HTML to this user's folder and skip download.
                                    Directory.CreateDirectory(groupChatsFolder);
                                    var copyTarget = Path.Combine(groupFolder, Path.GetFileName(existingHtml));
                                    File.Copy(existingHtml, copyTarget, overwrite: true);
                                    continue;
                                }

                                int success = 0, skipped = 0, failed = 0;
                                // Attachments are saved under ResourceFolder. The prefix from
                                // GetRelativePrefixToRoot lets links in the HTML, which lives in
                                // groupChatsFolder, climb back to the destination root.
                                AttachmentDownloadHelper.DownloadAttachmentsForMessages(
                                    Context.GroupChatsBackupServices, messages, Context.ResourceFolder,
                                    Context.AttachmentManifest,
                                    GetRelativePrefixToRoot(groupChatsFolder, Context.Job.DestinationPath),
                                    Context.Logger,
                                    ref success, ref skipped, ref failed);

                                var html = ChatHtmlBuilder.BuildGroupChat(displayName, messages);
                                var sharedHtmlPath = Path.Combine(groupChatsFolder, "GroupChats.html");
                                var userHtmlPath = Path.Combine(groupFolder, "GroupChats.html");
                                // The same HTML goes to both locations. The shared path is
                                // recorded only after both writes succeed, so if a write throws,
                                // the chat is counted as failed, stays unrecorded and is built
                                // again when the next user who has it is processed.
                                File.WriteAllText(sharedHtmlPath, html);
                                File.WriteAllText(userHtmlPath, html);
                                Context.ProcessedGroupChatKeys[group.ChatId] = sharedHtmlPath;
                                // The prefix increment raises SuccessCount before it is passed, so
                                // the first chat reports 1.
                                Context.teamsBackupProgressWriter.updateCount(TeamsEntryItemKind.Group, _groupReadWriteIdDashBoard, ++statisticalCount.SuccessCount, statisticalCount.FailureCount);
                                teamsItem.Status=TeamsEntryActiveItemsStatus.Success;
                                Context.teamsBackupProgressWriter.SetActiveItem(teamsItem);
                            }
                            catch (Exception ex)
                            {
                                // A failure on one chat is counted, marked on its item and logged,
                                // and the loop moves on to the next chat.
                                Context.teamsBackupProgressWriter.updateCount(TeamsEntryItemKind.Group, _groupReadWriteIdDashBoard, statisticalCount.SuccessCount, ++statisticalCount.FailureCount);
                                teamsItem.Status = TeamsEntryActiveItemsStatus.Failed;
                                Context.teamsBackupProgressWriter.SetActiveItem(teamsItem);
                                LogError(ex);
                            }
                            finally
                            {
                                Context.teamsBackupProgressWriter.RemoveActiveItem(group.ChatId);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Catches failures outside the per-chat try, such as an exception from
                        // ListGroupChats of a type other than InvalidOperationException, and moves
                        // on to the next user.
                        LogError(ex);
                    }
                    finally
                    {
                        // The group entry ends as stopped when a stop was requested, stays failed
                        // when listing the chats failed, and ends as success otherwise.
                        if (!CheckCanContinue())
                        {
                            Context.teamsBackupProgressWriter.MarkStopped(TeamsEntryItemKind.Group, _groupReadWriteIdDashBoard, "Job is Stopped By User");
                        }
                        else if (string.IsNullOrEmpty(error))
                        {
                            Context.teamsBackupProgressWriter.MarkSuccess(TeamsEntryItemKind.Group, _groupReadWriteIdDashBoard);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Last-resort catch for anything thrown outside the per-user handling, such as
                // enumerating UsersSelected.
                LogError(ex);
            }
        }
        private void groupBackupItems(GroupContext groupCtx)
        {

        }

        /// <summary>
        /// Picks the label used for the HTML title and for the folder name.
        /// </summary>
        private static string GetGroupChatDisplayName(GroupChatSummary group)
        {
            // Use the topic when the chat has one; otherwise fall back to the joined
            // member list.
            if (!string.IsNullOrWhiteSpace(group.Topic)) return group.Topic;
            // A chat with no topic and no members still gets a distinct label through its id.
            if (group.MemberDisplayNames.Count == 0) return $"Group chat {group.ChatId}";
            var preview = group.MemberDisplayNames.Take(4).ToList();
            var names = string.Join(", ", preview);
            // Shows at most four names. For six members A to F the label is "A, B, C, D and 2
            // more".
            if (group.MemberDisplayNames.Count > 4) names += $" and {group.MemberDisplayNames.Count - 4} more";
            return names;
        }
        /// <summary>
        /// Replaces each invalid file-name character with '_'. If the result is empty or made only
        /// of dots and spaces, it becomes the same number of underscores, at least one, so ".."
        /// gives "__" and "" gives "_".
        /// </summary>
        private static string SanitizeForPath(string input)
        {
            foreach (var c in Path.GetInvalidFileNameChars())
                input = input.Replace(c, '_');
            if (input.Trim('.', ' ').Length == 0)
                input = new string('_', Math.Max(input.Length, 1));
            return input;
        }

        /// <summary>
        /// Counts the subfolder segments between <paramref name="outputRoot"/> and
        /// <paramref name="leafFolder"/> and returns the matching number of "../" hops the
        /// HTML viewer needs to walk back to the root (where resources/ lives).
        /// </summary>
        private static string GetRelativePrefixToRoot(string leafFolder, string outputRoot)
        {
            // Both paths are normalised with GetFullPath so their lengths can be compared. The
            // tail is cut by length alone, so leafFolder must lie under outputRoot. For example,
            // root C:\out and leaf C:\out\a\b give the tail "a\b", two hops and "../../".
            var root = Path.GetFullPath(outputRoot);
            var leaf = Path.GetFullPath(leafFolder);
            var tail = leaf.Length > root.Length ? leaf.Substring(root.Length) : "";
            tail = tail.Trim(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            if (string.IsNullOrEmpty(tail)) return "";
            var hops = tail.Split(new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar }, StringSplitOptions.RemoveEmptyEntries).Length;
            return string.Concat(Enumerable.Repeat("../", hops));
        }
        /// <summary>
        /// Returns true when there is no controller. Stop is checked both before and after
        /// WaitIfPaused, so a stop requested while paused is still honoured once the wait ends.
        /// </summary>
        private bool CheckCanContinue()
        {
            var ctrl = Context?.ExecutionController;
            if (ctrl == null) return true;
            ctrl.CheckExecutionState();
            if (ctrl.ShouldStop()) return false;
            ctrl.WaitIfPaused();
            return !ctrl.ShouldStop();
        }

        /// <summary>
        /// Any exception from the logger is swallowed so that logging can never break the backup.
        /// Only the message is written.
        /// </summary>
        private void LogError(Exception ex)
        {
            try
            {
                Context?.Logger?.WriteLog(
                    $"[Exception] {ex.Message}",
                    289,
                    nameof(LogError)
                );
            }
            catch
            {
            }
        }
    }
}
