/*
 * Runs the backup engine's entry point end to end against an in-process stub Graph server, then
 * checks the files, progress rows, sessions and job state that the run leaves behind. The stub
 * serves a per-test copy of the tenant data file. The constructor copies tenant.json into a fresh
 * temp folder, picks a free loopback port, starts the stub and points the endpoint environment
 * variable at it; Dispose clears that variable and stops the stub. Each engine test builds a job
 * with WriteJob, which also seeds the progress file and job list, calls RunEngine, and then reads
 * results back through the helpers. Every path the stub serves is queued in _requests so tests can
 * assert which Graph calls were made.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using AldeNor;
using ApplicationConfig;
using CommonApi;
using Dashboard.Common;
using Dashboard.Model;
using Dashboard.Modules;
using GraphStub;
using LocalOprations;
using RestSharp;
using TeamsBackup.Components.HistroyDashboard.Services;
using TeamsBackup.Components.O365Cread.Model;
using TeamsBackup.Components.O365Cread.Services;
using TeamsBackup.GraphServices;
using Xunit;

namespace TeamsBackup.Tests
{
    /// <summary>
    /// Runs the engine as it is started, against the Graph stand-in hosted in this process on a
    /// copy of its tenant data file.
    /// </summary>
    public class EngineTests : IDisposable
    {
        /// <summary>
        /// Each test instance gets its own temp directory, so the tenant copy, job file and output
        /// of different tests never share a folder.
        /// </summary>
        private readonly string _dir = Directory.CreateTempSubdirectory("engine").FullName;
        private readonly string _dataFile;
        private readonly GraphStubServer _stub;
        /// <summary>
        /// Filled by the stub's RequestServed handler; a concurrent queue lets that handler enqueue
        /// while the test drains or searches it.
        /// </summary>
        private readonly ConcurrentQueue<string> _requests = new ConcurrentQueue<string>();
        /// <summary>
        /// A fresh job id per instance keys the session, progress, execution-state and job-list
        /// lookups, so rows written by other tests are not read back.
        /// </summary>
        private readonly string _jobId = Guid.NewGuid().ToString();

        public EngineTests()
        {
            _dataFile = Path.Combine(_dir, "tenant.json");
            // Tests edit _dataFile between runs; copying leaves the tenant.json beside the test
            // binaries unchanged for the next test.
            File.Copy(Path.Combine(AppContext.BaseDirectory, "tenant.json"), _dataFile);
            // Binding to port 0 makes the OS choose a free loopback port; the listener is stopped
            // at once so the stub can bind that same port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            _stub = new GraphStubServer(_dataFile, port);
            // Only the path is kept; tests match it with Contains.
            _stub.RequestServed += (method, path) => _requests.Enqueue(path);
            _stub.Start();
            // The Graph root is taken from this variable, so calls made during the test go to the
            // stub instead of a real service.
            Environment.SetEnvironmentVariable(ServiceEndpoints.RootVariable, _stub.Root);
        }

        public void Dispose()
        {
            // Cleared before the stub is disposed, so a later test never inherits the root of a
            // server that has stopped.
            Environment.SetEnvironmentVariable(ServiceEndpoints.RootVariable, null);
            _stub.Dispose();
        }

        /// <summary>
        /// The trailing separator is part of the DestinationPath written into the job; Read joins
        /// file parts under this folder.
        /// </summary>
        private string Output => Path.Combine(_dir, "out") + Path.DirectorySeparatorChar;

        private const string TenantId = "6f1c2a4e-0b7d-4c5e-9a31-2d8e5f7b9c10", ClientId = "3b9e7d21-5c4a-4f86-8e02-7a1d6c3f4b95",
            Secret = "contoso-backup-secret";

        /// <summary>
        /// Builds a job with DPAPI-encrypted tenant, client and secret values, two teams with three
        /// channels (or none when withTeams is false), two users unless usersJson is given, and
        /// incremental mode. It writes the job to job.json and returns that path. Passing a
        /// different secret forces a sign-in failure while the ids stay valid.
        /// </summary>
        private string WriteJob(string secret = Secret, bool withTeams = true, string usersJson = null)
        {
            var job = new JsonObject
            {
                ["Id"] = _jobId,
                ["Name"] = "Test job",
                ["DestinationPath"] = Output,
                ["SourceCredential"] = new JsonObject
                {
                    ["TenantId"] = DpapiEncryption.Encrypt(TenantId),
                    ["ClientId"] = DpapiEncryption.Encrypt(ClientId),
                    ["ClientSecret"] = DpapiEncryption.Encrypt(secret),
                    ["Domain"] = "contoso.example"
                },
                ["TeamsSelected"] = JsonNode.Parse(withTeams ? @"[
                    { ""TeamId"": ""t-sales"", ""TeamDisplayName"": ""Sales"", ""Channels"": [
                        { ""ChannelId"": ""c-sales-general"", ""ChannelDisplayName"": ""General"" },
                        { ""ChannelId"": ""c-sales-leads"", ""ChannelDisplayName"": ""Leads"" } ] },
                    { ""TeamId"": ""t-marketing"", ""TeamDisplayName"": ""Marketing"", ""Channels"": [
                        { ""ChannelId"": ""c-marketing-general"", ""ChannelDisplayName"": ""General"" } ] } ]" : "[]"),
                ["UsersSelected"] = JsonNode.Parse(usersJson ?? @"[
                    { ""UserId"": ""u-adele"", ""Name"": ""Adele Vance"", ""Email"": ""adele@contoso.example"" },
                    { ""UserId"": ""u-bob"", ""Name"": ""Bob Stone"", ""Email"": ""bob@contoso.example"" } ]"),
                ["FilterOptions"] = new JsonObject { ["Mode"] = (int)BackupMode.Incremental }
            };
            string file = Path.Combine(_dir, "job.json");
            File.WriteAllText(file, job.ToJsonString());
            // What the desktop program records when it creates the job.
            var model = System.Text.Json.JsonSerializer.Deserialize<JobModel>(job.ToJsonString());
            // The progress rows are seeded from the same JSON deserialized as JobModel, so team
            // and user names match what the engine reads; TeamsOwerEmail is not set in the JSON.
            new TeamsBackupProgressWriter(_jobId).SeedInitial(model.TeamsSelected.Select(t => (t.TeamDisplayName, t.TeamsOwerEmail)),
                model.UsersSelected.Select(u => (u.Name, u.Email)), "contoso.example", Output);
            // Adds the job to the shared job list as Active; tests later read this entry back for
            // the final status and LastRun.
            new JsonWriter<JobStateStore>(PathHelper.GetJobStatusMetaDataPath()).Update(s =>
                s.ListOfJobs.Add(new JobListItem { JobId = _jobId, Name = "Test job", Status = JobExecutionStateEnum.Active }));
            return file;
        }

        /// <summary>
        /// Calls the engine's Main in-process with the job id and file arguments; assertions read
        /// its output once the call returns.
        /// </summary>
        private void RunEngine(string jobFile) =>
            TeamsBackupTool.Program.Main(new[] { "--jobId", _jobId, "--file", jobFile });

        /// <summary>
        /// The last stored session is the one started by the most recent RunEngine call.
        /// </summary>
        private SessionInfo LastSession() => new XmlSessionService(_jobId).GetAllSessions().Last();

        /// <summary>
        /// Reads the job's progress report and returns the one row of the given kind that matches.
        /// Single throws when zero or several rows match, which fails the test.
        /// </summary>
        private TeamsEntryItem Entry(TeamsEntryItemKind kind, Func<TeamsEntryItem, bool> match) =>
            new JsonWriter<GenericProgressReport<TeamsEntryItem>>(TeamDashboardPathHelper.GetProgressFilePath(_jobId))
                .Read().Files.Single(f => f.Kind == kind && match(f));

        /// <summary>
        /// Joins the parts under Output and reads the file; a missing file throws and fails the
        /// test.
        /// </summary>
        private string Read(params string[] parts) => File.ReadAllText(Path.Combine(new[] { Output }.Concat(parts).ToArray()));

        [Fact]
        public void BackupJobWritesChannelsChatsAttachmentsReportsAndSession()
        {
            // Adds a second group chat whose topic matches an existing one. The assertions below
            // expect the two to be kept apart, with the second chat's folder and file getting its
            // chat id appended to the topic.
            var tenant = JsonNode.Parse(File.ReadAllText(_dataFile));
            tenant["chats"].AsArray().Add(JsonNode.Parse(@"{ ""id"": ""chat-launch-2"", ""chatType"": ""group"", ""topic"": ""Launch crew"", ""members"": [ ""u-bob"", ""u-carol"" ],
                ""messages"": [ { ""id"": ""gm9"", ""createdDateTime"": ""2026-11-10T08:00:00Z"", ""from"": { ""user"": { ""id"": ""u-carol"", ""displayName"": ""Carol Diaz"" } }, ""body"": { ""contentType"": ""html"", ""content"": ""<p>Second crew here.</p>"" } } ] }"));
            File.WriteAllText(_dataFile, tenant.ToJsonString());
            // WriteJob runs after the tenant edit, so the engine sees the extra chat on its first
            // run.
            RunEngine(WriteJob());

            string general = Read("Teams", "Sales", "General", "General.html");
            Assert.Contains("Welcome to the sales channel", general);
            Assert.Contains("Great work everyone.", general); // on the second delta page
            Assert.Contains("2 replies", general);
            // The channel page links the downloaded attachment by its absolute path under
            // Resources in the output folder.
            Assert.Contains(Path.Combine(Path.GetFullPath(Output), "Resources", "plan.txt"), general);
            Assert.Contains("Two new leads", Read("Teams", "Sales", "Leads", "Leads.html"));
            Assert.Contains("Campaign draft", Read("Teams", "Marketing", "General", "General.html"));
            // One-to-one chats are filed under the owner's address and then the partner's address,
            // in a file named after both display names.
            Assert.Contains("Here are my notes", Read("Users-Chat", "adele@contoso.example", "bob@contoso.example", "ChatAdele Vance_Bob Stone.html"));
            string group = Read("Users-Chat", "bob@contoso.example", "Groups", "Launch crew", "Group_Launch crew.html");
            Assert.Contains("Adele Vance added Bob Stone, Carol Diaz to the chat", group);
            Assert.Contains("https://contoso.example/tabs/board", group);
            Assert.Contains("Second crew here.", Read("Users-Chat", "bob@contoso.example", "Groups", "Launch crew chat-launch-2", "Group_Launch crew chat-launch-2.html"));
            Assert.Equal("Quarter plan: grow the northern region.", Read("Resources", "plan.txt"));
            // The resources manifest is a JSON object with one property per recorded file; two
            // properties means two files.
            Assert.Equal(2, JsonNode.Parse(Read("Resources", "manifest.json")).AsObject().Count);
            Assert.Contains("\"m1r1\"", Read("MessageCache", "c-sales-general_messages.json"));

            Assert.Equal("Completed", LastSession().Status);
            Assert.Equal(TeamsEntryItemsStatus.Success, Entry(TeamsEntryItemKind.Channel, e => e.TeamName == "Sales").Status);
            // NumOfSuccess is a string; "2" matches the two Sales channels that were backed up.
            Assert.Equal("2", Entry(TeamsEntryItemKind.Channel, e => e.TeamName == "Sales").NumOfSuccess);
            var bobChats = Entry(TeamsEntryItemKind.Chat, e => e.emailOwner == "bob@contoso.example");
            Assert.Equal(TeamsEntryItemsStatus.Success, bobChats.Status);
            // The job list's dashboard shows those records through its module.
            var row = new DashboardRowViewModel();
            var raised = new System.Collections.Generic.List<string>();
            // Collects raised property names, so the test can check that MapFile notifies the view
            // and not only sets values.
            row.PropertyChanged += (s, e) => raised.Add(e.PropertyName);
            new TeamsBackupModule().MapFile(bobChats, row);
            Assert.Contains(nameof(row.CategoryOrSizeDisplay), raised);
            // A tuple comparison checks the owner label, the mapped dashboard status and the
            // status text in one assertion.
            Assert.Equal(("User : bob@contoso.example", DashboardItemsStatus.Success, "Complete"), (row.SecondaryText, row.Status, row.StatusDisplay));
            // Besides the session, the run marks both the per-job execution-state file and the
            // job-list entry Completed, and it stamps LastRun.
            Assert.Equal(JobExecutionStateEnum.Completed,
                new JsonWriter<JobExecutionStateModel>(PathHelper.GetExecutionStateFilePath(_jobId)).Read().Status);
            var metadata = new JsonWriter<JobStateStore>(PathHelper.GetJobStatusMetaDataPath()).Read().ListOfJobs.Single(j => j.JobId == _jobId);
            Assert.Equal(JobExecutionStateEnum.Completed, metadata.Status);
            Assert.NotNull(metadata.LastRun);

            // The history pages read what the engine wrote through the desktop program's data service.
            string sessionId = LastSession().SessionId;
            var data = new TeamsMigrationDataService();
            Assert.Equal(new[] { "Completed", "Completed" }, data.GetUsersForSession(_jobId, sessionId).Select(u => u.Status));
            Assert.Equal(new[] { "Completed", "Completed" }, data.GetTeamsForSession(_jobId, sessionId).Select(t => t.Status));
            Assert.Equal(new[] { "General", "Leads" }, data.GetReportForTeam(_jobId, sessionId, "t-sales").Channels.Select(r => r.ChannelName));
            // The first user's report has a partner row for the group chat with a message count of
            // three.
            Assert.Equal(3, data.GetReportForUser(_jobId, sessionId, "u-adele").Partners.Single(r => r.DisplayName == "Launch crew").MessageCount);
            // MarkUserAsFailed changes only the named user's status in this session; the other row
            // stays Completed, and the order is kept.
            data.MarkUserAsFailed(_jobId, sessionId, "u-bob", "Job crashed during backup");
            Assert.Equal(new[] { "Completed", "Failed" }, data.GetUsersForSession(_jobId, sessionId).Select(u => u.Status));
        }

        [Fact]
        public void SecondRunFetchesOnlyChangesAndKeepsEarlierMessages()
        {
            string jobFile = WriteJob();
            RunEngine(jobFile);
            // After the first run, a new message with a quarter-second timestamp is added to the
            // second Sales channel in the tenant file.
            var data = JsonNode.Parse(File.ReadAllText(_dataFile));
            data["teams"][0]["channels"][1]["messages"].AsArray().Add(JsonNode.Parse(
                @"{ ""id"": ""m9"", ""createdDateTime"": ""2026-12-01T08:00:00.25Z"", ""from"": { ""user"": { ""id"": ""u-adele"", ""displayName"": ""Adele Vance"" } }, ""body"": { ""contentType"": ""html"", ""content"": ""<p>A third lead.</p>"" } }"));
            File.WriteAllText(_dataFile, data.ToJsonString());
            // Drains the queue, so the request assertions below see only the second run's calls.
            while (_requests.TryDequeue(out _)) { }

            RunEngine(jobFile);

            string leads = Read("Teams", "Sales", "Leads", "Leads.html");
            Assert.Contains("Two new leads", leads);
            Assert.Contains("A third lead.", leads);
            // The cache keeps fractional seconds and writes the offset as +00:00, so the .25 s in
            // the source survives the round trip.
            Assert.Contains("\"2026-12-01T08:00:00.25+00:00\"", Read("MessageCache", "c-sales-leads_messages.json"));
            // The second run's channel request carries the delta token saved by the first run,
            // while the chat request uses a filter query instead.
            Assert.Contains(_requests, r => r.Contains("c-sales-leads/messages/delta?") && r.Contains("deltatoken="));
            Assert.Contains(_requests, r => r.Contains("chats/chat-adele-bob/messages") && r.Contains("filter"));
            // Each run adds one session.
            Assert.Equal(2, new XmlSessionService(_jobId).GetAllSessions().Count);
        }

        [Fact]
        public void StopThroughExecutionStateFileEndsAsAUserStop()
        {
            // A second handler writes Stopped into the execution-state file as soon as any channel
            // delta request is served, which happens while the first team is being processed.
            _stub.RequestServed += (method, path) =>
            {
                if (path.Contains("/messages/delta"))
                    new JsonWriter<JobExecutionStateModel>(PathHelper.GetExecutionStateFilePath(_jobId))
                        .Write(new JobExecutionStateModel { JobId = _jobId, Status = JobExecutionStateEnum.Stopped });
            };

            RunEngine(WriteJob());

            Assert.Equal(TeamsEntryItemsStatus.Stopped, Entry(TeamsEntryItemKind.Channel, e => e.TeamName == "Sales").Status);
            // The stop must take effect before the next team is requested and before any chat is
            // fetched.
            Assert.DoesNotContain(_requests, r => r.Contains("t-marketing"));
            Assert.DoesNotContain(_requests, r => r.Contains("/chats"));
            // The licence stand-in answers Trial, so a stopped run ends through the user-stop branch.
            Assert.Equal(("Stopped", "Job is Stopped by User"), (LastSession().Status, LastSession().Remark));
        }

        [Fact]
        public void WrongClientSecretFailsTheUserWithTheReason()
        {
            // With no teams and a single user, the run comes down to one chat backup that fails at
            // sign-in.
            RunEngine(WriteJob(secret: "wrong-secret", withTeams: false,
                usersJson: @"[ { ""UserId"": ""u-adele"", ""Name"": ""Adele Vance"", ""Email"": ""adele@contoso.example"" } ]"));

            var adele = Entry(TeamsEntryItemKind.Chat, e => e.emailOwner == "adele@contoso.example");
            Assert.Equal(TeamsEntryItemsStatus.Failed, adele.Status);
            // The row's remark carries the failure reason text.
            Assert.Contains("Unauthorized", adele.Remark);
            // No message cache may be written: either the folder is absent or it holds no files.
            Assert.False(Directory.Exists(Path.Combine(Output, "MessageCache")) &&
                Directory.EnumerateFiles(Path.Combine(Output, "MessageCache")).Any());
        }

        [Fact]
        public void MissingJobFileEndsSessionAsFailedWithReason()
        {
            // A job file that does not exist still opens a session, which then ends Failed with
            // this remark and an end time.
            RunEngine("missing.json");

            var session = new XmlSessionService(_jobId).GetAllSessions().Single();
            Assert.Equal("Failed", session.Status);
            Assert.Equal("Invalid or missing job file", session.Remark);
            Assert.NotNull(session.EndTime);

            // A job file that another process holds open ends the next session as Failed too.
            string jobFile = WriteJob();
            // FileShare.None with read/write access denies every other open while the stream is
            // held, so the engine cannot read the job file; the job-list entry also ends Failed.
            using (new FileStream(jobFile, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                RunEngine(jobFile);
            Assert.Equal("Failed", LastSession().Status);
            Assert.Equal(JobExecutionStateEnum.Failed,
                new JsonWriter<JobStateStore>(PathHelper.GetJobStatusMetaDataPath()).Read().ListOfJobs.Single(j => j.JobId == _jobId).Status);
        }

        [Fact]
        public void ConnectingChecksTheIdsSignsInAndListsTeamsAndUsersForTheWizard()
        {
            var connector = new Office365Connector();
            // A tenant id that is not a GUID is rejected with this error text, which is also
            // stored on the model's Invaild property.
            var badTenant = new Office365CredentialModel { TenantId = "contoso", ClientId = ClientId, ClientSecret = Secret };
            Assert.Equal("Invaild Tanent Id", connector.ConnectAsync(badTenant).Result.Error);
            Assert.Equal("Invaild Tanent Id", badTenant.Invaild);
            // Valid ids with a wrong secret make the connection fail.
            Assert.False(connector.ConnectAsync(new Office365CredentialModel { TenantId = TenantId, ClientId = ClientId, ClientSecret = "wrong" }).Result.Success);

            var result = connector.ConnectAsync(new Office365CredentialModel { TenantId = TenantId, ClientId = ClientId, ClientSecret = Secret }).Result;
            Assert.True(result.Success);
            // DomainName comes from the tenant's domains list; removing that list below makes an
            // otherwise valid connection fail.
            Assert.Equal("contoso.example", result.DomainName);
            // TeamsChannelService is built from the raw ids, whereas UserServices takes the access
            // token returned by ConnectAsync.
            var teams = new TeamsChannelService(TenantId, ClientId, Secret).FetchTeamWithChannels();
            Assert.Equal(new[] { "General", "Leads" }, teams.Single(t => t.TeamId == "t-sales").Channels.Select(c => c.ChannelDisplayName));
            Assert.Contains(new UserServices(result.AccessToken).FetchUsers(), u => u.UserId == "u-adele" && u.Email == "adele@contoso.example");
            var data = JsonNode.Parse(File.ReadAllText(_dataFile)).AsObject();
            data.Remove("domains");
            File.WriteAllText(_dataFile, data.ToJsonString());
            Assert.False(connector.ConnectAsync(new Office365CredentialModel { TenantId = TenantId, ClientId = ClientId, ClientSecret = Secret }).Result.Success);
        }

        // Failed calls wait for the connectivity probe, which the stand-in answers.
        [Fact]
        public void GraphCallsRetryTransientFailuresAndGiveUpOnTheRest()
        {
            // Builds a canned RestResponse that counts as successful only for 200; the default
            // body is an error object with a message.
            RestResponse Reply(HttpStatusCode code, string body = @"{ ""error"": { ""message"": ""x"" } }") => new RestResponse
            {
                StatusCode = code, IsSuccessStatusCode = code == HttpStatusCode.OK, ResponseStatus = ResponseStatus.Completed,
                Content = body
            };
            string error = null;
            int calls = 0;
            // Resets the counter and passes each attempt's number to answer, so a reply can change
            // between attempts. The 1 ms delay keeps retries fast, and error receives the final
            // error text.
            RestResponse Run(Func<int, RestResponse> answer)
            {
                calls = 0;
                return RetryHelper.ExecuteWithRetry(() => answer(++calls), ref error, null, defaultDelayMs: 1);
            }

            // A 503 followed by a 200 takes two calls, returns the success and leaves error null.
            Assert.True(Run(n => Reply(n == 1 ? HttpStatusCode.ServiceUnavailable : HttpStatusCode.OK)).IsSuccessful);
            Assert.Equal((2, (string)null), (calls, error));
            // A 409 is not retried: one call, the response comes back as is, and error is
            // "Conflict"; an empty body changes none of this.
            Assert.Equal(HttpStatusCode.Conflict, Run(n => Reply(HttpStatusCode.Conflict)).StatusCode);
            Assert.Equal((1, "Conflict"), (calls, error));
            Assert.Equal("", Run(n => Reply(HttpStatusCode.Conflict, "")).Content);
            Assert.Equal((1, "Conflict"), (calls, error));
            // A 401 is attempted twice in all, and error then reports that the token could not be
            // refreshed.
            Run(n => Reply(HttpStatusCode.Unauthorized));
            Assert.Equal((2, "Unauthorized: Token could not be refreshed."), (calls, error));
            // A thrown IOException is retried up to three calls in total; a non-null response is
            // still returned, and error ends with the max-retries text.
            Assert.NotNull(Run(n => throw new IOException("reset")));
            Assert.Equal(3, calls);
            Assert.EndsWith("Max retries reached.", error);

            calls = 0;
            // The download variant retries after one IOException and clears error on success. If
            // every attempt throws, it raises InvalidOperationException instead of returning.
            RetryHelper.ExecuteDownloadWithRetry(() => { if (++calls == 1) throw new IOException("reset"); }, null, null, ref error, defaultDelayMs: 1);
            Assert.Equal((2, (string)null), (calls, error));
            Assert.Throws<InvalidOperationException>(() =>
                RetryHelper.ExecuteDownloadWithRetry(() => throw new IOException("reset"), null, null, ref error, defaultDelayMs: 1));
        }
    }
}
