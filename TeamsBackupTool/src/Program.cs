/*
 * Runs one Teams backup job from the command line, taking the job id and job file path from the
 * arguments. It starts a session first, then loads, checks and decrypts the job, and seeds the
 * user and team mapping stores with Queued entries. It then checks the licence and runs the
 * channel backup and then the chat backup. The session, the progress writer and the shared job
 * metadata file are then closed out as Completed, Stopped or Failed. The choice depends on the
 * execution controller's stop signal, on the licence status kept in a static field, and on whether
 * an exception escaped. Most helpers log their own failures instead of throwing, so one failed
 * status update does not stop the others.
 */
using ApplicationConfig;
using CommonApi;
using EnumTeamsBackup;
using LicenseApi;
using LocalOprations;
using AldeNor;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using static CommonApi.JobModel;

namespace TeamsBackupTool
{
    public class Program
    {
        
        /// <summary>
        /// The tool name and tool index are read once when the class loads and are passed to the
        /// licence check in Main.
        /// </summary>
        private static string m_strToolName = ApplicationConfig.GetObject.GetToolObject().GetToolName();
        private static List<ModuleData> m_moduleData = GetObject.GetToolObject().GetModuleList();
        private static int m_appliedModuleIndex = 0;
        /// <summary>
        /// Set in Main right after the licence check and read in the stopped branch of the finally
        /// block to choose the failure reason.
        /// </summary>
        private static ToolVersion m_licStatus;
        private static bool m_isDemo = false;
        private static int m_ToolIndex = ApplicationConfig.GetObject.GetToolObject().GetToolIndex();

