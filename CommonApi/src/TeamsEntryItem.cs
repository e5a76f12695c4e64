/*
 * Row types for the Teams pages. TeamsEntryItem describes a team, user-chat or group entry with
 * its counts, status and remark. TeamsEntryItemActive describes a single channel or chat entry.
 * GenericProgressReport wraps a job's list of file entries.
 */
using System;
using System.Collections.Generic;

namespace CommonApi
{
    /// <summary>
    /// Files has no initialiser, so it stays null until assigned.
    /// </summary>
    public class GenericProgressReport<TFileDto>     {
        public string JobId { get; set; }
        public DateTime LastUpdated { get; set; }
        public List<TFileDto> Files { get; set; }
    }

    public class TeamsEntryItem
    {
        public TeamsEntryItemKind Kind { get; set; }
        public string TeamName { get; set; }
        public string UserName { get; set; }

        public string emailOwner { get; set; } = string.Empty;
        public string DestinationDomain { get; set; }

        public string DestinationPath { get; set; }

        /// <summary>
        /// These counts are strings, while TeamsEntryItemActive.totalBackup is an int, so parse
        /// them before doing arithmetic.
        /// </summary>
        public string NumOfSuccess { get; set; }
        public string NumOfFailed { get; set; }        

        public string TotalChats { get; set; }    

        public TeamsEntryItemsStatus Status { get; set; }
        public bool InProgress { get; set; }

        public string Remark { get; set; }
    }

    public class TeamsEntryItemActive
    {       

        public string ChannelKey { get; set; }
        public string ChannelName { get; set; }
        public TeamsEntryActiveItemKind Kind { get; set; } 
        public TeamsEntryActiveItemsStatus Status { get; set; }
        public string DestinationDomain { get; set; }
        public string totalMsg { get; set; }
        public int totalBackup { get; set; }

    }


    // for Teams page
    public enum TeamsEntryItemKind { Channel, Chat , Group }
    /// <summary>
    /// Enum numbers follow member order (Queued = 0, Pending = 1, ...), so inserting a member
    /// shifts the numbers of every member after it.
    /// </summary>
    public enum TeamsEntryItemsStatus { Queued, Pending, Syncing, Success, Failed, Paused, Running, Stopped }
    public enum TeamsEntryActiveItemKind { StandardChannel, PrivateChannel, ChatOneToOne, GroupChat, Chats, Channel }
    public enum TeamsEntryActiveItemsStatus { Process, Failed, Success }


}
