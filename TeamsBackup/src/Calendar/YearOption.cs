/*
 * Plain data holders for a calendar picker: a year choice and one month-grid cell. Neither raises
 * change notifications.
 */
using System;

namespace Calendar
{
    public class YearOption 
    {
        public int Year { get; set; }
        public bool IsCurrentYear { get; set; }
        public bool IsSelected { get; set; }
    }

    public class CalendarDay 
    {
        public DateTime Date { get; set; }
        public string DayNumber { get; set; }  // "1"…"31" or "" for spacers
        public bool IsOtherMonth { get; set; }
        public bool IsToday { get; set; }
        public bool IsSelected { get; set; }
    }
}
