/*
 * Check-box trees of the selection step. A team's state follows its channels: all checked gives
 * true, none false, some null; checking or clearing a team sets every channel.
 */
using System.Collections.Generic;
using System.Linq;
using CommonApi;
using TeamsBackup.ViewModels.BaseViewModel;

namespace TeamsBackup.Models
{
    public class TeamNode : ViewModelBase
    {
        /// <summary>
        /// A team starts unchecked (false), not undetermined (null).
        /// </summary>
        private bool? _isChecked = false;
        private bool _isExpanded;
        /// <summary>
        /// While the team pushes its value to the channels, each channel calls ChannelChanged.
        /// Without this guard the team would be recounted partway: with three cleared channels
        /// being checked, the count after the first would be 1 of 3 and set the team to null.
        /// </summary>
        private bool _settingChannels;

        public string Id { get; set; }
        public string Name { get; set; }
        public List<ChannelNode> Channels { get; set; } = new List<ChannelNode>();

        public bool IsExpanded { get => _isExpanded; set => SetProperty(ref _isExpanded, value); }

        public bool? IsChecked
        {
            get => _isChecked;
            set
            {
                // An unchanged value or a null from a three-state check box does not touch the
                // channels.
                if (!SetProperty(ref _isChecked, value) || value == null) return;
                _settingChannels = true;
                foreach (var c in Channels) c.IsChecked = value.Value;
                _settingChannels = false;
            }
        }

        internal void ChannelChanged()
        {
            // A team with no channels keeps whatever state it was given.
            if (_settingChannels || Channels.Count == 0) return;
            int count = Channels.Count(c => c.IsChecked);
            // The field is set through SetProperty with the property's name, so the change is
            // announced but the setter's push to the channels is skipped. For example, 2 of 3
            // checked gives null.
            SetProperty(ref _isChecked, count == Channels.Count ? true : count == 0 ? false : (bool?)null, nameof(IsChecked));
        }
    }

    public class ChannelNode : ViewModelBase
    {
        private bool _isChecked;
        public string Id { get; set; }
        public string Name { get; set; }
        public TeamNode Parent { get; set; }

        public bool IsChecked
        {
            get => _isChecked;
            // The team is told only when the value really changes and only if Parent is set.
            set { if (SetProperty(ref _isChecked, value)) Parent?.ChannelChanged(); }
        }
    }

    public class UserNode : ViewModelBase
    {
        private bool _isChecked;
        public string Id { get; set; }
        public string DisplayName { get; set; }
        public string Email { get; set; }
        public string Initials { get; set; }
        public bool IsChecked { get => _isChecked; set => SetProperty(ref _isChecked, value); }
    }

    public static class TeamNodeMapper
    {
        /// <summary>
        /// A team with a null Channels list gets an empty one; ids and display names are copied as
        /// they are.
        /// </summary>
        public static List<TeamNode> ToTeamNodes(IEnumerable<TeamWithChannels> teams) =>
            teams.Select(t => new TeamNode
            {
                Id = t.TeamId,
                Name = t.TeamDisplayName,
                Channels = (t.Channels ?? new List<ChannelSummary>())
                    .Select(c => new ChannelNode { Id = c.ChannelId, Name = c.ChannelDisplayName })
                    .ToList()
            }).ToList();
    }
}
