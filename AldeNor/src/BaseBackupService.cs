/*
 * Base class for the Microsoft Graph backup services. It sends authorized REST calls through a
 * retry helper, turns raw chat-message JSON into BackupMessage objects, and downloads shared
 * attachment files to disk. ExecuteRestReq is the path for JSON calls: GetUserDisplayName,
 * ResolveAttachmentIdentity and the subclass listing calls all go through it, and they treat a
 * null or unsuccessful response as failure. ParseMessage and its helpers fill in missing display
 * names through ResolveDisplayName, whose static cache is shared by every instance. Both download
 * methods write to a ".tmp" file beside the destination, move it into place only after the
 * transfer completes, and report failures through a ref error string instead of throwing.
 */
using ApplicationConfig;
using LocalOprations;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RestSharp;
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

using CommonApi;

namespace AldeNor
{
    /// <summary>
    /// Holds the token handler, REST client, logger and execution controller that every request and
    /// download in the derived services uses.
    /// </summary>
    public abstract class BaseBackupService
    {
        /// <summary>
        /// Every request URL built in this class and in GroupChatsBackup starts from this root.
        /// </summary>
        protected static string BaseUrlV1 => ServiceEndpoints.GraphV1;

        protected readonly TokkenHandler _tokkenHandler;
        /// <summary>
        /// One RestClient per instance, reused for every call ExecuteRestReq makes.
        /// </summary>
        protected readonly RestClient _client = new RestClient();
        /// <summary>
        /// Pause/stop controller passed to the retry helpers and to CheckCanContinue;
        /// CheckCanContinue treats a null controller as always allowed to continue.
        /// </summary>
        private ExecutionController m_ctrl;
        /// <summary>
        /// May be null; this class only uses it through the null-conditional operator.
        /// </summary>
        LogGenerator m_logger;

        public BaseBackupService( TokkenHandler tokkenHandler , LogGenerator logger ,ExecutionController ctrl)
        {
            _tokkenHandler = tokkenHandler;
            m_ctrl = ctrl;
            m_logger = logger;
        }

        /// <summary>
        /// Returns the final response from the retry helper, or null when an exception escapes it,
        /// so callers must check for null as well as IsSuccessful. The caller's error string is
        /// passed by ref straight into RetryHelper.ExecuteWithRetry along with the logger, the
        /// controller and a limit of three retries.
        /// </summary>
        protected RestResponse ExecuteRestReq(string url, Method method, ref string error , string jsonBody = null)
        {
            // A ref parameter cannot be captured by a lambda, so the token error is collected in
            // this local instead of in error.
            string lambdaError;
            try
            {
                lambdaError = string.Empty;


                return RetryHelper.ExecuteWithRetry(
                        () =>
                        {
                            // The token is fetched inside the lambda, so every attempt asks the
                            // handler again instead of reusing a token from before the first try.
                            string accessToken = _tokkenHandler.GetToken(ref lambdaError);

                            if (!String.IsNullOrEmpty(lambdaError))
                            {
                                m_logger?.WriteLog($"[ERROR] Token error , Error={lambdaError}");

                                // A token failure becomes a synthetic 401 response whose Content
                                // holds the token error, so callers see IsSuccessful as false
                                // without any HTTP call being made.
                                return new RestResponse() { StatusCode = HttpStatusCode.Unauthorized
                                    , Content = lambdaError 
                                    
                                };
                            }

                            var request = new RestRequest(url);

                            request.Method = method;

                            request.AddHeader("Authorization", $"Bearer {accessToken}");

                            if (!String.IsNullOrEmpty(jsonBody))
                            {
                                // A body is attached only when one is given; every call in this
                                // document is a GET and passes none.
                                request.AddStringBody(jsonBody, DataFormat.Json);
                            }

                            return _client.Execute(request);

                        }, ref error, m_logger , m_ctrl, maxRetries: 3 );

            }
            catch (Exception ex)
            {
                m_logger?.WriteLog($"[EXCEPTION] : {ex.Message}");

                // Null is the failure signal that every caller in this document checks before
                // throwing with the text left in error.
                return null;
            }

        }

        // displayName for a user id, cached in memory.
        protected static readonly ConcurrentDictionary<string, string> _displayNameCache = new ConcurrentDictionary<string, string>();

