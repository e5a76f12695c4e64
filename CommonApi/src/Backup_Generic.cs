/*
 * Plain data types for a Teams backup: messages with sender, content, reactions, attachments, a
 * tab link and a one-to-one quoted reply; summaries of one-to-one chats, group chats, teams and
 * channels; channel threads made of a root post and its replies; and tab details. The types hold
 * no logic. Lists that start as new empty lists can be added to without a null check, but
 * TeamWithChannels.Channels starts null.
 */
using System;
using System.Collections.Generic;

namespace CommonApi
{
    public class BackupTabReference
    {
        public string TabId { get; set; }
        public string TabName { get; set; }
        public string WebUrl { get; set; }
    }

    public class BackupMessage
    {
        /// <summary>
        /// ChatId and MessageId locate a message within its chat. ReplyToId on a reply holds
        /// another message's MessageId, so replies are linked by id rather than by object
        /// reference.
        /// </summary>
        public string ChatId { get; set; } 
        public string MessageId { get; set; }
        
        // Only for reply thread relationships (B references A's messageId)
        public string ReplyToId { get; set; }

        /// <summary>
        /// This is not nullable, so a message built without it reads as DateTimeOffset.MinValue.
        /// The modified and deleted stamps below are nullable and stay null when not set.
        /// </summary>
        public DateTimeOffset CreatedDateTime { get; set; }
        public DateTimeOffset? LastModifiedDateTime { get; set; }
        public DateTimeOffset? DeletedDateTime { get; set; }

        public string SenderDisplayName { get; set; }
        public string SenderEmail { get; set; }

        public string ContentType { get; set; }   // text/html, text/plain
        public string Subject { get; set; }
        public string Content { get; set; }       // Message body only (no quoted part)

        public BackupTabReference TabReference { get; set; }

        public List<BackupReaction> Reactions { get; set; } = new List<BackupReaction>();
        public List<BackupAttachment> Attachments { get; set; } = new List<BackupAttachment>();

        // For one-to-one chat quoted text:
        public QuotedReply QuotedReply { get; set; }
    }
    public class BackupAttachment
    {
        public string Name { get; set; }
        public string ContentUrl { get; set; } 
    }

    public class QuotedReply
    {
        public string SenderDisplayName { get; set; }
        public string PreviewText { get; set; }
    }

    /// <summary>
    /// This is the type that IBackupService.ResolveAttachmentIdentity returns. Size is a long, so
    /// byte counts beyond the int range fit.
    /// </summary>
    public class AttachmentIdentity {
        public string Key { get; set; }          // resolved / unique key
        public string Name { get; set; }         // file name
        public string DownloadUrl { get; set; }
        public long Size { get; set; }
    }

    //----------------------------------User-Chat--------------------------
    public class ChatSummary
    {
        public string ChatId { get; set; }
        public string PartnerDisplayName { get; set; }
        public string PartnerEmail { get; set; }
    }
     
    //-------------------------GroupChat---start----
    public class GroupChatSummary
    {
        public string ChatId { get; set; } 
        public string Topic { get; set; }
        public List<string> MemberDisplayNames { get; set; } = new List<string>();
    }
    //-------------------------GroupChat---end----

    //-------Teams and Channel part Start-------------------- 
    public class TeamSummary
    {
        public string TeamId { get; set; }
        public string TeamDisplayName { get; set; }
    }

    public class ChannelSummary
    {
        public TeamSummary Team { get; set; }                
        public string ChannelId { get; set; }          
        public string ChannelDisplayName { get; set; }
    }

    /// <summary>
    /// Holds a post and its replies as separate BackupMessage objects. Replies starts empty, so a
    /// post without replies needs no null check.
    /// </summary>
    public class ChannelThread
    {
        public BackupMessage RootMessage { get; set; }          
        public List<BackupMessage> Replies { get; set; } = new List<BackupMessage>();
    }
    //-------Teams and Channel part end--------------------
    public class TeamWithChannels {

        public string TeamId { get; set; }
        public string TeamsOwerEmail{ get; set; }
        public string TeamDisplayName { get; set; }
        /// <summary>
        /// Unlike the other list properties here, Channels has no initialiser and stays null until
        /// a caller assigns a list.
        /// </summary>
        public List<ChannelSummary> Channels { get; set; }
    }



    public class BackupReaction
    {
        public string ReactionType { get; set; }
        public string UserDisplayName { get; set; }
    }
    public class BackupTab
    {
        public string Id { get; set; }
        public string DisplayName { get; set; }
        public string WebUrl { get; set; }
        public string TeamsAppId { get; set; }
        /// <summary>
        /// This is stored as text, so comparing two values orders them character by character, e.g.
        /// "10" before "9", unless they are parsed first.
        /// </summary>
        public string SortOrderIndex { get; set; }

        public string EntityId { get; set; }
        public string ContentUrl { get; set; }
        public string WebsiteUrl { get; set; }
        public string RemoveUrl { get; set; }
    }

   
}
