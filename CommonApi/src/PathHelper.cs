/*
 * Builds and creates the folders the tool uses and returns paths inside them. Job state lives
 * under the common application data folder (ProgramData on Windows), in a folder named by
 * ApplicationConfig's tool name, laid out as Config/Jobs/<job>/... with sessions, mapping files
 * and logs below. Backup output goes under a caller-given root in Teams, Users-Chat, Group-Chats
 * and Resources folders, with names cleaned by SanitizeForPath. Most methods catch every exception
 * and return an empty string or null, so callers must check the result. GetAllXmlFiles and
 * GetNextSequenceFilePath manage a numbered 0.xml, 1.xml, ... sequence and do not catch
 * exceptions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;

namespace CommonApi
{
    public class PathHelper
    {

        /// <summary>
        /// Returns &lt;base&gt;/config/jobs/&lt;jobId&gt;/sessions.xml and creates the folder. The
        /// path gets the long-path prefix only when it reaches 260 characters. Any failure returns
        /// an empty string.
        /// </summary>
        public static string GetSessionsListFilePath(string jobId)
        {
            string filePath = "";

            try
            {
                // The base folder is built the same way in every method here; if ApplicationConfig
                // throws, the catch returns an empty path.
                string basePath = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                    (ApplicationConfig.GetObject.GetToolObject().GetToolName())
                );

                // Uses lower-case config and jobs. Windows paths are case-insensitive by default,
                // so this resolves to the same Config/Jobs folder the other methods use.
                string relativePath = Path.Combine("config", "jobs", jobId);
                string folderPath = Path.Combine(basePath, relativePath);

                if (!Directory.Exists(folderPath))
                    Directory.CreateDirectory(folderPath);

                filePath = LongPathHandler.EnsureLongPath(
                        Path.Combine(folderPath, "sessions.xml"));
            }
            catch (Exception)
            {
            }

            return filePath;
        }

        /// <summary>
        /// The teams and users mapping files share the folder
        /// Config/Jobs/&lt;job&gt;/sessions/&lt;session&gt; and differ only in file name. An empty
        /// string comes back on any failure, including a null id, which makes Path.Combine throw.
        /// </summary>
        public static string GetTeamsMappingFilePath(string JobGUID, string sessionId)
        {
            string filePath = "";
            try
            {
                string basePath = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                    (ApplicationConfig.GetObject.GetToolObject().GetToolName()));
                string relativePath = Path.Combine("Config", "Jobs", JobGUID, "sessions", sessionId);
                string folderPath = Path.Combine(basePath, relativePath);
                if (!Directory.Exists(folderPath))
                {
                    Directory.CreateDirectory(folderPath);
                }
                filePath = LongPathHandler.EnsureLongPath(
                         Path.Combine(folderPath, "TeamsMappingListSession.XML"));
                   
                
            }
            catch (Exception)
            {
            }
            return filePath;
        }

        public static string GetUsersMappingFilePath(string JobGUID, string sessionId)
        {
            string filePath = "";
            try
            {
                string basePath = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                    (ApplicationConfig.GetObject.GetToolObject().GetToolName()));
                string relativePath = Path.Combine("Config", "Jobs", JobGUID, "sessions", sessionId);
                string folderPath = Path.Combine(basePath, relativePath);
                if (!Directory.Exists(folderPath))
                {
                    Directory.CreateDirectory(folderPath);
                }
                filePath = LongPathHandler.EnsureLongPath(
                        Path.Combine(folderPath, "UsersMappingListSession.XML"));
                    
            }
            catch (Exception)
            {
            }
            return filePath;
        }

        /// <summary>
        /// Returns Config/Jobs/&lt;guid&gt;/job_&lt;guid&gt;.json, with the guid in both the folder
        /// and the file name. Errors are printed to the console and give an empty string.
        /// </summary>
        public static string GetJobFilePath(string jobGUID) {
            try
            {
                string basePath = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                    (ApplicationConfig.GetObject.GetToolObject().GetToolName()));
                string folderPath = Path.Combine(basePath ,"Config" ,"Jobs", jobGUID );
                if (!Directory.Exists(folderPath))
                {
                    Directory.CreateDirectory(folderPath);
                }
                string FilePath = LongPathHandler.EnsureLongPath(Path.Combine(folderPath, $"job_{jobGUID}.json"));
                return FilePath;

            }
            catch (Exception ex)
            {
                Console.WriteLine("[PATH ERROR] " + ex.Message);
                return string.Empty;
            }
        }


        // Common meta file for all jobs
        public static string GetJobStatusMetaDataPath()
        {
            try
            {
                string basePath = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                    (ApplicationConfig.GetObject.GetToolObject().GetToolName()));
                // JD.json sits directly in Config/Jobs, beside the per-job folders, so the same
                // path is returned for every job.
                string folderPath = Path.Combine(basePath, "Config", "Jobs");


                if (!Directory.Exists(folderPath))
                {
                    Directory.CreateDirectory(folderPath);
                    Console.WriteLine("Directory created");

                }

                // Directory.CreateDirectory does nothing when the folder already exists, so
                // calling it again after the check has no effect.
                Directory.CreateDirectory(folderPath);

                string FilePath = LongPathHandler.EnsureLongPath(Path.Combine(folderPath, $"JD.json"));
                return FilePath;

            }
            catch (Exception ex)
            {
                Console.WriteLine("[META PATH ERROR] " + ex.Message);
                return string.Empty;
            }
        }

        public static string GetLogFilePath(string jobGUID, string fileNameWithExtAndWithoutDir)
        {
            try
            {
                string basePath = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                    ApplicationConfig.GetObject.GetToolObject().GetToolName()
                );

                string folderPath = Path.Combine(
                    basePath,
                    "Config",
                    "Jobs",
                    jobGUID,
                    "MigrationLogs"
                );

                Directory.CreateDirectory(folderPath);

                string filePath = Path.Combine(folderPath, fileNameWithExtAndWithoutDir);
                Console.WriteLine($"[LOG PATH] {filePath}");
                return filePath;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[LOG PATH ERROR] {ex}");
                return string.Empty;
            }
        }


        /// <summary>
        /// Returns Config/Cred/cred.json, a single path outside the job folders.
        /// </summary>
        public static string GetSaveCredFilePath()
        {
            try
            {
                string basePath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                (ApplicationConfig.GetObject.GetToolObject().GetToolName()));

                string folderPath = Path.Combine(
                    basePath,
                    "Config",
                    "Cred"
                );


                if (!Directory.Exists(folderPath))
                {
                    Directory.CreateDirectory(folderPath);
                    Console.WriteLine("Directory created");

                }

                Directory.CreateDirectory(folderPath);

                string FilePath = LongPathHandler.EnsureLongPath(Path.Combine(folderPath, $"cred.json"));
                return FilePath;

            }
            catch (Exception ex)
            {
                Console.WriteLine("[META PATH ERROR] " + ex.Message);
                return string.Empty;
            }
        }

        /// <summary>
        /// Returns Config/Jobs/&lt;guid&gt;/ResourceStateSyncFile.json after creating the folder.
        /// The path is not long-path prefixed.
        /// </summary>
        public static string GetResourceStateSync(string jobGUID)
        {
            try
            {
                string basePath = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                    ApplicationConfig.GetObject.GetToolObject().GetToolName()
                );

                string folderPath = Path.Combine(basePath, "Config", "Jobs", jobGUID);
                Directory.CreateDirectory(folderPath);

                string filePath = Path.Combine(folderPath, "ResourceStateSyncFile.json");

                // Ensure folder exists
                if (!Directory.Exists(folderPath))
                {
                    Directory.CreateDirectory(folderPath);
                    Console.WriteLine("Directory created");
                }

                Console.WriteLine($"[PATH] {filePath}");

                return filePath;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[PATH ERROR] {ex.Message}");
                return string.Empty;
            }
        }

        /// <summary>
        /// Names the same ExecutionState.json file as TeamDashboardPathHelper.GetExecutionStatePath
        /// but never adds the long-path prefix, so for long paths the two methods return strings of
        /// different form.
        /// </summary>
        public static string GetExecutionStateFilePath(string jobGUID)
        {
            try
            {
                string basePath = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                    ApplicationConfig.GetObject.GetToolObject().GetToolName()
                );

                string folderPath = Path.Combine(basePath, "Config", "Jobs", jobGUID);
                Directory.CreateDirectory(folderPath);

                string filePath = Path.Combine(folderPath, "ExecutionState.json");

                // Ensure folder exists
                if (!Directory.Exists(folderPath))
                {
                    Directory.CreateDirectory(folderPath);
                    Console.WriteLine("Directory created");
                }

                Console.WriteLine($"[PATH] {filePath}");

                return filePath;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[PATH ERROR] {ex.Message}");
                return string.Empty;
            }
        }

        /// <summary>
        /// Output folders below the caller's root are created on demand and returned as plain
        /// combined paths. A null root or an unusable name makes these methods print the error and
        /// return null.
        /// </summary>
        public static string getResourceFolder(string outputFolderRoot) {
            try {
                var folderPath = Path.Combine(outputFolderRoot, "Resources");
                Directory.CreateDirectory(folderPath);
                return folderPath;
            } catch (Exception ex) {
                Console.WriteLine("[Execption] :"+ex.Message);
                return null;
            }        
        }

            public static string getChannelsFolder(string outputFolderRoot ,string teamsDisplayName, string channelDispalyName)
            {
                try
                {
                    // The team and channel names are cleaned separately before joining, giving
                    // <root>/Teams/<team>/<channel>.
                    var folderPath = Path.Combine(outputFolderRoot, "Teams", SanitizeForPath(teamsDisplayName), SanitizeForPath(channelDispalyName));
                    Directory.CreateDirectory(folderPath);
                    return folderPath;
                }
                catch (Exception ex)
                {
                    Console.WriteLine("[Execption] :" + ex.Message);
                    return null;
                }
            }

        public static string getUserChatsFolder(string outputFolderRoot, string UserEmail)
        {
            try
            {
                var folderPath = Path.Combine(outputFolderRoot, "Users-Chat", SanitizeForPath(UserEmail));
                Directory.CreateDirectory(folderPath);
                return folderPath;
            }
            catch (Exception ex)
            {
                Console.WriteLine("[Execption] :" + ex.Message);
                return null;
            }
        }

            /// <summary>
            /// Group chats get their own top-level Group-Chats folder, separate from the
            /// Users-Chat/&lt;email&gt;/Groups folders built by getUserGroupFolder.
            /// </summary>
            public static string getGroupChatsFolder(string outputFolderRoot, string groupName)
            {
                try
                {
                    var folderPath = Path.Combine(outputFolderRoot, "Group-Chats",  SanitizeForPath(groupName) );
                    Directory.CreateDirectory(folderPath);
                    return folderPath;
                }
                catch (Exception ex)
                {
                    Console.WriteLine("[Execption] :" + ex.Message);
                    return null;
                }
            }

            /// <summary>
            /// Returns Config/Jobs/&lt;job&gt;/sessions/&lt;session&gt;/&lt;mapping id&gt;,
            /// creating it first. The bare catch turns every failure into an empty string.
            /// </summary>
            public static string GetMigrationDetailsDirectoryPath(string jobId, string sessionId, string UserMappingId)
            {
                try
                {
                    string basePath = Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                        ApplicationConfig.GetObject.GetToolObject().GetToolName()
                    );
                    string folderPath = Path.Combine(basePath, "Config", "Jobs", jobId, "sessions", sessionId , UserMappingId);
                    Directory.CreateDirectory(folderPath);
                    return LongPathHandler.EnsureLongPath(folderPath);
                }
                catch {
                    return string.Empty;
                }
                
                
    }
        
        /// <summary>
        /// Picks the XML file to write next. Example: with 0.xml, 1.xml and 2.xml present and 2.xml
        /// at or above maxFileSize, it returns &lt;dir&gt;/3.xml; below the limit it returns 2.xml.
        /// In an empty folder GetAllXmlFiles yields 0.xml, which does not exist yet and is returned
        /// as is.
        /// </summary>
        public static string GetNextSequenceFilePath(string directory, long maxFileSize) {
         
            directory = LongPathHandler.EnsureLongPath(directory);
            // Last() cannot meet an empty list, because GetAllXmlFiles adds 0.xml when none exist.
            // Files whose names are not integers sort after the numbered ones, so such a file
            // would be the one picked here.
            string maxSeqXmlFilePath_Latest = GetAllXmlFiles(directory).Last();
            string maxSeqXmlFilePath = LongPathHandler.EnsureLongPath(maxSeqXmlFilePath_Latest);
            // A file that does not exist yet has no size to check, so it is returned for the
            // caller to create.
            if (!(File.Exists(maxSeqXmlFilePath)))
                return maxSeqXmlFilePath;

            FileInfo fInfo = new FileInfo(maxSeqXmlFilePath);
            if (fInfo.Length >= maxFileSize)
            {
                // The number is read from the unprefixed path. TryParse leaves 0 when the name is
                // not an integer, which makes the next file 1.xml.
                int.TryParse(Path.GetFileNameWithoutExtension(maxSeqXmlFilePath_Latest), out int previousLargeFileSeqNum);
                int newSeq = previousLargeFileSeqNum + 1;
                string newPath = Path.Combine(directory, $"{newSeq}.xml");
                return LongPathHandler.EnsureLongPath(newPath);
            }

            return maxSeqXmlFilePath;
        }

        /// <summary>
        /// Creates the folder if needed, so it can be called on a folder that does not exist yet.
        /// Exceptions from the file-system calls propagate to the caller.
        /// </summary>
        public static List<string> GetAllXmlFiles(string directory)
        {
            directory = LongPathHandler.EnsureLongPath(directory);
            if (!Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }
                

            var files = Directory.GetFiles(directory, "*.xml");

            // Order them numerically: 0.xml, 1.xml, 2.xml ...
            List<string> lXmlFileArr = files
                .OrderBy(f =>
                {
                    // The numeric sort keeps 10.xml after 2.xml, where a plain string sort would
                    // put it first. Names that do not parse get int.MaxValue and go to the end.
                    int num;
                    return int.TryParse(Path.GetFileNameWithoutExtension(f), out num)
                        ? num
                        : int.MaxValue;
                })
                .ToList();

            // If no XML files exist, create "0.xml"
            if (lXmlFileArr.Count == 0)
            {
                // Only the path is added and no file is written, so 0.xml exists on disk only once
                // a caller writes to it.
                string newFilePath = Path.Combine(directory, "0.xml");
                lXmlFileArr.Add(newFilePath);
            }

            return lXmlFileArr;
        }


        /// <summary>
        /// Returns &lt;root&gt;/Users-Chat/&lt;email&gt;/Groups/&lt;group&gt;, nesting a user's
        /// group folders under that user's chat folder.
        /// </summary>
        public static string getUserGroupFolder(string outputFolderRoot, string UserEmail, string groupName)
            {
                try
                {
                    var folderPath = Path.Combine(outputFolderRoot, "Users-Chat", SanitizeForPath(UserEmail), "Groups", SanitizeForPath(groupName));
                    if (!Directory.Exists(folderPath))
                    {
                        Directory.CreateDirectory(folderPath);
                    }


                    return folderPath;
                }
                catch (Exception ex)
                {
                    Console.WriteLine("[Execption] :" + ex.Message);
                    return null;
                }
            }


            /// <summary>
            /// Replaces each character reported by Path.GetInvalidFileNameChars with '_', e.g.
            /// "Sales/Q1" becomes "Sales_Q1". Names that differ only in such characters map to the
            /// same folder. A null input throws, and the calling methods catch that and return
            /// null.
            /// </summary>
            private static string SanitizeForPath(string input)
            {
                foreach (var c in Path.GetInvalidFileNameChars())
                    input = input.Replace(c, '_');
                return input;
            }

        }
    }