        public static void Main(string[] args)
        {
            // Created before the try so both catch blocks can log; the job id comes straight from
            // the arguments and is null when "--jobId" is absent or has no value after it.
            LogGenerator loggerExe = new LogGenerator("EXE_CONTEXT", GetArgument(args, "--jobId"));
            try
            {
                Console.WriteLine("Backup Engine Started");

                // Parse jobId
                string? jobId = GetArgument(args, "--jobId");
                // The session is started before the job file is read, so every validation failure
                // in LoadAndValidateJob can end this session as Failed.
                var sessionService = new XmlSessionService(jobId);
                string sessionId = sessionService.StartSession();
                


                var controller = new ExecutionController(null, jobId);
                var progress   = new TeamsBackupProgressWriter(jobId);

                try
                {
                    // Load, deserialize, decrypt, validate job
                    JobModel? job = LoadAndValidateJob(args, sessionService, sessionId, loggerExe);
                    // On a null job the session has already been ended as Failed by
                    // AbortWithError, so nothing else is updated here.
                    if (job == null) return;

                    bool isDemo = false;

                    LogGenerator loggerJob = new LogGenerator("JOB_CONTEXT_session" + sessionId, job.Id);
                    // Progress and metadata are both marked Active before any mapping store or
                    // backup work starts.
                    progress.SetJobStatus(JobExecutionStateEnum.Active);

                    // Update job metadata
                    UpdateJobMetadata(job.Id, r =>
                    {
                        var localJob = r.ListOfJobs.FirstOrDefault(x => x.JobId == job.Id);
                        if (localJob != null)
                        {
                            localJob.Status  = JobExecutionStateEnum.Active;
                            localJob.LastRun = DateTime.UtcNow;
                        }
                        else
                            loggerJob.WriteLog("[WARB]:not found any  Jobs");
                    });

                    string destinationFolder = PathHelper.getResourceFolder(job.DestinationPath);
                    var manifestPath = Path.Combine(destinationFolder, "manifest.json");
                    // The manifest lives as manifest.json in the resource folder derived from the
                    // job's destination path.
                    var manifest = new AttachmentManifest(manifestPath);

                    progress.ResetProgress();

                    MigrationHistoryService historyService = new MigrationHistoryService(job.Id,sessionId);



                    // The mapping file paths use the job id from the command line together with
                    // the session id, so each session gets its own mapping files.
                    GenericMappingFileStore<UserMapping> userMapping = new GenericMappingFileStore<UserMapping>(PathHelper.GetUsersMappingFilePath(jobId,sessionId));
                    
                    
                    GenericMappingFileStore<TeamsMapping> teamsMapping = new(PathHelper.GetTeamsMappingFilePath(jobId, sessionId));
                    
                    // Every selected team is seeded as Queued before backup; the tenant domain
                    // comes from the source credential.
                    teamsMapping.Seed(job.TeamsSelected.Select(t => new TeamsMapping
                    {
                         TeamName = t.TeamDisplayName,
                         TeamId = t.TeamId,
                         Kind = "Teams",
                         Status = "Queued",
                         DestinationTenantDomain = job.SourceCredential.Domain
                    }).ToList());
                    

                    userMapping.Seed(job.UsersSelected.Select(t => new UserMapping
                    {
                        UserId = t.UserId,
                        UserName =t.Name,
                        Email = t.Email,
                        Kind = "User",
                        Status = "Queued",
                        DestinationTenantDomain = job.SourceCredential.Domain
                    }).ToList());
                    // License check
                    ToolVersion isLicensed = new LicenseController(m_ToolIndex, m_strToolName).GetLicenceStatus(15);
                       // Stored in the static field because the finally block below reads it to
                       // tell a licence stop from a user stop.
                       m_licStatus = isLicensed;

                    try
                    {
                        // RunningBackup logs and swallows its own exceptions, so this call
                        // normally returns and the finally block decides the final status.
                        RunningBackup(job,controller,isDemo, loggerJob,manifest,progress, userMapping,teamsMapping, historyService);
                    }
                    finally
                    {
                        // When no stop was requested the job is marked Completed, even if a backup
                        // step logged an exception inside RunningBackup.
                        if (!controller.ShouldStop())
                        {
                            // Passing no status makes EndSession record the session as
                            // "Completed".
                            EndSession(sessionService, sessionId, loggerExe);
                            progress.SetJobStatus(JobExecutionStateEnum.Completed);
                            UpdateJobMetadata(job.Id, r =>
                            {
                                var localJob = r.ListOfJobs.FirstOrDefault(x => x.JobId == job.Id);
                                if (localJob != null) localJob.Status = JobExecutionStateEnum.Completed;
                                else loggerJob.WriteLog("[WARB]:not found any  Jobs");
                                
                            });
                        }
                        else
                        {
                            // ToolVersion.Unknown and ToolVersion.Expire end the session as
                            // Failed; any other licence value while stopped is treated as a user
                            // stop and sets the job metadata to Stopped.
                            if (m_licStatus == ToolVersion.Unknown)
                            {
                                EndSession(sessionService, sessionId, loggerExe, "Failed", "Do Not Have License");
                                progress.SetJobStatus(JobExecutionStateEnum.Failed);
                            }
                            else if (m_licStatus == ToolVersion.Expire)
                            {
                                EndSession(sessionService, sessionId, loggerExe, "Failed", " License Has Been Expired");
                                progress.SetJobStatus(JobExecutionStateEnum.Failed);

                            }
                            else
                            {
                               
                                
                                UpdateJobMetadata(job.Id, r =>
                                {
                                    var localJob = r.ListOfJobs.FirstOrDefault(x => x.JobId == job.Id);
                                    if (localJob != null) localJob.Status = JobExecutionStateEnum.Stopped;
                                    else loggerJob.WriteLog("[WARB]:not found any  Jobs");
                                });
                                EndSession(sessionService, sessionId, loggerExe, "Stopped", "Job is Stopped by User");
                            }

                        }
                    }
                }
                catch (Exception ex)
                {
                    // Exceptions after the session has started end it as Failed with the reason,
                    // and the progress and metadata show the job as Failed.
                    loggerExe.WriteLog("[EXECEPTION]:" + ex.Message);
                    EndSession(sessionService, sessionId, loggerExe, "Failed", ex.Message);
                    progress.SetJobStatus(JobExecutionStateEnum.Failed);
                    // Uses the command-line job id, because the job object may not exist if the
                    // exception came from loading it.
                    UpdateJobMetadata(jobId, r =>
                    {
                        var localJob = r.ListOfJobs.FirstOrDefault(x => x.JobId == jobId);
                        if (localJob != null) localJob.Status = JobExecutionStateEnum.Failed;
                    });
                    return;
                }

             }
            catch (Exception ee)
            {
                // Reached only when the exception happens outside the inner try, such as while
                // starting the session; it is only logged and no status is set.
                loggerExe.WriteLog("[EXECEPTION]:" + ee.Message);
            }


        }
        /// <summary>
        /// Runs the channel backup and then the chat backup with the same controller, manifest,
        /// progress writer and history service. Both calls share one try, so an exception from the
        /// channel backup skips the chat backup.
        /// </summary>
        private static void RunningBackup(JobModel job,ExecutionController ctrl, bool isDemo,LogGenerator logger, AttachmentManifest manifest, TeamsBackupProgressWriter progressWriter, GenericMappingFileStore<UserMapping> userMappingWriter , GenericMappingFileStore<TeamsMapping>  teamsMappingWriter, MigrationHistoryService historyService)
        {
            try
            {
                // Passed only to the chat backup, as an empty dictionary.
                Dictionary<string, string> chatWithChannel = new Dictionary<string, string>();

                var chatBackup = new EnumChatsBackup(job, ctrl, logger, isDemo, manifest, progressWriter ,userMappingWriter,historyService, chatWithChannel);
                var channelBackup = new EnumChannelsBackup(job,ctrl, logger,isDemo,manifest,progressWriter, teamsMappingWriter, historyService);

                
                try
                {
                    
                    channelBackup.backup();
                    chatBackup.backup();
                  
                   
                    
                }
                catch (Exception e)
                {
                    logger.WriteLog("[Exception]:" + e.Message);
                }
            }
            catch (Exception e)
            {
                logger.WriteLog("[Exception]:" + e.Message);
            }
           
        }
        /// <summary>
        /// Returns the job or null. Each check runs in order, and the first failure goes through
        /// AbortWithError, which ends the session as Failed with that reason. Only JsonException is
        /// caught during parsing; a read error from File.ReadAllText reaches Main's catch instead.
        /// </summary>
        private static JobModel? LoadAndValidateJob(string[] args, XmlSessionService sessionService, string sessionId, LogGenerator ExeLogger)
        {
           
            string? jobFilePath = GetArgument(args, "--file");
            if (string.IsNullOrWhiteSpace(jobFilePath) || !File.Exists(jobFilePath))
                return AbortWithError(sessionService, sessionId, "Invalid or missing job file", ExeLogger);

            var json = File.ReadAllText(jobFilePath);
            if (string.IsNullOrWhiteSpace(json))
                return AbortWithError(sessionService, sessionId, "Job file is empty", ExeLogger);

            JobModel? job;
            try
            {
                var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
                // Property names match regardless of case; the JSON text "null" gives a null job,
                // which is handled by the next check.
                job = JsonSerializer.Deserialize<JobModel>(json, options);
            }
            catch (JsonException ex)
            {
                return AbortWithError(sessionService, sessionId, "Failed to parse job file: " + ex.Message, ExeLogger);
            }

            if (job == null)
                return AbortWithError(sessionService, sessionId, "Deserialized job is null", ExeLogger);

            if (job.SourceCredential is null)
                return AbortWithError(sessionService, sessionId, "Job is missing destination credentials", ExeLogger);

            // The session id is written onto the job so later steps see the current session.
            job.SessionId = sessionId;

            try
            {
                // The three credential fields are replaced in place with their DPAPI-decrypted
                // values; if any one throws, the whole job is rejected.
                job.SourceCredential.TenantId = DpapiEncryption.Decrypt(job.SourceCredential.TenantId);
                job.SourceCredential.ClientId = DpapiEncryption.Decrypt(job.SourceCredential.ClientId);
                job.SourceCredential.ClientSecret = DpapiEncryption.Decrypt(job.SourceCredential.ClientSecret);
            }
            catch (Exception ex)
            {
                return AbortWithError(sessionService, sessionId, "Failed to decrypt credentials: " + ex.Message, ExeLogger);
            }

            return job;
        }
        /// <summary>
        /// Finds the first exact, case-sensitive match of the key and returns the next element. For
        /// ["--jobId","J1","--file"], "--jobId" gives "J1", while "--file" gives null because it is
        /// the last element.
        /// </summary>
        private static string? GetArgument(string[] args, string key)
        {
            var index = Array.IndexOf(args, key);
            return (index >= 0 && index < args.Length - 1) ? args[index + 1] : null;
        }
        /// <summary>
        /// Always returns null, typed as a job, so callers can return its result directly; if
        /// logging or ending the session throws, the reason is logged again and null is still
        /// returned.
        /// </summary>
        private static JobModel? AbortWithError(XmlSessionService s, string sessionId, string reason, LogGenerator loggerExe)
        {
            try
            {
                loggerExe.WriteLog(reason);
                EndSession(s, sessionId, loggerExe, "Failed", reason);
                return null;
            }
            catch (Exception ex) 
            {
                loggerExe.WriteLog(reason);
                return null;
            }
           
        }
        /// <summary>
        /// Applies the given change to the shared job state store through JsonWriter.Update; a
        /// failure is only printed to the console, so status updates never stop the run.
        /// </summary>
        private static void UpdateJobMetadata(string jobId, Action<JobStateStore> update)
        {
            try
            {
                var jobMetadataPath = PathHelper.GetJobStatusMetaDataPath();
                new JsonWriter<JobStateStore>(jobMetadataPath).Update(update);
            }
            catch (Exception ex)
            {
                Console.WriteLine("[WARN] Failed to update job metadata: " + ex.Message);
            }
        }
        /// <summary>
        /// A null or empty status ends the session as "Completed" with no remark; any other status
        /// is passed on with its remark. Errors are logged as warnings and never rethrown.
        /// </summary>
        private static void EndSession(XmlSessionService sessionService, string? sessionId, LogGenerator loggerExe, string? status = null, string? remark = null)
        {
            try
            {
                if (!string.IsNullOrEmpty(status))
                {
                    sessionService.EndSession(sessionId, status, remark);
                }
                else
                {
                    sessionService.EndSession(sessionId,"Completed");
                }
            }
            catch (Exception ex)
            {
                loggerExe.WriteLog("[WARN] Failed to end session: " + ex.Message);
            }
        }
    }






}
