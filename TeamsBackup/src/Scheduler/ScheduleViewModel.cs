/*
 * Keeps one ScheduleData as the working copy behind the scheduling screen and exposes its fields
 * as bindable properties. Each setter writes to the copy, raises PropertyChanged and usually the
 * ScheduleChanged event. Two day grids, seven week-day items and thirty-one month-day items, push
 * their selections into the copy's numeric day lists through PropertyChanged handlers.
 * ApplyDataToDayCollections pushes those lists back out to the grids while a suppression flag is
 * set. Dates and times are chosen in modal windows, and a confirmed choice goes through the same
 * setters; Validate checks the copy in a fixed order and reports the first problem in
 * ScheduleError.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Input;
using Calendar;
using Scheduler.Models;
using TeamsBackup.ViewModels.BaseViewModel;
using TimePicker;

namespace Scheduler
{
    /// <summary>
    /// ViewModel for ScheduleView.
    /// 
    /// Bridges ScheduleView's rich UI (week/month day grids, calendar pickers,
    /// time picker, quiet period) with ScheduleData's flat fields.
    ///
    /// Day selection logic
    /// ───────────────────
    /// WeekDays and MonthDays are ObservableCollections bound to radio buttons
    /// in the XAML. Each item carries its own IsSelected flag via WeekDayItem /
    /// MonthDayItem. Whenever any item's IsSelected changes, un-selected by button click 
    /// or grid change, we sync back to _data.WeeklyDays / _data.MonthlyDays
    /// (List<int>). This keeps ScheduleData as the single source of truth for
    /// ScheduleService.
    ///
    /// Conversely, when LoadData() is called we rebuild the WeekDays/
    /// MonthDays selections from _data so the UI reflects the loaded values.
    /// The guard flag _suppressDaySync prevents the radio buttons firing
    /// back into _data during the programmatic rebuild.
    ///
    /// Calendar picker logic
    /// ─────────────────────
    /// The calendar is shown in a modal CalenderWindow so it behaves as a
    /// dialog. The selected date is written back
    /// to _data.StartDate / _data.EndDate.
    /// 
    /// Time picker logic 
    /// ─────────────────────
    /// The time picker is shown in a modal TimePickerWindow, like the calendar.
    /// </summary>
    public class ScheduleViewModel : ViewModelBase
    {
        // ─────────────────────────────────────────────────────────────
        // Private fields
        // ─────────────────────────────────────────────────────────────
        private ScheduleData _data;
        /// <summary>
        /// True only while ApplyDataToDayCollections rewrites the grids; both day handlers return
        /// at once while it is set.
        /// </summary>
        private bool _suppressDaySync;

        /// <summary>
        /// Holds the text of the first end-date rule that failed, or null when the range passes;
        /// only ValidateEndDate assigns it.
        /// </summary>
        private string _endDateError;
        private bool _isCalendarOpen;
        private bool _isTimePickerOpen;

        // Which end of the date range the calendar is currently editing.
        private CalendarMode _currentMode = CalendarMode.Start;

        // Which time property the time picker is currently editing.
        private TimeMode _currentTimeMode = TimeMode.Launch;

        /// <summary>
        /// Holds the first problem found by Validate, or null after a check that passed.
        /// </summary>
        private string _scheduleError;

        // ─────────────────────────────────────────────────────────────
        // Static data
        // ─────────────────────────────────────────────────────────────
        private static readonly Dictionary<string,int> ShortNameToDayIndex =
            new Dictionary<string,int>
            {
                { "Sun", 0 }, { "Mon", 1 }, { "Tue", 2 },
                { "Wed", 3 }, { "Thu", 4 }, { "Fri", 5 }, { "Sat", 6 }
            };

        // ─────────────────────────────────────────────────────────────
        // Constructor
        // ─────────────────────────────────────────────────────────────
        public ScheduleViewModel()
            : this(new ScheduleData()) { }

        public ScheduleViewModel(ScheduleData initialData)
        {
            // Stores the result of Clone() rather than the argument itself, and a new ScheduleData
            // when the argument is null.
            _data = initialData?.Clone() ?? new ScheduleData();

            // ── Week-day items (Sun–Sat) ───────────────────────────
            WeekDays = new ObservableCollection<WeekDayItem>
            {
                new WeekDayItem { ShortName = "Sun", FullName = "Sunday",    IsSelected = false },
                new WeekDayItem { ShortName = "Mon", FullName = "Monday",    IsSelected = false },
                new WeekDayItem { ShortName = "Tue", FullName = "Tuesday",   IsSelected = false },
                new WeekDayItem { ShortName = "Wed", FullName = "Wednesday", IsSelected = false },
                new WeekDayItem { ShortName = "Thu", FullName = "Thursday",  IsSelected = false },
                new WeekDayItem { ShortName = "Fri", FullName = "Friday",    IsSelected = false },
                new WeekDayItem { ShortName = "Sat", FullName = "Saturday",  IsSelected = false }
            };
            // The handlers are attached before ApplyDataToDayCollections runs, which is why that
            // method has to suppress them.
            foreach (var day in WeekDays)
                day.PropertyChanged += OnWeekDayChanged;

            // ── Month-day items (1–31) ────────────────────────────
            MonthDays = new ObservableCollection<MonthDayItem>();
            // Every month gets 31 buttons; nothing here checks them against the length of any
            // month.
            for (int d = 1; d <= 31; d++)
                MonthDays.Add(new MonthDayItem { Day = d, IsSelected = false });
            foreach (var day in MonthDays)
                day.PropertyChanged += OnMonthDayChanged;

            // Apply initial data
            ApplyDataToDayCollections();

            // Commands

            OpenCalendarCommand = new RelayCommand(OpenStartCalendar);
            OpenEndCalendarCommand = new RelayCommand(OpenEndCalendar);
            // These lambdas read _data when the command runs, not when it is built, so they see
            // the object that LoadData later puts in place.
            OpenLaunchTimeCommand = new RelayCommand(() => OpenTimePicker(TimeMode.Launch, _data.LaunchTime));
            OpenQuietStartCommand = new RelayCommand(() => OpenTimePicker(TimeMode.QuietStart, _data.QuietStart));
            OpenQuietEndCommand = new RelayCommand(() => OpenTimePicker(TimeMode.QuietEnd, _data.QuietEnd));
        }

        // ─────────────────────────────────────────────────────────────
        // Public API: called by ScheduleView code-behind / service
        // ─────────────────────────────────────────────────────────────

        /// <summary>
        /// Returns a snapshot of the current schedule configuration.
        /// ScheduleService.Save(Package) and GetScheduleData()
        /// consume this.
        /// </summary>
        public ScheduleData GetData() => _data.Clone();
        /// <summary>
        /// Loads a previously saved config so the UI reflects the loaded data.
        /// ScheduleService.GetScheduleData() calls this when
        /// rehydrating the view.
        /// </summary>
        public void LoadData(ScheduleData data)
        {
            // Replaces the working copy the same way the constructor does. The grids are rebuilt
            // first so that the summary properties raised by RefreshAllProperties read the new
            // selections.
            _data = data?.Clone() ?? new ScheduleData();
            ApplyDataToDayCollections();
            RefreshAllProperties();
        }
        // ─────────────────────────────────────────────────────────────
        // Refresh helpers
        // ─────────────────────────────────────────────────────────────
        private void RefreshAllProperties()
        {
            // _data was swapped as a whole, so every bound property that reads it is raised here;
            // a new bound property needs its own line in this list.
            OnPropertyChanged(nameof(IsImmediate));
            OnPropertyChanged(nameof(IsScheduled));
            OnPropertyChanged(nameof(ShowEndDate));
            OnPropertyChanged(nameof(IsOneTime));
            OnPropertyChanged(nameof(IsDaily));
            OnPropertyChanged(nameof(IsWeekly));
            OnPropertyChanged(nameof(IsMonthly));
            OnPropertyChanged(nameof(DailyIntervalDays));
            OnPropertyChanged(nameof(StartDate));
            OnPropertyChanged(nameof(StartDateDisplay));
            OnPropertyChanged(nameof(EndDate));
            OnPropertyChanged(nameof(EndDateDisplay));
            OnPropertyChanged(nameof(MaxOccurrences));
            OnPropertyChanged(nameof(LaunchTime));
            OnPropertyChanged(nameof(LaunchTimeDisplay));
            OnPropertyChanged(nameof(QuietPeriodEnabled));
            OnPropertyChanged(nameof(QuietStart));
            OnPropertyChanged(nameof(QuietEnd));
            OnPropertyChanged(nameof(SelectedWeekDaysDisplay));
            OnPropertyChanged(nameof(SelectedWeekDaysCount));
            OnPropertyChanged(nameof(SelectedMonthDaysDisplay));
            OnPropertyChanged(nameof(SelectedMonthDaysCount));

            OnPropertyChanged(nameof(JobName));

            // Recomputes EndDateError against the loaded dates. Its setter raises EndDateError and
            // HasEndDateError only when the text actually changes.
            ValidateEndDate();
        }

        /// <summary>
        /// Raises PropertyChanged for the given name, then ScheduleChanged. Derived values use
        /// plain OnPropertyChanged so the event does not fire twice for one edit.
        /// </summary>
        private void NotifyChanged([CallerMemberName] string propertyName = null)
        {
            OnPropertyChanged(propertyName);
            ScheduleChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Raised by NotifyChanged, SetFrequency and the day syncs, that is, after user edits;
        /// LoadData, the constructor and ValidateEndDate do not raise it.
        /// </summary>
        public event EventHandler ScheduleChanged;

        // ─────────────────────────────────────────────────────────────
        // IsImmediate / IsScheduled (Schedule Mode radio buttons)
        // ─────────────────────────────────────────────────────────────
        public bool IsImmediate 
        {
            get => _data.Mode == ScheduleModel.ExecutionMode.Immediate;
            set
            {
                // A false write is ignored: this radio button unchecks because IsScheduled was set
                // true, and that setter does the work.
                if (value && _data.Mode != ScheduleModel.ExecutionMode.Immediate)
                {
                    _data.Mode = ScheduleModel.ExecutionMode.Immediate;
                    NotifyChanged(nameof(IsImmediate));
                    OnPropertyChanged(nameof(IsScheduled));
                    OnPropertyChanged(nameof(ShowEndDate));
                }
            }
        }
        public bool IsScheduled
        {
            get => _data.Mode == ScheduleModel.ExecutionMode.Scheduled;
            set
            {
                // Unlike IsImmediate, false is acted on here and switches the mode to Immediate.
                var newMode = value ? ScheduleModel.ExecutionMode.Scheduled : ScheduleModel.ExecutionMode.Immediate;
                if(_data.Mode != newMode)
                {
                    _data.Mode = newMode;
                    NotifyChanged(nameof(IsScheduled));
                    OnPropertyChanged(nameof(IsImmediate));
                    // ShowEndDate depends on the mode, so it is raised here as well as in
                    // SetFrequency.
                    OnPropertyChanged(nameof(ShowEndDate));
                }
            }
        }

        // ─────────────────────────────────────────────────────────────
        // Frequency radio buttons
        // ─────────────────────────────────────────────────────────────

        public bool IsOneTime 
        { 
            get => _data.Frequency == ScheduleModel.MigrationFrequency.OneTime;
            // Only true is acted on. The radio button that becomes checked calls SetFrequency,
            // which raises all four flags so the others uncheck.
            set { if (value) SetFrequency(ScheduleModel.MigrationFrequency.OneTime); }
        }
        public bool IsDaily 
        { 
            get => _data.Frequency == ScheduleModel.MigrationFrequency.Daily;
            set { if (value) SetFrequency(ScheduleModel.MigrationFrequency.Daily); }
        }
        public bool IsWeekly
        {
            get => _data.Frequency == ScheduleModel.MigrationFrequency.Weekly;
            set { if (value) SetFrequency(ScheduleModel.MigrationFrequency.Weekly); }
        }
        public bool IsMonthly
        {
            get => _data.Frequency == ScheduleModel.MigrationFrequency.Monthly;
            set { if (value) SetFrequency(ScheduleModel.MigrationFrequency.Monthly); }
        }

        // ordinary single‑assignment with notification
        private void SetFrequency(ScheduleModel.MigrationFrequency f)
        {
            // Setting the current frequency again does nothing and raises nothing. Here
            // ScheduleChanged fires before the property notifications, the reverse of the order in
            // NotifyChanged.
            if (_data.Frequency != f)
            {
                _data.Frequency = f;

                // let callers know we changed something
                ScheduleChanged?.Invoke(this, EventArgs.Empty);

                OnPropertyChanged(nameof(IsOneTime));
                OnPropertyChanged(nameof(IsDaily));
                OnPropertyChanged(nameof(IsWeekly));
                OnPropertyChanged(nameof(IsMonthly));
                OnPropertyChanged(nameof(ShowEndDate));
            }
        }

        // Used only by Daily mode
        public int DailyIntervalDays
        {
            get => _data.DailyIntervalDays;
            set
            {
                // Values below one become one: 0 or -3 stores 1, while 4 stays 4.
                int clamped = Math.Max(1, value);
                if(_data.DailyIntervalDays != clamped)
                {
                    _data.DailyIntervalDays = clamped;
                    NotifyChanged(nameof(DailyIntervalDays));
                }
            } 
        }

        /// <summary>
        /// End date is shown for scheduled Daily, Weekly and Monthly runs,
        /// not for OneTime.
        /// OneTime does not make sense to have a date range;
        /// anything else will have a day range.
        /// </summary>
        public bool ShowEndDate
            => IsScheduled && (
                _data.Frequency == ScheduleModel.MigrationFrequency.Daily   ||
                _data.Frequency == ScheduleModel.MigrationFrequency.Weekly  ||
                _data.Frequency == ScheduleModel.MigrationFrequency.Monthly);

        // ─────────────────────────────────────────────────────────────
        // Week-day / Month-day collections
        // ─────────────────────────────────────────────────────────────

        public ObservableCollection<WeekDayItem> WeekDays { get; }
        public ObservableCollection<MonthDayItem> MonthDays { get; }
        

        // ─────────────────────────────────────────────────────────────
        //  Date range with validation
        // ─────────────────────────────────────────────────────────────

        public DateTime? StartDate
        {
            get => _data.StartDate;
            set
            {
                // The whole DateTime? is compared, time of day included, so the same calendar day
                // with a different time still counts as a change.
                if (_data.StartDate != value)
                {
                    _data.StartDate = value;
                    NotifyChanged(nameof(StartDate));
                    OnPropertyChanged(nameof(StartDateDisplay));
                    // The end date is revalidated because its before-start rule depends on this
                    // value.
                    ValidateEndDate();
                }
            }
        }

        /// <summary>
        /// Shows month abbreviation, two-digit day and four-digit year in the current culture, or a
        /// placeholder when no start date is set.
        /// </summary>
        public string StartDateDisplay =>
            _data.StartDate.HasValue
                ? _data.StartDate.Value.ToString("MMM dd, yyyy")
                : "Select date…";

        public DateTime? EndDate
        {
            get => _data.EndDate;
            set
            {
                if(_data.EndDate != value)
                {
                    _data.EndDate = value;
                    NotifyChanged(nameof(EndDate));
                    OnPropertyChanged(nameof(EndDateDisplay));
                    ValidateEndDate();
                }
            }
        }

        /// <summary>
        /// With no end date the schedule reads as open-ended; ValidateEndDate also treats null as
        /// valid.
        /// </summary>
        public string EndDateDisplay =>
            _data.EndDate.HasValue
                ? _data.EndDate.Value.ToString("MMM dd, yyyy")
                : "No end date";

        /// <summary>
        /// Inline error message shown when end date is in the past or invalid.
        /// </summary>
        public string EndDateError
        {
            get => _endDateError;
            private set
            {
                if (_endDateError != value)
                {
                    _endDateError = value;
                    OnPropertyChanged(nameof(EndDateError));
                    OnPropertyChanged(nameof(HasEndDateError));
                }
            }
        }

        /// <summary>
        /// Any non-empty message counts as an error; null and "" both mean the range is valid.
        /// </summary>
        public bool HasEndDateError => !string.IsNullOrEmpty(_endDateError);

        /// <summary>Convenience property for outside callers to check validity.</summary>
        public bool IsDateRangeValid => !HasEndDateError;

        /// <summary>
        /// Checks only the end date, compares date parts so times are ignored, and stops at the
        /// first rule that fails. Example with the start five days from today: an end two days ago
        /// fails the past rule, an end three days from today fails the before-start rule, and an
        /// end equal to the start or to today passes.
        /// </summary>
        private void ValidateEndDate()
        {
            // A null end date means the schedule has no end, so it is never an error; nor is one
            // that the chosen frequency hides (OneTime).
            if (_data.EndDate == null || !ShowEndDate) { EndDateError = null; return; }

            var end   = _data.EndDate.Value.Date;
            var today = DateTime.Today;

            // ── Error: end date cannot be in the past ─────────────
            if (end < today)
            {
                EndDateError = "End date cannot be in the past.";
                return;
            }

            // ── Error: end date is before start date ───────────────
            if (_data.StartDate.HasValue && end < _data.StartDate.Value.Date)
            {
                // This rule runs only when a start date exists; with no start date, any end from
                // today on passes.
                EndDateError = $"End date must be on or after the start date ({_data.StartDate.Value:MMM dd, yyyy}).";
                return;
            }

            EndDateError = null;
        }

        // ─────────────────────────────────────────────────────────────
        // Max occurrences
        // ─────────────────────────────────────────────────────────────

        public string MaxOccurrences
        {
            // The text is stored exactly as entered; this class does no parsing or range check on
            // it.
            get => _data.MaxOccurrences;
            set
            {
                if(_data.MaxOccurrences != value)
                {
                    _data.MaxOccurrences = value;
                    NotifyChanged(nameof(MaxOccurrences));
                }
            }
        }

        // ─────────────────────────────────────────────────────────────
        // Launch time
        // ─────────────────────────────────────────────────────────────
        public string LaunchTimeDisplay =>
            _data.LaunchTime.HasValue
            ? DateTime.Today.Add(_data.LaunchTime.Value).ToString("hh:mm tt")
            : "Select time…";

        /// <summary>
        /// This is the text form of the stored time. The getter formats with hh\:mm, so 14:30 gives
        /// "14:30", and an unset time gives "". LaunchTimeDisplay adds the value to today's
        /// midnight and formats with "hh:mm tt", which gives "02:30 PM" in a culture using those
        /// designators.
        /// </summary>
        public string LaunchTime
        {
            get => _data.LaunchTime?.ToString(@"hh\:mm") ?? "";
            set
            {
                // Text that TimeSpan.TryParse rejects, such as "abc", is dropped without a message
                // and the stored time is kept. "9:05" parses to nine hours five minutes.
                if (TimeSpan.TryParse(value, out var parsed))
                {
                    if (_data.LaunchTime != parsed)
                    {
                        _data.LaunchTime = parsed;
                        NotifyChanged(nameof(LaunchTime));
                        OnPropertyChanged(nameof(LaunchTimeDisplay));
                    }
                }
            }
        }

        // ─────────────────────────────────────────────────────────────
        // Quiet period
        // ─────────────────────────────────────────────────────────────
        public bool QuietPeriodEnabled
        {
            get => _data.QuietPeriodEnabled;
            set
            {
                if(_data.QuietPeriodEnabled != value)
                {
                    _data.QuietPeriodEnabled = value;
                    NotifyChanged(nameof(QuietPeriodEnabled));
                }
            }
        }

        /// <summary>
        /// QuietStart and QuietEnd are non-nullable, so they hold a time even while the quiet
        /// period is off. This class never compares the two with each other.
        /// </summary>
        public TimeSpan QuietStart
        {
            get => _data.QuietStart;
            set
            {
                if(_data.QuietStart != value)
                {
                    _data.QuietStart = value;
                    NotifyChanged(nameof(QuietStart));
                }
            }
        }

        public TimeSpan QuietEnd
        {
            get => _data.QuietEnd;
            set
            {
                if(_data.QuietEnd != value)
                {
                    _data.QuietEnd = value;
                    NotifyChanged(nameof(QuietEnd));
                }
            }
        }

        // ─────────────────────────────────────────────────────────────
        // Calendar / TimePicker overlay state
        // ─────────────────────────────────────────────────────────────
        public bool IsCalendarOpen
        {
            get => _isCalendarOpen;
            set => SetProperty(ref _isCalendarOpen, value);
        }

        public bool IsTimePickerOpen
        {
            get => _isTimePickerOpen;
            set => SetProperty(ref _isTimePickerOpen, value);
        }

        // ─────────────────────────────────────────────────────────────
        // Commands
        // ─────────────────────────────────────────────────────────────
        public ICommand OpenCalendarCommand { get; }
        public ICommand OpenEndCalendarCommand { get; }
        public ICommand OpenLaunchTimeCommand { get; }
        public ICommand OpenQuietStartCommand { get; }
        public ICommand OpenQuietEndCommand { get; }

        private void OpenStartCalendar()
        {
            _currentMode = CalendarMode.Start;
            // The start calendar opens on the current start date, or on today when none is set.
            OpenCalendarInternal(StartDate ?? DateTime.Today);
        }
        private void OpenEndCalendar()
        {
            _currentMode = CalendarMode.End;
            // The end calendar falls back to the start date, then to today, so it opens near the
            // range being built.
            OpenCalendarInternal(EndDate ?? StartDate ?? DateTime.Today);
        }

        // ─────────────────────────────────────────────────────────────
        // Calendar & time picker: opens a MODAL Window.
        // ─────────────────────────────────────────────────────────────
        private void OpenCalendarInternal(DateTime date)
        {
            // ShowDialog blocks until the window closes. A date is applied only when the result is
            // true and a date is present, so cancelling leaves both dates unchanged. The date goes
            // through the StartDate or EndDate setter, which raises notifications and revalidates.
            var win = new CalenderWindow(date)
            {
                Owner = Application.Current.MainWindow
            };
            if(win.ShowDialog() == true)
            {
                if (win.SelectedDate != null)
                {
                    var selected = win.SelectedDate.Value;
                    // _currentMode, set by the command just before the call, decides which end of
                    // the range receives the date.
                    if(_currentMode == CalendarMode.Start)
                        StartDate = selected;
                    else if(_currentMode == CalendarMode.End)
                        EndDate = selected;
                }
            }
        }

        private void OnDateConfirmed(DateTime date)
        {
            if (_currentMode == CalendarMode.Start)
                StartDate = date;
            else
                EndDate = date;
            IsCalendarOpen = false;
        }


        // Time picker
        private void OpenTimePicker(TimeMode mode, TimeSpan? currentTime)
        {
            // The mode is stored in the field and then passed on to ApplySelectedTime.
            _currentTimeMode = mode;

            // Quiet times are non-nullable and widen to TimeSpan?, so the picker always receives a
            // value for them. The launch time is null until it is first set.
            var win = new TimePickerWindow(currentTime)
            {
                Owner = Application.Current.MainWindow
            };

            if (win.ShowDialog() == true)
            {
                if (win.SelectedTime != null)
                {
                    ApplySelectedTime(_currentTimeMode, win.SelectedTime.Value);
                }
            }
        }

        /// <summary>
        /// Writes straight to _data with no equality check, so confirming the same time again still
        /// raises notifications and ScheduleChanged. Only the launch time also has a display
        /// property to raise.
        /// </summary>
        private void ApplySelectedTime(TimeMode mode, TimeSpan time)
        {
            switch (mode)
            {
                case TimeMode.Launch:
                    _data.LaunchTime = time;
                    NotifyChanged(nameof(LaunchTime));
                    OnPropertyChanged(nameof(LaunchTimeDisplay));
                    break;

                case TimeMode.QuietStart:
                    _data.QuietStart = time;
                    NotifyChanged(nameof(QuietStart));
                    break;

                case TimeMode.QuietEnd:
                    _data.QuietEnd = time;
                    NotifyChanged(nameof(QuietEnd));
                    break;
            }
        }


        // ─────────────────────────────────────────────────────────────
        // Day-summary display strings
        // ─────────────────────────────────────────────────────────────

        public string SelectedWeekDaysDisplay
        {
            get
            {
                // Items are read in grid order, Sun to Sat, so picking Wed then Mon still reads
                // "Mon, Wed". All seven selected reads "Every day".
                var selected = WeekDays.Where(d => d.IsSelected).ToList();
                if (!selected.Any())        return "No days selected";
                if (selected.Count == 7)    return "Every day";
                return string.Join(", ", selected.Select(d => d.ShortName));
            }
        }
        public int SelectedWeekDaysCount =>
            WeekDays.Count(d => d.IsSelected);

        public string SelectedMonthDaysDisplay
        {
            get
            {
                // Selecting 1 and 15 reads "2 day(s): 1, 15". All 31 selected reads "Every day",
                // and none reads "No days selected".
                var selected = MonthDays.Where(d => d.IsSelected).ToList();
                if (!selected.Any())    return "No days selected";
                if (selected.Count == 31) return "Every day";
                return $"{selected.Count} day(s): " + string.Join(", " , selected.Select(d => d.Day));
            }
        }
        public int SelectedMonthDaysCount =>
            MonthDays.Count(d => d.IsSelected);

        // ─────────────────────────────────────────────────────────────
        // Day-button collection sync (UI ↔ ScheduleData)
        // ─────────────────────────────────────────────────────────────

        /// <summary>
        /// When a WeekDayItem's IsSelected changes, inform _data.WeeklyDays
        /// so the numeric list stays in sync with the visual toggles.
        /// </summary>
        private void OnWeekDayChanged(object sender, PropertyChangedEventArgs e)
        {
            // Returns early during ApplyDataToDayCollections, so a programmatic rebuild neither
            // rewrites _data nor raises the summaries. LoadData raises the summaries through
            // RefreshAllProperties instead.
            if (_suppressDaySync) return;

            // Only IsSelected changes matter; any other property name is ignored.
            if (e.PropertyName == nameof(WeekDayItem.IsSelected))
            {
                SyncWeeklyDaysToData();
                OnPropertyChanged(nameof(SelectedWeekDaysDisplay));
                OnPropertyChanged(nameof(SelectedWeekDaysCount));
            }
        }
        /// <summary>
        /// Rebuilds the list from scratch instead of adding or removing one entry. The list
        /// therefore always matches the grid, in ascending order: Mon and Fri selected gives [1,
        /// 5].
        /// </summary>
        private void SyncWeeklyDaysToData()
        {
            _data.WeeklyDays.Clear();
            foreach (var day in WeekDays.Where(d => d.IsSelected))
            {
                // TryGetValue skips any item whose ShortName is not one of the seven keys.
                if (ShortNameToDayIndex.TryGetValue(day.ShortName, out int index))
                    _data.WeeklyDays.Add(index);
            }
                
            // Raises WeekDays and ScheduleChanged; the collection instance itself stays the same.
            NotifyChanged(nameof(WeekDays)); // broadcast summary changed
        }
        /// <summary>
        /// When a MonthDayItem's IsSelected changes, inform _data.MonthlyDays.
        /// </summary>
        private void OnMonthDayChanged(object sender, PropertyChangedEventArgs e)
        {
            if (_suppressDaySync) return;

            if (e.PropertyName == nameof(MonthDayItem.IsSelected))
            {
                SyncMonthlyDaysToData();
                OnPropertyChanged(nameof(SelectedMonthDaysDisplay));
                OnPropertyChanged(nameof(SelectedMonthDaysCount));
            }
        }

        /// <summary>
        /// Works like the weekly rebuild but stores the day numbers directly, so 1 and 15 selected
        /// gives [1, 15].
        /// </summary>
        private void SyncMonthlyDaysToData()
        {
            _data.MonthlyDays.Clear();
            foreach (var day in MonthDays.Where(d => d.IsSelected))
                _data.MonthlyDays.Add(day.Day);
            NotifyChanged(nameof(MonthDays));
        }
        /// <summary>
        /// Rebuild UI collections from _data, suppressing _data back sync.
        /// </summary>
        private void ApplyDataToDayCollections()
        {
            // Without this flag, each IsSelected write would resync the list from a half-updated
            // grid. Loading WeeklyDays [1, 5] into an empty grid, selecting Mon would rewrite the
            // list as [1], and Fri would then find no 5 and stay off. The finally block clears the
            // flag even if an exception escapes.
            _suppressDaySync = true;
            try
            {
                foreach (var day in WeekDays)
                {
                    // The indexer throws KeyNotFoundException for an unknown ShortName; all seven
                    // names built in the constructor are keys.
                    int index = ShortNameToDayIndex[day.ShortName];
                    // Entries outside 0 to 6 in WeeklyDays match no item, so they select nothing
                    // in the grid but stay in the list.
                    day.IsSelected = _data.WeeklyDays.Contains(index);
                }

                foreach (var day in MonthDays)
                {
                    // In the same way, month numbers outside 1 to 31 select nothing.
                    day.IsSelected = _data.MonthlyDays.Contains(day.Day);
                }
            }
            finally
            {
                _suppressDaySync = false;
            }
        }
        // ─────────────────────────────────────────────────────────────
        // Validation (called by save/next actions)
        // ─────────────────────────────────────────────────────────────

        /// <summary>
        /// Error message shown above ActionButtons when Next/Save is clicked
        /// while the configuration is incomplete.
        /// </summary>
        public string ScheduleError
        {
            get => _scheduleError;
            private set
            {
                if (_scheduleError != value)
                {
                    _scheduleError = value;
                    OnPropertyChanged(nameof(ScheduleError));
                    OnPropertyChanged(nameof(HasScheduleError));
                }
            }
        }

        public bool HasScheduleError => !string.IsNullOrEmpty(_scheduleError);
        
        public string JobName
        {
            get => _data.JobName;
            set
            {
                if (_data.JobName != value)
                {
                    _data.JobName = value;
                    NotifyChanged(nameof(JobName));
                }
            }
        }
        /// <summary>
        /// Validates the current schedule before migration activity is allowed.
        /// Returns false and populates ScheduleError when invalid.
        /// </summary>
        public bool Validate()
        {
            // Clears any earlier message first, so a passing call leaves HasScheduleError false.
            // Checks run in a fixed order and stop at the first failure, so only one message shows
            // at a time: the job name; then, for scheduled runs, start date present, start not
            // before today, launch time set, week days for Weekly, month days for Monthly, and
            // finally the end-date rules.
            ScheduleError = null;
            // only the name is always required.
            if (String.IsNullOrEmpty(JobName))
            {
                // The check is String.IsNullOrEmpty, so only null and "" fail here.
                ScheduleError = "Job Name is Needed";
                return false;
            }
            // only validate more when the user really cares about scheduling
            if (!IsScheduled)
                return true;

            // Start date -- must be set and not blank
            if (StartDate == null)
            {
                ScheduleError = "Select a start date for the schedule.";
                return false;
            }

            // Start date -- cannot be in the past
            if (StartDate.Value.Date < DateTime.Today)
            {
                ScheduleError = "Start date cannot be in the past.";
                return false;
            }
            
            // A launch time is required for every scheduled run, whatever the frequency.
            if(_data.LaunchTime == null)
            {
                ScheduleError = "Select a launch time for the schedule.";
                return false;
            }

            // Weekly mode — at least one day required
            if (IsWeekly && !_data.WeeklyDays.Any())
            {
                // Days are read from _data rather than from the grids; the two match because every
                // grid change resyncs the list.
                ScheduleError = "Select at least one day of the week.";
                return false;
            }
            // Monthly mode — at least one day required
            if(IsMonthly && !_data.MonthlyDays.Any())
            {
                ScheduleError = "Select at least one day of the month.";
                return false;
            }

            // The end date is checked again because DateTime.Today may have moved on since the
            // last edit, so an end date that was valid then may now lie in the past. The resulting
            // message is copied into ScheduleError.
            ValidateEndDate();
            if(HasEndDateError)
            {
                ScheduleError = EndDateError;
                return false;
            }

            // Reaching this line means every rule for the chosen frequency passed; OneTime and
            // Daily need no day selection.
            return true;
        }
        // ─────────────────────────────────────────────────────────────
        // Internal enum for calendar mode tracking
        // ─────────────────────────────────────────────────────────────
        private enum CalendarMode { Start, End }
        /// <summary>
        /// Selects which of the three time fields ApplySelectedTime writes.
        /// </summary>
        private enum TimeMode { Launch, QuietStart, QuietEnd }
    }
}
