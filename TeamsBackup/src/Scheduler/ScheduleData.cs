/*
 * The schedule the wizard's last step edits and the job keeps: run now or on a schedule, how often,
 * from which date and time, on which week or month days, and the job's name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Scheduler.Models;

namespace Scheduler
{
    public class ScheduleData
    {
        public string JobName { get; set; }
        public ScheduleModel.ExecutionMode Mode { get; set; } = ScheduleModel.ExecutionMode.Immediate;
        public ScheduleModel.MigrationFrequency Frequency { get; set; } = ScheduleModel.MigrationFrequency.OneTime;
        public int DailyIntervalDays { get; set; } = 1;
        public DateTime? StartDate { get; set; }
        public DateTime? EndDate { get; set; }
        public string MaxOccurrences { get; set; }
        public TimeSpan? LaunchTime { get; set; }
        public bool QuietPeriodEnabled { get; set; }
        public TimeSpan QuietStart { get; set; }
        public TimeSpan QuietEnd { get; set; }
        /// <summary>Days of the week, 0 = Sunday.</summary>
        public List<int> WeeklyDays { get; set; } = new List<int>();
        public List<int> MonthlyDays { get; set; } = new List<int>();

        public ScheduleData Clone()
        {
            var copy = (ScheduleData)MemberwiseClone();
            copy.WeeklyDays = new List<int>(WeeklyDays);
            copy.MonthlyDays = new List<int>(MonthlyDays);
            return copy;
        }

        /// <summary>
        /// "Immediate" for a job that runs now (JobListItem reads that text as not scheduled),
        /// otherwise the frequency with its start, for example "Weekly (Mon, Fri) from Jan 05, 2027 09:30".
        /// </summary>
        public string ToDisplayString()
        {
            if (Mode == ScheduleModel.ExecutionMode.Immediate) return "Immediate";
            string days = Frequency switch
            {
                ScheduleModel.MigrationFrequency.Daily => $" (every {DailyIntervalDays} day(s))",
                ScheduleModel.MigrationFrequency.Weekly => " (" + string.Join(", ", WeeklyDays.OrderBy(d => d).Select(d => ((DayOfWeek)d).ToString().Substring(0, 3))) + ")",
                ScheduleModel.MigrationFrequency.Monthly => " (days " + string.Join(", ", MonthlyDays.OrderBy(d => d)) + ")",
                _ => string.Empty
            };
            var start = (StartDate ?? DateTime.Today).Date + (LaunchTime ?? TimeSpan.Zero);
            return $"{Frequency}{days} from {start:MMM dd, yyyy HH:mm}";
        }
    }
}
