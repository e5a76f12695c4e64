/*
 * Drives a modal month-grid date picker. CalendarViewModel keeps the shown year and month, the
 * chosen date and the first year of a 12-year page for the year picker. It rebuilds the Days or
 * YearOptions collection as a whole whenever one of these changes, then raises the names of the
 * computed text properties itself. The window creates the view model as its DataContext, can seed
 * it with a starting date, and listens to its DateConfirmed and Cancelled events to set
 * SelectedDate and DialogResult before closing. The three converters turn each CalendarDay's flags
 * into the background, text colour and weight of its grid button.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;

namespace Calendar
{
    // ================================================================
    //  CalendarViewModel
    //  Owns all state: currently displayed month/year, days list,
    //  selected date. Exposes ICommands for navigation and confirm.
    // ================================================================
    using System;
    using System.Collections.ObjectModel;
    using System.Linq;
    using System.Windows.Input;
    using TeamsBackup.ViewModels.BaseViewModel;

    /// <summary>
    /// MonthYearHeader, MonthName, YearLabel, YearRangeLabel and SelectedDateDisplay are computed
    /// from the fields and have no setters, so every method that changes a field must raise their
    /// names by hand, or the bound text goes stale.
    /// </summary>
    public class CalendarViewModel : ViewModelBase
    {
        // ---- backing fields ----------------------------------------
        private int _year;
        /// <summary>
        /// Kept within 1 to 12 by the wrap-around in the month navigation, because new
        /// DateTime(_year, _month, 1) in the computed properties and RebuildDays needs a valid
        /// month.
        /// </summary>
        private int _month;
        private ObservableCollection<CalendarDay> _days = new ObservableCollection<CalendarDay>();
        /// <summary>
        /// Null until a day is clicked or InitialiseForDate seeds it, and ConfirmCommand can run
        /// only while it has a value; it may lie outside the month being shown.
        /// </summary>
        private DateTime? _selectedDate;
        private bool _isYearPickerOpen;
        /// <summary>
        /// First year of the year picker's page; reset to five years before _year each time the
        /// picker opens and moved by 12 per page.
        /// </summary>
        private int _yearRangeStart;
        private ObservableCollection<YearOption> _yearOptions = new ObservableCollection<YearOption>();

        // ---- events ------------------------------------------------
        public event Action<DateTime> DateConfirmed;
        public event Action Cancelled;

        // ---- constructor -------------------------------------------
        public CalendarViewModel()
        {
            // Default to today's month
            var today = DateTime.Today;
            // Starts on today's month with no selected date, so OK stays disabled until a day is
            // picked.
            _year = today.Year;
            _month = today.Month;

            PreviousMonthCommand = new RelayCommand(() => { GoToPreviousMonth(); });
            NextMonthCommand = new RelayCommand(() => { GoToNextMonth(); });
            SelectDayCommand = new RelayCommand<object>(SelectDay);
            // The can-execute test reads _selectedDate, so SelectDay and InitialiseForDate call
            // RaiseCanExecuteChanged after changing it.
            ConfirmCommand = new RelayCommand(() => { Confirm(); }, () => _selectedDate.HasValue);
            CancelCommand = new RelayCommand(() => { Cancel(); });
            // Pages by a whole window of 12, so pages never overlap: a page from Y to Y+11 is
            // followed by Y+12 to Y+23.
            PreviousYearRangeCommand = new RelayCommand(() => { ShiftYearRange(-12); });
            NextYearRangeCommand = new RelayCommand(() => { ShiftYearRange(12); });
            SelectYearCommand = new RelayCommand<object>(SelectYear);

            // Fills Days before the window binds, so the grid shows the current month at once.
            RebuildDays();
        }

        // ---- public method used by window to set initial state -----
        public void InitialiseForDate(DateTime date)
        {
            _year = date.Year;
            _month = date.Month;
            // The date is stored with any time part it carries; RebuildDays compares against its
            // Date, so the day is still highlighted, and SelectedDateDisplay shows only the day.
            _selectedDate = date;
            RebuildDays();
            OnPropertyChanged(nameof(MonthYearHeader));
            OnPropertyChanged(nameof(MonthName));
            OnPropertyChanged(nameof(YearLabel));
            OnPropertyChanged(nameof(SelectedDateDisplay));
            (ConfirmCommand as RelayCommand)?.RaiseCanExecuteChanged();
        }

        // ---- properties --------------------------------------------
        public ObservableCollection<CalendarDay> Days
        {
            get => _days;
            private set => SetProperty(ref _days, value);
        }

        /// <summary>
        /// Built from the first of the shown month, so only year and month matter; month and day
        /// names follow the current culture.
        /// </summary>
        public string MonthYearHeader =>
            new DateTime(_year, _month, 1).ToString("MMMM yyyy");

        public string MonthName =>
            new DateTime(_year, _month, 1).ToString("MMMM");

        public string YearLabel => _year.ToString();

        /// <summary>
        /// Formats as full weekday, abbreviated month, two-digit day and four-digit year in the
        /// current culture.
        /// </summary>
        public string SelectedDateDisplay =>
            _selectedDate.HasValue
                ? _selectedDate.Value.ToString("dddd, MMM dd yyyy")
                : "None selected";

        public bool IsYearPickerOpen
        {
            get => _isYearPickerOpen;
            set
            {
                // True only on a change from closed to open; together with SetProperty returning
                // true, this resets the page on a real open only, so setting true again while open
                // keeps the page the user has moved to.
                bool opening = value && !_isYearPickerOpen;
                if (SetProperty(ref _isYearPickerOpen, value) && value && opening)
                {
                    // Each time the picker opens, start a fresh 12-year window
                    // that begins 5 years before the currently displayed year.
                    _yearRangeStart = _year - 5;
                    RebuildYearOptions();
                    OnPropertyChanged(nameof(YearRangeLabel));
                }
            }
        }

        public string YearRangeLabel => $"{_yearRangeStart} – {_yearRangeStart + 11}";

        public ObservableCollection<YearOption> YearOptions
        {
            get => _yearOptions;
            private set => SetProperty(ref _yearOptions, value);
        }

        // ---- commands ----------------------------------------------
        public ICommand PreviousMonthCommand { get; }
        public ICommand NextMonthCommand { get; }
        public ICommand SelectDayCommand { get; }
        public ICommand ConfirmCommand { get; }
        public ICommand CancelCommand { get; }
        public ICommand PreviousYearRangeCommand { get; }
        public ICommand NextYearRangeCommand { get; }
        public ICommand SelectYearCommand { get; }

        // ---- command handlers --------------------------------------
        private void GoToPreviousMonth()
        {
            // Decrements first, so January steps back to December of the previous year; months in
            // between only change _month.
            if (--_month < 1) { _month = 12; _year--; }
            RebuildDays();
            OnPropertyChanged(nameof(MonthYearHeader));
            OnPropertyChanged(nameof(MonthName));
            OnPropertyChanged(nameof(YearLabel));
        }

        private void GoToNextMonth()
        {
            // Increments first, so December steps on to January of the next year.
            if (++_month > 12) { _month = 1; _year++; }
            RebuildDays();
            OnPropertyChanged(nameof(MonthYearHeader));
            OnPropertyChanged(nameof(MonthName));
            OnPropertyChanged(nameof(YearLabel));
        }

        /// <summary>
        /// The parameter is the boxed Date of the clicked cell; anything else is ignored. The grid
        /// is rebuilt so the highlight moves to the new day.
        /// </summary>
        private void SelectDay(object param)
        {
            if (param is DateTime date)
            {
                _selectedDate = date;
                RebuildDays();
                OnPropertyChanged(nameof(SelectedDateDisplay));
                (ConfirmCommand as RelayCommand)?.RaiseCanExecuteChanged();
            }
        }

        private void Confirm()
        {
            // Raises the event only when a date exists, matching the command's can-execute test.
            if (_selectedDate.HasValue)
                DateConfirmed?.Invoke(_selectedDate.Value);
        }

        private void Cancel() => Cancelled?.Invoke();

        private void ShiftYearRange(int delta)
        {
            _yearRangeStart += delta;
            RebuildYearOptions();
            OnPropertyChanged(nameof(YearRangeLabel));
        }

        /// <summary>
        /// The parameter is the clicked option's Year; the month is kept. The days are rebuilt for
        /// the new year first, then the picker is closed, which does not rebuild the year list
        /// because that happens only when opening.
        /// </summary>
        private void SelectYear(object param)
        {
            if (param is int year)
            {
                _year = year;
                RebuildDays();
                IsYearPickerOpen = false;
                OnPropertyChanged(nameof(MonthYearHeader));
                OnPropertyChanged(nameof(MonthName));
                OnPropertyChanged(nameof(YearLabel));
            }
        }

        // ---- build year option list (12-year window) ---------------
        private void RebuildYearOptions()
        {
            var options = new ObservableCollection<YearOption>();
            // IsCurrentYear marks today's year and IsSelected marks the shown year; in the year
            // button style the IsSelected trigger comes later, so it wins when both hold.
            var currentYear = DateTime.Today.Year;

            for (int i = 0; i < 12; i++)
            {
                int y = _yearRangeStart + i;
                options.Add(new YearOption
                {
                    Year = y,
                    IsCurrentYear = y == currentYear,
                    IsSelected = y == _year
                });
            }

            YearOptions = options;
        }

        // ---- build the day grid (7 columns) ------------------------
        private void RebuildDays()
        {
            var days = new ObservableCollection<CalendarDay>();
            var today = DateTime.Today;
            var firstOfMonth = new DateTime(_year, _month, 1);
            // DayOfWeek counts Sunday as 0, which equals the number of leading cells needed for a
            // week that starts on Sunday, as the header row does.
            int startWeekday = (int)firstOfMonth.DayOfWeek; // 0=Sun
            int daysInMonth = DateTime.DaysInMonth(_year, _month);

            // Days from the previous month to fill the first row
            var prevMonth = firstOfMonth.AddMonths(-1);
            int daysInPrevMonth = DateTime.DaysInMonth(prevMonth.Year, prevMonth.Month);
            for (int i = 0; i < startWeekday; i++)
            {
                // If the 1st falls on a Wednesday (startWeekday 3) and the previous month has 31
                // days, the leading cells are 31-3+1 = 29, then 30 and 31.
                int dayNum = daysInPrevMonth - startWeekday + 1 + i;
                var date = new DateTime(prevMonth.Year, prevMonth.Month, dayNum);
                days.Add(new CalendarDay
                {
                    Date = date,
                    DayNumber = dayNum.ToString(),
                    IsOtherMonth = true,
                    IsToday = false,
                    IsSelected = false
                });
            }

            // Days of the current month
            for (int d = 1; d <= daysInMonth; d++)
            {
                // Today's cell is found by comparing with DateTime.Today, both at midnight; the
                // selected cell compares with _selectedDate's Date, so a time part does not stop
                // the match.
                var date = new DateTime(_year, _month, d);
                days.Add(new CalendarDay
                {
                    Date = date,
                    DayNumber = d.ToString(),
                    IsOtherMonth = false,
                    IsToday = date == today,
                    IsSelected = _selectedDate.HasValue && date == _selectedDate.Value.Date
                });
            }

            // Fill the rest of the last row with next-month days
            int totalSoFar = days.Count;
            // With 3 leading cells and 30 days, 33 cells fill 4 rows and 5 cells; (7-5)%7 = 2
            // trailing cells complete the row. The outer %7 turns a full last row into 0 rather
            // than 7, so the grid has as many rows as the month needs.
            int remaining = (7 - (totalSoFar % 7)) % 7;
            var nextMonth = firstOfMonth.AddMonths(1);
            for (int i = 1; i <= remaining; i++)
            {
                var date = new DateTime(nextMonth.Year, nextMonth.Month, i);
                days.Add(new CalendarDay
                {
                    Date = date,
                    DayNumber = i.ToString(),
                    IsOtherMonth = true,
                    IsToday = false,
                    IsSelected = false
                });
            }

            // A new collection replaces the old one, so the ItemsControl rebinds through the Days
            // setter's change notice.
            Days = days;
        }
    }

    // ================================================================
    //  CalenderWindow  –  code-behind
    //  The window exposes a SelectedDate property after it closes
    //  with DialogResult = true.
    // ================================================================
    public partial class CalenderWindow : Window
    {
        // ---- ViewModel ---------------------------------------------
        public CalendarViewModel ViewModel { get; }

        // ---- result -----------------------------------------------
        public DateTime? SelectedDate { get; private set; }

        // ---- ctor --------------------------------------------------
        /// <param name="initialDate">Pre-pop with an existing date (optional).</param>
        public CalenderWindow(DateTime? initialDate = null)
        {
            // The XAML loads first, and the DataContext set next then reaches every binding in it.
            InitializeComponent();

            ViewModel = new CalendarViewModel();
            DataContext = ViewModel;

            // Seeding runs before the event handlers are attached, and it only sets state, so no
            // event fires.
            if (initialDate.HasValue)
                ViewModel.InitialiseForDate(initialDate.Value);

            ViewModel.DateConfirmed += OnDateConfirmed;
            ViewModel.Cancelled += OnCancelled;
        }

        /// <summary>
        /// Setting DialogResult is valid only while the window was opened with ShowDialog; with
        /// Show, WPF throws InvalidOperationException.
        /// </summary>
        private void OnDateConfirmed(DateTime date)
        {
            SelectedDate = date;
            DialogResult = true;
            Close();
        }

        private void OnCancelled()
        {
            // Cleared on cancel, so SelectedDate has a value only after a confirmed close.
            SelectedDate = null;
            DialogResult = false;
            Close();
        }

        /// <summary>
        /// Detaches both handlers so the view model holds no reference back to the closed window.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            ViewModel.DateConfirmed -= OnDateConfirmed;
            ViewModel.Cancelled -= OnCancelled;
            base.OnClosed(e);
        }
    }

    // ================================================================
    //  Value converters
    // ================================================================

    // CalendarDay → Background brush
    public class DayBgConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // The selected colour is checked before today's, so a selected today shows the
            // selected background; cells from other months never have either flag.
            if (!(value is CalendarDay day)) return Brushes.Transparent;
            if (day.IsSelected) return new SolidColorBrush(Color.FromRgb(27, 43, 94));  // DarkNavy
            if (day.IsToday) return new SolidColorBrush(Color.FromRgb(239, 246, 255)); // LightCardBg
            return Brushes.Transparent;
        }
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            => throw new NotSupportedException();
    }

    // CalendarDay → Foreground brush
    public class DayFgConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // The order gives white on a selected cell, grey for other months, blue for today,
            // then the default text colour.
            if (!(value is CalendarDay day)) return Brushes.Black;
            if (day.IsSelected) return Brushes.White;
            if (day.IsOtherMonth) return new SolidColorBrush(Color.FromRgb(156, 163, 175));
            if (day.IsToday) return new SolidColorBrush(Color.FromRgb(37, 99, 235));   // BlueAccent
            return new SolidColorBrush(Color.FromRgb(17, 24, 39));    // TextPrimary
        }
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            => throw new NotSupportedException();
    }

    // CalendarDay → FontWeight
    public class DayFwConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (!(value is CalendarDay day)) return FontWeights.Normal;
            // Uses the same two flags as the background, so a cell is bold exactly when it is
            // highlighted.
            return (day.IsSelected || day.IsToday) ? FontWeights.SemiBold : FontWeights.Normal;
        }
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            => throw new NotSupportedException();
    }
}
