/*
 * Records per-channel and per-chat migration results for one job session as XML report files, with
 * one directory per team or user. Appends go to the file that PathHelper.GetNextSequenceFilePath
 * returns for a 10 MB limit, so one report can span several files. Reading loads every XML file in
 * the directory and concatenates the items. Both paths run under a system-wide named mutex per
 * directory. Failures are swallowed: adds give up silently, and reads return an empty list.
 */
using System;
using System.Collections.Generic;
using LocalOprations;
using CommonApi;
using System.IO;
using System.Threading;
using System.Xml.Serialization;
using System.Linq;

namespace LocalOprations
{
    /// <summary>
    /// Team report files have a TeamsReport root with one Channel element per item.
    /// </summary>
    [XmlRoot("TeamsReport")]
    public class TeamsReportCollection
    {
        [XmlElement("Channel")]
        public List<TeamsReportItems> Items { get; set; } = new();
    }

    [XmlRoot("UsersReport")]
    public class UsersReportCollection
    {
        [XmlElement("Chat")]
        public List<UsersReportItems> Items { get; set; } = new();
    }

    public class MigrationHistoryService
    {
        private readonly string _jobId;
        private readonly string _sessionId;
        /// <summary>
        /// Passed to the path helper as the size limit for one file: 10 * 1024 * 1024 = 10,485,760
        /// bytes.
        /// </summary>
        private const long MaxFileSize = 10 * 1024 * 1024; // 10 MB split
        /// <summary>
        /// Mutexes are cached per directory string for the life of the process, and all instances
        /// share the cache. This lock guards the dictionary.
        /// </summary>
        private static readonly object _mutexDictLock = new object();
        private static readonly Dictionary<string, Mutex> _mutexesByDirectory = new();

        public MigrationHistoryService(string jobId, string sessionId)
        {
            _jobId = jobId;
            _sessionId = sessionId;
        }

        /// <summary>
        /// The team_ and user_ prefixes keep team and user directories apart when ids coincide, for
        /// example team_42 and user_42.
        /// </summary>
        private string GetTeamsDirectory(string teamId)
        {
            return PathHelper.GetMigrationDetailsDirectoryPath(_jobId, _sessionId, $"team_{teamId}");
        }

        private string GetUsersDirectory(string userId)
        {
            return PathHelper.GetMigrationDetailsDirectoryPath(_jobId, _sessionId, $"user_{userId}");
        }

        public void AddTeamItem(string teamId, TeamsReportItems item)
        {
            try
            {
                var directory = GetTeamsDirectory(teamId);
                ExecuteWithMutex(directory, () =>
                {
                    // The target file is chosen inside the lock, so two writers cannot pick the
                    // same file and each overwrite the other's addition.
                    var filePath = PathHelper.GetNextSequenceFilePath(directory, MaxFileSize);
                    // The whole file is rewritten with the new item appended. If LoadXml throws,
                    // SaveXml never runs, and ExecuteWithMutex swallows the error.
                    var collection = LoadXml<TeamsReportCollection>(filePath);
                    collection.Items.Add(item);
                    SaveXml(filePath, collection);
                });
            }
            catch (Exception)
            {
            }
        }

        public List<TeamsReportItems> GetTeamReport(string teamId)
        {
            try
            {
                var directory = GetTeamsDirectory(teamId);
                return ExecuteWithMutex(directory, () =>
                {
                    var all = new List<TeamsReportItems>();
                    // Items come back in the order GetAllXmlFiles lists the files.
                    var xmlFiles = PathHelper.GetAllXmlFiles(directory);
                    foreach (var f in xmlFiles)
                    {
                        try
                        {
                            // A bad file throws from LoadXml, so it is skipped rather than
                            // aborting the whole report.
                            all.AddRange(LoadXml<TeamsReportCollection>(f).Items);
                        }
                        catch (Exception) { }
                    }
                    return all;
                }) ?? new List<TeamsReportItems>();
            }
            catch (Exception)
            {
                return new List<TeamsReportItems>();
            }
        }

