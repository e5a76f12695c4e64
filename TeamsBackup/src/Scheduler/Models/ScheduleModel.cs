/*
 * Declares the enums that the schedule view model stores for execution mode and frequency, and the
 * two item classes behind its week-day and month-day button grids. Each item raises
 * PropertyChanged only when its IsSelected value actually changes, which is what lets the view
 * model copy grid selections into its numeric day lists.
 */
using System.ComponentModel;

namespace Scheduler.Models
{
    /// <summary>
    /// Has no members of its own and only groups the two enums.
    /// </summary>
    public class ScheduleModel
    {
        // ─────────────────────────────────────────────────────────────
        // ScheduleModel lives in Models/Scheduler folder.
        //
        // Design Decisions
        // The ScheduleView already has radio buttons for every mode.
        //   The viewmodel will translate the UI choices to these
        //   enums the ScheduleService will read via GetData()
        // All fields are plain types (bool, enums, ints, strings)
        //   --  they survive JSON round-trips saving and loading
        //
        // ─────────────────────────────────────────────────────────────
        
        // Execution mode passed to the schedule service.
        // Immediate starts now
        // Scheduled: uses days and times and date range to set up the
        // task
        public enum ExecutionMode
        {
            /// <summary>
            /// As the first member, Immediate is the default value of an ExecutionMode that has not
            /// been set.
            /// </summary>
            Immediate, 
            Scheduled
        }
        /// <summary>
        /// Frequency selection.
        /// OneTime
        ///  = system runs once
        /// Daily 
        ///  = system runs every x day
        /// Weekly 
        /// = system runs weekly and only on days checked 
        /// Monthly 
        /// = system runs monthly and only on days checked.
        /// </summary>
        public enum MigrationFrequency
        {
            /// <summary>
            /// OneTime is the default value of an unset MigrationFrequency, and it is the only
            /// frequency for which the view model hides the end date.
            /// </summary>
            OneTime,
            Daily, 
            Weekly, 
            Monthly
        }

    }
    /// <summary>
    /// Represents one day-of-the-week toggle in the radio-button grid.
    /// Implements INotifyPropertyChanged so the DataTrigger inside
    /// the ControlTemplate fires immediately on selection change.
    /// ShortName is the three-letter abbreviation ("Mon")
    /// and maps to the numeric value stored in ScheduleData.WeeklyDays.
    /// </summary>
    public class WeekDayItem : INotifyPropertyChanged
    {
        /// <summary>
        /// Must equal one of the view model's seven dictionary keys, "Sun" to "Sat", for the item
        /// to map to an index from 0 to 6.
        /// </summary>
        public string ShortName { get; set; } = string.Empty;
        public string FullName { get; set; } = string.Empty;

        private bool _isSelected;
        public bool IsSelected
        {
            get => _isSelected;
            set 
            {
                // Writing the same value again raises nothing, so it does not trigger a resync of
                // the day lists.
                if(_isSelected != value)
                {
                    _isSelected = value;
                    OnPropertyChanged();
                }
            }
        }
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// CallerMemberName supplies "IsSelected" when this is called from the setter.
        /// </summary>
        private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string n = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
    }

    /// <summary>
    /// Simple month day item
    /// Day: [1-31]
    /// IsSelected: Day is/not selected 
    /// </summary>
    public class MonthDayItem : INotifyPropertyChanged
    {
        private bool _isSelected;
        /// <summary>
        /// Day raises no notification; the view model sets it only while building the grid.
        /// </summary>
        public int Day { get; set; }

        public bool IsSelected
        {
            get => _isSelected;
            set 
            { 
                // Returning early on an unchanged value gives the same guarantee as in
                // WeekDayItem.
                if (_isSelected == value)
                    return;
                _isSelected = value;
                OnPropertyChanged();
            }
        }
        public event PropertyChangedEventHandler PropertyChanged;
        private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string n = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
    }
}
