using System.ComponentModel;
using System.Runtime.CompilerServices;
using TeamsBackup.Core;
using TeamsBackup.Models;
using TeamsBackup.ViewModels.BaseViewModel;

namespace TeamsBackupWizard.Core
{
    /// <summary>
    /// Base class for every wizard step. Inherits INotifyPropertyChanged
    /// and provides no-op defaults for the virtual methods so steps only
    /// need to override what they actually care about.
    /// </summary>    
    public abstract class WizardStepViewModel : ViewModelBase, IWizardStep
    {
        /// <summary>
        /// Title of the step.
        /// </summary>
        public abstract string Title { get; }

        /// <summary>
        /// The icon shown next to the title.
        /// </summary>
        public abstract string StepIcon { get; }

        /// <summary>
        /// True once the user has provided enough input to advance
        /// to the next step.
        /// </summary>
        public abstract bool IsValid { get; }

        /// <summary>
        /// Human-readable reason why the step is not yet valid.
        /// </summary>
        public abstract string ValidationMessage { get; }

        /// <summary>
        /// Called by the host after this step becomes the displayed step.
        /// Default implementation is a no-op.
        /// </summary>
        public virtual System.Threading.Tasks.Task OnEnter(TeamsBackupJobContext context)
            => System.Threading.Tasks.Task.CompletedTask;

        /// <summary>
        /// Called by the host just before this step is replaced by another.
        /// Default implementation is a no-op.
        /// </summary>
        public virtual System.Threading.Tasks.Task OnLeave(TeamsBackupJobContext context)
            => System.Threading.Tasks.Task.CompletedTask;
    }
}
