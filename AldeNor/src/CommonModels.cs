/*
 * Plain data classes mirror chat, member, message, attachment and user JSON, and System.Text.Json
 * JsonPropertyName attributes map them to the wire names. The list responses pair one page of
 * items with the "@odata.nextLink" for the next page. Newtonsoft.Json ignores these attributes, so
 * "@odata.nextLink" maps onto NextLink only under System.Text.Json.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace AldeNor
{
    public class ChatListResponse
    {
        [JsonPropertyName("value")]
        public List<ChatDto> Value { get; set; } = new();

        [JsonPropertyName("@odata.nextLink")]
        public string NextLink { get; set; }
    }

    public class ChatDto
    {
        [JsonPropertyName("id")]
        public string Id { get; set; } = "";

        [JsonPropertyName("chatType")]
        public string ChatType { get; set; } = "";

        [JsonPropertyName("members")]
        public List<MemberDto> Members { get; set; }
    }

    public class MemberDto
    {
        [JsonPropertyName("userId")]
        public string UserId { get; set; }

        [JsonPropertyName("displayName")]
        public string DisplayName { get; set; }

        [JsonPropertyName("email")]
        public string Email { get; set; }
    }

    public class MessageListResponse
    {
        [JsonPropertyName("value")]
        public List<MessageDto> Value { get; set; } = new();

        [JsonPropertyName("@odata.nextLink")]
        public string NextLink { get; set; }
    }

    public class MessageDto
    {
        [JsonPropertyName("id")]
        public string Id { get; set; }

        /// <summary>
        /// Non-nullable: an absent field leaves default(DateTimeOffset), and a JSON null fails
        /// deserialization.
        /// </summary>
        [JsonPropertyName("createdDateTime")]
        public DateTimeOffset CreatedDateTime { get; set; }

        [JsonPropertyName("from")]
        public FromDto From { get; set; }


        [JsonPropertyName("body")]
        public BodyDto Body { get; set; } = new();

        [JsonPropertyName("attachments")]
        public List<AttachmentDto> Attachments { get; set; } = new();
    }

    public class AttachmentDto
    {
        [JsonPropertyName("id")]
        public string Id { get; set; }

        [JsonPropertyName("contentType")]
        public string ContentType { get; set; }

        [JsonPropertyName("contentUrl")]
        public string ContentUrl { get; set; }

        [JsonPropertyName("name")]
        public string Name { get; set; }
    }

    public class FromDto
    {
        [JsonPropertyName("user")]
        public FromUserDto User { get; set; }
    }

    public class FromUserDto
    {
        [JsonPropertyName("id")]
        public string Id { get; set; } = "";

        [JsonPropertyName("userIdentityType")]
        public string UserIdentityType { get; set; } = "aadUser";
    }

    public class BodyDto
    {
        /// <summary>
        /// These defaults make a new BodyDto an empty HTML body.
        /// </summary>
        [JsonPropertyName("contentType")]
        public string ContentType { get; set; } = "html";

        [JsonPropertyName("content")]
        public string Content { get; set; } = "";
    }
    public class NewChatDto
    {
        [JsonPropertyName("id")]
        public string Id { get; set; } = "";
    }

    public class UserLookupDto
    {
        [JsonPropertyName("id")]
        public string Id { get; set; } = "";

        [JsonPropertyName("displayName")]
        public string DisplayName { get; set; }

        [JsonPropertyName("userPrincipalName")]
        public string UserPrincipalName { get; set; }
    }
}