        public void AddUserItem(string userId, UsersReportItems item)
        {
            try
            {
                var directory = GetUsersDirectory(userId);
                ExecuteWithMutex(directory, () =>
                {
                    var filePath = PathHelper.GetNextSequenceFilePath(directory, MaxFileSize);
                    var collection = LoadXml<UsersReportCollection>(filePath);
                    collection.Items.Add(item);
                    SaveXml(filePath, collection);
                });
            }
            catch (Exception)
            {
            }
        }

        public List<UsersReportItems> GetUserReport(string userId)
        {
            try
            {
                var directory = GetUsersDirectory(userId);
                return ExecuteWithMutex(directory, () =>
                {
                    var all = new List<UsersReportItems>();
                    var xmlFiles = PathHelper.GetAllXmlFiles(directory);
                    foreach (var f in xmlFiles)
                    {
                        try
                        {
                            all.AddRange(LoadXml<UsersReportCollection>(f).Items);
                        }
                        catch (Exception) { }
                    }
                    return all;
                }) ?? new List<UsersReportItems>();
            }
            catch (Exception)
            {
                return new List<UsersReportItems>();
            }
        }

        public List<UsersReportItems> GetUsersReportByStatus(string userId, string status)
        {
            // Status is matched by exact, case-sensitive string equality.
            return GetUserReport(userId).Where(x => x.Status == status).ToList();
        }

        public List<TeamsReportItems> GetTeamsReportByStatus(string teamId, string status)
        {
            return GetTeamReport(teamId).Where(x => x.Status == status).ToList();
        }

        /// <summary>
        /// A missing path yields an empty collection, so the first append to a new sequence file
        /// starts from nothing.
        /// </summary>
        private T LoadXml<T>(string path) where T : new()
        {
            if (!File.Exists(path))
            {
                return new T();
            }

            var serializer = new XmlSerializer(typeof(T));
            using var stream = new System.IO.FileStream(
                LongPathHandler.EnsureLongPath(path), System.IO.FileMode.Open,
                System.IO.FileAccess.Read, System.IO.FileShare.Read);
            // Any read or parse failure throws, so an append leaves that file's rows as they are.
            return (T)serializer.Deserialize(stream);
        }

        private void SaveXml<T>(string path, T data)
        {
            var serializer = new XmlSerializer(typeof(T));
            using var stream = new System.IO.FileStream(
                LongPathHandler.EnsureLongPath(path), System.IO.FileMode.Create,
                System.IO.FileAccess.Write, System.IO.FileShare.None);
            serializer.Serialize(stream, data);
        }

        private Mutex GetMutex(string directory)
        {
            lock (_mutexDictLock)
            {
                if (!_mutexesByDirectory.TryGetValue(directory, out var mutex))
                {
                    // Path separators are replaced, and names longer than the OS limit make the
                    // Mutex constructor throw, which the callers swallow.
                    var sanitizedName = "Global\\MigrationHistory_" + directory.Replace("\\", "_").Replace("/", "_");
                    mutex = new Mutex(false, sanitizedName);
                    _mutexesByDirectory[directory] = mutex;
                }
                return mutex;
            }
        }

        private void ExecuteWithMutex(string directory, Action action)
        {
            var mutex = GetMutex(directory);
            try
            {
                // WaitOne has no timeout, so a holder that never releases blocks here
                // indefinitely. If a process died holding the mutex, WaitOne throws
                // AbandonedMutexException while the lock is taken. The action is then skipped, and
                // the finally releases the lock.
                mutex.WaitOne();
                action();
            }
            catch (Exception)
            {
            }
            finally
            {
                mutex.ReleaseMutex();
            }
        }

        private T ExecuteWithMutex<T>(string directory, Func<T> func)
        {
            var mutex = GetMutex(directory);
            try
            {
                mutex.WaitOne();
                return func();
            }
            catch (Exception)
            {
                // On failure the caller gets null, not an empty list; the report getters turn it
                // into an empty list.
                return default(T);
            }
            finally
            {
                mutex.ReleaseMutex();
            }
        }
    }
}
