using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Xml.Serialization;

namespace LocalOprations
{
    /// <summary>
    /// Serializable wrapper around a list of typed items. The XML root element is "MappingFile"
    /// and items are written as repeated <Item> elements.
    /// </summary>
    [XmlRoot("MappingFile")]
    public class MappingFile<T>
    {
        [XmlElement("Item")]
        public List<T> Items { get; set; } = new List<T>();
    }

    /// <summary>
    /// Generic cross-process-safe file store backed by XML serialization.
    /// Each caller instantiates a store pointed at its own file path and names its item type T.
    /// </summary>
    public class GenericMappingFileStore<T> where T : class, new()
    {
        private readonly Mutex _mutex;
        private readonly string _filePath;
        private readonly XmlSerializer _serializer;

        public string FilePath => _filePath;

        public GenericMappingFileStore(string filePath)
        {
            if (string.IsNullOrWhiteSpace(filePath))
            {
                throw new ArgumentException("filePath must be provided", nameof(filePath));
            }

            _filePath = filePath;
            // The name is derived from an upper-cased path, so stores built from paths differing
            // only in letter case share one lock across processes.
            _mutex = new Mutex(false, $"GenericMappingFileStore_{HashPath(filePath)}");
            _serializer = new XmlSerializer(typeof(MappingFile<T>));
        }

        private static string HashPath(string path)
        {
            using (var sha = SHA1.Create())
            {
                // Upper-casing before hashing matches Windows' case-insensitive paths; the hex
                // digest keeps slashes and colons out of the mutex name.
                var bytes = sha.ComputeHash(Encoding.UTF8.GetBytes(path.ToUpperInvariant()));
                return BitConverter.ToString(bytes).Replace("-", "");
            }
        }

        // ---------------------------------------------------------------
        // Public API
        // ---------------------------------------------------------------

        public List<T> Load()
        {
            // Empty on a failed operation, since WithLock swallows exceptions and returns default.
            return WithLock(() => LoadInternal().Items) ?? new List<T>();
        }

        private MappingFile<T> LoadInternal()
        {
            // A missing file reads as an empty list. A file that cannot be read or parsed throws,
            // so UpdateItem and Seed leave it as it is instead of overwriting its items.
            if (!File.Exists(_filePath))
            {
                return new MappingFile<T>();
            }

            using (var reader = new StreamReader(_filePath))
            {
                var file = (MappingFile<T>)_serializer.Deserialize(reader);
                return file ?? new MappingFile<T>();
            }
        }

        public void Save(List<T> items)
        {
            WithLock(() =>
            {
                SaveInternal(new MappingFile<T> { Items = items ?? new List<T>() });
                return true;
            });
        }

        private void SaveInternal(MappingFile<T> file)
        {
            try
            {
                var directory = Path.GetDirectoryName(_filePath);
                if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                // Writes in place; an exception mid-serialize can leave a truncated file, which
                // later fails to load.
                using (var writer = new StreamWriter(_filePath))
                {
                    _serializer.Serialize(writer, file);
                }
            }
            catch (Exception e)
            {
                Console.WriteLine($"[WARN] Failed to save '{typeof(T).Name}' list to '{_filePath}': {e.Message}");
            }
        }

        /// <summary>
        /// Seeds the file with an initial set of items if it does not already exist or is empty.
        /// </summary>
        public void Seed(List<T> items)
        {
            WithLock(() =>
            {
                // A file that holds no items counts as unseeded.
                if (File.Exists(_filePath) && LoadInternal().Items.Count > 0)
                {
                    return true; // Already seeded, do not overwrite
                }
                SaveInternal(new MappingFile<T> { Items = items ?? new List<T>() });
                return true;
            });
        }

        /// <summary>
        /// Atomically loads the file, locates an item matching <paramref name="predicate"/>,
        /// applies <paramref name="update"/> to it, and saves the file back under a process-wide lock.
        /// If no item matches, optionally invokes <paramref name="onCreate"/> with a new instance.
        /// </summary>
        public void UpdateItem(Func<T, bool> predicate, Action<T> update, Action<T> onCreate = null)
        {
            WithLock(() =>
            {
                var file = LoadInternal();
                // Only the first match is updated; duplicates stay as they are.
                var existing = file.Items.FirstOrDefault(predicate);

                if (existing == null)
                {
                    // A new item is appended even when onCreate is null, so update must fill in
                    // whatever the predicate will match next time.
                    existing = new T();
                    onCreate?.Invoke(existing);
                    file.Items.Add(existing);
                }

                update(existing);
                SaveInternal(file);
                return true;
            });
        }

        private TResult WithLock<TResult>(Func<TResult> action)
        {
            // Waits with no timeout; a holder that never releases blocks every caller on this
            // path. A mutex left by a process that died is taken over (the lock is then held).
            try { _mutex.WaitOne(); } catch (AbandonedMutexException) { }
            try
            {
                return action();
            }
            catch (Exception e)
            {
                Console.WriteLine($"[WARN] GenericMappingFileStore<{typeof(T).Name}> operation failed for '{_filePath}': {e.Message}");
                return default;
            }
            finally
            {
                // ReleaseMutex throws when the lock is not held, so the error is suppressed.
                try { _mutex.ReleaseMutex(); } catch { /* ignore */ }
            }
        }
    }
}
