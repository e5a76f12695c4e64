using ApplicationConfig;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Net;
using System.IO;
using RestSharp;
using Newtonsoft.Json.Linq;

namespace AldeNor
{

    public class ChatMigrationService
    {
        private readonly string _accessToken;
        private static string BaseUrlV1 => ServiceEndpoints.GraphV1;
        private static string BaseUrlBeta => ServiceEndpoints.GraphBeta;

        private readonly RestClient _client;
        private readonly JsonSerializerOptions _jsonOptions = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true
        };

        public ChatMigrationService(string accessToken)
        {
            _accessToken = accessToken;
            _client = new RestClient();
        }

        private static RestRequest AddAuth(RestRequest request, string bearerToken)
        { 
            request.AddHeader("Authorization", $"Bearer {bearerToken}");
            return request;
        }

        // ---------------- Export (source user) ----------------

        public string GetChats(string userId, string otherUserEmail)
        {
            // Chats are listed 50 per page, with members expanded so each chat's emails can be
            // compared without a further call.
            var url = $"{BaseUrlV1}/users/{userId}/chats?$expand=members&$top=50";

            while (!string.IsNullOrEmpty(url))
            {
                Console.WriteLine("---------------------------------------");
                Console.WriteLine("GET " + url);

                var req = new RestRequest(url, Method.Get);
                AddAuth(req, _accessToken);

                var resp = _client.Execute(req);
                Console.WriteLine("StatusCode: " + (int)resp.StatusCode);
                EnsureSuccess(resp, "list chats");

                var payload = JsonSerializer.Deserialize<ChatListResponse>(resp.Content!, _jsonOptions)
                              ?? new ChatListResponse();

                foreach (var chat in payload.Value)
                {
                    // Only one-on-one chats with an expanded member list are checked. The first
                    // chat whose member emails contain otherUserEmail wins, ignoring case.
                    if (chat.ChatType != "oneOnOne" || chat.Members == null) continue;

                    var memberEmails = chat.Members.Select(m => m.Email).ToHashSet(StringComparer.OrdinalIgnoreCase);
                    if (memberEmails.Contains(otherUserEmail))
                        return chat.Id;
                }

                // The list response gives the next page url in NextLink. When it is null or empty
                // the loop ends and the method returns null, meaning no matching chat was found.
                url = payload.NextLink;
            }
            return null;
        }

        public List<MessageDto> GetMessages(string chatId, int pageSize = 50)
        {
            var url = $"{BaseUrlV1}/chats/{chatId}/messages?$top={pageSize}";
            var all = new List<MessageDto>();

            while (!string.IsNullOrEmpty(url))
            {
                Console.WriteLine("---------------------------------------");
                Console.WriteLine("GET " + url);

                var req = new RestRequest(url, Method.Get);
                AddAuth(req, _accessToken);

                var resp = _client.Execute(req);
                EnsureSuccess(resp, "export messages");

                var page = JsonSerializer.Deserialize<MessageListResponse>(resp.Content!, _jsonOptions)
                           ?? new MessageListResponse();

                all.AddRange(page.Value);
                // The next page link is read from the raw JSON rather than from the typed page,
                // because the "@odata.nextLink" key would not map to an ordinary property name.
                url = GetNextLink(resp.Content);
            }

            // Pages are gathered in the order the API returns them. Sorting by CreatedDateTime
            // puts the list in chronological order, which the import needs so the 1 ms nudges only
            // ever push later messages forward.
            return all.OrderBy(m => m.CreatedDateTime).ToList();
        }

        private string GetNextLink(string json)
        {
            if (string.IsNullOrWhiteSpace(json)) return null;
            var o = JObject.Parse(json);
            return o["@odata.nextLink"]?.ToString();
        }



        /// <summary>
        /// Scans html <img> tags embedded within the chat message and parses which file ids are referenced
        /// </summary>
        /// <param name="htmlContent">Whole message body</param>
        /// <returns></returns>
        public List<string> ExtractHostedContentIds(string htmlContent)
        {
            var ids = new List<string>();
            if (string.IsNullOrEmpty(htmlContent)) return ids;

            // The capture group stops at a slash or a quote, so for
            // ".../hostedContents/abc/$value" the id is "abc". An id that appears twice is listed
            // twice, and so it is downloaded twice.
            var matches = Regex.Matches(htmlContent, @"hostedContents/([^/""']+)/\$value");
            foreach (Match m in matches)
            {
                if (m.Success) ids.Add(m.Groups[1].Value);
            }
            return ids;
        }