        /// <summary>
        /// Checks the static cache first and calls Graph only on a miss. A failed lookup is stored
        /// as "Unknown user", so the same id is not requested again while the entry stays cached.
        /// The lookup and the store are separate steps, so two threads that miss at the same time
        /// may both fetch, and the later write wins.
        /// </summary>
        protected string ResolveDisplayName(string id)
        {
            if (_displayNameCache.TryGetValue(id, out var name))
                return name;

            string resolved;
            try
            {
              

                resolved = GetUserDisplayName(id);
            }
            catch (InvalidOperationException)
            {
                resolved = "Unknown user";
            }

            _displayNameCache[id] = resolved;
            return resolved;
        }
        /// <summary>
        /// Requests only displayName through $select. Throws InvalidOperationException carrying the
        /// retry helper's error text when the call fails, and returns the id itself when the
        /// response has no displayName property.
        /// </summary>
        public string GetUserDisplayName(string userId)
        {
            string message = string.Empty; 

            var response = this.ExecuteRestReq($"{BaseUrlV1}/users/{userId}?$select=displayName", Method.Get , ref message );

            if (response == null || !response.IsSuccessful)
            {
                throw new InvalidOperationException(
                    $"Failed to resolve user display name for '{userId}'. Error: {message}");
            }

            JObject json = JObject.Parse(response.Content);

            if (json["displayName"] == null)
            {
                return userId;
            }

            return json["displayName"].ToString();
        }

