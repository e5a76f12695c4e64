/*
 * Polls one JSON file on a DispatcherTimer and raises OnUpdate with the deserialized object
 * whenever the file's last-write time moves past the last one seen. Start resets the stored time
 * to MinValue, so the first tick after a restart rereads an unchanged file. DispatcherTimer ticks
 * run on the dispatcher of the thread that created the service, so OnUpdate subscribers run there
 * too.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Windows.Threading;
using CommonApi;

namespace Dashboard.Services
{
    public class FilePollingService<T> where T : class
    {
        private readonly string _filePath;
        private readonly DispatcherTimer _timer;
        private readonly JsonSerializerOptions _jsonOptions;

        public event Action<T>? OnUpdate;
        private DateTime _lastModified = DateTime.MinValue;

        public FilePollingService(string filePath, int intervalSeconds = 2)
        {
            _filePath = filePath;
            _jsonOptions = new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true,
                Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter() }
            };
            _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(intervalSeconds) };
            _timer.Tick += (s, e) => Poll();
        }

  
        public void Start() { _lastModified = DateTime.MinValue; _timer.Start(); }
        public void Stop() => _timer.Stop();

        private void Poll()
        {
            if (!File.Exists(_filePath)) return;

            DateTime modified;
            // Any failure reading the timestamp just skips this tick.
            try { modified = File.GetLastWriteTimeUtc(_filePath); }
            catch { return; }

            if (modified <= _lastModified) return;
            // The time is recorded before reading, so a file that is empty or fails to parse is
            // not read again until its timestamp changes; a file still locked is read again next tick.
            _lastModified = modified;

            // Only IO and JSON exceptions are swallowed here, including any of those types thrown
            // by an OnUpdate handler; other exception types propagate out of the tick.
            try
            {
                var json = File.ReadAllText(_filePath);
                if (string.IsNullOrWhiteSpace(json)) return;
                var data = JsonSerializer.Deserialize<T>(json, _jsonOptions);
                if (data == null) return;
                OnUpdate?.Invoke(data);
            }
            catch (IOException) { _lastModified = DateTime.MinValue; }
            catch (JsonException) { }
        }
    }
}
