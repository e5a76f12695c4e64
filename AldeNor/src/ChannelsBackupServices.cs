/*
 * Reads team, channel, message, reply and tab data from a Graph-style REST API for backup, turning
 * each JSON page into the program's summary and message models. Every list method runs the same
 * loop: request a URL through the inherited ExecuteRestReq, throw on a null or unsuccessful
 * response, read the "value" array, then move to "@odata.nextLink" until a page has none. The
 * history methods build on the message and reply readers, issuing one reply query per root
 * message. The delta variant also hands back the link that lets a later run resume incrementally.
 */
using ApplicationConfig;
using CommonApi;
using LocalOprations;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RestSharp;
using System;
using System.Collections.Generic;
using System.Linq;

namespace AldeNor
{
    public class ChannelsBackupServices : BaseBackupService, IBackupService
    {



        /// <summary>
        /// Lists the teams the given user belongs to, collecting every page into one list in server
        /// order; a failure on any page throws, and the pages already read are discarded.
        /// </summary>
        public List<TeamSummary> ListJoinedTeams(string userId)
        {
            var teams = new List<TeamSummary>();
            string url = $"{ServiceEndpoints.GraphV1}/users/{userId}/joinedTeams?$select=id,displayName";

            // The loop ends once a page has no nextLink; a null and an empty url are treated
            // alike.
            while (!string.IsNullOrEmpty(url))
            {
                string errorMessage = string.Empty;
                var response = ExecuteRestReq(url, Method.Get, ref errorMessage);

                if (response == null || !response.IsSuccessful)
                {
                    throw new InvalidOperationException($"Failed to list joined teams for '{userId}'. Error: {errorMessage}");
                }

                var json = JObject.Parse(response.Content);
                // A missing or non-array "value" counts as an empty page, so the loop still
                // follows any nextLink on that page.
                foreach (var item in json["value"] as JArray ?? new JArray())
                {
                    // A missing id becomes an empty string and a missing name becomes "Unknown
                    // Team", so no entry is dropped for lacking fields.
                    teams.Add(new TeamSummary
                    {
                        TeamId = item["id"]?.ToString() ?? "",
                        TeamDisplayName = item["displayName"]?.ToString() ?? "Unknown Team"
                    });
                }

                url = json["@odata.nextLink"]?.ToString();
            }
            return teams;
        }

        public List<TeamSummary> ListAllTeamsInOrganization()
        {
            var teams = new List<TeamSummary>();

            // Keeps only groups whose resourceProvisioningOptions collection contains 'Team', and
            // asks for just id and name.
            string url = ServiceEndpoints.GraphV1 + "/groups?$filter=resourceProvisioningOptions/Any(x:x eq 'Team')&$select=id,displayName";

            while (!string.IsNullOrEmpty(url))
            {
                string errorMessage = string.Empty;
                var response = ExecuteRestReq(url, Method.Get, ref errorMessage);

                if (response == null || !response.IsSuccessful)
                {
                    throw new InvalidOperationException($"Failed to list all teams in the organization. Error: {errorMessage}");
                }

                var json = JObject.Parse(response.Content);
                foreach (var item in json["value"] as JArray ?? new JArray())
                {
                    teams.Add(new TeamSummary
                    {
                        TeamId = item["id"]?.ToString() ?? "",
                        TeamDisplayName = item["displayName"]?.ToString() ?? "Unknown Team"
                    });
                }

                url = json["@odata.nextLink"]?.ToString();
            }

            return teams;
        }

        /// <summary>
        /// Passes a null controller to the base; the three-argument form below supplies one.
        /// </summary>
        public ChannelsBackupServices(TokkenHandler tokkenHandler, LogGenerator logger) : base(tokkenHandler, logger, null)
        {
        }
        public ChannelsBackupServices(TokkenHandler tokkenHandler, LogGenerator logger, ExecutionController ctrl) : base(tokkenHandler, logger, ctrl)
        {
        }


        /// <summary>
        /// Uses the same paging loop as the team lists, with "Unknown Channel" standing in for a
        /// missing name.
        /// </summary>
        public List<ChannelSummary> ListChannels(string teamId)
        {
            var channels = new List<ChannelSummary>();
            string url = $"{ServiceEndpoints.GraphV1}/teams/{teamId}/channels?$select=id,displayName";

            while (!string.IsNullOrEmpty(url))
            {
                string errorMessage = string.Empty;
                var response = ExecuteRestReq(url, Method.Get, ref errorMessage);

                if (response == null || !response.IsSuccessful)
                {
                    throw new InvalidOperationException($"Failed to list channels for team '{teamId}'. Error: {errorMessage}");
                }

                var json = JObject.Parse(response.Content);
                foreach (var item in json["value"] as JArray ?? new JArray())
                {
                    channels.Add(new ChannelSummary
                    {
                        ChannelId = item["id"]?.ToString() ?? "",
                        ChannelDisplayName = item["displayName"]?.ToString() ?? "Unknown Channel"
                    });
                }

                url = json["@odata.nextLink"]?.ToString();
            }
            return channels;
        }

