/*
 * Holds the filter step's state for the wizard: two mode flags that are kept mutually exclusive,
 * an optional from/to date pair, and a list of six item-type rows. The step is valid only while at
 * least one row is selected. Every setter or command that changes this state calls RefreshSummary,
 * so FilterSummary stays current. The commands that change selection also raise notices for
 * HasAllSelected, IsValid and ValidationMessage, because those are computed from the rows and a
 * row does not notify the step. OnEnter copies saved FilterOptions from the shared job context
 * into this state, and OnLeave replaces that context entry with a new snapshot.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using CommonApi;
using TeamsBackup.Models;
using TeamsBackup.ViewModels.BaseViewModel;
using TeamsBackupWizard.Core;

namespace TeamsBackup.ViewModels.JobSteps
{
    /// <summary>
    /// Filter options step of the Teams Backup Create Job wizard.
    ///
    /// Collects:
    ///   - Backup mode        (Full backup / Incremental backup)
    ///   - Date range         (optional)
    ///   - Item types         (Channel messages, Private chats, Files and
    ///                         attachments, Meeting recordings, Tabs,
    ///                         Channel posts)
    ///
    /// No external data is loaded on enter for this step.
    /// </summary>
    public class FilterOptionsStepViewModel : WizardStepViewModel
    {
        // ── Mode ──────────────────────────────────────────────────────────────

        private bool _isFullBackupMode = true;

        /// <summary>
        /// Starts false so that, with _isFullBackupMode starting true, exactly one mode is on for a
        /// new step.
        /// </summary>
        private bool _isIncrementalBackupMode;

        // ── Date range ────────────────────────────────────────────────────────

        private DateTime? _fromDate;
        private DateTime? _toDate;

        /// <summary>
        /// Human-readable summary of the selected backup mode and date range.
        /// </summary>
        private string _filterSummary;

        // ── Required overrides ────────────────────────────────────────────────

        public override string Title => "Filter Options";
        public override string StepIcon => "Filter";

        /// <summary>
        /// Computed from the rows on every read, so whoever changes a row's IsSelected must raise
        /// its notice afterwards, as ToggleItemCommand, SetAllItemTypes and OnEnter do.
        /// </summary>
        public override bool IsValid => ItemTypes.Any(i => i.IsSelected);

        public override string ValidationMessage =>
            IsValid ? string.Empty : "Select at least one item type to back up.";

        // ── Mode ──────────────────────────────────────────────────────────────

        public bool IsFullBackupMode
        {
            get => _isFullBackupMode;
            set
            {
                // Only a change to true clears the other flag; setting false leaves both flags
                // false. The other flag's backing field is written directly so that its setter
                // logic does not run again, and its notice is raised here by hand.
                if (SetProperty(ref _isFullBackupMode, value) && value)
                {
                    _isIncrementalBackupMode = false;
                    OnPropertyChanged(nameof(IsIncrementalBackupMode));
                    RefreshSummary();
                }
            }
        }

        public bool IsIncrementalBackupMode
        {
            get => _isIncrementalBackupMode;
            set
            {
                // Mirrors IsFullBackupMode: a change to true clears the full flag through its
                // field and notifies it, while a change to false does nothing further.
                if (SetProperty(ref _isIncrementalBackupMode, value) && value)
                {
                    _isFullBackupMode = false;
                    OnPropertyChanged(nameof(IsFullBackupMode));
                    RefreshSummary();
                }
            }
        }

        public ICommand SelectModeCommand { get; }

        // ── Date range ────────────────────────────────────────────────────────

        /// <summary>Start of the date range; <see langword="null"/> = open-ended.</summary>
        public DateTime? FromDate
        {
            get => _fromDate;
            set
            {
                // SetProperty reports whether the value actually changed, so assigning the same
                // date again raises no display notice and does not rebuild the summary.
                if (SetProperty(ref _fromDate, value))
                {
                    OnPropertyChanged(nameof(FromDateDisplay));
                    RefreshSummary();
                }
            }
        }

        /// <summary>End of the date range; <see langword="null"/> = open-ended.</summary>
        public DateTime? ToDate
        {
            get => _toDate;
            set
            {
                if (SetProperty(ref _toDate, value))
                {
                    OnPropertyChanged(nameof(ToDateDisplay));
                    RefreshSummary();
                }
            }
        }

        /// <summary>"MMM d, yyyy" representation of <see cref="FromDate"/>, or empty string.</summary>
        public string FromDateDisplay => FromDate?.ToString("MMM d, yyyy") ?? string.Empty;

        /// <summary>"MMM d, yyyy" representation of <see cref="ToDate"/>, or empty string.</summary>
        public string ToDateDisplay => ToDate?.ToString("MMM d, yyyy") ?? string.Empty;

        public ICommand ClearDatesCommand { get; }

        // ── Item types ────────────────────────────────────────────────────────

        public ObservableCollection<ItemTypeViewModel> ItemTypes { get; } = new ObservableCollection<ItemTypeViewModel>();

        /// <summary>
        /// All returns true on an empty list, so this would read true with no rows. The constructor
        /// fills the list with six rows.
        /// </summary>
        public bool HasAllSelected => ItemTypes.All(i => i.IsSelected);

        public ICommand ToggleItemCommand { get; }
        public ICommand SelectAllCommand { get; }
        public ICommand DeselectAllCommand { get; }

        // ── Summary ───────────────────────────────────────────────────────────

        public string FilterSummary
        {
            get => _filterSummary;
            private set => SetProperty(ref _filterSummary, value);
        }

        // ── Constructor ───────────────────────────────────────────────────────

        public FilterOptionsStepViewModel()
        {
            // The parameter is cast to string and compared with "Full" and "Incremental"; any
            // other string is ignored. Choosing a mode only ever sets a flag to true, and that is
            // what clears the other flag.
            SelectModeCommand = new RelayCommand(p =>
            {
                if ((string)p == "Full") IsFullBackupMode = true;
                else if ((string)p == "Incremental") IsIncrementalBackupMode = true;
            });

            // Both dates are cleared through their setters, so each raises its display notice and
            // the summary is rebuilt twice, ending with an empty date clause.
            ClearDatesCommand = new RelayCommand(_ =>
            {
                FromDate = null;
                ToDate = null;
            });

            // Parameters that are not ItemTypeViewModel rows are ignored. A row's own notice
            // reaches only bindings on that row, so the step-level notices here let the wizard
            // re-check whether it can move on.
            ToggleItemCommand = new RelayCommand(p =>
            {
                if (p is ItemTypeViewModel item)
                {
                    item.IsSelected = !item.IsSelected;
                    OnPropertyChanged(nameof(HasAllSelected));
                    OnPropertyChanged(nameof(IsValid));
                    OnPropertyChanged(nameof(ValidationMessage));
                    RefreshSummary();
                }
            });

            SelectAllCommand = new RelayCommand(_ => SetAllItemTypes(true));
            DeselectAllCommand = new RelayCommand(_ => SetAllItemTypes(false));

            // Fills the rows with their defaults and then sets FilterSummary once, so the summary
            // is not null before the first change.
            BuildItemTypes();
            RefreshSummary();
        }

        // ── Private helpers ───────────────────────────────────────────────────

        private void SetAllItemTypes(bool selected)
        {
            // Each row's setter notifies only its own bindings; the step-level notices below are
            // raised once after the loop, not once per row.
            foreach (var item in ItemTypes)
                item.IsSelected = selected;
            OnPropertyChanged(nameof(HasAllSelected));
            OnPropertyChanged(nameof(IsValid));
            OnPropertyChanged(nameof(ValidationMessage));
            RefreshSummary();
        }

        private void BuildItemTypes()
        {
            // Id is the value stored in FilterOptionsData.SelectedItemTypes and matched in
            // OnEnter, while Name is the text the UI shows. The first three rows start selected,
            // so a new step is already valid.
            var items = new[]
            {
                new ItemTypeViewModel { Id = "ChannelMessages",    Name = "Channel messages",     IconData = "M20 2H4C2.9 2 2 2.9 2 4V22L6 18H20C21.1 18 22 17.1 22 16V4C22 2.9 21.1 2 20 2Z", IsSelected = true  },
                new ItemTypeViewModel { Id = "PrivateChats",       Name = "Private chats",        IconData = "M12 2C6.48 2 2 6.03 2 11C2 13.57 3.25 15.88 5.24 17.5C5.24 18.5 4.5 20 3 21C5 21 7.33 20.14 8.66 19.14C9.71 19.5 10.83 19.7 12 19.7C17.52 19.7 22 15.67 22 10.7C22 5.73 17.52 2 12 2Z", IsSelected = true  },
                new ItemTypeViewModel { Id = "FilesAndAttachments", Name = "Files and attachments", IconData = "M6 2H14L18 6V20C18 21.1 17.1 22 16 22H6C4.9 22 4 21.1 4 20V4C4 2.9 4.9 2 6 2ZM13 3.5V7H16.5L13 3.5Z", IsSelected = true  },
                new ItemTypeViewModel { Id = "MeetingRecordings",  Name = "Meeting recordings",   IconData = "M17 10.5V7C17 6.45 16.55 6 16 6H4C3.45 6 3 6.45 3 7V17C3 17.55 3.45 18 4 18H16C16.55 18 17 17.55 17 17V13.5L21 17.5V6.5L17 10.5Z",    IsSelected = false },
                new ItemTypeViewModel { Id = "Tabs",               Name = "Tabs",                 IconData = "M3 3H21C22.1 3 23 3.9 23 5V19C23 20.1 22.1 21 21 21H3C1.9 21 1 20.1 1 19V5C1 3.9 1.9 3 3 3ZM3 5V19H21V5H3Z",     IsSelected = false },
                new ItemTypeViewModel { Id = "ChannelPosts",       Name = "Channel posts",        IconData = "M12 2C6.48 2 2 6.48 2 12S6.48 22 12 22 22 17.52 22 12 17.52 2 12 2ZM13 17H11V11H13V17ZM13 9H11V7H13V9Z",     IsSelected = false },
            };

            foreach (var i in items)
                ItemTypes.Add(i);
        }

        private void RefreshSummary()
        {
            // Any state other than full counts as incremental here, the same mapping OnLeave uses
            // when it saves the mode.
            var mode = IsFullBackupMode ? "Full backup" : "Incremental backup";

            var dateClause = string.Empty;
            // A missing bound falls back to fixed text. With FromDate set and ToDate null, the
            // clause reads " from " + FromDate in "MMM d, yyyy" + " to now". With neither date
            // set, the clause stays empty. The month abbreviation follows the current culture.
            if (FromDate.HasValue || ToDate.HasValue)
            {
                var from = FromDate?.ToString("MMM d, yyyy") ?? "the beginning";
                var to = ToDate?.ToString("MMM d, yyyy") ?? "now";
                dateClause = $" from {from} to {to}";
            }

            FilterSummary = $"{mode}{dateClause}.";
        }

        // ── Wizard lifecycle ──────────────────────────────────────────────────

        public override Task OnEnter(TeamsBackupJobContext context)
        {
            // A null FilterOptions, as on a first visit, leaves the current state as it is: the
            // defaults, or whatever was chosen last.
            var opts = context.FilterOptions;
            if (opts != null)
            {
                // Order matters here. Assigning true to a mode clears the other flag, while
                // assigning false has no side effect, so the pair ends consistent for either saved
                // mode.
                IsFullBackupMode = opts.Mode == BackupMode.Full;
                IsIncrementalBackupMode = opts.Mode == BackupMode.Incremental;
                FromDate = opts.FromDate;
                ToDate = opts.ToDate;
                // Rows whose Id is not in the saved list are deselected. Saved ids with no
                // matching row are ignored.
                foreach (ItemTypeViewModel item in ItemTypes)
                    item.IsSelected = opts.SelectedItemTypes.Contains(item.Id);
                // Changing rows in the loop above does not notify the step, so the computed
                // properties are announced here.
                OnPropertyChanged(nameof(HasAllSelected));
                OnPropertyChanged(nameof(IsValid));
                OnPropertyChanged(nameof(ValidationMessage));
                RefreshSummary();
            }
            return Task.CompletedTask;
        }

        public override Task OnLeave(TeamsBackupJobContext context)
        {
            // A new object replaces the context entry on every leave, so later changes to this
            // step's rows do not alter what was saved. SelectedItemTypes keeps the rows' list
            // order.
            context.FilterOptions = new FilterOptionsData
            {
                Mode = IsFullBackupMode ? CommonApi.BackupMode.Full : CommonApi.BackupMode.Incremental,
                FromDate = FromDate,
                ToDate = ToDate,
                SelectedItemTypes = ItemTypes
                                      .Where(i => i.IsSelected)
                                      .Select(i => i.Id)
                                      .ToList()
            };
            return Task.CompletedTask;
        }
    }

    /// <summary>
    /// Represents a single selectable item-type row in the filter options step.
    ///
    /// Each row carries:
    ///   • Icon appearance (IconBg / IconFg / IconData)
    ///   • The item type name
    ///   • The selection state <see cref="IsSelected"/>
    /// </summary>
    public class ItemTypeViewModel : BaseViewModel.ViewModelBase
    {
        /// <summary>Stable identifier used in the context model; never shown to the user.</summary>
        public string Id { get; set; }

        /// <summary>Display name shown in the UI (e.g. "Channel messages").</summary>
        public string Name { get; set; }

        // ── Icon appearance ───────────────────────────────────────────────────

        /// <summary>Path geometry data for the icon.</summary>
        public string IconData { get; set; }

        /// <summary>Background hex colour for the icon (e.g. "#EFF6FF").</summary>
        public string IconBg { get; set; } = "#EFF6FF";

        /// <summary>Foreground hex colour for the icon (e.g. "#2563EB").</summary>
        public string IconFg { get; set; } = "#2563EB";

        // ── Selection ─────────────────────────────────────────────────────────

        private bool _isSelected;

        /// <summary>Whether this item type is selected for backup.</summary>
        public bool IsSelected
        {
            get => _isSelected;
            set => SetProperty(ref _isSelected, value);
        }
    }
}
