/*
 * Registers each job as a Windows scheduled task that starts the backup engine with
 * "--jobId ID --file JOBFILE", with triggers from the job's schedule; an Immediate job gets no
 * trigger and is started with RunMigrationTask. CheckJobHealth reads the task's state and last
 * result so the dashboards can tell a killed or crashed run from one still going.
 */
using System;
using System.IO;
using System.Linq;
using Microsoft.Win32.TaskScheduler;
using Scheduler;
using Scheduler.Models;
using TeamsBackup.Models;

namespace TeamsBackup.Services
{
    public enum JobHealthStatus { Healthy, Running, NotFound, Killed, Crashed }

    public class TaskSchedulerService
    {
        private const string TaskFolder = "TeamsBackup";
        /// <summary>Task Scheduler's result codes for "terminated by the user" and "has not yet run".</summary>
        private const int TaskTerminated = 0x41306, TaskNotYetRun = 0x41303;

        public static string EnginePath => Path.Combine(AppContext.BaseDirectory, "TeamsBackupTool.exe");

        private static string TaskPath(string jobId) => $"\\{TaskFolder}\\{jobId}";

        public void CreateMigrationTask(string jobId, string jobFilePath, TeamsBackupJobContext context)
        {
            using var ts = new TaskService();
            var td = ts.NewTask();
            td.RegistrationInfo.Description = context.ScheduleData?.JobName;
            td.Settings.MultipleInstances = TaskInstancesPolicy.IgnoreNew;
            td.Actions.Add(new ExecAction(EnginePath, $"--jobId {jobId} --file \"{jobFilePath}\"", AppContext.BaseDirectory));
            var schedule = context.ScheduleData;
            if (schedule != null && schedule.Mode == ScheduleModel.ExecutionMode.Scheduled)
                td.Triggers.Add(CreateTrigger(schedule));
            ts.RootFolder.RegisterTaskDefinition(TaskPath(jobId), td);
        }

        private static Trigger CreateTrigger(ScheduleData schedule)
        {
            Trigger trigger = schedule.Frequency switch
            {
                ScheduleModel.MigrationFrequency.Daily => new DailyTrigger((short)schedule.DailyIntervalDays),
                ScheduleModel.MigrationFrequency.Weekly => new WeeklyTrigger(
                    (DaysOfTheWeek)schedule.WeeklyDays.Aggregate(0, (mask, day) => mask | (1 << day))),
                ScheduleModel.MigrationFrequency.Monthly => new MonthlyTrigger { DaysOfMonth = schedule.MonthlyDays.ToArray() },
                _ => new TimeTrigger()
            };
            trigger.StartBoundary = (schedule.StartDate ?? DateTime.Today).Date + (schedule.LaunchTime ?? TimeSpan.Zero);
            if (schedule.EndDate.HasValue && schedule.Frequency != ScheduleModel.MigrationFrequency.OneTime)
                trigger.EndBoundary = schedule.EndDate.Value.Date.AddDays(1);
            return trigger;
        }

        public void RunMigrationTask(string jobId)
        {
            using var ts = new TaskService();
            ts.GetTask(TaskPath(jobId))?.Run();
        }

        public void DeleteMigrationTask(string jobId)
        {
            using var ts = new TaskService();
            if (ts.GetTask(TaskPath(jobId)) != null)
                ts.RootFolder.DeleteTask(TaskPath(jobId), false);
        }

        public JobHealthStatus CheckJobHealth(string jobId)
        {
            using var ts = new TaskService();
            var task = ts.GetTask(TaskPath(jobId));
            if (task == null) return JobHealthStatus.NotFound;
            if (task.State == TaskState.Running) return JobHealthStatus.Running;
            if (task.LastTaskResult == TaskTerminated) return JobHealthStatus.Killed;
            if (task.LastTaskResult != 0 && task.LastTaskResult != TaskNotYetRun) return JobHealthStatus.Crashed;
            return JobHealthStatus.Healthy;
        }
    }
}
