/*
 * A property bag that carries the job, services, repositories and shared state between the backup
 * classes. It holds only auto-properties and an empty constructor, so each member keeps its
 * default (null, false or DateTime.MinValue) until the creator sets it. EnumGroupBackup fills only
 * the members it uses, leaving the others, such as the date range and the channel and mapping
 * services, unset.
 */
using System;
using System.Collections.Generic;
using CommonApi;
using LocalOprations;
using AldeNor;
namespace EnumTeamsBackup
{
    public class GlobalContext
    {
        /// <summary>
        /// EnumGroupBackup sets this to null when it builds the context.
        /// </summary>
        public string error { get; set; }
        public JobModel Job { get; set; }
        public ExecutionController ExecutionController { get; set; }
        public LogGenerator Logger {  get; set; }
        public bool IsDemo { get; set; }
        public DateTime FromDate { get; set; }
        public DateTime ToDate { get; set; }
        public JsonSyncStateRepository JsonSyncStateRepository { get; set; }
        public MessageCacheRepository MessageCacheRepository { get; set; }
        public List<TeamWithChannels> TeamWithChannels { get; set; }
        public List<User> Users { get; set; }
        public string ResourceFolder { get; set; }
        public TokkenHandler TokkenHandler { get; set; }
        public ChannelsBackupServices ChannelsBackupServices { get; set; }
        public ChatOneToOneService ChatBackupService { get; set; }
        public GroupChatsBackup GroupChatsBackupServices { get; set; }
        public string RecoderResourcePath { get; set; }
        public AttachmentManifest AttachmentManifest { get; set; }
        /// <summary>
        /// Maps a group chat id to the path of its shared GroupChats.html. EnumGroupBackup reads it
        /// to skip chats already built and to detect folder-name clashes, and adds an entry after
        /// each chat it writes.
        /// </summary>
        public Dictionary<string, string> ProcessedGroupChatKeys { get; set; } 
        /// <summary>
        /// The progress writer that every dashboard update in EnumGroupBackup goes through.
        /// </summary>
        public TeamsBackupProgressWriter teamsBackupProgressWriter { get; set; }
        public GenericMappingFileStore<TeamsMapping> TeamsMappingWriter {  get; set; }
        public GenericMappingFileStore<UserMapping> UsersMappingWriter { get; set; }
        public MigrationHistoryService HistroyReportWriter { get; set; }
        public GlobalContext()
        {
        }
    }
}
