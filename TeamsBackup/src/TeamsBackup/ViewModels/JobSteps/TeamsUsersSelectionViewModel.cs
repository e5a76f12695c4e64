/*
 * Turns the discovered teams, channels and users in the job context into checkable node trees,
 * shows search-filtered views of them, and writes the checked items back to the context. OnEnter
 * rebuilds the trees only when the context holds new list instances, then reapplies the saved
 * selection. OnLeave turns the checked nodes into new TeamWithChannels and User objects. Every
 * node's PropertyChanged goes to one handler, which refreshes the summary text, the select-all
 * labels and the validation state when a check box changes. Teams and Users hold filtered subsets
 * of _allTeams and _allUsers, which always hold every node whatever the search text.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using CommonApi;
using TeamsBackup.Models;
using TeamsBackup.ViewModels.BaseViewModel;
using TeamsBackupWizard.Core;

namespace TeamsBackup.ViewModels.JobSteps
{
    /// <summary>
    /// Step for hierarchical Team selection (with channels) and flat user selection.
    /// </summary>
    public class TeamsUsersSelectionViewModel : WizardStepViewModel
    {
        private bool _dataLoaded;
        private string? _loadError;
        /// <summary>
        /// The context list instances behind the current trees; OnEnter compares against these by
        /// reference to decide whether to rebuild.
        /// </summary>
        private List<TeamWithChannels>? _lastLoadedTeams;
        private List<User>? _lastLoadedUsers;

        /// <summary>
        /// Full node sets, whatever the search filters; the summary, validation and OnLeave read
        /// these, while the select-all commands act only on the filtered Teams and Users.
        /// </summary>
        private readonly List<TeamNode> _allTeams = new();
        private readonly List<UserNode> _allUsers = new();

        public ObservableCollection<TeamNode> Teams { get; } = new();
        public ObservableCollection<UserNode> Users { get; } = new();

        private string _teamSearchText = string.Empty;
        public string TeamSearchText
        {
            get => _teamSearchText;
            set
            {
                if (_teamSearchText == value) return;
                _teamSearchText = value;
                OnPropertyChanged(nameof(TeamSearchText));
                // Each new value rebuilds the visible Teams list at once; setting the same text
                // again returns early and skips the rebuild.
                FilterTeams();
            }
        }

        private string _userSearchText = string.Empty;
        public string UserSearchText
        {
            get => _userSearchText;
            set
            {
                if (_userSearchText == value) return;
                _userSearchText = value;
                OnPropertyChanged(nameof(UserSearchText));
                FilterUsers();
            }
        }

        private string _summaryMessage = "No teams or users selected yet.";
        public string SummaryMessage
        {
            get => _summaryMessage;
            private set { _summaryMessage = value; OnPropertyChanged(nameof(SummaryMessage)); }
        }

        public override string Title => "Select Teams & Users";
        public override string StepIcon => "5";

        public RelayCommand<TeamNode> ToggleExpandCommand { get; }
        public RelayCommand SelectAllTeamsCommand { get; }
        public RelayCommand SelectAllUsersCommand { get; }

        public string? LoadError
        {
            get => _loadError;
            private set { _loadError = value; OnPropertyChanged(nameof(LoadError)); }
        }

        public TeamsUsersSelectionViewModel()
        {
            SelectAllTeamsCommand = new RelayCommand(ToggleSelectAllTeams);
            SelectAllUsersCommand = new RelayCommand(ToggleSelectAllUsers);
            ToggleExpandCommand = new RelayCommand<TeamNode>(team =>
            {
                team.IsExpanded = !team.IsExpanded;
            });
        }

        private void ToggleSelectAllTeams()
        {
            // If any visible team is not fully checked, check all; otherwise uncheck all.
            bool checkAll = Teams.Any(t => t.IsChecked != true);
            // Only visible teams are touched and hidden teams keep their state. Example: with 3
            // teams shown, 2 checked and 1 partial (null), checkAll is true and all three become
            // checked; once all 3 are true, the next call unchecks them all.
            foreach (var t in Teams)
                t.IsChecked = checkAll;
        }

        private string _selectAllTeamsLabel = "Select all";
        public string SelectAllTeamsLabel
        {
            get => _selectAllTeamsLabel;
            private set
            {
                if (_selectAllTeamsLabel == value) return;
                _selectAllTeamsLabel = value;
                OnPropertyChanged(nameof(SelectAllTeamsLabel));
            }
        }

        private string _selectAllUsersLabel = "Select all";
        public string SelectAllUsersLabel
        {
            get => _selectAllUsersLabel;
            private set
            {
                if (_selectAllUsersLabel == value) return;
                _selectAllUsersLabel = value;
                OnPropertyChanged(nameof(SelectAllUsersLabel));
            }
        }

        private void ToggleSelectAllUsers()
        {
            // If any visible user is unchecked, check all; otherwise uncheck all.
            bool checkAll = Users.Any(u => u.IsChecked != true);
            // Hidden users keep their state; with an empty visible list Any is false and the loop
            // assigns nothing.
            foreach (var u in Users)
                u.IsChecked = checkAll;
        }

        private void RefreshSelectAllLabels()
        {
            // The label reads "Unselect all" only when the visible list is non-empty and every
            // entry is checked. A partial team (null) counts as unchecked, which matches the
            // toggle, since the toggle would check all in that case. An empty list reads "Select
            // all" even though All is true on no items.
            SelectAllTeamsLabel = (Teams.Count > 0 && Teams.All(t => t.IsChecked == true))
                ? "Unselect all" : "Select all";
            SelectAllUsersLabel = (Users.Count > 0 && Users.All(u => u.IsChecked))
                ? "Unselect all" : "Select all";
        }

        public override Task OnEnter(TeamsBackupJobContext context)
        {
            // A null list becomes a new empty list, which never equals the stored reference, so an
            // absent list causes a rebuild on every entry.
            var teams = context.AllTeamsWithChannels ?? new List<TeamWithChannels>();
            var users = context.AllUsers ?? new List<User>();

            // Only rebuild when the supplied lists are different instances (a new discovery result).
            if (!ReferenceEquals(teams, _lastLoadedTeams) || !ReferenceEquals(users, _lastLoadedUsers))
            {
                BuildFromContext(context);
                _lastLoadedTeams = teams;
                _lastLoadedUsers = users;
            }

            // Runs on every entry, even without a rebuild, so the check states come from
            // context.TeamsSelected and context.UsersSelected, which OnLeave writes.
            ApplySavedSelection(context);
            return Task.CompletedTask;
        }

        public override Task OnLeave(TeamsBackupJobContext context)
        {
            // A team is exported when fully checked, or when partial (null) with at least one
            // checked channel, and only its checked channels go into the copy. Example: a partial
            // team with channel A checked and B unchecked yields one entry holding only A.
            context.TeamsSelected = _allTeams
                .Where(t => t.IsChecked == true || (t.IsChecked == null && t.Channels.Any(c => c.IsChecked)))
                .Select(t => new TeamWithChannels
                {
                    TeamId = t.Id,
                    TeamDisplayName = t.Name,
                    Channels = t.Channels
                        .Where(c => c.IsChecked)
                        .Select(c => new ChannelSummary
                        {
                            ChannelId = c.Id,
                            ChannelDisplayName = c.Name
                        })
                        .ToList()
                })
                .ToList();

            // Each checked user is copied as a new User carrying only the id, display name and
            // email.
            context.UsersSelected = _allUsers
                .Where(u => u.IsChecked)
                .Select(u => new User { UserId = u.Id, Name = u.DisplayName, Email = u.Email })
                .ToList();

            return Task.CompletedTask;
        }

        private void BuildFromContext(TeamsBackupJobContext context)
        {
            LoadError = null;

            // Tear down handlers on the previous tree before discarding it.
            foreach (var t in _allTeams)
            {
                // Unhooking the old nodes stops them from calling OnNodePropertyChanged after they
                // are replaced, which would otherwise refresh this step from nodes no longer
                // shown.
                t.PropertyChanged -= OnNodePropertyChanged;
                foreach (var c in t.Channels) c.PropertyChanged -= OnNodePropertyChanged;
            }
            foreach (var u in _allUsers) u.PropertyChanged -= OnNodePropertyChanged;

            var rawTeams = context.AllTeamsWithChannels ?? new List<TeamWithChannels>();
            var rawUsers = context.AllUsers ?? new List<User>();

            // The message only informs. Building goes on and produces empty trees, so IsValid
            // stays false.
            if (rawTeams.Count == 0 && rawUsers.Count == 0)
            {
                LoadError = "No teams or users were found. Go back and reconnect, or check the account's permissions.";
            }

            var teamNodes = TeamNodeMapper.ToTeamNodes(rawTeams);
            // This query is deferred, so the UserNode objects are created when LoadData enumerates
            // it once; the nodes that get subscribed are therefore the same ones stored in
            // _allUsers.
            var userNodes = rawUsers.Select(u => new UserNode
            {
                Id = u.UserId,
                DisplayName = u.Name,
                Email = u.Email,
                Initials = GetInitials(u.Name)
            });

            LoadData(teamNodes, userNodes);
        }

        private void LoadData(IEnumerable<TeamNode> teams, IEnumerable<UserNode> users)
        {
            _allTeams.Clear();
            foreach (var team in teams)
            {
                foreach (var channel in team.Channels)
                {
                    channel.Parent = team;   // back-reference to the owning team
                    // Every node is subscribed before any filtering, so a check change reaches
                    // OnNodePropertyChanged whether the node is visible or not.
                    channel.PropertyChanged += OnNodePropertyChanged;
                }
                team.PropertyChanged += OnNodePropertyChanged;
                _allTeams.Add(team);
            }

            _allUsers.Clear();
            foreach (var user in users)
            {
                user.PropertyChanged += OnNodePropertyChanged;
                _allUsers.Add(user);
            }

            // Rebuilds the visible collections from the new sets using the current search text,
            // then refreshes the labels and the summary.
            FilterTeams();
            FilterUsers();
            RefreshSummary();
        }

        private void ApplySavedSelection(TeamsBackupJobContext context)
        {
            // The saved teams are flattened into channel ids, so matching happens on channels, not
            // on team ids. Example: a saved team holding channels c1 and c2 checks exactly those
            // two channels in the new tree.
            var savedTeams = context.TeamsSelected ?? new List<TeamWithChannels>();
            var selectedChannelIds = savedTeams
                .SelectMany(t => t.Channels)
                .Select(c => c.ChannelId)
                .ToHashSet();

            var selectedUserIds = (context.UsersSelected ?? new List<User>())
                .Select(u => u.UserId)
                .ToHashSet();

            // Channel and user check states are assigned here; a team's state is set directly only
            // when it has no channels, matched on its team id.
            var savedTeamIds = savedTeams.Select(t => t.TeamId).ToHashSet();
            foreach (var team in _allTeams)
            {
                foreach (var channel in team.Channels)
                    channel.IsChecked = selectedChannelIds.Contains(channel.Id);
                if (team.Channels.Count == 0)
                    team.IsChecked = savedTeamIds.Contains(team.Id);
            }

            foreach (var user in _allUsers)
                user.IsChecked = selectedUserIds.Contains(user.Id);

            RefreshSummary();
        }

        private void OnNodePropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // nameof yields only the member name, so all three tests compare against "IsChecked";
            // a check change on any node refreshes the summary, the labels and the validation.
            if (e.PropertyName == nameof(TeamNode.IsChecked) ||
                e.PropertyName == nameof(ChannelNode.IsChecked) ||
                e.PropertyName == nameof(UserNode.IsChecked))
            {
                RefreshSummary();
                RefreshSelectAllLabels();
                OnPropertyChanged(nameof(IsValid));
                OnPropertyChanged(nameof(ValidationMessage));
            }
        }

        private void FilterTeams()
        {
            // Clearing and re-adding keeps the order of _allTeams and the same node instances, so
            // check states survive filtering.
            Teams.Clear();
            // Matching is a trimmed, case-insensitive substring search on the name, and an empty
            // or blank filter shows everything. Example: " fin " becomes "fin" and matches
            // "Finance".
            var filter = TeamSearchText?.Trim() ?? string.Empty;
            foreach (var team in _allTeams)
            {
                if (filter.Length == 0 ||
                    team.Name.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    Teams.Add(team);
                }
            }
            RefreshSelectAllLabels();
        }

        private void FilterUsers()
        {
            Users.Clear();
            // Users are matched on display name only, not on email.
            var filter = UserSearchText?.Trim() ?? string.Empty;
            foreach (var user in _allUsers)
            {
                if (filter.Length == 0 ||
                    user.DisplayName.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    Users.Add(user);
                }
            }
            RefreshSelectAllLabels();
        }

        private void RefreshSummary()
        {
            // The counts cover all nodes, not just visible ones. Example: 2 full teams, 1 partial
            // team and 1 user give "2 teams fully selected, 1 partially selected, 1 user
            // selected.".
            int fullyTeams = _allTeams.Count(t => t.IsChecked == true);
            int partialTeams = _allTeams.Count(t => t.IsChecked == null);
            int selectedUsers = _allUsers.Count(u => u.IsChecked);

            if (fullyTeams == 0 && partialTeams == 0 && selectedUsers == 0)
            {
                SummaryMessage = "No teams or users selected yet.";
                return;
            }

            var parts = new List<string>();
            if (fullyTeams > 0) parts.Add($"{fullyTeams} team{(fullyTeams == 1 ? "" : "s")} fully selected");
            if (partialTeams > 0) parts.Add($"{partialTeams} partially selected");
            if (selectedUsers > 0) parts.Add($"{selectedUsers} user{(selectedUsers == 1 ? "" : "s")} selected");

            SummaryMessage = string.Join(", ", parts) + ".";
        }

        /// <summary>
        /// A blank name gives "?". Several words give the first letters of the first and last words
        /// ("Mary Ann Smith" gives "MS"). A single word gives up to its first two characters,
        /// upper-cased ("Cher" gives "CH", "x" gives "X").
        /// </summary>
        private static string GetInitials(string displayName)
        {
            if (string.IsNullOrWhiteSpace(displayName)) return "?";
            var parts = displayName.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length < 2)
                return displayName.Substring(0, Math.Min(2, displayName.Length)).ToUpperInvariant();
            return $"{parts[0][0]}{parts[parts.Length - 1][0]}".ToUpperInvariant();
        }

        /// <summary>
        /// Uses the same team test as OnLeave, so the step is valid exactly when OnLeave would
        /// export at least one team or user; the search filters do not affect it.
        /// </summary>
        public override bool IsValid =>
            _allTeams.Any(t => t.IsChecked == true || (t.IsChecked == null && t.Channels.Any(c => c.IsChecked)))
            || _allUsers.Any(u => u.IsChecked);

        /// <summary>
        /// Null when valid; OnNodePropertyChanged raises change notices for this and IsValid
        /// together.
        /// </summary>
        public override string? ValidationMessage =>
            IsValid ? null : "Select at least one team, channel, or user to back up.";
    }
}
