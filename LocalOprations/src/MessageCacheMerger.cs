/*
 * Merges a delta into a cached message list. New or changed messages replace any entry with the
 * same MessageId, listed removals are dropped, and the result is sorted by creation time.
 */
using System.Collections.Generic;
using System.Linq;

using CommonApi;

using Newtonsoft.Json;

namespace LocalOprations
{
    public static class MessageCacheMerger
    {
        public static List<BackupMessage> Merge(
            List<BackupMessage> existingMessages,
            List<BackupMessage> deltaBatch,
            List<string> removedMessageIds)
        {
            // ToDictionary throws if the existing list holds two messages with the same MessageId.
            var dictionary = existingMessages.ToDictionary(m => m.MessageId, m => m);

            // Apply updates
            foreach (var message in deltaBatch)
            {
                dictionary[message.MessageId] = message; // Overwrites or Inserts new message
            }

            // Apply deletions
            if (removedMessageIds != null)
            {
                foreach (var deletedId in removedMessageIds)
                {
                    // Removals are applied after updates, so an id that appears in both the delta
                    // and the removal list ends up removed.
                    dictionary.Remove(deletedId);
                }
            }

            return dictionary.Values.OrderBy(m => m.CreatedDateTime).ToList();
        }
    }
}
