/*
 * Stores each resource's cached messages as compact JSON in one file per resource inside a base
 * folder. Each file is named after the resource id, with characters that are invalid in file names
 * replaced. Load returns an empty list for a missing or unparsable file, and Save overwrites the
 * whole file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

using CommonApi;

using Newtonsoft.Json;

namespace LocalOprations
{
    public class MessageCacheRepository
    {
        private readonly string _baseFolder;

        public MessageCacheRepository(string baseFolder)
        {
            _baseFolder = baseFolder;
            // Created up front so Save finds the folder in place; CreateDirectory does nothing
            // when the folder already exists.
            Directory.CreateDirectory(_baseFolder);
        }

        private string GetCachePath(string resourceId)
        {
            // Each invalid character becomes an underscore, so resource id a/b maps to
            // a_b_messages.json.
            string sanitized = string.Join("_", resourceId.Split(Path.GetInvalidFileNameChars()));
            return Path.Combine(_baseFolder, $"{sanitized}_messages.json");
        }

        public List<BackupMessage> Load(string resourceId)
        {
            string path = GetCachePath(resourceId);
            if (!File.Exists(path))
            {
                return new List<BackupMessage>();
            }

            try
            {
                var json = File.ReadAllText(path);
                return JsonConvert.DeserializeObject<List<BackupMessage>>(json) ?? new List<BackupMessage>();
            }
            catch (JsonException)
            {
                // If the file is corrupt or incompatible with this phase's model, start fresh.
                return new List<BackupMessage>();
            }
        }

        public void Save(string resourceId, List<BackupMessage> messages)
        {
            string json = JsonConvert.SerializeObject(messages, Formatting.None);
            // Formatting.None keeps the file compact; the whole list is rewritten on every save.
            File.WriteAllText(GetCachePath(resourceId), json, new UTF8Encoding(false)); // Save without BOM
        }
    }
}
