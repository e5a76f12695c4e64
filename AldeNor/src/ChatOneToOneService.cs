/*
 * Reads a user's chats, chat messages and chat tabs from the Graph v1 endpoint in
 * ServiceEndpoints.GraphV1 and turns the JSON pages into ChatSummary, BackupMessage and BackupTab
 * objects. Each public method builds a request URL, sends it through the inherited ExecuteRestReq,
 * parses the body with Json.NET and keeps following @odata.nextLink until a page has none, so
 * every page is gathered before anything is returned. A null or unsuccessful response throws
 * InvalidOperationException with the error text, and whatever was collected so far is discarded.
 * The methods keep no state of their own between calls.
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
using System.Net.Http;

namespace AldeNor
{
    public class ChatOneToOneService : BaseBackupService, IBackupService
    {
        public ChatOneToOneService(TokkenHandler tokkenHandler, LogGenerator logger, ExecutionController ctrl)
            : base(tokkenHandler, logger, ctrl)
        {

        }

        /// <summary>
        /// Returns one ChatSummary per oneOnOne chat. Members are expanded in the same request, so
        /// the partner is picked from each page without a second call per chat.
        /// </summary>
        public List<ChatSummary> ListOneOnOneChats(string userId)
        {
            var results = new List<ChatSummary>();
            // $top=50 asks for up to 50 chats a page, so 120 chats would take three requests, with
            // the second and third URLs taken from @odata.nextLink.
            string url = $"{ServiceEndpoints.GraphV1}/users/{userId}/chats?$expand=members&$top=50";

            while (!string.IsNullOrEmpty(url))
            {
                string error = string.Empty;
                var res = ExecuteRestReq(url, Method.Get, ref error);
                // ExecuteRestReq fills error through the ref argument. One failed page aborts the
                // whole listing instead of returning a partial list.
                if (res == null || !res.IsSuccessful)
                    throw new InvalidOperationException($"Failed to list chats for '{userId}'. Error: {error}");

                var obj = JObject.Parse(res.Content);
                // A missing or non-array value is treated as an empty page, and the loop still
                // moves on to the next link.
                var chats = obj["value"] as JArray ?? new JArray();

                foreach (var chat in chats)
                {
                    string chatType = chat["chatType"]?.ToString();
                    if (chatType != "oneOnOne") continue;

                    var members = chat["members"] as JArray ?? new JArray();
                    // The partner is the first member whose email differs from userId, compared
                    // case-insensitively, so the user is left out only when userId matches their
                    // email; a member with no email also counts as a partner.
                    var partner = members.FirstOrDefault(m =>
                        !string.Equals(m["email"]?.ToString(), userId, StringComparison.OrdinalIgnoreCase));

                    // A chat with no members, or whose only members match userId, yields no
                    // summary.
                    if (partner == null) continue;

                    results.Add(new ChatSummary
                    {
                        ChatId = chat["id"]?.ToString() ?? "",
                        PartnerDisplayName = partner["displayName"]?.ToString() ?? "Unknown",
                        PartnerEmail = partner["email"]?.ToString() ?? "unknown@unknown"
                    });
                }

                // A missing nextLink reads as null, which ends the loop.
                url = obj["@odata.nextLink"]?.ToString();
            }

            return results;
        }

        /// <summary>
        /// Follows the same paging and partner rule as ListOneOnOneChats, and keeps group chats too.
        /// </summary>
        public List<ChatSummary> ListOneOnOneAndGroupChats(string userId)
        {
            var results = new List<ChatSummary>();
            string url = $"{ServiceEndpoints.GraphV1}/users/{userId}/chats?$expand=members&$top=50";

            while (!string.IsNullOrEmpty(url))
            {
                string error = string.Empty;
                var res = ExecuteRestReq(url, Method.Get, ref error);
                if (res == null || !res.IsSuccessful)
                    throw new InvalidOperationException($"Failed to list chats for '{userId}'. Error: {error}");

                var obj = JObject.Parse(res.Content);
                var chats = obj["value"] as JArray ?? new JArray();

                foreach (var chat in chats)
                {
                    string chatType = chat["chatType"]?.ToString();
                    // Group chats pass as well. For them only the first member that does not match
                    // userId is recorded as the partner, so each chat still gives a single
                    // summary.
                    if (chatType != "oneOnOne" && chatType != "group") continue;

                    var members = chat["members"] as JArray ?? new JArray();
                    var partner = members.FirstOrDefault(m =>
                        !string.Equals(m["email"]?.ToString(), userId, StringComparison.OrdinalIgnoreCase));

                    if (partner == null) continue;

                    results.Add(new ChatSummary
                    {
                        ChatId = chat["id"]?.ToString() ?? "",
                        PartnerDisplayName = partner["displayName"]?.ToString() ?? "Unknown",
                        PartnerEmail = partner["email"]?.ToString() ?? "unknown@unknown"
                    });
                }

                url = obj["@odata.nextLink"]?.ToString();
            }

            return results;
        }


        /// <summary>
        /// syncDate narrows the request itself to messages modified after it. fromDate and toDate
        /// are applied locally to creation time after each page arrives, so excluded messages are
        /// still downloaded.
        /// </summary>
        public List<BackupMessage> GetMessages(string chatId, DateTime? fromDate = null, DateTime? toDate = null, DateTime? syncDate = null)
        {
            var results = new List<BackupMessage>();
            string url = $"{ServiceEndpoints.GraphV1}/chats/{chatId}/messages?$top=50";

            if (syncDate.HasValue)
            {
                // ToUniversalTime treats Unspecified-kind values as local time. The result has
                // millisecond precision and a Z suffix.
                string syncIso = syncDate.Value.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss.fffZ");
                string filter = $"lastModifiedDateTime gt {syncIso}";
                // The filter contains spaces, so it is escaped before being appended as a query
                // value.
                url += $"&$filter={Uri.EscapeDataString(filter)}";
            }

            while (!string.IsNullOrEmpty(url))
            {
                string error = string.Empty;
                var res = ExecuteRestReq(url, Method.Get, ref error);
                if (res == null || !res.IsSuccessful)
                    throw new InvalidOperationException($"Failed to export messages for chat '{chatId}'. Error: {error}");

                var obj = JObject.Parse(res.Content);
                var messages = obj["value"] as JArray ?? new JArray();

                foreach (var message in messages)
                {
                    var chatMessage = ParseMessage((JObject)message);

                    bool include = true;
                    // Both bounds are inclusive, so a message created exactly at fromDate or
                    // toDate is kept.
                    if (fromDate.HasValue && chatMessage.CreatedDateTime < fromDate.Value) include = false;
                    if (toDate.HasValue && chatMessage.CreatedDateTime > toDate.Value) include = false;

                    if (include)
                        results.Add(chatMessage);
                }

                url = obj["@odata.nextLink"]?.ToString();
            }

            // Sorting happens after all pages are in, so the result is ascending by creation time
            // whatever order the service used.
            return results
                .OrderBy(m => m.CreatedDateTime)
                .ToList();
        }

        /// <summary>
        /// Collects every tab of a chat, with extra fields read from its configuration object.
        /// Paging works as in the chat listings, but no $top is sent.
        /// </summary>
        public List<BackupTab> GetChatTabs(string chatId)
        {
            var results = new List<BackupTab>();
            string url = $"{ServiceEndpoints.GraphV1}/chats/{chatId}/tabs";

            while (!string.IsNullOrEmpty(url))
            {
                string error = string.Empty;
                var res = ExecuteRestReq(url, Method.Get, ref error);
                if (res == null || !res.IsSuccessful)
                    throw new InvalidOperationException($"Failed to export tabs for chat '{chatId}'. Error: {error}");

                var obj = JObject.Parse(res.Content);
                var tabs = obj["value"] as JArray ?? new JArray();

                foreach (var tab in tabs)
                {
                    // When configuration is absent, the null-conditional reads leave the four
                    // configuration fields null.
                    var configuration = tab["configuration"] as JObject;

                    // The explicit string casts return null for missing properties instead of
                    // throwing.
                    results.Add(new BackupTab
                    {
                        Id = (string)tab["id"],
                        DisplayName = (string)tab["displayName"],
                        WebUrl = (string)tab["webUrl"],
                        TeamsAppId = (string)tab["teamsAppId"],
                        ContentUrl = (string)configuration?["contentUrl"],
                        WebsiteUrl = (string)configuration?["websiteUrl"],
                        EntityId = (string)configuration?["entityId"],
                        RemoveUrl = (string)configuration?["removeUrl"]
                    });
                }

                url = (string)obj["@odata.nextLink"];
            }

            return results;
        }
    }
}
