/*
 * One page of the new-job wizard as JobViewModel drives it: the host reads the title, icon and
 * validity, calls OnEnter after the step is shown and OnLeave before it moves on.
 */
using System.Threading.Tasks;
using TeamsBackup.Models;

namespace TeamsBackup.Core
{
    public interface IWizardStep
    {
        string Title { get; }
        string StepIcon { get; }
        bool IsValid { get; }
        string ValidationMessage { get; }
        Task OnEnter(TeamsBackupJobContext context);
        Task OnLeave(TeamsBackupJobContext context);
    }
}
