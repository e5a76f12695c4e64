/*
 * Defines the sync state kept per job and resource: kind, resource id, delta link, last sync time
 * and run, status, item count and error text.
 */
using System;
using System.Text.Json.Serialization;

namespace CommonApi
{
    public enum SyncResourceType
    {
        Chat,
        ChannelMessages,
        Groups
    }

    /// <summary>
    /// With System.Text.Json, SyncStatus is written as its name, e.g. "DeltaExpired".
    /// SyncResourceType has no converter, so it is written as a number (Chat = 0) unless the
    /// serializer options add one.
    /// </summary>
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public enum SyncStatus
    {
        NeverSynced,
        Synced,
        InProgress,
        DeltaExpired,
        Failed
    }

    public class ResourceSyncState
    {
        public string Id { get; set; }

        public string JobId { get; set; }

        public SyncResourceType ResourceType { get; set; }
        // "Chats"  "ChannelMessages" "Groups"

        public string ResourceId { get; set; }
        // "All"  teamid_channelId   null  groupId

        public string DeltaLink { get; set; }

        public DateTime? LastSyncedAt { get; set; }

        public string LastRunId { get; set; }

        public SyncStatus Status { get; set; }

        public int ItemsProcessedLastRun { get; set; }

        public string ErrorMessage { get; set; }
    }
}
