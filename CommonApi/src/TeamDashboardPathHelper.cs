/*
 * Returns per-job paths under <common application data>/<tool name>/Config/Jobs/<job> for
 * progress.json, ExecutionState.json and ActiveItems_All.json. Each method creates the job folder
 * if needed, adds the long-path prefix once the path reaches 260 characters, and prints the path
 * to the console. If anything throws, each method returns an empty string, so callers must check
 * for it.
 */
using System;
using System.IO;

namespace CommonApi
{
    public class TeamDashboardPathHelper
    {
        /// <summary>
        /// Returns Config/Jobs/&lt;guid&gt;/progress.json. The guid is used as given, so a null
        /// guid ends in the empty-string result.
        /// </summary>
        public static string GetProgressFilePath(string jobGUID)
        {
            try
            {
                string basePath = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                    ApplicationConfig.GetObject.GetToolObject().GetToolName()
                );

                string folderPath = Path.Combine(basePath, "Config", "Jobs", jobGUID);

                // Ensure folder exists
                if (!Directory.Exists(folderPath))
                {
                    Directory.CreateDirectory(folderPath);
                    Console.WriteLine("Directory created");

                }

                string filePath = Path.Combine(folderPath, "progress.json");
                filePath = LongPathHandler.EnsureLongPath(filePath);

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
        /// Names the same file as PathHelper.GetExecutionStateFilePath. This method adds the
        /// long-path prefix when the path is 260 characters or longer, while that one never does.
        /// </summary>
        public static string GetExecutionStatePath(string jobGUID)
        {
            try
            {
                string basePath = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                    ApplicationConfig.GetObject.GetToolObject().GetToolName()
                );

                string folderPath = Path.Combine(basePath, "Config", "Jobs", jobGUID);

                // Ensure folder exists
                if (!Directory.Exists(folderPath))
                {
                    Directory.CreateDirectory(folderPath);
                    Console.WriteLine("Directory created");

                }

                string filePath = Path.Combine(folderPath, "ExecutionState.json");
                filePath = LongPathHandler.EnsureLongPath(filePath);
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
        /// Returns one file per job, ActiveItems_All.json, whose name has no channel or chat part.
        /// </summary>
        public static string GetActiveItemsFilePath(string jobGuid)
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
                    jobGuid
                );

                Directory.CreateDirectory(folderPath);

                string filePath = Path.Combine(folderPath, "ActiveItems_All.json");

                // Ensure folder exists
                if (!Directory.Exists(folderPath))
                {
                    Directory.CreateDirectory(folderPath);
                    Console.WriteLine("Directory created");

                }

                filePath = LongPathHandler.EnsureLongPath(filePath);

                Console.WriteLine($"[PATH] {filePath}");

                return filePath;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[PATH ERROR] {ex.Message}");
                return string.Empty;
            }
        }
    }
}
