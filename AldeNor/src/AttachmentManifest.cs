using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace AldeNor
{
    /// <summary>
    /// Maps an attachment's stable identity key to the file name it was saved as
    /// during a backup, so it survives re-runs.
    /// </summary>
    public class AttachmentManifest
    {
        private readonly string _filePath;

        // Serialized as a flat JSON object.
        private Dictionary<string, string> _entries;

        /// <summary>
        /// The file is read once here; later Record calls change only memory until Save is called.
        /// </summary>
        public AttachmentManifest(string manifestFilePath)
        {
            _filePath = manifestFilePath;
            _entries = Load(_filePath);
        }

        /// <summary>
        /// Returns the previously saved file name for an identity key, or null if
        /// this attachment has not been backed up before (meaning it is new and
        /// must be downloaded).
        /// </summary>
        public string TryGetSavedFileName(string identityKey)
        {
            // A null result means the key was never recorded, so the attachment must be
            // downloaded.
            return _entries.TryGetValue(identityKey, out var savedFileName)
                ? savedFileName
                : null;
        }

        /// <summary>Records the file name an attachment was saved as under an identity key.</summary>
        public void Record(string identityKey, string savedFileName)
        {
            // Recording an existing key overwrites its file name; the last call wins.
            _entries[identityKey] = savedFileName;
        }

        /// <summary>Number of entries currently recorded.</summary>
        public int Count => _entries.Count;

        /// <summary>Writes the registry out to its file, replacing anything there.</summary>
        public void Save()
        {
            var json = JsonConvert.SerializeObject(_entries, Formatting.Indented);
            // Written without a byte-order mark. A crash partway through can leave a damaged file,
            // which Load then treats as empty.
            File.WriteAllText(_filePath, json, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
        }

        private static Dictionary<string, string> Load(string filePath)
        {
            if (!File.Exists(filePath))
            {
                return new Dictionary<string, string>();
            }

            try
            {
                // A file that holds the JSON literal null deserializes to null, so it is replaced
                // with an empty registry.
                return JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(filePath))
                       ?? new Dictionary<string, string>();
            }
            catch (JsonException)
            {
                // A damaged registry just costs a full re-download - not worth failing a backup over.
                Console.WriteLine(
                    $"WARNING: manifest file at '{filePath}' could not be read - starting a fresh registry.");
                return new Dictionary<string, string>();
            }
        }
    }
}
