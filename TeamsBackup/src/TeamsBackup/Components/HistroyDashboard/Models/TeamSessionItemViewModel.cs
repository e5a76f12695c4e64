/*
 * Row for one team in a session's team list. Only Status and IsSelected raise change
 * notifications; the other properties are set once when the row is built. MemberCount and
 * MembersPreview are computed from Members each time they are read.
 */
using System.Collections.Generic;
using System.Linq;
using TeamsBackup.Models;
using TeamsBackup.ViewModels.BaseViewModel;

namespace TeamsBackup.Components.HistroyDashboard.Models;

public class TeamSessionItemViewModel : ViewModelBase
{
    public string TeamId { get; set; }
    public string TeamName { get; set; }
    public List<string> Members { get; set; } = new List<string>();

    /// <summary>
    /// Zero when Members is null.
    /// </summary>
    public int MemberCount => Members?.Count ?? 0;
    
    public string MembersPreview
    {
        get
        {
            // An em dash stands for a null or empty member list.
            if (Members == null || Members.Count == 0)
                return "—";
            
            // Shows at most three names, then a count of the rest: members A, B, C, D, E give "A,
            // B, C +2 more". With exactly three members, remaining is 0 and no suffix is added.
            var preview = Members.Take(3);
            var remaining = Members.Count - 3;
            var result = string.Join(", ", preview);
            
            if (remaining > 0)
                result += $" +{remaining} more";
            
            return result;
        }
    }

    public string DestinationDomain { get; set; }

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

    public string StatusDisplay { get; set; }
    public string Remark { get; set; }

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
