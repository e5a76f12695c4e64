/*
 * Drives a four-step wizard that builds a Teams backup job. One TeamsBackupJobContext is shared by
 * every step: a step fills it in OnLeave and reads it in OnEnter. The view model moves an index
 * through the step list and listens to the current step's PropertyChanged so that Next is enabled
 * only while that step is valid. Finishing the last step checks the licence and rejects a
 * duplicate name. It then writes the job as JSON with DPAPI-encrypted tenant id, client id and
 * secret, registers a task, adds a status entry and seeds progress. After the confirmation popup
 * it raises JobCreated and may run the task at once.
 */
using ApplicationConfig;
using CommonApi;
using LicenseApi;
using LicenseApi.License;
using LocalOprations;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using TeamsBackup.Components.JobLists.Services;
using TeamsBackup.Components.PopUp;
using TeamsBackup.Core;
using TeamsBackup.Models;
using TeamsBackup.Services;
using TeamsBackup.ViewModels.BaseViewModel;
using TeamsBackup.ViewModels.JobSteps;

namespace TeamsBackup.ViewModels
{


    public class JobViewModel : ViewModelBase
    {
        /// <summary>
        /// Fixed order: connection and destination, selection, filters, schedule; _currentIndex
        /// indexes into this list.
        /// </summary>
        private readonly List<IWizardStep> _steps;
        private int _currentIndex;
        private readonly IJobStatusStore _store;
        private readonly TaskSchedulerService _taskService;

        public TeamsBackupJobContext Context { get; } = new TeamsBackupJobContext();
        public ObservableCollection<IWizardStep> Steps { get; }
        public IWizardStep CurrentStep => _steps[_currentIndex];
        public int CurrentIndex => _currentIndex;
        public int TotalSteps => _steps.Count;
        public bool IsLastStep => _currentIndex == _steps.Count - 1;
        public bool CanGoBack => _currentIndex > 0;
        public AsyncRelayCommand NextCommand { get; }
        public AsyncRelayCommand BackCommand { get; }
        public RelayCommand CancelCommand { get; }
        public event Action<string,TeamsBackupJobContext> JobCreated;
        public event Action Cancelled;

        /// <summary>
        /// The Next command's can-execute reads CurrentStep.IsValid, so it follows whichever step
        /// the index points to.
        /// </summary>
        public JobViewModel()
        {
            _steps = new List<IWizardStep>
            {
                new ConfigViewModel(),
                new TeamsUsersSelectionViewModel(),
                new FilterOptionsStepViewModel(),
                new ScheduleStepViewModel()
            };

            _store = new JobStatusMetaWriterAdapter();
            _taskService = new TaskSchedulerService();

            Steps = new ObservableCollection<IWizardStep>(_steps);

            NextCommand = new AsyncRelayCommand(GoNextOrFinish, () => CurrentStep.IsValid);
            BackCommand = new AsyncRelayCommand(GoBack, () => CanGoBack);
            CancelCommand = new RelayCommand(() => Cancelled?.Invoke());

            SubscribeToCurrentStep();
            // Started without awaiting because a constructor cannot await, so the first step's
            // OnEnter may still be running when the constructor returns.
            InitializeFirstStepAsync();
        }

        private async Task InitializeFirstStepAsync()
        {
            await CurrentStep.OnEnter(Context);
        }


        private async Task GoNextOrFinish()
        {
            // Checked again because the command can be invoked even when its can-execute has not
            // been re-queried.
            if (!CurrentStep.IsValid) return;
            // OnLeave runs before the index moves. For the first step it copies credentials into
            // Context and loads teams and users, so the next step finds them when it enters.
            await CurrentStep.OnLeave(Context);
            // Unsubscribed before the index changes, since CurrentStep is read through
            // _currentIndex; doing it later would detach from the wrong step.
            UnsubscribeFromCurrentStep();

            // With four steps the last index is 3, so Next on that step finishes the job instead
            // of advancing.
            if (IsLastStep)
            {
                CreateMigrationJob();
                // Subscribed again, so a rejected creation still leaves Next following the step.
                SubscribeToCurrentStep();
                return;
            }

            _currentIndex++;
            SubscribeToCurrentStep();
            await CurrentStep.OnEnter(Context);
            RaiseNavigationChanged();
        }

        private async Task GoBack()
        {
            if (!CanGoBack) return;

            // Going back skips OnLeave, so edits on the step being left are not written into
            // Context.
            UnsubscribeFromCurrentStep();
            _currentIndex--;
            SubscribeToCurrentStep();
            await CurrentStep.OnEnter(Context);
            RaiseNavigationChanged();
        }


        private void SubscribeToCurrentStep()
        {
            if (CurrentStep is INotifyPropertyChanged s)
                s.PropertyChanged += OnCurrentStepPropertyChanged;
        }

        private void UnsubscribeFromCurrentStep()
        {
            if (CurrentStep is INotifyPropertyChanged s)
                s.PropertyChanged -= OnCurrentStepPropertyChanged;
        }