        /// <summary>
        /// Full, non-delta read of root messages, 50 per page; a call with only two arguments binds
        /// here rather than to the delta overload, because C# prefers the candidate that needs no
        /// default arguments.
        /// </summary>
        public List<BackupMessage> GetChannelMessages(string teamId, string channelId)
        {
            var allMessages = new List<BackupMessage>();
            string url = $"{ServiceEndpoints.GraphV1}/teams/{teamId}/channels/{channelId}/messages?$top=50";

            while (!string.IsNullOrEmpty(url))
            {
                string errorMessage = string.Empty;
                var response = ExecuteRestReq(url, Method.Get, ref errorMessage);

                if (response == null || !response.IsSuccessful)
                {
                    throw new InvalidOperationException($"Failed to export channel messages for channel '{channelId}'. Error: {errorMessage}");
                }

                var json = JObject.Parse(response.Content);
                foreach (var item in json["value"] as JArray ?? new JArray())
                {
                    // Each element is cast to JObject, so a non-object entry throws
                    // InvalidCastException; ParseMessage does the field mapping.
                    allMessages.Add(ParseMessage((JObject)item));
                }

                url = json["@odata.nextLink"]?.ToString();
            }

            // OrderBy is stable, so messages with equal CreatedDateTime keep their page order.
            return allMessages
                .OrderBy(m => m.CreatedDateTime)
                .ToList();
        }

        /// <summary>
        /// Delta read of root messages, filtered locally by creation time; returns the sorted
        /// messages and the deltaLink from the final page, which a caller passes back as
        /// initialDeltaUrl to continue from this point.
        /// </summary>
        public (List<BackupMessage> messages, string? deltaLink) GetChannelMessages(string teamId, string channelId, DateTime? fromDate = null, DateTime? toDate = null, string initialDeltaUrl = null)
        {
            var allMessages = new List<BackupMessage>();

            // NOTE: if we are resuming from a delta link, use it exactly as given (no $top, $count etc.)
            string url = string.IsNullOrEmpty(initialDeltaUrl)
                ? $"{ServiceEndpoints.GraphV1}/teams/{teamId}/channels/{channelId}/messages/delta"
                : initialDeltaUrl;

            // Stays null unless the final page carries "@odata.deltaLink", so a run that ends on a
            // page without one returns no link.
            string newDeltaLink = null;

            while (!string.IsNullOrEmpty(url))
            {
                string errorMessage = string.Empty;
                var response = ExecuteRestReq(url, Method.Get, ref errorMessage);

                if (response == null || !response.IsSuccessful)
                {
                    throw new InvalidOperationException($"Failed to export channel messages for channel '{channelId}'. Error: {errorMessage}");
                }

                var json = JObject.Parse(response.Content);
                foreach (var item in json["value"] as JArray ?? new JArray())
                {
                    var msg = ParseMessage((JObject)item);

                    // Both bounds are inclusive: a message created exactly at fromDate or toDate
                    // is kept, while one a tick before fromDate is dropped. A null bound sets no
                    // limit on that side. Filtering happens after download, so out-of-range
                    // messages still cost requests.
                    bool isWithinRange = true;
                    if (fromDate.HasValue && msg.CreatedDateTime < fromDate.Value) isWithinRange = false;
                    if (toDate.HasValue && msg.CreatedDateTime > toDate.Value) isWithinRange = false;

                    if (isWithinRange)
                    {
                        allMessages.Add(msg);
                    }
                }

                // Intermediate pages only carry a nextLink; keep following it.
                if (json["@odata.nextLink"] != null)
                {
                    // Delta nextLinks are followed verbatim, since they carry the server's paging
                    // state.
                    url = json["@odata.nextLink"].ToString();
                }
                else
                {
                    // Last page: capture the deltaLink - store it so the next backup
                    // only returns messages that changed after this run.
                    newDeltaLink = json["@odata.deltaLink"]?.ToString();
                    // A null url ends the loop right after the deltaLink is captured.
                    url = null;
                }
            }

            var result = allMessages
                .OrderBy(m => m.CreatedDateTime)
                .ToList();

            return (result, newDeltaLink);
        }

