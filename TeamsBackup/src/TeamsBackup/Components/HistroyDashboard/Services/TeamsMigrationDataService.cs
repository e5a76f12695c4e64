/*
 * Reads and updates the backup records of one job session for the dashboard. Team and user lists
 * come from mapping files located through PathHelper by job and session ID and loaded with
 * GenericMappingFileStore; a load failure is logged to the console and yields an empty list.
 * Channel and chat-partner reports come from a MigrationHistoryService built for the same job and
 * session, and their errors are not caught here. MarkTeamAsFailed and MarkUserAsFailed load the
 * whole mapping file, change one entry, save the full list back, and log failures instead of
 * throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CommonApi;
using LocalOprations;
using TeamsBackup.Components.HistroyDashboard.Models;

namespace TeamsBackup.Components.HistroyDashboard.Services;

public class TeamsMigrationDataService : ITeamsMigrationDataService
{
    public List<TeamSessionInfo> GetTeamsForSession(string jobId, string sessionId)
    {
        // A new store is built on every call, so each call reads the file as it is at that moment.
        var mapping = new GenericMappingFileStore<TeamsMapping>(
            PathHelper.GetTeamsMappingFilePath(jobId, sessionId));

        List<TeamsMapping> teams;
        try
        {
            teams = mapping.Load();
        }
        catch (Exception ex)
        {
            // The exception becomes a console warning and an empty list, so callers cannot tell a
            // failed load from a session with no teams.
            System.Console.WriteLine($"[WARN] Failed to load teams for job '{jobId}' session '{sessionId}': {ex.Message}");
            teams = new List<TeamsMapping>();
        }

        return teams.Select(ToTeamSessionInfo).ToList();
    }

    /// <summary>
    /// Null Members become an empty list, which keeps MemberCount and MembersPreview in the team
    /// row working.
    /// </summary>
    private static TeamSessionInfo ToTeamSessionInfo(TeamsMapping m) => new TeamSessionInfo
    {
        TeamId = m.TeamId,
        TeamName = m.TeamName,
        Members = m.Members ?? new List<string>(),
        DestinationTenantDomain = m.DestinationTenantDomain,
        Status = m.Status,
        Remark = m.Remark
    };

    public TeamReportData GetReportForTeam(string jobId, string sessionId, string teamId)
    {
        // Not wrapped in try: an exception from the history service reaches TeamsReportViewModel's
        // constructor.
        var service = new MigrationHistoryService(jobId, sessionId);
        var channels = service.GetTeamReport(teamId);

        var data = new TeamReportData
        {
            Channels = channels.Select(c => new ChannelBackupInfo
            {
                ChannelName = c.ChannelName,
                ChannelType = c.ChannelType,
                MessageCount = c.MessageCount,
                DownloadAttachmentCount = c.DownloadedAttachmentCount,
                FailAttachmentCount = c.FailedAttachmentCount,
                SkippedAttamentCount = c.SkippedAttachmentCount,
                Status = c.Status,
                Remark = c.Remark
            }).ToList()
        };

        return data;
    }

    public List<UserSessionInfo> GetUsersForSession(string jobId, string sessionId)
    {
        var mapping = new GenericMappingFileStore<UserMapping>(
            PathHelper.GetUsersMappingFilePath(jobId, sessionId));

        List<UserMapping> users;
        try
        {
            users = mapping.Load();
        }
        catch (Exception ex)
        {
            // Same fallback as for teams: a failed load becomes an empty user list.
            System.Console.WriteLine($"[WARN] Failed to load users for job '{jobId}' session '{sessionId}': {ex.Message}");
            users = new List<UserMapping>();
        }

        return users.Select(ToUserSessionInfo).ToList();
    }

    private static UserSessionInfo ToUserSessionInfo(UserMapping m) => new UserSessionInfo
    {
        UserId = m.UserId,
        UserName = m.UserName,
        Email = m.Email,
        DestinationTenantDomain = m.DestinationTenantDomain,
        Status = m.Status,
        Remark = m.Remark
    };

    public UserReportData GetReportForUser(string jobId, string sessionId, string userId)
    {
        // Same pattern as the team report, using GetUserReport for one user's chat partners.
        var service = new MigrationHistoryService(jobId, sessionId);
        var partners = service.GetUserReport(userId);

        var data = new UserReportData
        {
            Partners = partners.Select(p => new ChatPartnerBackupInfo
            {
                DisplayName = p.DisplayName,
                Email = p.Email,
                ChatType = p.ChatType,
                MessageCount = p.MessageCount,
                DownloadAttachmentCount = p.DownloadedAttachmentCount,
                FailAttachmentCount = p.FailedAttachmentCount,
                SkippedAttamentCount = p.SkippedAttachmentCount,
                Status = p.Status,
                Remark = p.Remark
            }).ToList()
        };

        return data;
    }

    public void MarkTeamAsFailed(string jobId, string sessionId, string teamId, string remark)
    {
        try
        {
            var mapping = new GenericMappingFileStore<TeamsMapping>(
                PathHelper.GetTeamsMappingFilePath(jobId, sessionId));

            // Reloads the file instead of using the caller's list, so the save writes back every
            // entry as currently stored, with only this team changed.
            var teams = mapping.Load();
            // TeamId is compared with ==, which is ordinal and case-sensitive; if IDs repeat, only
            // the first match is changed.
            var team = teams.FirstOrDefault(t => t.TeamId == teamId);
            if (team == null)
            {
                // An unknown team is logged and the file is left untouched.
                Console.WriteLine($"[WARN] MarkTeamAsFailed: team '{teamId}' not found for job '{jobId}' session '{sessionId}'");
                return;
            }

            team.Status = "Failed";
            team.Remark = remark;
            
            // The whole list is written back, so marking several teams reads and writes the file
            // once per team.
            mapping.Save(teams);
        }
        catch (Exception ex)
        {
            // A load or save failure is only logged, so the row the caller already set to Failed
            // in memory can differ from the file.
            Console.WriteLine($"[WARN] Failed to mark team '{teamId}' as failed for job '{jobId}' session '{sessionId}': {ex.Message}");
        }
    }

    public void MarkUserAsFailed(string jobId, string sessionId, string userId, string remark)
    {
        try
        {
            var mapping = new GenericMappingFileStore<UserMapping>(
                PathHelper.GetUsersMappingFilePath(jobId, sessionId));

            var users = mapping.Load();
            // Same lookup as for teams: ordinal, case-sensitive match on UserId, first match only.
            var user = users.FirstOrDefault(u => u.UserId == userId);
            if (user == null)
            {
                Console.WriteLine($"[WARN] MarkUserAsFailed: user '{userId}' not found for job '{jobId}' session '{sessionId}'");
                return;
            }

            user.Status = "Failed";
            user.Remark = remark;
            
            // Saved only after a user was found and changed.
            mapping.Save(users);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[WARN] Failed to mark user '{userId}' as failed for job '{jobId}' session '{sessionId}': {ex.Message}");
        }
    }
}
