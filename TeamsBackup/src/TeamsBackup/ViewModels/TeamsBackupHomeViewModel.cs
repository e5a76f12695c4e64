/*
 * Backs the home screen with the tool name, two illustration paths and two selection flags, each
 * raising change notifications through SetProperty. Both selection commands call the same
 * NavigateToNewProject on the injected navigation service, so choosing teams and channels or users
 * and chats opens the same new-job flow. Neither command sets the selection flags; only bindings
 * or other callers change them.
 */
using ApplicationConfig;
using System.Windows.Input;
using TeamsBackup.Components.JobLists.Services;
using TeamsBackup.ViewModels.BaseViewModel;

namespace TeamsBackup.ViewModels
{
    public class TeamsBackupHomeViewModel : ViewModelBase
    {
        private readonly IJobNavigationService _navigation;
        /// <summary>
        /// Read once when the view model is built, from the same tool object the other windows use.
        /// </summary>
        private string _appName = ApplicationConfig.GetObject.GetToolObject().GetToolName();
        private string _teamsChannelsIllustration = "/Assets/teamsChannelsIllustration.png";
        private string _usersChatsIllustration = "/Assets/usersChatsIllustration.png";
        private bool _isTeamsChannelsSelected;
        private bool _isUsersChatsSelected;

        public TeamsBackupHomeViewModel(IJobNavigationService nav)
        {
            _navigation = nav;

            SelectTeamsCommand = new RelayCommand(OnSelectTeams);
            SelectUsersCommand = new RelayCommand(OnSelectUsers);
        }

        /// <summary>
        /// The new modifier hides a member of the same name on the base class. Bindings that
        /// resolve through this type get this property, initialised from the tool name.
        /// </summary>
        public new string AppName
        {
            get => _appName;
            set => SetProperty(ref _appName, value);
        }

        public string TeamsChannelsIllustration
        {
            get => _teamsChannelsIllustration;
            set => SetProperty(ref _teamsChannelsIllustration, value);
        }

        public string UsersChatsIllustration
        {
            get => _usersChatsIllustration;
            set => SetProperty(ref _usersChatsIllustration, value);
        }
        public bool IsTeamsChannelsSelected
        {
            get => _isTeamsChannelsSelected;
            set => SetProperty(ref _isTeamsChannelsSelected, value);
        }
        public bool IsUsersChatsSelected
        {
            get => _isUsersChatsSelected;
            set => SetProperty(ref _isUsersChatsSelected, value);
        }

        public ICommand SelectTeamsCommand { get; }
        public ICommand SelectUsersCommand { get; }
        /// <summary>
        /// Identical to OnSelectUsers; nothing records which card was chosen before navigating.
        /// </summary>
        private void OnSelectTeams()
        {
           
            _navigation.NavigateToNewProject();
        }

        private void OnSelectUsers()
        {
            _navigation.NavigateToNewProject();
        }
    }
}