        /// <summary>
        /// Maps one chat-message JSON object to a BackupMessage. The body is rewritten in a fixed
        /// order: the deletion notice, emoji tags, system-event text, removal of attachment
        /// markers, and finally the empty-content placeholder. Each step works on the output of the
        /// one before it. Reactions and event members without names can trigger network calls
        /// through ResolveDisplayName.
        /// </summary>
        protected BackupMessage ParseMessage(JObject msg)
        {
            // from.user is absent for system messages; that null later makes the sender "System"
            // and keeps the empty-content placeholder from being applied.
            var from = msg["from"] as JObject;
            var user = from?["user"] as JObject;
            var body = msg["body"] as JObject;

            // A missing subject and a JSON-null subject both become an empty string.
            string subject = msg["subject"] != null && msg["subject"].Type != JTokenType.Null
                ? msg["subject"].ToString()
                : "";

            string content = body?["content"]?.ToString() ?? "";

            // A soft-deleted message still shows up in the listing; its original content is
            // wiped on Graph's side, so record the deletion — with when it happened — instead.
            var deletedTok = msg["deletedDateTime"];
            bool isDeleted = deletedTok != null && deletedTok.Type != JTokenType.Null;
            if (isDeleted)
            {
                content = "<span class=\"deleted-message\">This message was deleted</span>";
            }

            // The cast is only evaluated when the token is present and not JSON null.
            DateTimeOffset? deletedTimestamp = isDeleted ? (DateTimeOffset)deletedTok : (DateTimeOffset?)null;

            // lastModifiedDateTime reflects edits, so a message can be re-fetched under its own
            // id on every incremental sync rather than only the first time it is seen.
            var lastModifiedTok = msg["lastModifiedDateTime"];
            DateTimeOffset? lastModifiedTimestamp = (lastModifiedTok != null && lastModifiedTok.Type != JTokenType.Null)
                ? (DateTimeOffset)lastModifiedTok
                : (DateTimeOffset?)null;

            // Emoji tags carry the emoji character in their alt attribute; render that
            // character instead of the tag.
            bool emojiOnly = Regex.IsMatch(
                content.Trim(), @"^<emoji\b[^>]*alt=""[^""]*""[^>]*/?>(?:</emoji>)?$");

            // emojiOnly is tested on the raw body before this replacement, because the tag is gone
            // afterwards. Each tag is replaced by its alt text, decoded and then re-encoded so
            // that it ends up HTML-encoded exactly once: alt="&lt;3" decodes to <3 and is written
            // back as &lt;3.
            content = Regex.Replace(
                content,
                @"<emoji\b[^>]*alt=""([^""]*)""[^>]*/?>(?:</emoji>)?",
                m => WebUtility.HtmlEncode(WebUtility.HtmlDecode(m.Groups[1].Value)));

            // A message that consists of a single emoji is marked so it can be shown large.
            if (emojiOnly)
                content = $"<span class=\"emoji-only\">{content}</span>";

            // A message with eventDetail is structured system metadata (added/removed a member, renamed
            // the chat, ...) carrying an empty <systemEventMessage/> body — not user content. Describe
            // the event instead of leaving the placeholder.
            JObject eventDetail = msg["eventDetail"] as JObject;
            // Only the bare placeholder body is replaced; an event message with any other body
            // keeps that body.
            if (eventDetail != null
                && content.Trim().Equals("<systemEventMessage/>", StringComparison.OrdinalIgnoreCase))
            {
                content = DescribeEventDetail(eventDetail);
            }

            var reactions = new List<BackupReaction>();
            if (msg["reactions"] is JArray rarr)
            {
                foreach (var r in rarr)
                {
                    // A missing reactionType is stored as an empty string.
                    string type = (r["reactionType"] != null) ? r["reactionType"].ToString() : "";
                    var ru = r["user"] as JObject;
                    // The reacting user is nested as user.user, and either level may be absent.
                    var rUser = (ru != null) ? ru["user"] as JObject : null;
                    string userId = (rUser != null && rUser["id"] != null) ? rUser["id"].ToString() : null;
                    string name = (rUser != null && rUser["displayName"] != null && rUser["displayName"].Type != JTokenType.Null)
                        ? rUser["displayName"].ToString()
                        : null;
                    // The name comes from the embedded displayName, then from a cached Graph
                    // lookup by id, and finally "Someone" when neither is present.
                    if (string.IsNullOrEmpty(name) && !string.IsNullOrEmpty(userId))
                    {
                        name = ResolveDisplayName(userId);
                    }
                    else if (string.IsNullOrEmpty(name))
                    {
                        name = "Someone";
                    }
                    reactions.Add(new BackupReaction { ReactionType = type, UserDisplayName = name });
                }
            }

            // If several tabReference or messageReference attachments appear, only the last tab
            // and the last quoted reply that parses are kept; earlier ones are overwritten.
            BackupTabReference tabRef = null;
            var attachments = new List<BackupAttachment>();
            QuotedReply quotedReply = null;
            if (msg["attachments"] is JArray att)
            {
                foreach (var a in att)
                {
                    string attachmentContentType = (a["contentType"] != null) ? a["contentType"].ToString() : "";
                    string attId = (a["id"] != null) ? a["id"].ToString() : "";

                    // For file references only the name and the sharing URL are kept; a missing
                    // name becomes "Attachment" and a missing URL becomes an empty string.
                    if (attachmentContentType == "reference")
                    {
                        attachments.Add(new BackupAttachment
                        {
                            Name = (a["name"] != null) ? a["name"].ToString() : "Attachment",
                            ContentUrl = (a["contentUrl"] != null) ? a["contentUrl"].ToString() : ""
                        });
                    }
                    else if (attachmentContentType == "messageReference")
                    {
                        // A reply to an existing chat message: its 'content' is a JSON string
                        // carrying the sender and a preview of the message being replied to.
                        string contentJson = (a["content"] != null) ? a["content"].ToString() : null;
                        if (!string.IsNullOrEmpty(contentJson))
                        {
                            try
                            {
                                // Only JsonReaderException is caught below, so a parse failure
                                // leaves any earlier quotedReply in place.
                                var contentObj = JObject.Parse(contentJson);
                                var sender = contentObj["messageSender"] as JObject;
                                var senderUser = (sender != null) ? sender["user"] as JObject : null;
                                quotedReply = new QuotedReply
                                {
                                    SenderDisplayName = (senderUser != null && senderUser["displayName"] != null)
                                        ? senderUser["displayName"].ToString() : "Unknown",
                                    PreviewText = (contentObj["messagePreview"] != null) ? contentObj["messagePreview"].ToString() : ""
                                };
                            }
                            catch (JsonReaderException)
                            {
                                // Unparseable content JSON — ignore; the in-chat <attachment id> marker
                                // is still replaced below so it doesn't render as raw text.
                            }
                        }
                    }
                    else if (attachmentContentType == "tabReference")
                    {
                        // e.g. a Files tab opened in a chat — not a file we can copy, just record it.
                        string tabId = (a["id"] != null) ? a["id"].ToString() : "";
                        // An id of "tab::abc" is stored as "abc"; an id without that prefix is
                        // kept whole.
                        string stripped = tabId.StartsWith("tab::") ? tabId.Substring(5) : tabId;

                        tabRef = new BackupTabReference
                        {
                            TabId = stripped,
                            TabName = (a["name"] != null) ? a["name"].ToString() : "Tab"
                        };
                    }
                    else
                    {
                        // Any other content type is skipped entirely, so its inline marker is left
                        // in the body.
                        continue;
                    }

                    // Remove the inline <attachment id="..."></attachment> marker the
                    // Graph API leaves inside the body for file, messageReference and
                    // tabReference attachments. The tag never renders in the Teams UI,
                    // so strip it cleanly without a placeholder.
                    if (!string.IsNullOrEmpty(attId))
                    {
                        // The id is regex-escaped so that characters such as '.' match literally.
                        // Only the empty-element form, with optional whitespace before '>', is
                        // removed.
                        content = Regex.Replace(
                            content,
                            @"<attachment\s+id=""" + Regex.Escape(attId) + @"""\s*></attachment>",
                            "");
                    }
                }
            }

            // A user's message that ends up with empty content, no attachments and no
            // quoted reply gets a readable placeholder, unless it was deleted.
            if (user != null && !isDeleted
                && string.IsNullOrWhiteSpace(content)
                && attachments.Count == 0
                && quotedReply == null)
            {
                // This placeholder is applied only when none of the earlier steps left any text,
                // attachment or quoted reply.
                content = "<span class=\"deleted-message\">No content available for this message</span>";
            }

            // SenderEmail is filled from the sender's user id field. A missing sender gives
            // "System" and an empty id, and a missing body contentType defaults to "text".
            return new BackupMessage
            {
                MessageId = (msg["id"] != null) ? msg["id"].ToString() : null,
                ReplyToId = (msg["replyToId"] != null) ? msg["replyToId"].ToString() : null,
                CreatedDateTime = (DateTimeOffset)msg["createdDateTime"],
                LastModifiedDateTime = lastModifiedTimestamp,
                DeletedDateTime = deletedTimestamp,
                SenderDisplayName = (user != null && user["displayName"] != null) ? user["displayName"].ToString() : "System",
                SenderEmail = (user != null && user["id"] != null) ? user["id"].ToString() : "",
                ContentType = (body != null && body["contentType"] != null) ? body["contentType"].ToString() : "text",
                Content = content,
                Subject = subject,
                Attachments = attachments,
                TabReference = tabRef,
                QuotedReply = quotedReply,
                Reactions = reactions
            };
        }

        // Renders a structured event action (added/removed/renamed/left etc.) as readable text, e.g.
        // "X added Y and Z to the chat".
        protected string DescribeEventDetail(JObject eventDetail)
        {
            // A missing @odata.type gives an empty string, which falls through to the default
            // branch.
            string type = eventDetail["@odata.type"] != null ? eventDetail["@odata.type"].ToString() : "";
            // The initiator is resolved before the switch, even for cases that do not use it, so
            // it may trigger a lookup that goes unused.
            string initiator = GetIdentitySetDisplayName(eventDetail["initiator"] as JObject);

            switch (type)
            {
                case "#microsoft.graph.membersAddedEventMessageDetail":
                    return $"{initiator} added {GetMemberNames(eventDetail["members"] as JArray)} to the chat";
                case "#microsoft.graph.membersDeletedEventMessageDetail":
                    return $"{initiator} removed {GetMemberNames(eventDetail["members"] as JArray)} from the chat";
                case "#microsoft.graph.membersLeftEventMessageDetail":
                    return $"{GetMemberNames(eventDetail["members"] as JArray)} left the chat";
                case "#microsoft.graph.chatRenamedEventMessageDetail":
                    string newName = eventDetail["chatDisplayName"] != null ? eventDetail["chatDisplayName"].ToString() : "(untitled)";
                    return $"{initiator} renamed the conversation to \"{newName}\"";
                case "#microsoft.graph.callStartedEventMessageDetail":
                    return $"{initiator} started a call";
                case "#microsoft.graph.callEndedEventMessageDetail":
                    return "The call ended";
                default:
                    // '#microsoft.graph.teamRenamedEventMessageDetail' becomes 'teamRenamed' and
                    // is shown as "[System event: teamRenamed]"; an empty type is shown as
                    // "[System event: unknown]".
                    string humanized = type.Replace("#microsoft.graph.", "").Replace("EventMessageDetail", "");
                    return "[System event: " + (string.IsNullOrEmpty(humanized) ? "unknown" : humanized) + "]";
            }
        }

        /// <summary>
        /// A null or empty array gives "someone". Each member's name comes from displayName,
        /// otherwise from user.id or the member's own id resolved through the cache, otherwise
        /// "Unknown". The names are joined with ", ", so two members read "A, B".
        /// </summary>
        protected string GetMemberNames(JArray members)
        {
            if (members == null || members.Count == 0)
                return "someone";

            var names = new List<string>();
            foreach (var m in members)
            {
                string displayName = m["displayName"] != null ? m["displayName"].ToString() : null;
                if (string.IsNullOrEmpty(displayName))
                {
                    var user = m["user"] as JObject;
                    // user.id is preferred over the member's own id when both are present.
                    string id = (user != null && user["id"] != null) ? user["id"].ToString()
                              : (m["id"] != null) ? m["id"].ToString() : null;
                    displayName = !string.IsNullOrEmpty(id) ? ResolveDisplayName(id) : "Unknown";
                }
                names.Add(displayName);
            }

            return string.Join(", ", names);
        }

        /// <summary>
        /// Tries, in order, the user's displayName, a cached lookup of the user's id, the
        /// application's displayName, and finally "Someone" when the set is null or none of these
        /// is present.
        /// </summary>
        protected string GetIdentitySetDisplayName(JObject identitySet)
        {
            if (identitySet == null)
                return "Someone";

            var user = identitySet["user"] as JObject;
            if (user != null)
            {
                string displayName = user["displayName"] != null ? user["displayName"].ToString() : null;
                if (!string.IsNullOrEmpty(displayName))
                    return displayName;

                string id = user["id"] != null ? user["id"].ToString() : null;
                if (!string.IsNullOrEmpty(id))
                    return ResolveDisplayName(id);
            }

            var application = identitySet["application"] as JObject;
            if (application != null && application["displayName"] != null)
                return application["displayName"].ToString();

            return "Someone";
        }

        /// <summary>
        /// Resolves a sharing URL to its driveItem through the Graph shares endpoint and returns a
        /// dedup key, the name, the download URL and the size. Throws InvalidOperationException
        /// when the call fails.
        /// </summary>
        public AttachmentIdentity ResolveAttachmentIdentity(string contentUrl)
        {

            string message = string.Empty;

            string encodedUrl = EncodeSharingUrl(contentUrl);

            // $select limits the driveItem to the fields read below, including the download URL
            // annotation.
            string requestUrl = $"{BaseUrlV1}/shares/{encodedUrl}/driveItem?$select=id,name,parentReference,size,@microsoft.graph.downloadUrl";

            var response = this.ExecuteRestReq(requestUrl, Method.Get, ref message);

            if (response == null || !response.IsSuccessful)
            {
                throw new InvalidOperationException(
                    $"Failed to resolve attachment identity for '{contentUrl}'. Error: {message}");
            }

            JObject driveItem = JObject.Parse(response.Content);

            string itemId = driveItem["id"] != null ? driveItem["id"].ToString() : "";
            var parentRef = driveItem["parentReference"] as JObject;
            string driveId = (parentRef != null && parentRef["driveId"] != null)
                ? parentRef["driveId"].ToString()
                : "";
            string name = driveItem["name"] != null ? driveItem["name"].ToString() : "Attachment";

            // The download URL is null when the annotation is absent, and
            // DownloadAttachmentContentRanged rejects a null URL.
            string downloadUrl = driveItem["@microsoft.graph.downloadUrl"] != null
                ? driveItem["@microsoft.graph.downloadUrl"].ToString()
                : null;
            // A missing size becomes 0, which DownloadAttachmentContentRanged also rejects.
            long size = driveItem["size"] != null ? (long)driveItem["size"] : 0;

            // The key joins the drive id and item id: driveId "d1" with id "i9" gives "d1|i9". If
            // both are missing, the key is just "|".
            return new AttachmentIdentity
            {
                Key = $"{driveId}|{itemId}",
                Name = name,
                DownloadUrl = downloadUrl,
                Size = size
            };
        }

        /// <summary>
        /// Produces the "u!" plus unpadded base64url form that the shares endpoint takes: '='
        /// padding is dropped, '/' becomes '_' and '+' becomes '-'. A 10-byte URL encodes to 16
        /// base64 characters ending in "==", which leaves 14 characters after trimming.
        /// </summary>
        protected static string EncodeSharingUrl(string url)
        {
            string base64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(url))
                .TrimEnd('=')
                .Replace('/', '_')
                .Replace('+', '-');

            return $"u!{base64}";
        }

        /// <summary>
        /// Downloads from a download URL in 4 MB HTTP Range requests, with each chunk retried
        /// separately. It checks the final size against totalSize, then moves the file into place.
        /// Errors are reported only through errorRef.
        /// </summary>
        public void DownloadAttachmentContentRanged(
            string downloadUrl,
            long totalSize,
            string destinationPath,
            ref string errorRef,
            LogGenerator logger = null)
        {
            // Writing to a temp file means a partial download never replaces an existing file at
            // destinationPath.
            string tempPath = destinationPath + ".tmp";
            try
            {
                // The temp file is created before the argument check, so a rejected call still
                // creates a file that the catch and finally blocks remove.
                using (var fileStream = new FileStream(tempPath, FileMode.Create, FileAccess.Write))
                {
                    if (string.IsNullOrEmpty(downloadUrl) || totalSize <= 0)
                    {
                        throw new InvalidOperationException(
                            "Cannot perform a ranged download without a downloadUrl and known size.");
                    }

                    long offset = 0;
                    // For totalSize 10,485,760 the ranges are 0–4,194,303, then
                    // 4,194,304–8,388,607, and finally 8,388,608–10,485,759, because rangeEnd is
                    // clamped to totalSize - 1.
                    int chunkSize = 4 * 1024 * 1024; // 4 MB

                    while (offset < totalSize)
                    {
                        long chunkOffset = offset;
                        long rangeEnd = Math.Min(chunkOffset + chunkSize - 1, totalSize - 1);

                        // Assumed true so that a chunk whose attempts never reach the response
                        // check does not end the loop early.
                        bool serverHonoredRange = true;
                        string error = string.Empty;

                        RetryHelper.ExecuteDownloadWithRetry(
                            () =>
                            {
                                // Seeking to the chunk start on every attempt means a retried
                                // chunk overwrites the bytes a failed attempt already wrote.
                                fileStream.Seek(chunkOffset, SeekOrigin.Begin);

                                // No Authorization header is sent; the request relies on the
                                // download URL alone.
                                var request = (HttpWebRequest)WebRequest.Create(downloadUrl);
                                request.Method = "GET";
                                request.AddRange(chunkOffset, rangeEnd);

                                using (var response = (HttpWebResponse)request.GetResponse())
                                using (Stream responseStream = response.GetResponseStream())
                                {
                                    // Only 206 counts as a ranged reply; any other success status
                                    // means the server ignored the Range header.
                                    serverHonoredRange = response.StatusCode == HttpStatusCode.PartialContent;

                                    byte[] buffer = new byte[81920];
                                    int bytesRead;
                                    while (responseStream != null && (bytesRead = responseStream.Read(buffer, 0, buffer.Length)) > 0)
                                    {
                                        // This is checked once per buffer of up to 81,920 bytes.
                                        // Returning here leaves the chunk unfinished and leaves
                                        // error set for the check after the retry call.
                                        if (!CheckCanContinue(m_ctrl, logger, ref error))
                                            return;
                                        fileStream.Write(buffer, 0, bytesRead);
                                    }
                                }
                            },
                            logger: logger,
                            ctrl: m_ctrl,
                            error: ref error,
                            maxRetries: 3);


                        if (!String.IsNullOrEmpty(error))
                        {
                            throw new InvalidOperationException(
                                $"Ranged download failed at offset {chunkOffset} after retries: {error}");
                        }

                        // Server ignored Range and returned 200 (full body). Keep what we
                        // already wrote (which was the full body starting at offset 0) and stop looping.
                        if (!serverHonoredRange)
                        {
                            // Stopping here leaves the size check below to decide whether the
                            // bytes on disk are complete.
                            break;
                        }

                        // The next chunk starts just past the last byte requested.
                        offset = rangeEnd + 1;
                    }

                    // Flush(true) also asks the operating system to write its buffers to disk
                    // before the size is measured.
                    fileStream.Flush(true);
                }

                // The length is read after the stream is closed, so it reflects everything
                // written.
                var tempInfo = new FileInfo(tempPath);
                if (tempInfo.Length != totalSize)
                {
                    throw new InvalidOperationException(
                        $"Downloaded size ({tempInfo.Length}) does not match expected size ({totalSize}); file may be corrupt.");
                }

                MoveTempToDestination(tempPath, destinationPath);
            }
            catch (Exception ex)
            {
                // Failures are reported only through errorRef and nothing is rethrown, so callers
                // must check errorRef after the call.
                errorRef = ex.Message;
                TryDeleteTempFile(tempPath);
            }
            finally
            {
                // After a successful move the temp path no longer exists, so this call does
                // nothing.
                TryDeleteTempFile(tempPath);
            }
        }

        /// <summary>
        /// Downloads a shared file in one request per attempt through the shares /driveItem/content
        /// endpoint with a bearer token. Failures are reported through errorRef, and no size check
        /// is made.
        /// </summary>
        public void DownloadAttachmentContentToFile(
            string contentUrl,
            string destinationPath,
            ref string errorRef,
            LogGenerator logger = null)
        {
            string tempPath = destinationPath + ".tmp";
            try
            {
                string encodedUrl = EncodeSharingUrl(contentUrl);
                string url = $"{BaseUrlV1}/shares/{encodedUrl}/driveItem/content";

                using (var fileStream = new FileStream(tempPath, FileMode.Create, FileAccess.Write))
                {
                    string error = string.Empty;

                    RetryHelper.ExecuteDownloadWithRetry(
                        () =>
                        {
                            // Truncating and rewinding on each attempt keeps bytes from a failed
                            // attempt out of the file.
                            fileStream.SetLength(0);
                            fileStream.Seek(0, SeekOrigin.Begin);

                            var request = (HttpWebRequest)WebRequest.Create(url);
                            request.Method = "GET";

                            // A token failure is written into error, which the check after the
                            // retry call turns into an exception.
                            string accessToken = _tokkenHandler.GetToken(ref error);

                            request.Headers["Authorization"] = $"Bearer {accessToken}";

                            using (var response = (HttpWebResponse)request.GetResponse())
                            using (Stream responseStream = response.GetResponseStream())
                            {
                                byte[] buffer = new byte[81920];
                                int bytesRead;
                                while (responseStream != null && (bytesRead = responseStream.Read(buffer, 0, buffer.Length)) > 0)
                                {
                                if (!CheckCanContinue(m_ctrl, logger, ref error))
                                    return;
                                    fileStream.Write(buffer, 0, bytesRead);
                                }
                            }
                        },
                        logger: logger,
                        ctrl: m_ctrl,
                        error: ref error,
                        maxRetries: 3);

                    // Any text left in error, whether from the token, the helper or a stop
                    // request, counts as failure even though the retry call returned.
                    if (!String.IsNullOrEmpty(error) )
                    {
                        throw new InvalidOperationException($"Graph call failed while trying to download attachment content to file. {error}");
                    }
                    
                    fileStream.Flush(true);
                }

                MoveTempToDestination(tempPath, destinationPath);
            }
            catch (Exception ex)
            {
                errorRef = ex.Message;
            }
            finally
            {
                TryDeleteTempFile(tempPath);
            }

        }


        /// <summary>
        /// The existing destination is deleted first because File.Move throws when the target file
        /// already exists.
        /// </summary>
        private static void MoveTempToDestination(string tempPath, string destinationPath)
        {
            if (File.Exists(destinationPath))
            {
                File.Delete(destinationPath);
            }
            File.Move(tempPath, destinationPath);
        }

        /// <summary>
        /// Errors during deletion are swallowed so that cleanup cannot hide the original failure or
        /// throw from a finally block.
        /// </summary>
        private static void TryDeleteTempFile(string tempPath)
        {
            try
            {
                if (File.Exists(tempPath))
                {
                    File.Delete(tempPath);
                }
            }
            catch
            {
                // best-effort cleanup
            }
        }
    
        /// <summary>
        /// Returns false with a reason in error when a stop is requested; otherwise it returns
        /// true, after waiting out any pause. With no controller it always returns true.
        /// </summary>
        private static bool CheckCanContinue(ExecutionController ctrl, LogGenerator logger, ref string error)
                {
                        if (ctrl == null)
                        return true;

                         ctrl.CheckExecutionState();

                    if (ctrl.ShouldStop())
                    {
                    error = "Execution stopped by user.";
                     return false;
                    }

                    // A stop issued during the pause is caught by the second ShouldStop check,
                    // which sets its own message.
                    ctrl.WaitIfPaused();

                    if (ctrl.ShouldStop())
                {
                    logger?.WriteLog("[INFO]:Job stopped during pause. Exiting EWS execution.");
                    error = "Execution stopped during pause.";
                    return false;
                }

                return true;
            }
        }
}
