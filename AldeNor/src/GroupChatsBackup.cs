/*
 * Lists a user's group chats and exports each chat's messages and tabs from Microsoft Graph,
 * building on BaseBackupService. Each method follows @odata.nextLink page by page through
 * ExecuteRestReq. Each throws InvalidOperationException on the first failed page, so callers never
 * get a partial list. GetMessages passes every message through ParseMessage and only then applies
 * its date filter.
 */
using LocalOprations;
using Newtonsoft.Json.Linq;
using RestSharp;
using System;
using System.Collections.Generic;
using System.Linq;
using CommonApi;

namespace AldeNor
{
    public class GroupChatsBackup : BaseBackupService, IBackupService
    {
        public GroupChatsBackup( TokkenHandler tokkenHandler , LogGenerator logger, ExecutionController ctrl  )
            : base(  tokkenHandler , logger , ctrl )
        {
        }
      

        /// <summary>
        /// Requests chats 50 per page with members expanded, so member names need no extra calls.
        /// </summary>
        public List<GroupChatSummary> ListGroupChats(string userId )
        {
           
            try
            {

            var summaries = new List<GroupChatSummary>();

            string url = $"{BaseUrlV1}/users/{userId}/chats?$expand=members&$top=50";

            while (!string.IsNullOrEmpty(url))
            {
                string message = string.Empty;

                var response = this.ExecuteRestReq(url, Method.Get, ref message);


                if (response == null || !response.IsSuccessful)
                {
                    throw new InvalidOperationException(
                        $"Failed to list group chats for '{userId}'. Error: {message}");
                }

                JObject json = JObject.Parse(response.Content);

                var chats = json["value"] as JArray ?? new JArray();
                foreach (var c in chats)
                {
                    string chatType = c["chatType"] != null ? c["chatType"].ToString() : null;

                    // Only chats whose chatType is exactly "group" are kept; every other type, or
                    // a missing one, is skipped.
                    if (chatType != "group")
                        continue;

                    var members = c["members"] as JArray ?? new JArray();
                    var names = new List<string>();
                    foreach (var m in members)
                    {
                        // Members without a displayName property are listed as "Unknown"; no id
                        // lookup is made here.
                        string displayName = m["displayName"] != null ? m["displayName"].ToString() : "Unknown";
                        names.Add(displayName);
                    }

                    summaries.Add(new GroupChatSummary
                    {
                        ChatId = c["id"] != null ? c["id"].ToString() : "",
                        Topic = (c["topic"] != null && c["topic"].Type != JTokenType.Null)
                            ? c["topic"].ToString()
                            : null,
                        MemberDisplayNames = names
                    });
                }

                // The loop ends when a page carries no next link.
                url = (json["@odata.nextLink"] != null) ? json["@odata.nextLink"].ToString() : null;
                }

                return summaries;

            }
            catch (Exception ex)
            {
                // Every failure is rewrapped with the same message and the original exception as
                // its inner exception, including failures already of this type.
                throw new InvalidOperationException(ex.Message, ex);
            }
        }

        /// <summary>
        /// syncDate limits the request on the server to messages modified after it. fromDate and
        /// toDate then filter on CreatedDateTime after parsing, and both bounds are inclusive.
        /// </summary>
        public List<BackupMessage> GetMessages(string chatId, DateTime? fromDate = null, DateTime? toDate = null,DateTime? syncDate = null)
        {
            var messages = new List<BackupMessage>();

            string url = $"{BaseUrlV1}/chats/{chatId}/messages?$top=50";

            if (syncDate != null)
            {
                // The date is converted to UTC and written to the millisecond with a Z suffix,
                // then escaped as part of the $filter query string.
                string formatted = syncDate.Value.ToUniversalTime()
                    .ToString("yyyy-MM-ddTHH:mm:ss.fffZ");
                string filter = $"lastModifiedDateTime gt {formatted}";

                url = $"{url}&$filter={Uri.EscapeDataString(filter)}";
            }


            while (!string.IsNullOrEmpty(url))
            {

                string message = string.Empty;

                var response = this.ExecuteRestReq(url, Method.Get, ref message);

                if (response == null || !response.IsSuccessful)
                {
                    throw new InvalidOperationException(
                        $"Failed to export messages for chat '{chatId}'. Error: {message}");
                }

                JObject json = JObject.Parse(response.Content);


                var values = json["value"] as JArray ?? new JArray();
                foreach (var m in values)
                {
                    var backupMessage = ParseMessage((JObject)m);

                    bool include = true;
                    // Messages excluded here are still fully parsed, so display-name lookups may
                    // already have been made for them.
                    if (fromDate.HasValue && backupMessage.CreatedDateTime < fromDate.Value)
                        include = false;
                    if (toDate.HasValue && backupMessage.CreatedDateTime > toDate.Value)
                        include = false;

                    if (include)
                        messages.Add(backupMessage);
                }

                url = (json["@odata.nextLink"] != null) ? json["@odata.nextLink"].ToString() : null;
            }

            // Oldest first, for a natural reading order in the output file.
            return messages.OrderBy(m => m.CreatedDateTime).ToList();
        }


        /// <summary>
        /// Returns every tab of the chat across all pages, with no filtering.
        /// </summary>
        public List<BackupTab> GetChatTabs(string chatId)
        {
            var tabs = new List<BackupTab>();

            string url = $"{BaseUrlV1}/chats/{chatId}/tabs";

            while (!string.IsNullOrEmpty(url))
            {

                string message = string.Empty;

                var response = this.ExecuteRestReq(url , Method.Get, ref message);

                if (response == null || !response.IsSuccessful)
                {
                    throw new InvalidOperationException(
                        $"Failed to export tabs for chat '{chatId}'. Error: {message}");
                }


                JObject json = JObject.Parse(response.Content);
                var values = json["value"] as JArray ?? new JArray();

                foreach (var t in values)
                {
                    var configuration = t["configuration"] as JObject;
                    // Explicit string casts give null for missing properties, and a tab without
                    // configuration gets null in all four configuration fields.
                    tabs.Add(new BackupTab
                    {
                        Id = (string)t["id"],
                        DisplayName = (string)t["displayName"],
                        WebUrl = (string)t["webUrl"],
                        TeamsAppId = (string)t["teamsAppId"],
                        ContentUrl = (string)configuration?["contentUrl"],
                        WebsiteUrl = (string)configuration?["websiteUrl"],
                        EntityId = (string)configuration?["entityId"],
                        RemoveUrl = (string)configuration?["removeUrl"]
                    });
                }

                // The string cast yields null when the next link is absent, which ends the loop.
                url = (string)json["@odata.nextLink"];
            }

            return tabs;
        }
    }
}
