/*
 * How pages ask the shell to move between them, and the shared list of jobs (the job status
 * metadata file that the desktop program and the engine both update).
 */
using System;
using CommonApi;
using LocalOprations;

namespace TeamsBackup.Components.JobLists.Services
{
    public interface IJobNavigationService
    {
        void NavigateToHome();
        void NavigateToNewProject();
        void NavigateToJobs(string jobId = null);
        void NavigateToHistory(string jobId = null);
    }

    public interface IJobStatusStore
    {
        JobStateStore Read();
        void Update(Action<JobStateStore> update);
    }

    public class JobStatusMetaWriterAdapter : IJobStatusStore
    {
        private readonly JsonWriter<JobStateStore> _writer = new JsonWriter<JobStateStore>(PathHelper.GetJobStatusMetaDataPath());

        public JobStateStore Read() => _writer.Read();

        public void Update(Action<JobStateStore> update) => _writer.Update(update);
    }
}
