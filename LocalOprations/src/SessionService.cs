/*
 * Keeps a per-job list of run sessions in an XML file shared between processes. Each public method
 * takes a machine-wide named mutex, loads the whole file, and reads or changes it; for writes it
 * saves the file back before releasing the mutex. StartSession adds a Running record with the next
 * numeric id, and EndSession stamps that record's end. Errors are swallowed and turn into empty or
 * null results.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Serialization;
using CommonApi;

namespace LocalOprations
{
    /// <summary>
    /// EndTime stays null until EndSession finds the record; Status is free text matched by exact
    /// string.
    /// </summary>
    public class SessionInfo
    {
        public string SessionId { get; set; }
        public DateTime StartTime { get; set; }
        public DateTime? EndTime { get; set; }
        public string Status { get; set; }
        public string Remark { get; set; }
    }

    [Serializable]
    [XmlRoot("Sessions")]
    public class SessionCollection
    {
        [XmlElement("Session")]
        public List<SessionInfo> Sessions { get; set; } = new List<SessionInfo>();
    }

    public class XmlSessionService
    {
        private readonly string _filePath;
        private readonly Mutex _mutex;

        /// <summary>
        /// If the path or the mutex can't be built, the error is swallowed and _mutex stays null,
        /// so each later call fails inside its try and returns its fallback.
        /// </summary>
        public XmlSessionService(string jobId)
        {
            try
            {
                _filePath = PathHelper.GetSessionsListFilePath(jobId);
                // The "Global\" prefix makes the mutex visible across sessions. Path separators and
                // colons are removed from the path so the name is valid, for example C:\a\s.xml
                // becomes Global\XmlSession_C_a_s.xml.
                var mutexName = "Global\\XmlSession_" + _filePath.Replace("\\", "_").Replace("/", "_").Replace(":", "");
                _mutex = new Mutex(false, mutexName);
            }
            catch
            {
                // Suppress exceptions.
            }
        }

        private SessionCollection Load()
        {
            try
            {
                // A missing file is an empty history, so the first StartSession of a job returns
                // id 1.
                if (!File.Exists(_filePath))
                    return new SessionCollection();

                var serializer = new XmlSerializer(typeof(SessionCollection));

                // A parse error falls to the catch and yields an empty collection.
                using (var fs = new FileStream(_filePath, FileMode.Open, FileAccess.Read, FileShare.Read))
                    return (SessionCollection)serializer.Deserialize(fs);
            }
            catch
            {
                // Suppress exceptions.
                return new SessionCollection();
            }
        }

        private void Save(SessionCollection data)
        {
            try
            {
                var serializer = new XmlSerializer(typeof(SessionCollection));


                using (var fs = new FileStream(_filePath, FileMode.Create, FileAccess.Write, FileShare.None))
                    serializer.Serialize(fs, data);
            }
            catch
            {
                // Suppress exceptions.
            }
        }

        private int GetNextSessionId(SessionCollection data)
        {
            try
            {
                if (data.Sessions == null || data.Sessions.Count == 0)
                    return 1;

                // Ids that don't parse count as 0, so ids 1, 3 and x give max 3 and next id 4,
                // while a list of only unparseable ids gives 1.
                return data.Sessions.Select(s =>
                {
                    int.TryParse(s.SessionId, out int id);
                    return id;
                }).Max() + 1;
            }
            catch
            {
                // Suppress exceptions.
                return 1;
            }

        }

        public string StartSession()
        {
            try
            {
                // The mutex is held across load, id choice and save so two processes can't read
                // the same max and hand out the same id.
                _mutex.WaitOne();

                var data = Load();
                var newId = GetNextSessionId(data);

                var session = new SessionInfo
                {
                    SessionId = newId.ToString(),
                    StartTime = DateTime.UtcNow,
                    Status = "Running"
                };
                data.Sessions.Add(session);
                Save(data);

                return session.SessionId;
            }
            catch
            {
                // Suppress exceptions.
                return null;
            }

            finally
            {
                // ReleaseMutex throws if this thread doesn't own the mutex, as when WaitOne was
                // never reached, so that error is ignored.
                try { _mutex.ReleaseMutex(); } catch { }
            }
        }

        public void EndSession(string sessionId, string status = "Completed", string remark =null)
        {

            try
            {
                _mutex.WaitOne();

                var data = Load();
                var session = data.Sessions.FirstOrDefault(s => s.SessionId == sessionId);

                if (session != null)
                {
                    session.EndTime = DateTime.UtcNow;
                    session.Status = status;
                    session.Remark = remark;
                }
                // The file is rewritten even when no session matches the id, leaving its contents
                // unchanged.
                Save(data);

            }
            catch
            {
                // Suppress exceptions.
            }

            finally
            {
                try { _mutex.ReleaseMutex(); } catch { }
            }
        }

        public List<SessionInfo> GetAllSessions()
        {
            try
            {
                _mutex.WaitOne();
                return Load().Sessions;
            }
            catch
            {
                return new List<SessionInfo>();
            }

            finally
            {
                try { _mutex.ReleaseMutex(); } catch { }
            }
        }

        public SessionInfo GetRunningSession()
        {
            try
            {
                _mutex.WaitOne();
                // Returns the first record still marked Running in file order, or null if none is.
                return Load().Sessions.FirstOrDefault(s => s.Status == "Running");
            }
            catch
            {
                return null;
            }

            finally
            {
                try { _mutex.ReleaseMutex(); } catch { }
            }
        }


    }

}
