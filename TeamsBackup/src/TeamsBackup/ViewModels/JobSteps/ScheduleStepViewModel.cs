/*
 * Wraps a schedule editor as a wizard step. OnEnter loads the saved schedule from the shared job
 * context, the user edits it through Schedule, and OnLeave writes it back. Validity and its
 * message come from the schedule itself.
 */
using System.Threading.Tasks;
using TeamsBackup.Models;
using TeamsBackupWizard.Core;

namespace TeamsBackup.ViewModels.JobSteps
{
    public class ScheduleStepViewModel : WizardStepViewModel
    {
        public Scheduler.ScheduleViewModel Schedule { get; }

        public ScheduleStepViewModel()
        {
            Schedule = new Scheduler.ScheduleViewModel();

            // The step re-raises its IsValid and ValidationMessage notices on every
            // ScheduleChanged event, so the wizard re-checks them whenever the schedule changes.
            Schedule.ScheduleChanged += (_, __) =>
            {
                OnPropertyChanged(nameof(IsValid));
                OnPropertyChanged(nameof(ValidationMessage));
            };
        }

        public override string Title => "Schedule";
        public override string StepIcon => "5";
        public override bool IsValid => Schedule.Validate();
        public override string ValidationMessage => Schedule.EndDateError;

        public override Task OnEnter(TeamsBackupJobContext context)
        {
            // A missing saved schedule is replaced by a new ScheduleData, so LoadData is never
            // passed null.
            Schedule.LoadData(context.ScheduleData ?? new Scheduler.ScheduleData());
            return Task.CompletedTask;
        }

        public override Task OnLeave(TeamsBackupJobContext context)
        {
            // Overwrites the context entry with the schedule's current data on every leave,
            // including when no change was made.
            context.ScheduleData = Schedule.GetData();
            return Task.CompletedTask;
        }
    }
}
