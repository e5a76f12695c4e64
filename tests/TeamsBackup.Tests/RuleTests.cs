/*
 * Unit tests for the storage and helper rules that the engine and dashboard share: numbered XML
 * chunk files, output folder names and long-path prefixes, DPAPI round trips, the mutex-guarded
 * JSON writer and XML mapping store, progress rows, sync state, sessions, history reports, the
 * execution-state controller, cache merging and HTML page building. Each test instance has its own
 * temp directory and a fresh job id, so per-job files from other tests are not seen. Several tests
 * also check that a writer that cannot get its lock, or that finds a file cut short, leaves the
 * file as it was.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CommonApi;
using LocalOprations;
using Xunit;

namespace TeamsBackup.Tests
{
    /// <summary>The rules the engine's and the dashboard's jobs rest on.</summary>
    public class RuleTests
    {
        private readonly string _dir = Directory.CreateTempSubdirectory("rules").FullName;
        private readonly string _jobId = Guid.NewGuid().ToString();

        [Fact]
        public void XmlChunkFilesSortNumericallyAndRollOverAtTheSizeLimit()
        {
            string dir = Path.Combine(_dir, "chunks");
            // For a folder with no chunks, the next path is 0.xml. The call creates the folder,
            // which the writes below rely on, but not the file.
            Assert.Equal(Path.Combine(dir, "0.xml"), PathHelper.GetNextSequenceFilePath(dir, 10));
            Assert.False(File.Exists(Path.Combine(dir, "0.xml")));
            foreach (var name in new[] { "9", "10", "2", "notes" })
                File.WriteAllText(Path.Combine(dir, name + ".xml"), "x");
            // Numbered names sort as numbers, not text, so 10 comes after 9; a non-numeric name
            // sorts after all numbered ones.
            Assert.Equal(new[] { "2", "9", "10", "notes" }, PathHelper.GetAllXmlFiles(dir).Select(Path.GetFileNameWithoutExtension));

            File.Delete(Path.Combine(dir, "notes.xml"));
            // The highest numbered file, 10.xml, is still returned while it is under the 10-byte
            // limit, since "x" is one byte. Once it holds exactly 10 bytes it counts as full, and
            // the next path is 11.xml.
            Assert.Equal(Path.Combine(dir, "10.xml"), PathHelper.GetNextSequenceFilePath(dir, 10));
            File.WriteAllText(Path.Combine(dir, "10.xml"), "0123456789");
            Assert.Equal(Path.Combine(dir, "11.xml"), PathHelper.GetNextSequenceFilePath(dir, 10));
        }

        [Fact]
        public void OutputFoldersAreSanitizedAndLongPathsPrefixedOnce()
        {
            // The '/' in the team name becomes '_', and the channel folder is created on disk.
            string channel = PathHelper.getChannelsFolder(_dir, "R&D/Ops", "General");
            Assert.Equal(Path.Combine(_dir, "Teams", "R&D_Ops", "General"), channel);
            Assert.True(Directory.Exists(channel));
            Assert.Equal(Path.Combine(_dir, "Users-Chat", "bob@contoso.example", "Groups", "Launch crew"),
                PathHelper.getUserGroupFolder(_dir, "bob@contoso.example", "Launch crew"));
            // A null group name yields null rather than a path.
            Assert.Null(PathHelper.getUserGroupFolder(_dir, "bob@contoso.example", null));

            // Relative and empty paths pass through unchanged; a short absolute path is normalized
            // ("a/../b" becomes "b") without a prefix.
            Assert.Equal("relative/dir", LongPathHandler.EnsureLongPath("relative/dir"));
            Assert.Equal("", LongPathHandler.EnsureLongPath(""));
            Assert.Equal(Path.Combine(_dir, "b"), LongPathHandler.EnsureLongPath(Path.Combine(_dir, "a", "..", "b")));
            // A 260-character segment pushes the path past the classic Windows limit, so it gets
            // the \\?\ prefix. Applying EnsureLongPath or HandleLongFilePath again leaves an
            // already prefixed path as it is.
            string longPath = LongPathHandler.EnsureLongPath(Path.Combine(_dir, new string('x', 260)));
            Assert.StartsWith(@"\\?\", longPath);
            Assert.Equal(longPath, LongPathHandler.EnsureLongPath(longPath));
            string handled = longPath;
            new LongPathHandler().HandleLongFilePath(ref handled);
            Assert.Equal(longPath, handled);
        }

        [Fact]
        public void CredentialsRoundTripAndBlankPassesThrough()
        {
            // Encrypt returns text that differs from its input and that Decrypt turns back into
            // it. Empty stays empty, null decrypts to null, and text that is not base64 throws
            // FormatException.
            string secret = DpapiEncryption.Encrypt("contoso-backup-secret");
            Assert.NotEqual("contoso-backup-secret", secret);
            Assert.Equal("contoso-backup-secret", DpapiEncryption.Decrypt(secret));
            Assert.Equal("", DpapiEncryption.Encrypt(""));
            Assert.Null(DpapiEncryption.Decrypt(null));
            Assert.Throws<FormatException>(() => DpapiEncryption.Decrypt("not base64!"));
        }

        [Fact]
        public void JsonWriterUpdatesInPlaceAndLeavesACorruptFileAlone()
        {
            var writer = new JsonWriter<JobStateStore>(Path.Combine(_dir, "jobs.json"));
            // A missing file reads as an empty store.
            Assert.Empty(writer.Read().ListOfJobs);
            // Update reads the store, applies the change and writes it back; the enum is saved by
            // name, as the "Paused" check shows.
            writer.Update(s => s.ListOfJobs.Add(new JobListItem { JobId = "a", Status = JobExecutionStateEnum.Active }));
            writer.Update(s => s.ListOfJobs.Single().Status = JobExecutionStateEnum.Paused);
            Assert.Equal(JobExecutionStateEnum.Paused, writer.Read().ListOfJobs.Single().Status);
            Assert.Contains("\"Paused\"", File.ReadAllText(Path.Combine(_dir, "jobs.json")));

            // When the file cannot be parsed, Update writes nothing and leaves the broken text in
            // place, while Read returns an empty store.
            File.WriteAllText(Path.Combine(_dir, "jobs.json"), "{ broken");
            writer.Update(s => s.ListOfJobs.Add(new JobListItem { JobId = "b" }));
            Assert.Equal("{ broken", File.ReadAllText(Path.Combine(_dir, "jobs.json")));
            Assert.Empty(writer.Read().ListOfJobs);

            // Another process still writing past the wait: nothing is written over its work.
            using var held = new System.Threading.ManualResetEventSlim();
            // The holder thread takes the named mutex that is given to the writer and keeps it
            // until the event is set. The sleep lets the holder own it first; Write then returns
            // without writing, so the broken text remains.
            var holder = new System.Threading.Thread(() =>
            {
                using var other = new System.Threading.Mutex(false, "held-" + _jobId);
                other.WaitOne();
                held.Wait();
                other.ReleaseMutex();
            });
            holder.Start();
            var blocked = new JsonWriter<JobStateStore>(Path.Combine(_dir, "jobs.json"), "held-" + _jobId);
            System.Threading.Thread.Sleep(200);
            blocked.Write(new JobStateStore());
            held.Set();
            holder.Join();
            Assert.Equal("{ broken", File.ReadAllText(Path.Combine(_dir, "jobs.json")));
        }

        [Fact]
        public void MappingStoreUpdatesTheFirstMatchOrAppendsAndSeedsOnlyOnce()
        {
            var store = new GenericMappingFileStore<UserMapping>(Path.Combine(_dir, "users.xml"));
            Assert.Empty(store.Load());
            // Seed only fills an empty store, so the second call, with u9, is ignored.
            store.Seed(new List<UserMapping> { new UserMapping { UserId = "u1", Status = "Queued" } });
            store.Seed(new List<UserMapping> { new UserMapping { UserId = "u9" } });
            store.UpdateItem(u => u.UserId == "u1", u => u.Status = "Completed");
            // UpdateItem changes only the first match. The third delegate initializes a new item,
            // which is appended when nothing matches.
            store.UpdateItem(u => u.UserId == "u2", u => u.Status = "Failed", u => u.UserId = "u2");

            var users = store.Load();
            Assert.Equal(new[] { "u1", "u2" }, users.Select(u => u.UserId));
            Assert.Equal(new[] { "Completed", "Failed" }, users.Select(u => u.Status));

            // A lock left by a writer that died is taken over, and a file cut short by such a
            // writer is not overwritten.
            string path = Path.Combine(_dir, "users.xml");
            // Builds the mutex name for this path: the prefix plus the hex SHA-1 of the
            // upper-cased path. The thread takes that mutex and exits without releasing it, which
            // abandons the mutex; the store's next wait acquires it instead of blocking.
            string name = "GenericMappingFileStore_" + Convert.ToHexString(System.Security.Cryptography.SHA1.HashData(System.Text.Encoding.UTF8.GetBytes(path.ToUpperInvariant())));
            var dead = new System.Threading.Thread(() => new System.Threading.Mutex(false, name).WaitOne());
            dead.Start();
            dead.Join();
            // Cutting the XML to 150 characters leaves it malformed, and UpdateItem then leaves
            // the file unchanged rather than overwriting it.
            string cut = File.ReadAllText(path)[..150];
            File.WriteAllText(path, cut);
            store.UpdateItem(u => u.UserId == "u3", u => u.Status = "Queued", u => u.UserId = "u3");
            Assert.Equal(cut, File.ReadAllText(path));
        }

        [Fact]
        public void ProgressRowsAreFoundAgainWithoutASeed()
        {
            // Without a seed, MarkInProgress adds the row and later calls find it again by kind
            // and name. The same name under another kind makes a second row.
            var progress = new TeamsBackupProgressWriter(_jobId);
            progress.MarkInProgress(TeamsEntryItemKind.Group, "Launch crew", "3");
            progress.updateCount(TeamsEntryItemKind.Group, "Launch crew", 3, 0);
            progress.MarkSuccess(TeamsEntryItemKind.Group, "Launch crew");
            progress.MarkInProgress(TeamsEntryItemKind.Chat, "Launch crew", null);

            var rows = new JsonWriter<GenericProgressReport<TeamsEntryItem>>(TeamDashboardPathHelper.GetProgressFilePath(_jobId)).Read().Files;
            Assert.Equal(new[] { TeamsEntryItemKind.Group, TeamsEntryItemKind.Chat }, rows.Select(r => r.Kind));
            Assert.Equal((TeamsEntryItemsStatus.Success, "3"), (rows[0].Status, rows[0].NumOfSuccess));
        }

        [Fact]
        public void SyncStateIsKeptOncePerJobTypeAndResource()
        {
            // Records are keyed on job, resource type and resource id. Saving the same key
            // replaces the earlier record, while the same id under another type is kept
            // separately, which gives two records for the job.
            var repo = new JsonSyncStateRepository(_jobId);
            repo.Save(new ResourceSyncState { JobId = _jobId, ResourceType = SyncResourceType.ChannelMessages, ResourceId = "c1", DeltaLink = "first" });
            repo.Save(new ResourceSyncState { JobId = _jobId, ResourceType = SyncResourceType.ChannelMessages, ResourceId = "c1", DeltaLink = "second" });
            repo.Save(new ResourceSyncState { JobId = _jobId, ResourceType = SyncResourceType.Chat, ResourceId = "c1", DeltaLink = "chat" });

            Assert.Equal("second", repo.Get(_jobId, SyncResourceType.ChannelMessages, "c1").DeltaLink);
            Assert.Equal("chat", repo.Get(_jobId, SyncResourceType.Chat, "c1").DeltaLink);
            // An unknown resource id returns null.
            Assert.Null(repo.Get(_jobId, SyncResourceType.ChannelMessages, "c2"));
            Assert.Equal(2, repo.GetAllForJob(_jobId).Count);
        }

        [Fact]
        public void SessionsNumberInOrderAndOnlyRunningOnesAreFound()
        {
            var sessions = new XmlSessionService(_jobId);
            // Session ids are sequential strings starting at "1".
            Assert.Equal("1", sessions.StartSession());
            Assert.Equal("2", sessions.StartSession());
            // Ending a session with a status and remark stamps its EndTime. GetRunningSession
            // returns the session not yet ended; ending "2" with the defaults leaves none running.
            sessions.EndSession("1", "Failed", "Do Not Have License");

            var first = sessions.GetAllSessions().First();
            Assert.Equal(("Failed", "Do Not Have License"), (first.Status, first.Remark));
            Assert.NotNull(first.EndTime);
            Assert.Equal("2", sessions.GetRunningSession().SessionId);
            sessions.EndSession("2");
            Assert.Null(sessions.GetRunningSession());
        }

        [Fact]
        public void HistoryKeepsReportRowsPerTeamAndUser()
        {
            // History is kept per job and session id, with team and user rows stored per id in
            // insertion order. The status filter is case-sensitive, and another session id sees
            // none of these rows.
            var history = new MigrationHistoryService(_jobId, "1");
            history.AddTeamItem("t1", new TeamsReportItems { ChannelName = "General", Status = "Completed" });
            history.AddTeamItem("t1", new TeamsReportItems { ChannelName = "Leads", Status = "Failed" });
            history.AddTeamItem("t2", new TeamsReportItems { ChannelName = "Other", Status = "Completed" });
            history.AddUserItem("u1", new UsersReportItems { DisplayName = "Bob", MessageCount = 4, Status = "Completed" });

            Assert.Equal(new[] { "General", "Leads" }, history.GetTeamReport("t1").Select(r => r.ChannelName));
            Assert.Equal("Leads", history.GetTeamsReportByStatus("t1", "Failed").Single().ChannelName);
            Assert.Empty(history.GetTeamsReportByStatus("t1", "failed"));
            Assert.Equal(4, history.GetUsersReportByStatus("u1", "Completed").Single().MessageCount);
            Assert.Empty(new MigrationHistoryService(_jobId, "2").GetTeamReport("t1"));

            // Asks for the current team chunk with a 1 MiB limit (1 << 20 = 1048576 bytes), which
            // returns the file just written. That file is truncated to 120 characters; AddTeamItem
            // must then leave the cut file as it is.
            string current = PathHelper.GetNextSequenceFilePath(PathHelper.GetMigrationDetailsDirectoryPath(_jobId, "1", "team_t1"), 1 << 20);
            File.WriteAllText(current, File.ReadAllText(current)[..120]);
            string cut = File.ReadAllText(current);
            history.AddTeamItem("t1", new TeamsReportItems { ChannelName = "Late", Status = "Completed" });
            Assert.Equal(cut, File.ReadAllText(current));
        }

        [Fact]
        public void ExecutionStateFilePausesResumesAndStopsForGood()
        {
            var stateFile = new JsonWriter<JobExecutionStateModel>(PathHelper.GetExecutionStateFilePath(_jobId));
            // Each CheckExecutionState call reads the state file. Paused and Active toggle
            // IsPaused, but Stopped is final: going back to Active keeps ShouldStop true and the
            // token cancelled.
            var controller = new ExecutionController(null, _jobId);
            void Set(JobExecutionStateEnum status)
            {
                stateFile.Write(new JobExecutionStateModel { JobId = _jobId, Status = status });
                controller.CheckExecutionState();
            }

            Set(JobExecutionStateEnum.Paused);
            Assert.True(controller.IsPaused);
            Set(JobExecutionStateEnum.Active);
            Assert.False(controller.IsPaused);
            Set(JobExecutionStateEnum.Stopped);
            Assert.True(controller.ShouldStop());
            Set(JobExecutionStateEnum.Active);
            Assert.True(controller.ShouldStop());
            Assert.True(controller.Token.IsCancellationRequested);
        }

        /// <summary>
        /// Builds a text message at 09:minute UTC on a fixed day, so the minute alone sets the time
        /// order.
        /// </summary>
        private static BackupMessage Message(string id, int minute, string sender = "Bob Stone", string content = "hi") => new BackupMessage
        {
            MessageId = id,
            CreatedDateTime = new DateTimeOffset(2026, 12, 1, 9, minute, 0, TimeSpan.Zero),
            SenderDisplayName = sender,
            Content = content,
            ContentType = "text"
        };

        [Fact]
        public void CacheMergeAppliesChangesThenRemovalsInTimeOrder()
        {
            // Existing messages are a at 5, b at 1 and c at 3. The changes edit c, add d at 0 and
            // repeat b, and the removals drop b while ignoring the unknown id. The result, in time
            // order, is d(0), c(3), a(5), with c's content taken from the change list.
            var merged = MessageCacheMerger.Merge(
                new List<BackupMessage> { Message("a", 5), Message("b", 1), Message("c", 3) },
                new List<BackupMessage> { Message("c", 3, content: "edited"), Message("d", 0), Message("b", 1) },
                new List<string> { "b", "missing" });

            Assert.Equal(new[] { "d", "c", "a" }, merged.Select(m => m.MessageId));
            Assert.Equal("edited", merged[1].Content);
        }

        [Fact]
        public void HtmlPagesMarkOwnerSystemGroupedAndReplyCounts()
        {
            // The sender "adele <a>" is marked as the owner's row despite the different case, and
            // the title is HTML-encoded. The "System" sender is rendered as a system row outside
            // the owner and partner rows, but it is still counted in the three messages.
            string chat = ChatHtmlBuilder.Build("Adele <A>", "Bob Stone", new List<BackupMessage>
            {
                Message("1", 1, "adele <a>"), Message("2", 2), Message("3", 3, "System", "Bob joined")
            });
            Assert.Contains("Adele &lt;A&gt; &amp; Bob Stone", chat);
            Assert.Contains("3 messages", chat);
            Assert.Equal(1, CountOf(chat, "\"row owner\""));
            Assert.Equal(1, CountOf(chat, "\"row partner\""));
            Assert.Contains("<div class=\"system-row\">Bob joined</div>", chat);

            // In a group chat, a message that follows one from the same sender is grouped: the
            // second of the two default-sender messages is grouped, and the third sender's message
            // is not.
            string group = ChatHtmlBuilder.BuildGroupChat("Crew", new List<BackupMessage> { Message("1", 1), Message("2", 2), Message("3", 3, "Adele") });
            Assert.Equal(1, CountOf(group, "post-row grouped"));

            // The channel header counts threads and all messages, replies included, and one reply
            // uses the singular form.
            string channel = ChatHtmlBuilder.BuildChannel("Sales", "General", new List<ChannelThread>
            {
                new ChannelThread { RootMessage = Message("1", 1), Replies = { Message("1a", 2) } },
                new ChannelThread { RootMessage = Message("2", 3) }
            });
            Assert.Contains("2 thread(s), 3 total messages", channel);
            Assert.Contains(">1 reply<", channel);
        }

        /// <summary>
        /// Counts the occurrences of part as the number of Split pieces minus one; overlapping
        /// occurrences are not counted.
        /// </summary>
        private static int CountOf(string text, string part) => text.Split(part).Length - 1;
    }
}
