/*
 * Keeps per-resource sync states for a job in one indented JSON file, whose path comes from the
 * job id given at construction. Each state is identified by a composite key of job id, resource
 * type and resource id, which Save stamps into its Id. Save loads the whole list, replaces the
 * entry with that key or appends a new one, and rewrites the file. Every lookup rereads the file
 * from disk.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

using CommonApi;

namespace LocalOprations
{
    public class JsonSyncStateRepository
    {
        private readonly string _filePath;
        private readonly JsonSerializerOptions _jsonOptions;

        public JsonSyncStateRepository(string jobId)
        {
            _filePath = PathHelper.GetResourceStateSync(jobId);

            _jsonOptions = new JsonSerializerOptions
            {
                WriteIndented = true
            };
        }

        public List<ResourceSyncState> LoadAll()
        {
            if (!File.Exists(_filePath))
            {
                return new List<ResourceSyncState>();
            }

            try
            {
                var json = File.ReadAllText(_filePath);
                // A corrupt file reads as empty, and the next Save then replaces it with just the
                // one new state. A file that cannot be read throws, so Save does not overwrite it.
                return JsonSerializer.Deserialize<List<ResourceSyncState>>(json, _jsonOptions) ?? new List<ResourceSyncState>();
            }
            catch (JsonException)
            {
                return new List<ResourceSyncState>();
            }
        }

        public ResourceSyncState Get(string jobId, SyncResourceType type, string resourceId)
        {
            var key = BuildKey(jobId, type, resourceId);
            return LoadAll().FirstOrDefault(s => s.Id == key);
        }

        public void Save(ResourceSyncState state)
        {
            // Id is always rebuilt from the three fields, so any Id the caller set is replaced.
            // For example, job J1 and resource R9 give J1|, then the enum member name, then |R9.
            state.Id = BuildKey(state.JobId, state.ResourceType, state.ResourceId);
            var items = LoadAll();

            var index = items.FindIndex(s => s.Id == state.Id);
            if (index >= 0)
            {
                items[index] = state;
            }
            else
            {
                items.Add(state);
            }

            SaveAll(items);
        }

        /// <summary>
        /// Replaces the entire file with the given list; an empty list writes [].
        /// </summary>
        public void SaveAll(List<ResourceSyncState> states)
        {
            var json = JsonSerializer.Serialize(states, _jsonOptions);
            File.WriteAllText(_filePath, json);
        }

        /// <summary>
        /// Keeps only the entries stamped with this job id, read fresh from the file on each call.
        /// </summary>
        public List<ResourceSyncState> GetAllForJob(string jobId)
        {
            return LoadAll()
                .Where(s => s.JobId == jobId)
                .ToList();
        }

        /// <summary>
        /// Get and Save both key by this string, so Get finds exactly what Save stored for the same
        /// three values.
        /// </summary>
        private static string BuildKey(
            string jobId,
            SyncResourceType type,
            string resourceId)
        {
            return $"{jobId}|{type}|{resourceId}";
        }
    }
}
