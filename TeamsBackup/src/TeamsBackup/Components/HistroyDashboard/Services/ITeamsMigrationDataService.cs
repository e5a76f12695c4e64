/*
 * Plain data carriers passed between TeamsMigrationDataService and the dashboard view models.
 * There is one type per team and per user in a session, one per channel and per chat partner in a
 * report, and two containers that hold the report rows. None of them notify on change; the view
 * models copy their values into their own row types.
 */
using System.Collections.Generic;
using CommonApi;
using LocalOprations;
using TeamsBackup.Components.HistroyDashboard.Models;

namespace TeamsBackup.Components.HistroyDashboard.Services;

public class TeamSessionInfo
{
    public string TeamId { get; set; }
    public string TeamName { get; set; }
    /// <summary>
    /// Starts as an empty list, so callers can count and enumerate it without a null check.
    /// </summary>
    public List<string> Members { get; set; } = new List<string>();
    public string DestinationTenantDomain { get; set; }
    /// <summary>
    /// Free text; the dashboard treats "Processing" as in progress and writes "Failed" after a
    /// crash.
    /// </summary>
    public string Status { get; set; }
    public string? Remark { get; set; }
}

public class UserSessionInfo
{
    public string UserId { get; set; }
    public string UserName { get; set; }
    public string Email { get; set; }
    public string DestinationTenantDomain { get; set; }
    public string Status { get; set; }
    public string? Remark { get; set; }
}

public class ChannelBackupInfo
{
    public string ChannelName { get; set; }
    public string ChannelType { get; set; }
    public int MessageCount { get; set; }
    public int DownloadAttachmentCount { get; set; }
    public int FailAttachmentCount { get; set; }
    /// <summary>
    /// Spelled as it stands; the data service and TeamsReportViewModel read and write this name.
    /// </summary>
    public int SkippedAttamentCount { get; set; }
    public string Status { get; set; }
    public string? Remark { get; set; }
}

public class ChatPartnerBackupInfo
{
    public string DisplayName { get; set; }
    public string Email { get; set; }
    public string ChatType { get; set; }
    public int MessageCount { get; set; }
    public int DownloadAttachmentCount { get; set; }
    public int FailAttachmentCount { get; set; }
    public int SkippedAttamentCount { get; set; }
    public string Status { get; set; }
    public string? Remark { get; set; }
}

public class TeamReportData
{
    /// <summary>
    /// Empty by default, so a team with no channel rows gives an empty report.
    /// </summary>
    public List<ChannelBackupInfo> Channels { get; set; } = new List<ChannelBackupInfo>();
}

public class UserReportData
{
    public List<ChatPartnerBackupInfo> Partners { get; set; } = new List<ChatPartnerBackupInfo>();
}

public interface ITeamsMigrationDataService
{
    List<TeamSessionInfo> GetTeamsForSession(string jobId, string sessionId);
    TeamReportData GetReportForTeam(string jobId, string sessionId, string teamId);
    List<UserSessionInfo> GetUsersForSession(string jobId, string sessionId);
    UserReportData GetReportForUser(string jobId, string sessionId, string userId);
    void MarkTeamAsFailed(string jobId, string sessionId, string teamId, string remark);
    void MarkUserAsFailed(string jobId, string sessionId, string userId, string remark);
}