        /// <summary>
        /// Only IsValid changes matter here; every other property change from the step is ignored.
        /// </summary>
        private void OnCurrentStepPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(IWizardStep.IsValid))
                NextCommand.RaiseCanExecuteChanged();
        }

        /// <summary>
        /// The navigation properties are computed from the index, so bindings see new values only
        /// when these notifications are raised by hand.
        /// </summary>
        private void RaiseNavigationChanged()
        {
            OnPropertyChanged(nameof(CurrentStep));
            OnPropertyChanged(nameof(CurrentIndex));
            OnPropertyChanged(nameof(IsLastStep));
            OnPropertyChanged(nameof(CanGoBack));
            NextCommand.RaiseCanExecuteChanged();
            BackCommand.RaiseCanExecuteChanged();
        }

        /// <summary>
        /// Lets other code re-query Next when a step's validity changed without raising
        /// PropertyChanged for IsValid.
        /// </summary>
        public void RefreshValidation() => NextCommand.RaiseCanExecuteChanged();


        private void CreateMigrationJob()
        {
            int ToolIndex = ApplicationConfig.GetObject.GetToolObject().GetToolIndex();
            string ToolName = ApplicationConfig.GetObject.GetToolObject().GetToolName();
            LicenseController controller;

            controller = new LicenseController(ToolIndex, ToolName);
            var JobLicenseState = controller.GetLicenceStatus(LicensedJobFeature.Job);
            // Only the Trial state blocks creation; any other licence state continues.
            if (JobLicenseState == ToolVersion.Trial)
            {
                MessageBox.Show("This feature is available only with a purchased license.\n\nPlease purchase a license to proceed.", "Purchase License", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            string name = Context.ScheduleData.JobName;

            // Names are compared ignoring case, so "Weekly" and "weekly" count as the same job.
            if (_store.Read().ListOfJobs.Any(j =>
                    string.Equals(j.Name, name, StringComparison.OrdinalIgnoreCase)))
            {
                MessageBox.Show($"A job with the name '{name}' already exists. Please choose a different name.", "Duplicate Job Name", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // This GUID string ties together the job file, the task, the status entry and the
            // progress writer.
            string jobId = Guid.NewGuid().ToString();
            // The tenant id, client id and secret are DPAPI-encrypted before they are stored; the
            // domain is stored as plain text.
            var credential = new Credential
            {
                Domain = Context.domainName,
                TenantId = DpapiEncryption.Encrypt(Context.TenantId),
                ClientId = DpapiEncryption.Encrypt(Context.ClientId),
                ClientSecret = DpapiEncryption.Encrypt(Context.ClientSecret)
            };

            var migrationJob = new JobModel
            {
                Id = jobId,
                SourceCredential = credential,
                DesDomainName = Context.domainName,
                DestinationPath = Context.BackupDestinationPath,
                TeamsSelected = Context.TeamsSelected,
                UsersSelected = Context.UsersSelected,
                Name = Context.ScheduleData.JobName,
                FilterOptions = Context.FilterOptions
            };

            // The job file is written before the task is created, because the task is given the
            // file's path.
            string jobFilePath = PathHelper.GetJobFilePath(jobId);
            System.IO.File.WriteAllText(jobFilePath, JsonSerializer.Serialize(migrationJob));

            _taskService.CreateMigrationTask(jobId, jobFilePath, Context);

            // The new entry starts as Active with no last run, and its label uses the short
            // form of the id.
            _store.Update(state =>
            {
                state.ListOfJobs.Add(new JobListItem
                {
                    JobId = jobId,
                    Name = migrationJob.Name,
                    JobsLabel = $"Job #{JobListItem.ShortId(jobId)}",
                    Status = JobExecutionStateEnum.Active,
                    LastRun = null,
                    ScheduledTime = Context.ScheduleData.ToDisplayString()
                });
            });

            var writer = new TeamsBackupProgressWriter(jobId);
            // The null-conditional yields a null sequence when nothing was selected, and that null
            // is passed to SeedInitial as is.
            var teamRows = Context.TeamsSelected?.Select(t => (t.TeamDisplayName, t.TeamsOwerEmail));
            var userRows = Context.UsersSelected?.Select(u => (u.Name, u.Email));
            writer.SeedInitial(teamRows, userRows, Context.domainName, Context.BackupDestinationPath);

            // The job file, task, status entry and progress seed already exist at this point. The
            // popup result only decides whether JobCreated fires and whether an Immediate job
            // starts now.
            if (ShowJobCreatedPopup())
            {
                JobCreated.Invoke(jobId, Context);

                // Jobs in other modes are left to the schedule registered with the task service
                // above.
                if (Context.ScheduleData.Mode == Scheduler.Models.ScheduleModel.ExecutionMode.Immediate)
                    _taskService.RunMigrationTask(jobId);
            }
        }


        private bool ShowJobCreatedPopup()
        {
            var popup = new JobCreatedPopupWindow
            {
                DataContext = this,
                Owner = Application.Current.MainWindow,
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            };

            // ShowDialog returns a nullable bool; only an explicit true counts, so closing the
            // popup without a result counts as declining.
            return popup.ShowDialog() == true;
        }
    }
}