        public byte[] DownloadHostedContent(string chatId, string messageId, string hostedContentId)
        {
            var url = $"{BaseUrlV1}/chats/{chatId}/messages/{messageId}/hostedContents/{hostedContentId}/$value";

            var req = new RestRequest(url, Method.Get);
            AddAuth(req, _accessToken);

            var resp = _client.Execute(req);
            EnsureSuccess(resp, "download hosted content");

            // Note: hostedContent bytes don't come with contentType info on export.
            // We default to PNG when re-posting.
            return resp.RawBytes;
        }

        public List<InlineImage> DownloadAllInlineImages(string chatId, MessageDto message)
        {
            var results = new List<InlineImage>();
            var ids = ExtractHostedContentIds(message.Body?.Content);

            foreach (var id in ids)
            {
                var bytes = DownloadHostedContent(chatId, message.Id, id);
                results.Add(new InlineImage
                {
                    SourceHostedContentId = id,
                    Bytes = bytes,
                    ContentType = "image/png" // Graph export doesn't expose original content-type cleanly
                });
            }
            return results;
        }
        public MessageAttachmentKind ClassifyMessage(MessageDto message)
        {
            // File attachments (OneDrive / SharePoint files attached in chat)
            if (message.Attachments != null && message.Attachments.Count > 0)
            {
                // Stickers and GIFs come back as attachments too; they are recognised
                // by a "giphy" content type or content url.
                if (message.Attachments.Exists(a =>
                    (a.ContentType != null && a.ContentType.IndexOf("giphy", StringComparison.OrdinalIgnoreCase) >= 0) ||
                    (a.ContentUrl != null && a.ContentUrl.IndexOf("giphy", StringComparison.OrdinalIgnoreCase) >= 0)))
                {
                    return MessageAttachmentKind.StickerOrGif;
                }
                return MessageAttachmentKind.FileAttachment;
            }
            

            // Inline images are checked only when there are no attachments, so a message that has
            // both is classed as FileAttachment.
            if (ExtractHostedContentIds(message.Body?.Content).Count > 0)
                return MessageAttachmentKind.InlineImage;

            // GIF payload present in body but no attachment node => still a sticker/GIF issue.
            if (!string.IsNullOrEmpty(message.Body?.Content) &&
                message.Body.Content.IndexOf("giphy", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return MessageAttachmentKind.StickerOrGif;
            }

            return MessageAttachmentKind.None;
        }

        /// <summary>
        /// Resolves a shared file URL via the Graph shares endpoint and downloads
        /// its raw bytes.
        /// </summary>
        public byte[] DownloadFileAttachment(string sharingUrl, out string originalFileName)
        {
            var encodedShare = EncodeSharingUrl(sharingUrl);

            // Step 1: figure out the real file name via the driveItem metadata.
            var metaReq = new RestRequest($"{BaseUrlV1}/shares/{encodedShare}/driveItem", Method.Get);
            AddAuth(metaReq, _accessToken);
            var metaResp = _client.Execute(metaReq);
            EnsureSuccess(metaResp, "resolve shared file metadata");

            var meta = JObject.Parse(metaResp.Content!);
            // If the metadata has no name, "migrated-file" is used as the name. That name has no
            // extension, so GetMimeType will fall back to application/octet-stream.
            originalFileName = meta["name"]?.ToString() ?? "migrated-file";

            // Step 2: download the actual bytes.
            var dlReq = new RestRequest($"{BaseUrlV1}/shares/{encodedShare}/driveItem/content", Method.Get);
            AddAuth(dlReq, _accessToken);
            var dlResp = _client.Execute(dlReq);
            EnsureSuccess(dlResp, "download shared file content");

            return dlResp.RawBytes;
        }

        // ---------------- Guess MIME type for file ----------------

        private static string GetMimeType(string fileName)
        {
            return Path.GetExtension(fileName)?.ToLowerInvariant() switch
            {
                ".docx" => "application/vnd.openxmlformats-officedocument.wordprocessingml.document",
                ".xlsx" => "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet",
                ".pptx" => "application/vnd.openxmlformats-officedocument.presentationml.presentation",
                ".doc" => "application/msword",
                ".xls" => "application/vnd.ms-excel",
                ".ppt" => "application/vnd.ms-powerpoint",
                ".pdf" => "application/pdf",
                ".txt" => "text/plain",
                ".md" => "text/markdown",
                _ => "application/octet-stream" // Fallback
            };
        }

        // ---------------- Import (destination user) ----------------

        /// <summary>
        /// Uploads fileBytes into the root folder of destUserId's OneDrive.
        /// Returns (driveItemId, webUrl, eTag GUID).
        /// </summary>
        public (string DriveItemId, string SharingUrl, string ETag) UploadFileToDestinationOneDrive(
            string destUserId,
            string fileName,
            byte[] fileBytes)
        {
            // For the destination user's OneDrive for Business.
            // Saving into the root folder, can see file name, always reachable right after upload.
            var url = $"{BaseUrlV1}/users/{destUserId}/drive/root:/{Uri.EscapeDataString(fileName)}:/content";

            var req = new RestRequest(url, Method.Put);
            AddAuth(req, _accessToken);

            var mimeType = GetMimeType(fileName);

            req.AddParameter(mimeType, fileBytes, ParameterType.RequestBody);

            var resp = _client.Execute(req);
            EnsureSuccess(resp, "upload file to destination OneDrive");

            var json = JObject.Parse(resp.Content!);
            var driveItemId = json["id"]?.ToString();
            var webUrl = json["webUrl"]?.ToString();

            // The eTag on a DriveItem usually looks like `"{<guid>},3"`; take the GUID
            // part of it, or a new GUID when none is found.
            var rawETag = json["eTag"]?.ToString() ?? "";
            // The first run of 36 hex digits and dashes is taken as the GUID. For
            // "{1234...-...},3" that is the part inside the braces.
            var etagGuidMatch = Regex.Match(rawETag, @"[0-9a-fA-F\-]{36}");
            var eTagGuid = etagGuidMatch.Success ? etagGuidMatch.Value : Guid.NewGuid().ToString();

            return (driveItemId, webUrl, eTagGuid);
        }

        /// <summary>
        /// Imports a message that carries native file attachments. The
        /// &lt;attachment id="..."&gt; markers in the original body are rewritten to the
        /// new attachment ids, and the request lists each migrated file as a
        /// "reference" attachment.
        ///
        /// The import request body is intentionally MINIMAL: createdDateTime,
        /// from, body, and attachments only.
        /// </summary>
        public DateTimeOffset ImportMessageWithFileAttachmentsBeta(
            string chatId,
            DateTimeOffset createdDateTime,
            string fromUserId,
            string contentType,
            string originalContent,
            List<(string OldAttachmentId, string NewAttachmentId, string SharingUrl, string OriginalFileName)> attachmentMap,
            int maxRetries = 5)
        {
            var actualTimestamp = createdDateTime;
            var updatedContent = originalContent;

            // replace each old attachment id in the body markers with the new attachment id
            foreach (var map in attachmentMap)
            {
                // This is a plain text replace of the whole marker attribute, so it only matches
                // ids written exactly as attachment id="..." with double quotes. An id that does
                // not appear in the body is left out silently and nothing fails.
                updatedContent = updatedContent.Replace(
                    $"attachment id=\"{map.OldAttachmentId}\"", $"attachment id=\"{map.NewAttachmentId}\"");
            }

            // attachment list so the client knows WHICH driveItems are attached
            // to this message. Passed into the attachments array of the import request.
            var attachmentsArray = new JArray();
            foreach (var map in attachmentMap)
            {
                attachmentsArray.Add(new JObject
                {
                    ["id"] = map.NewAttachmentId,
                    ["contentType"] = "reference",
                    ["contentUrl"] = map.SharingUrl,
                    ["name"] = map.OriginalFileName
                });
            }

            // The loop runs maxRetries + 1 times because attempt starts at 0 and the bound is
            // inclusive. Any failure other than a 409 throws straight away from EnsureSuccess,
            // with no retry.
            for (var attempt = 0; attempt <= maxRetries; attempt++)
            {
                var body = new JObject
                {
                    ["createdDateTime"] = actualTimestamp.ToString("O"),
                    ["from"] = new JObject
                    {
                        ["user"] = new JObject
                        {
                            ["id"] = fromUserId,
                            ["userIdentityType"] = "aadUser"
                        }
                    },
                    ["body"] = new JObject
                    {
                        ["contentType"] = contentType,
                        ["content"] = updatedContent
                    },
                    ["attachments"] = attachmentsArray
                };

                var req = new RestRequest($"{BaseUrlBeta}/chats/{chatId}/messages", Method.Post);
                AddAuth(req, _accessToken);
                req.AddStringBody(body.ToString(Newtonsoft.Json.Formatting.None), DataFormat.Json);

                var resp = _client.Execute(req);
                if (resp.StatusCode == HttpStatusCode.Conflict)
                {
                    // A 409 means the requested createdDateTime is already taken in this chat, so
                    // the time moves 1 ms later and the request is sent again. With maxRetries 5
                    // there are at most 6 attempts, so the stored time can end up at most 5 ms
                    // after the source time.
                    actualTimestamp = actualTimestamp.AddMilliseconds(1);
                    continue;
                }

                EnsureSuccess(resp, "import message with file attachments");
                // The returned value is the time that was actually stored, which may be later than
                // createdDateTime after nudges. Callers should use it as the base for the next
                // message so the order in the chat stays the same.
                return actualTimestamp;
            }

            throw new InvalidOperationException(
                $"Failed to import message with file attachments after {maxRetries} timestamp-nudge retries (persistent 409).");
        }

        /// <summary>
        /// Tries the native attachment import first and falls back to a plain message
        /// with hyperlinks to the migrated files.
        /// Throws InvalidOperationException carrying both error messages if both attempts fail.
        /// </summary>
        public DateTimeOffset ImportMessageWithFileAttachmentsSafe(
            string chatId,
            DateTimeOffset createdDateTime,
            string fromUserId,
            string contentType,
            string originalContent,
            List<(string OldAttachmentId, string NewAttachmentId, string SharingUrl, string OriginalFileName)> attachmentMap,
            int maxRetries = 5)
        {
            try
            {
                return ImportMessageWithFileAttachmentsBeta(
                    chatId, createdDateTime, fromUserId, contentType, originalContent, attachmentMap, maxRetries);
            }
            catch (InvalidOperationException nativeEx)
            {
                Console.WriteLine($"WARNING: native attachment import failed, falling back to plain link for this message.");
                Console.WriteLine($"Native failure reason: {nativeEx.Message}");

                try
                {
                    // The fallback starts from the original createdDateTime, not from any time
                    // nudged during the native attempt, so it may run into the same 409s again.
                    return ImportMessageWithFileAttachments(
                        chatId, createdDateTime, fromUserId, contentType, originalContent, attachmentMap, maxRetries);
                }
                catch (InvalidOperationException linkEx)
                {
                    // Best-effort fallback also failed - let the caller's per-message
                    // handling catch this so we can still continue to the next message.
                    throw new InvalidOperationException(
                        $"Failed to import message with file attachments - both native attachment and plain-link fallback failed.\n" +
                        $"Native attempt error: {nativeEx.Message}\n" +
                        $"Link fallback error: {linkEx.Message}");
                }
            }
        }

        /// <summary>
        /// Sends a message with plain hyperlink(s) to each migrated file
        /// appended as their own paragraph
        /// </summary>
        public DateTimeOffset ImportMessageWithFileAttachments(
            string chatId,
            DateTimeOffset createdDateTime,
            string fromUserId,
            string contentType,
            string originalContent,
            List<(string OldAttachmentId, string NewAttachmentId, string SharingUrl, string OriginalFileName)> attachmentMap,
            int maxRetries = 5)
        {
            var actualTimestamp = createdDateTime;

            // remove the original native <attachment id="..."></attachment> body markers
            var updatedContent = originalContent;
            foreach (var map in attachmentMap)
            {
                // Each marker is removed only in its empty form, <attachment
                // id="..."></attachment>, with optional whitespace. A marker that has inner
                // content does not match and stays in the body.
                updatedContent = Regex.Replace(
                    updatedContent,
                    @"<attachment\s+id=""" + Regex.Escape(map.OldAttachmentId) + @"""\s*></attachment>",
                    "");
            }

            // Append one hyperlink paragraph per migrated file
            var linksHtml = new System.Text.StringBuilder();
            foreach (var map in attachmentMap)
            {
                // The file name is HTML-encoded because it is shown as link text. The sharing url
                // is put into the href as it is.
                linksHtml.Append(
                    $"<div>📎 <a href=\"{map.SharingUrl}\">{System.Net.WebUtility.HtmlEncode(map.OriginalFileName)}</a></div>");
            }

            // The links are appended after the body, so a message whose original contentType was
            // text is still sent as html, as set below.
            var finalContentHtml = updatedContent + linksHtml.ToString();

            for (var attempt = 0; attempt <= maxRetries; attempt++)
            {
                var body = new JObject
                {
                    ["createdDateTime"] = actualTimestamp.ToString("O"),
                    ["from"] = new JObject
                    {
                        ["user"] = new JObject
                        {
                            ["id"] = fromUserId,
                            ["userIdentityType"] = "aadUser"
                        }
                    },
                    ["body"] = new JObject
                    {
                        // "html" (not the original content type) because HTML anchor
                        // tags are appended for the file URLs.
                        ["contentType"] = "html",
                        ["content"] = finalContentHtml
                    }
                };

                var req = new RestRequest($"{BaseUrlBeta}/chats/{chatId}/messages", Method.Post);
                AddAuth(req, _accessToken);
                req.AddStringBody(body.ToString(Newtonsoft.Json.Formatting.None), DataFormat.Json);

                var resp = _client.Execute(req);
                if (resp.StatusCode == HttpStatusCode.Conflict)
                {
                    // Resolved by nudging createdDateTime later.
                    actualTimestamp = actualTimestamp.AddMilliseconds(1);
                    continue;
                }

                EnsureSuccess(resp, "import message with file links");
                return actualTimestamp;
            }

            throw new InvalidOperationException(
                $"Failed to import message with file links after {maxRetries} timestamp-nudge retries (persistent 409).");
        }

        /// <summary>
        /// Base64-url encodes the given raw URL per the Graph shares API convention:
        ///   "u!" + base64(url) with '/' -> '_', '+' -> '-', and '=' padding stripped.
        /// </summary>
        private static string EncodeSharingUrl(string url)
        {
            // Worked example: the standard base64 alphabet is turned url-safe by swapping '/' for
            // '_' and '+' for '-', and trailing '=' padding is dropped. The "u!" prefix is added
            // last.
            var base64 = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(url))
                .TrimEnd('=')
                .Replace('/', '_')
                .Replace('+', '-');
            return "u!" + base64;
        }

        public string CreateOneOnOneChat(string user1Id, string user2Id)
        {
            var req = new RestRequest($"{BaseUrlV1}/chats", Method.Post);
            AddAuth(req, _accessToken);

            // In this raw string, {{...}} is interpolated and single braces stay literal JSON.
            // Both members are owners, bound by object id or UPN.
            var body = $$"""
            {
              "chatType": "oneOnOne",
              "members": [
                {
                  "@odata.type": "#microsoft.graph.aadUserConversationMember",
                  "roles": ["owner"],
                  "user@odata.bind": "{{ServiceEndpoints.GraphV1}}/users('{{user1Id}}')"
                },
                {
                  "@odata.type": "#microsoft.graph.aadUserConversationMember",
                  "roles": ["owner"],
                  "user@odata.bind": "{{ServiceEndpoints.GraphV1}}/users('{{user2Id}}')"
                }
              ]
            }
            """;

            req.AddStringBody(body, DataFormat.Json);
            var resp = _client.Execute(req);
            EnsureSuccess(resp, "create destination chat");

            var chat = JsonSerializer.Deserialize<NewChatDto>(resp.Content!, _jsonOptions)
                       ?? throw new InvalidOperationException("Create chat returned no id.");

            return chat.Id;
        }

        public DateTimeOffset GetChatCreatedDateTime(string chatId)
        {
            var req = new RestRequest($"{BaseUrlV1}/chats/{chatId}?$select=createdDateTime", Method.Get);
            AddAuth(req, _accessToken);
            var resp = _client.Execute(req);
            EnsureSuccess(resp, "get chat createdDateTime");

            var json = JObject.Parse(resp.Content!);
            // An exception is thrown if the response has no createdDateTime.
            return (DateTimeOffset)json["createdDateTime"];
        }

        public void StartMigration(string chatId, DateTimeOffset conversationCreationDateTime)
        {
            var req = new RestRequest($"{BaseUrlBeta}/chats/{chatId}/startMigration", Method.Post);
            AddAuth(req, _accessToken);

            // Three dollar signs mean only {{{...}}} is interpolated, so the single braces of the
            // JSON stay literal text.
            var body = $$$"""
            { "conversationCreationDateTime": "{{{conversationCreationDateTime.ToString("O")}}}" }
            """;
            req.AddParameter("application/json", body, ParameterType.RequestBody);

            var resp = _client.Execute(req);
            EnsureSuccess(resp, "start migration");
        }

        /// <summary>
        /// Creates one migrated message in the destination chat.
        /// Returns the createdDateTime that was ACTUALLY stored by Graph (important for
        /// timestamp nudging - if Graph nudged it up by 1 ms, the next message must use
        /// this returned value as its base, not the original source value).
        /// </summary>
        public DateTimeOffset ImportMessage(string chatId, DateTimeOffset createdDateTime,
            string fromUserId, string contentType, string content, int maxRetries = 5)
        {
            var actualTimestamp = createdDateTime;

            for (var attempt = 0; attempt <= maxRetries; attempt++)
            {
                var req = new RestRequest($"{BaseUrlBeta}/chats/{chatId}/messages", Method.Post);
                AddAuth(req, _accessToken);

                var body = $$"""
                {
                  "createdDateTime": "{{actualTimestamp.ToString("O")}}",
                  "from": {
                    "user": {
                      "id": "{{fromUserId}}",
                      "userIdentityType": "aadUser"
                    }
                  },
                  "body": {
                    "contentType": "{{contentType}}",
                    "content": {{Newtonsoft.Json.JsonConvert.SerializeObject(content)}}
                  }
                }
                """;

                req.AddParameter("application/json", body, ParameterType.RequestBody);

                var resp = _client.Execute(req);
                if (resp.StatusCode == HttpStatusCode.Conflict)
                {
                    // The requested timestamp is taken - nudge it forward and retry,
                    // so the import time lands just after the real source message.
                    actualTimestamp = actualTimestamp.AddMilliseconds(1);
                    continue;
                }

                EnsureSuccess(resp, "import message");
                return actualTimestamp;
            }

            throw new InvalidOperationException(
                $"Failed to import message after {maxRetries} timestamp-nudge retries (persistent 409).");
        }

        /// <summary>
        /// Uploads one migrated message that ALSO carries inline images. The images must be
        /// declared inside the message's own "hostedContents" array at creation
        /// time - they cannot be attached later - and the HTML body has to point
        /// <img> tags at the same ids via ../hostedContents/&lt;id&gt;/$value.
        ///
        /// Each image gets a sequential "@microsoft.graph.temporaryId" (1, 2, 3, ...) and the
        /// source message's image urls are rewritten to point at it.
        /// </summary>
        /// <param name="chatId">Destination chat</param>
        /// <param name="originalContent">The exact, unmodified source message body HTML.</param>
        /// <param name="images">The inline images downloaded from the source message.</param>
        public DateTimeOffset ImportMessageWithImages(string chatId, DateTimeOffset createdDateTime, string fromUserId,
            string contentType, string originalContent, List<InlineImage> images, int maxRetries = 5)
        {
            var actualTimestamp = createdDateTime;

            // Each image url in the HTML (including any text before "hostedContents/<id>/$value")
            // is converted to '../hostedContents/<temporaryId>/$value'.
            var updatedContent = originalContent;
            var hostedContents = new JArray();
            int imgCounter = 1;

            foreach (var img in images)
            { 
                // Temporary ids are "1", "2", "3" in the order of the images list, and each one
                // must match the temporaryId of the hostedContents entry added just below.
                // Reordering the list changes which img tag points at which bytes.
                var nextHostedContentId = imgCounter.ToString(); // normal image id sent to img tag (temporaryId)

                updatedContent = Regex.Replace(
                    updatedContent,
                    @"[^""']*hostedContents/" + Regex.Escape(img.SourceHostedContentId) + @"/\$value",
                    $"../hostedContents/{nextHostedContentId}/$value");

                hostedContents.Add(new JObject
                {
                    ["@microsoft.graph.temporaryId"] = nextHostedContentId,
                    ["contentBytes"] = Convert.ToBase64String(img.Bytes),
                    ["contentType"] = img.ContentType
                });

                imgCounter++;
            }

            for (var attempt = 0; attempt <= maxRetries; attempt++)
            {
                var body = new JObject
                {
                    ["createdDateTime"] = actualTimestamp.ToString("O"),
                    ["from"] = new JObject
                    {
                        ["user"] = new JObject
                        {
                            ["id"] = fromUserId,
                            ["userIdentityType"] = "aadUser"
                        }
                    },
                    ["body"] = new JObject
                    {
                        ["contentType"] = contentType,
                        ["content"] = updatedContent
                    },
                    ["hostedContents"] = hostedContents
                };

                var req = new RestRequest($"{BaseUrlBeta}/chats/{chatId}/messages", Method.Post);
                AddAuth(req, _accessToken);
                req.AddStringBody(body.ToString(Newtonsoft.Json.Formatting.None), DataFormat.Json);


                var resp = _client.Execute(req);
                if (resp.StatusCode == HttpStatusCode.Conflict)
                {
                    // Timestamp taken - nudge it forward and retry.
                    actualTimestamp = actualTimestamp.AddMilliseconds(1);
                    continue;
                }

                EnsureSuccess(resp, "import message with images");
                return actualTimestamp;
            }

            throw new InvalidOperationException(
                $"Failed to import message with images after {maxRetries} timestamp-nudge retries (persistent 409).");
        }

        public void CompleteMigration(string chatId)
        {
            var req = new RestRequest($"{BaseUrlBeta}/chats/{chatId}/completeMigration", Method.Post);
            AddAuth(req, _accessToken);
            var resp = _client.Execute(req);
            EnsureSuccess(resp, "complete migration");
        }

        /// <summary>
        /// Throws with the response details on an error status code
        /// </summary>
        private static void EnsureSuccess(RestResponse response, string action)
        {
            // IsSuccessful is false for a non-2xx status and also for transport errors with no
            // status. Those errors show up in ErrorMessage and ErrorException.
            if (!response.IsSuccessful)
            {
                throw new InvalidOperationException(
                    $"Graph call failed while trying to {action}. Status: {(int)response.StatusCode} {response.StatusCode}. " +
                    $"ErrorMessage: {response.ErrorMessage}. ErrorException: {response.ErrorException}. " +
                    $"Body: {response.Content}");
            }
        }

        /// <summary>
        /// Resolves a Graph user object id from any valid identifier (email, UPN, or
        /// existing object id). The Teams migration import endpoint's "from.user.id"
        /// field requires the actual Azure AD object id of the user.
        /// </summary>
        public string GetUserIdByEmail(string emailOrUpn)
        {
            // The identifier goes into the path as it is, so an email, a UPN or an object id all
            // resolve to the same user object.
            var req = new RestRequest($"{BaseUrlV1}/users/{emailOrUpn}?$select=id,displayName,userPrincipalName", Method.Get);
            AddAuth(req, _accessToken);

            var resp = _client.Execute(req);
            EnsureSuccess(resp, "resolve user id from email");

            var user = JsonSerializer.Deserialize<UserLookupDto>(resp.Content!, _jsonOptions)
                       ?? throw new InvalidOperationException("User lookup returned no data for " + emailOrUpn);

            return user.Id;
        }

        public enum MessageAttachmentKind
        {
            None,
            InlineImage,
            FileAttachment,
            StickerOrGif,
            Unknown
        }
    }
}
