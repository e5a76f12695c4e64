/*
 * Acts as the wizard's first step. It takes an Office 365 connection from the connection board and
 * a destination folder from the browse control, keeps both in private fields, and reports IsValid
 * only when it is connected and the path is not blank. OnEnter restores those fields from the
 * shared context and treats a non-empty client id as already connected. OnLeave writes them back,
 * then loads teams with channels and users on background threads into the context, reporting
 * progress and errors through IsLoading, LoadingMessage and LoadError.
 */
using ApplicationConfig;
using CommonApi;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using TeamsBackup.Components.Browes;
using TeamsBackup.Components.MConnectionBoard.Model;
using TeamsBackup.Components.MicrosoftConnectionBoard.ViewModel;
using TeamsBackup.Core;
using TeamsBackup.GraphServices;
using TeamsBackup.Models;
using TeamsBackupWizard.Core;

namespace TeamsBackup.ViewModels.JobSteps
{
    public class ConfigViewModel : WizardStepViewModel
    {
        private string? _clientId;
        private string? _domain;
        private string? _tenantId;
        private string? _clientSecret;
        private string? _accessToken;
        private string _destinationPath;
        private ConnectionStateEnum _connectionState;

        public MConnectViewModel Board { get; }
        public BrowseViewModel Browse { get; }
        public override string Title => "Connect & Destination";
        public override string StepIcon => "4";

        private bool _isLoading;
        public bool IsLoading { get => _isLoading; private set { _isLoading = value; OnPropertyChanged(nameof(IsLoading)); } }

        private string _loadingMessage = "Loading teams and users…";
        public string LoadingMessage { get => _loadingMessage; private set { _loadingMessage = value; OnPropertyChanged(nameof(LoadingMessage)); } }

        private string? _loadError;
        public string? LoadError { get => _loadError; private set { _loadError = value; OnPropertyChanged(nameof(LoadError)); } }

        private bool _isFetchingTeamsAndUsers;
        public bool IsFetchingTeamsAndUsers
        {
            get => _isFetchingTeamsAndUsers;
            private set { _isFetchingTeamsAndUsers = value; OnPropertyChanged(nameof(IsFetchingTeamsAndUsers)); }
        }


        public ConfigViewModel()
        {

            Board = new MConnectViewModel();
            Browse = new BrowseViewModel { Label = "Backup Destination Folder" };
            // On success all five connection values are taken from the result, including the
            // access token later used to load users. On failure the old values stay but the state
            // becomes Failed, so IsValid turns false.
            Board.ConnectionChanged += (result =>
            {
                if (result.Success)
                {
                    _clientId = result.ClientId;
                    _domain = result.DomainName;
                    _tenantId = result.TatentId;
                    _clientSecret = result.Client_secret;
                    _accessToken = result.AccessToken;
                    _connectionState = ConnectionStateEnum.Connected;

                }
                else
                {
                    _connectionState = ConnectionStateEnum.Failed;
                }
                // IsValid and ValidationMessage are computed, so their notifications must be
                // raised whenever an input they read changes.
                OnPropertyChanged(nameof(IsValid));
                OnPropertyChanged(nameof(ValidationMessage));
            });

            // Only Path changes are copied, which keeps _destinationPath and IsValid in step with
            // the browse control.
            Browse.PropertyChanged += (_, args) =>
            {
                if (args.PropertyName == nameof(BrowseViewModel.Path))
                {
                    _destinationPath = Browse.Path;
                    OnPropertyChanged(nameof(IsValid));
                    OnPropertyChanged(nameof(ValidationMessage));
                }
            };
        }

        /// <summary>
        /// LoadError is not part of validity; a failed load shows a message but does not block
        /// Next.
        /// </summary>
        public override bool IsValid =>
            _connectionState == ConnectionStateEnum.Connected &&
            !string.IsNullOrWhiteSpace(_destinationPath);

        public override string? ValidationMessage
        {
            get
            {
                // The order of checks decides which message wins: failure, then not connected,
                // then a missing folder, then a load error; null means there is nothing to report.
                if (_connectionState == ConnectionStateEnum.Failed) return "Connection failed — retry or use a previous tenant.";
                if (_connectionState != ConnectionStateEnum.Connected) return "Connect to Office 365 to continue.";
                if (string.IsNullOrWhiteSpace(_destinationPath)) return "Choose a backup destination folder.";
                if (!string.IsNullOrEmpty(LoadError)) return LoadError;
                return null;
            }
        }

        public override async Task OnEnter(TeamsBackupJobContext context)
        {
            _clientId = context.ClientId;
            _tenantId = context.TenantId;
            _clientSecret = context.ClientSecret;
            _destinationPath = context.BackupDestinationPath;
            _domain = context.domainName;

            // A client id already in the context counts as connected without reconnecting; a null
            // or empty id gives Default.
            _connectionState = string.IsNullOrEmpty(_clientId) ? ConnectionStateEnum.Default : ConnectionStateEnum.Connected;

            Board.ConnectionState = _connectionState;
            Browse.Path = _destinationPath;

            OnPropertyChanged(nameof(IsValid));
            OnPropertyChanged(nameof(ValidationMessage));
            // Nothing here is asynchronous; awaiting a completed task only satisfies the async
            // override.
            await Task.CompletedTask;
        }

        public override async Task OnLeave(TeamsBackupJobContext context)
        {
            context.ClientId = _clientId;
            context.TenantId = _tenantId;
            context.ClientSecret = _clientSecret;
            context.domainName = _domain;
            context.BackupDestinationPath = _destinationPath;

            // The wizard awaits OnLeave before moving on, so the next step enters with
            // AllTeamsWithChannels and AllUsers already set.
            await FetchTeamsAndUsersInto(context);
        }

        private async Task FetchTeamsAndUsersInto(TeamsBackupJobContext context)
        {
            IsLoading = true;
            LoadingMessage = "Loading teams and users…";
            LoadError = null;
           
            try
            {

                var teamsService = new TeamsChannelService(_tenantId, _clientId, _clientSecret);
                // Task.Run moves the fetch off the UI thread so the loading indicator can update.
                var Teams = await Task.Run(() => teamsService.FetchTeamWithChannels());
                // A null result sets an error and an empty list, but the user fetch below still
                // runs.
                if (Teams == null)
                {
                    LoadError = "Failed to load teams and channels. Check your connection and try again.";
                    context.AllTeamsWithChannels = new List<TeamWithChannels>();
                }
                else
                {
                    context.AllTeamsWithChannels = Teams;
                }
                LoadingMessage = "Loading users…";

                // Users are loaded with the access token from the last successful connection, not
                // with the client id and secret.
                var userServices = new UserServices(_accessToken);
                var users = await Task.Run(() => userServices.FetchUsers());
                context.AllUsers = users;
                
            }
            catch (Exception ex)
            {
                // After an exception the context keeps whatever was assigned before the throw, for
                // example new teams alongside users left from an earlier visit.
                LoadError = "Failed to load teams and users: " + ex.Message;
            }
            finally
            {
                // Loading is cleared on every path, and ValidationMessage is raised again so that
                // a LoadError set above is shown.
                IsLoading = false;
                OnPropertyChanged(nameof(ValidationMessage));
            }
        }
    }
}
