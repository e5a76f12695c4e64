/*
 * Holds the display data for one job in a job list, plus a container for persisting the whole
 * list. ShortId derives a short tag for a job from its id.
 */
using System;
using System.Collections.Generic;

namespace LocalOprations
{
    public class JobListItem
    {
        public string JobId { get; set; }
        public string Name { get; set; }
        public string Subtitle { get; set; }
        public string JobsLabel { get; set; }
        public JobExecutionStateEnum Status { get; set; }
        public string ExtraInfo { get; set; }
        // Scheduling
        public DateTime? LastRun { get; set; }
        public string LastRunDisplay { get; set; }
        /// <summary>
        /// A blank time or the literal text Immediate counts as not scheduled; any other text, such
        /// as 09:00, counts as scheduled.
        /// </summary>
        public bool IsScheduled => !string.IsNullOrWhiteSpace(ScheduledTime) && ScheduledTime != "Immediate";
        public string ScheduledTime { get; set; }

        /// <summary>
        /// Takes the last four characters, uppercased: abcd12ef gives 12EF, ab gives AB, and null
        /// or empty gives ----.
        /// </summary>
        public static string ShortId(string jobId)
        {
            if (string.IsNullOrEmpty(jobId))
                return "----";

            if (jobId.Length < 4)
                return jobId.ToUpperInvariant();

            return jobId.Substring(jobId.Length - 4).ToUpperInvariant();
        }
    }

    public class JobStateStore
    {
        public List<JobListItem> ListOfJobs { get; set; } = new List<JobListItem>();
    }
}
