/*
 * Defines the two row view models that the dashboard binds to: one for per-team or per-user
 * progress rows and one for items currently being backed up. Stored values go through SetProperty.
 * Where a computed property reads a stored value, the setter also calls OnPropertyChanged for that
 * computed property, so bound cells that show it refresh. The combined display properties show the
 * category label when it has text and otherwise fall back to a count or total.
 */
using CommonApi;
using Dashboard.Model;

namespace Dashboard.Common
{
    public class DashboardRowViewModel : TeamsBackup.ViewModels.BaseViewModel.ViewModelBase

    {
        private string? _primaryText;
        private string? _secondaryText;
        private string? _owner;
        private string? _ownerEmail;
        private string? _totalCount;
        private string? _successCount;
        private string? _failCount;
        private DashboardItemsStatus _status;
        private string? _statusDisplay;
        private string? _remark;
        private string? _categoryLabel;

        /// <summary>
        /// Key is a plain auto-property and raises no change notification, unlike the other
        /// properties.
        /// </summary>
        public string? Key { get; set; }
        public string? PrimaryText { get => _primaryText; set => SetProperty(ref _primaryText, value); }
        public string? SecondaryText { get => _secondaryText; set => SetProperty(ref _secondaryText, value); }
        public string? Owner { get => _owner; set => SetProperty(ref _owner, value); }
        public string? OwnerEmail { get => _ownerEmail; set => SetProperty(ref _ownerEmail, value); }
        /// <summary>
        /// Each count setter also notifies its display twin, because SizeDisplay, SuccessDisplay
        /// and FailedDisplay return the raw count strings.
        /// </summary>
        public string? TotalCount { get => _totalCount; set { SetProperty(ref _totalCount, value); OnPropertyChanged(nameof(SizeDisplay)); OnPropertyChanged(nameof(CategoryOrSizeDisplay)); } }
        public string? SuccessCount { get => _successCount; set { SetProperty(ref _successCount, value); OnPropertyChanged(nameof(SuccessDisplay)); } }
        public string? FailedCount { get => _failCount; set { SetProperty(ref _failCount, value); OnPropertyChanged(nameof(FailedDisplay)); } }
        /// <summary>
        /// IsInProgress and ShowRemark are both derived from Status, so both are notified whenever
        /// it is set.
        /// </summary>
        public DashboardItemsStatus Status
        {
            get => _status;
            set
            {
                SetProperty(ref _status, value);
                OnPropertyChanged(nameof(IsInProgress));
                OnPropertyChanged(nameof(ShowRemark));
            }
        }
        public string? StatusDisplay { get => _statusDisplay; set => SetProperty(ref _statusDisplay, value); }
        public string? Remark
        {
            get => _remark;
            // ShowRemark depends on Remark, so changing the remark notifies it along with
            // IsInProgress.
            set { SetProperty(ref _remark, value); OnPropertyChanged(nameof(IsInProgress)); OnPropertyChanged(nameof(ShowRemark)); }
        }
        public string? CategoryLabel { get => _categoryLabel; set { SetProperty(ref _categoryLabel, value); OnPropertyChanged(nameof(CategoryOrSizeDisplay)); } }
        public string? SizeDisplay { get => TotalCount; }
        public string? SuccessDisplay { get => SuccessCount; }
        public string? FailedDisplay { get => FailedCount; }

        /// <summary>
        /// Null, empty or whitespace-only category text falls back to SizeDisplay; for example,
        /// CategoryLabel " " with TotalCount "120" shows "120".
        /// </summary>
        public string? CategoryOrSizeDisplay =>
               string.IsNullOrWhiteSpace(CategoryLabel)
                   ? SizeDisplay
                   : CategoryLabel;
        public string? _destinationName;
        public string? DestinationName { get => _destinationName; set => SetProperty(ref _destinationName, value); }
        /// <summary>
        /// True only when the row is neither Syncing nor Running and the remark has visible text;
        /// for example, a Failed row with the remark "Job crashed during backup" shows it.
        /// </summary>
        public bool ShowRemark => !IsInProgress && !string.IsNullOrWhiteSpace(Remark);
        public bool IsInProgress => Status == DashboardItemsStatus.Syncing ||
                                            Status == DashboardItemsStatus.Running;
    }

    /// <summary>
    /// Row for one item being processed right now. Every stored property notifies through
    /// SetProperty, and CategoryOrTotalDisplay is computed each time it is read and notified with its two sources.
    /// </summary>
    public class ActiveRowViewModel : TeamsBackup.ViewModels.BaseViewModel.ViewModelBase

    {
        private string? _writerKey;
        private string? _primaryText;
        private string? _secondaryText;
        private string? _destinationName;
        private string? _destinationEmail;
        private string? _itemType;
        private string? _totalLabel;
        private string? _statusDisplay;
        private DashboardItemsStatus _status;
        private string? _categoryLabel;

        public string? WriterKey { get => _writerKey; set => SetProperty(ref _writerKey, value); }
        public string? PrimaryText { get => _primaryText; set => SetProperty(ref _primaryText, value); }
        public string? SecondaryText { get => _secondaryText; set => SetProperty(ref _secondaryText, value); }
        public string? DestinationName { get => _destinationName; set => SetProperty(ref _destinationName, value); }
        public string? DestinationEmail { get => _destinationEmail; set => SetProperty(ref _destinationEmail, value); }
        public string? ItemType { get => _itemType; set => SetProperty(ref _itemType, value); }
        public string? TotalLabel { get => _totalLabel; set { SetProperty(ref _totalLabel, value); OnPropertyChanged(nameof(CategoryOrTotalDisplay)); } }
        public string? StatusDisplay { get => _statusDisplay; set => SetProperty(ref _statusDisplay, value); }
        public DashboardItemsStatus Status { get => _status; set => SetProperty(ref _status, value); }
        public string? CategoryLabel { get => _categoryLabel; set { SetProperty(ref _categoryLabel, value); OnPropertyChanged(nameof(CategoryOrTotalDisplay)); } }
        /// <summary>
        /// Shows the category label when it has text and otherwise TotalLabel.
        /// </summary>
        public string? CategoryOrTotalDisplay =>
       string.IsNullOrWhiteSpace(CategoryLabel)
           ? TotalLabel
           : CategoryLabel;
    }
       
}
