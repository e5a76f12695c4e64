using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Security.Cryptography;
using System.Text;

namespace LocalOprations
{
    /// <summary>
    /// Cross-process JSON store: every operation takes a named mutex built from the path.
    /// </summary>
    public class JsonWriter<T> where T : new()
    {
        private readonly string _filePath;
        private readonly Mutex _mutex;
        private static readonly JsonSerializerOptions _jsonOptions = new JsonSerializerOptions
        {
            WriteIndented = true,
            PropertyNameCaseInsensitive = true,
            Converters = { new JsonStringEnumConverter() }
        };

        public JsonWriter(string filePath, string mutexName = null)
        {
            _filePath = filePath;
            // Create a system-wide named mutex for cross-process locking
            _mutex = new Mutex(false, mutexName ?? GenerateMutexName(filePath));
        }

        public T Read()
        {
            bool lockTaken = false;
            try
            {
                // Wait for the mutex - maximum wait time of 30 seconds
                lockTaken = TakeLock(TimeSpan.FromSeconds(30));

                if (!File.Exists(_filePath))
                {
                    // A missing file and any read error both return a new T, so callers cannot
                    // tell them apart.
                    return new T(); // Return default state if file doesn't exist
                }

                string json = File.ReadAllText(_filePath);
                return JsonSerializer.Deserialize<T>(json, _jsonOptions) ?? new T();
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[READ ERROR] {ex.Message}");
                return new T();
            }
            finally
            {
                if (lockTaken) _mutex.ReleaseMutex();
            }
        }

        public void Write(T state)
        {
            bool lockTaken = false;
            try
            {
                lockTaken = TakeLock(TimeSpan.FromSeconds(10));
                if (!lockTaken) throw new TimeoutException("Another process still holds the file's lock; nothing was written.");

                string tempPath = _filePath + ".tmp";
                // Serialize to a temporary file first
                string json = JsonSerializer.Serialize(state, _jsonOptions);
                File.WriteAllText(tempPath, json);

                // Copy the temporary file over the target, then remove it
                File.Copy(tempPath, _filePath, overwrite: true);
                File.Delete(tempPath);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[WRITE ERROR] {ex.Message}");
            }
            finally
            {
                if (lockTaken) _mutex.ReleaseMutex();
            }
        }

        /// <summary>
        /// Reads, updates, and writes the state file under a single cross-process lock.
        /// Eliminates the TOCTOU race of separate Read() + Write() calls.
        /// </summary>
        public void Update(Action<T> updateAction)
        {
            bool lockTaken = false;
            try
            {
                // Unlike Read, an exception here causes nothing to be written, so the old file
                // survives unchanged; so does a lock that another process still holds.
                lockTaken = TakeLock(TimeSpan.FromSeconds(10));
                if (!lockTaken) throw new TimeoutException("Another process still holds the file's lock; nothing was written.");

                // Read inline without taking the lock again
                var state = File.Exists(_filePath)
                    ? JsonSerializer.Deserialize<T>(File.ReadAllText(_filePath), _jsonOptions) ?? new T()
                    : new T();

                updateAction?.Invoke(state);

                // Write inline
                string tempPath = _filePath + ".tmp";
                string json = JsonSerializer.Serialize(state, _jsonOptions);
                File.WriteAllText(tempPath, json);
                File.Copy(tempPath, _filePath, overwrite: true);
                File.Delete(tempPath);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[UPDATE ERROR] {ex.Message}");
            }
            finally
            {
                if (lockTaken) _mutex.ReleaseMutex();
            }
        }

        // A mutex left by a process that died is taken over: WaitOne then throws, yet the lock is held.
        private bool TakeLock(TimeSpan wait)
        {
            try { return _mutex.WaitOne(wait); }
            catch (AbandonedMutexException) { return true; }
        }

        // We MUST hash the path to create a valid mutex name.
        // Mutex names cannot contain backslashes / forward slashes.
        private static string GenerateMutexName(string filePath)
        {
            using (var sha256 = SHA256.Create())
            {
                byte[] hash = sha256.ComputeHash(Encoding.UTF8.GetBytes(filePath));
                // "Global\" prefix makes the mutex shared across sessions
                return $"Global\\FileStore_{BitConverter.ToString(hash).Replace("-", "")}";
            }

        }
    }
}
