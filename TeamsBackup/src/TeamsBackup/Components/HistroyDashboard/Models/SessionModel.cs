/*
 * SessionModel is one row of the session list. Every setter stores the value and raises
 * PropertyChanged without checking whether the value changed. StartTime and EndTime also raise
 * their formatted display properties, so text bound to those properties updates whenever the time
 * is set.
 */
using System;
using TeamsBackup.Models;
using TeamsBackup.ViewModels.BaseViewModel;

namespace TeamsBackup.Components.HistroyDashboard.Models;

public class SessionModel : ViewModelBase
{
    private string _sessionNumber;
    public string SessionNumber
    {
        get => _sessionNumber;
        set
        {
            _sessionNumber = value;
            OnPropertyChanged(nameof(SessionNumber));
        }
    }
    private DateTime _startTime;
    public DateTime StartTime
    {
        get => _startTime;
        set
        {
            _startTime = value;
            OnPropertyChanged(nameof(StartTime));
            OnPropertyChanged(nameof(StartTimeDisplay));
        }
    }
    /// <summary>
    /// Day-month-year and 24-hour time with seconds; the dashes are literal, while ':' takes the
    /// current culture's time separator.
    /// </summary>
    public string StartTimeDisplay => StartTime.ToString("dd-MM-yyyy HH:mm:ss");

    private DateTime? _endTime;
    public DateTime? EndTime
    {
        get => _endTime;
        set
        {
            _endTime = value;
            OnPropertyChanged(nameof(EndTime));
            OnPropertyChanged(nameof(EndTimeDisplay));
        }
    }
    /// <summary>
    /// An em dash is shown for a session with no end time, such as one still running.
    /// </summary>
    public string EndTimeDisplay => EndTime.HasValue ? EndTime.Value.ToString("dd-MM-yyyy HH:mm:ss") : "—";

    /// <summary>
    /// Starts as an empty string, but a loader can still assign null.
    /// </summary>
    private string _remark = string.Empty;
    public string Remark
    {
        get => _remark;
        set
        {
            _remark = value;
            OnPropertyChanged(nameof(Remark));
        }
    }

    /// <summary>
    /// Enum form of the status; StatusDisplay keeps the original text.
    /// </summary>
    private JobStatus _status;
    public JobStatus Status
    {
        get => _status;
        set
        {
            _status = value;
            OnPropertyChanged(nameof(Status));
        }
    }

    private string _statusDisplay;
    public string StatusDisplay
    {
        get => _statusDisplay;
        set
        {
            _statusDisplay = value;
            OnPropertyChanged(nameof(StatusDisplay));
        }
    }

    private bool _isSelected;
    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            _isSelected = value;
            OnPropertyChanged(nameof(IsSelected));
        }
    }
}
