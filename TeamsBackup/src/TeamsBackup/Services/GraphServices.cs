/*
 * The Graph calls the desktop program makes while connecting and building a job, handed on to the
 * AldeNor services the engine uses: sign-in and the default domain, the organisation's teams with
 * their channels, and its users.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AldeNor;
using CommonApi;

namespace TeamsBackup.Services.GraphServices
{
    public class AuthService
    {
        private readonly TokkenHandler _tokenHandler;

        public AuthService(string tenantId, string clientId, string clientSecret)
        {
            _tokenHandler = new TokkenHandler(tenantId, clientId, clientSecret);
        }

        public string getAccessToken(ref string error) => _tokenHandler.GetToken(ref error);

        public string getDomain(string token, ref string error) => new OtherOpearations().GetDomainName(token, ref error);
    }
}

namespace TeamsBackup.GraphServices
{
    public class TeamsChannelService
    {
        private readonly ChannelsBackupServices _channels;

        public TeamsChannelService(string tenantId, string clientId, string clientSecret)
        {
            _channels = new ChannelsBackupServices(new TokkenHandler(tenantId, clientId, clientSecret), new LogGenerator("UI_CONTEXT", "UI"));
        }

        /// <summary>Every team of the organisation with its channels; null when Graph refuses.</summary>
        public List<TeamWithChannels> FetchTeamWithChannels()
        {
            try
            {
                return _channels.ListAllTeamsInOrganization().Select(t => new TeamWithChannels
                {
                    TeamId = t.TeamId,
                    TeamDisplayName = t.TeamDisplayName,
                    Channels = _channels.ListChannels(t.TeamId)
                }).ToList();
            }
            catch (InvalidOperationException)
            {
                return null;
            }
        }
    }

    public class UserServices
    {
        private readonly string _accessToken;

        public UserServices(string accessToken) => _accessToken = accessToken;

        public List<User> FetchUsers()
        {
            string error = null;
            var users = new UserOperations(new LogGenerator("UI_CONTEXT", "UI")).GetUsers(_accessToken, ref error);
            if (!string.IsNullOrEmpty(error)) throw new InvalidOperationException(error);
            return users.Select(u => new User { UserId = u.Id, Name = u.DisplayName, Email = u.Mail ?? u.UserPrincipalName }).ToList();
        }
    }
}