        /// <summary>
        /// Reads all replies to one root message, 50 per page, sorted by creation time; an empty
        /// list means no page held any reply.
        /// </summary>
        public List<BackupMessage> GetChannelMessageReplies(string teamId, string channelId, string messageId)
        {
            var allReplies = new List<BackupMessage>();
            string url = $"{ServiceEndpoints.GraphV1}/teams/{teamId}/channels/{channelId}/messages/{messageId}/replies?$top=50";

            while (!string.IsNullOrEmpty(url))
            {
                string errorMessage = string.Empty;
                var response = ExecuteRestReq(url, Method.Get, ref errorMessage);

                if (response == null || !response.IsSuccessful)
                {
                    throw new InvalidOperationException($"Failed to export replies for message '{messageId}'. Error: {errorMessage}");
                }

                var json = JObject.Parse(response.Content);
                foreach (var item in json["value"] as JArray ?? new JArray())
                {
                    allReplies.Add(ParseMessage((JObject)item));
                }

                url = json["@odata.nextLink"]?.ToString();
            }

            return allReplies
                .OrderBy(m => m.CreatedDateTime)
                .ToList();
        }



        /// <summary>
        /// Issues one reply query per root, so the request count grows with the number of roots: 40
        /// roots on one page means 1 root request plus at least 40 reply requests.
        /// </summary>
        public List<ChannelThread> GetFullChannelHistory(string teamId, string channelId)
        {
            // 1. Get all top-level messages
            var rootMessages = GetChannelMessages(teamId, channelId);
            var resultThreads = new List<ChannelThread>();

            // 2. Iterate through each message and fetch its replies
            // Note: This can be slow for huge channels. Use sparingly.
            foreach (var root in rootMessages)
            {
                var replies = GetChannelMessageReplies(teamId, channelId, root.MessageId);

                resultThreads.Add(new ChannelThread
                {
                    RootMessage = root,
                    Replies = replies
                });
            }

            return resultThreads;
        }

        public (List<ChannelThread> threads, string newDelta) GetFullChannelHistory(string teamId, string channelId, DateTime? fromDate = null, DateTime? toDate = null, string initUrl = null)
        {
            // Roots arrive already date-filtered; a root outside the range is dropped with all its
            // replies, even if some of those replies fall inside it.
            var (rootMessages, newDelta) = GetChannelMessages(teamId, channelId, fromDate, toDate, initUrl);
            var resultThreads = new List<ChannelThread>();

            foreach (var root in rootMessages)
            {
                // Fetch all replies for this root message
                var replies = GetChannelMessageReplies(teamId, channelId, root.MessageId);

                // Apply the date filter to the replies too.
                if (fromDate.HasValue || toDate.HasValue)
                {
                    // Uses the same inclusive bounds as the root filter; replies are downloaded in
                    // full and trimmed afterwards.
                    replies = replies.Where(r =>
                        (!fromDate.HasValue || r.CreatedDateTime >= fromDate.Value) &&
                        (!toDate.HasValue || r.CreatedDateTime <= toDate.Value)
                    ).ToList();
                }

                resultThreads.Add(new ChannelThread
                {
                    RootMessage = root,
                    Replies = replies
                });
            }

            return (resultThreads, newDelta); // Return the threads and new delta so that future backups can be incremental
        }

        /// <summary>
        /// Reads each tab's top-level fields plus its configuration links; with no $select, full
        /// tab objects come back.
        /// </summary>
        public List<BackupTab> GetChannelTabs(string teamId, string channelId)
        {
            var tabs = new List<BackupTab>();
            string url = $"{ServiceEndpoints.GraphV1}/teams/{teamId}/channels/{channelId}/tabs";

            while (!string.IsNullOrEmpty(url))
            {
                string errorMessage = string.Empty;
                var response = ExecuteRestReq(url, Method.Get, ref errorMessage);

                if (response == null || !response.IsSuccessful)
                {
                    throw new InvalidOperationException($"Failed to export tabs for channel '{channelId}'. Error: {errorMessage}");
                }

                var json = JObject.Parse(response.Content);
                foreach (var item in json["value"] as JArray ?? new JArray())
                {
                    // We need to parse the nested configuration object specifically
                    var configToken = item["configuration"] as JObject;

                    // Explicit string casts leave missing fields null rather than defaulted; when
                    // "configuration" is absent or not an object, configToken is null and all four
                    // configuration fields are null.
                    tabs.Add(new BackupTab
                    {
                        Id = (string)item["id"],
                        DisplayName = (string)item["displayName"],
                        WebUrl = (string)item["webUrl"],
                        TeamsAppId = (string)item["teamsAppId"],

                        // Parse the links from the configuration block
                        ContentUrl = (string)configToken?["contentUrl"],
                        WebsiteUrl = (string)configToken?["websiteUrl"],
                        EntityId = (string)configToken?["entityId"],
                        RemoveUrl = (string)configToken?["removeUrl"]
                    });
                }

                // Casting a missing nextLink gives null, which ends the loop.
                url = (string)json["@odata.nextLink"];
            }

            return tabs;
        }

    }
}
