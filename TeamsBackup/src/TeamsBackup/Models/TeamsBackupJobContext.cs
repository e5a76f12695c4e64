/*
 * What the wizard steps hand on to each other and JobViewModel turns into a job file: the
 * connection, the destination, the teams and users found and chosen, the filters and the schedule.
 */
using System.Collections.Generic;
using CommonApi;

namespace TeamsBackup.Models
{
    public class TeamsBackupJobContext
    {
        public string ClientId { get; set; }
        public string TenantId { get; set; }
        public string ClientSecret { get; set; }
        public string domainName { get; set; }
        public string BackupDestinationPath { get; set; }
        public List<TeamWithChannels> AllTeamsWithChannels { get; set; }
        public List<User> AllUsers { get; set; }
        public List<TeamWithChannels> TeamsSelected { get; set; }
        public List<User> UsersSelected { get; set; }
        public FilterOptionsData FilterOptions { get; set; }
        public Scheduler.ScheduleData ScheduleData { get; set; }
    }

    /// <summary>
    /// Status of a session, team or user row on the history pages, read from the engine's text.
    /// </summary>
    public enum JobStatus { Pending, Running, Completed, Failed, Stopped }
}
