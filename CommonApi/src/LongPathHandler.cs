using System;
using System.IO;

namespace CommonApi
{
    public class LongPathHandler
    {
        /// <summary>
        /// The \\?\ prefix lets Win32 file APIs accept paths longer than MAX_PATH (260).
        /// </summary>
        private const string LongPathPrefix = "\\\\?\\";

        // File handling
        public void HandleLongFilePath(ref string path)
        {
            try
            {
                if (path.Length > 260)
                {
                    path = EnsureLongPath(path);
                }
            }
            catch (Exception)
            {
            }
        }

        // Directory handling
        public void HandleLongFolderPath(ref string path)
        {
            try
            {
                if (path.Length > 260)
                {
                    path = EnsureLongPath(path);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Adds the long-path prefix to rooted paths of 260 characters or more. Blank and relative
        /// paths are returned unchanged, a path that already has the prefix is not prefixed
        /// again, and a network path (\\server\share) takes the \\?\UNC\ form.
        /// </summary>
        public static string EnsureLongPath(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
                return path;

            // Relative path? leave as is
            if (!Path.IsPathRooted(path))
                return path;

            // GetFullPath normalizes "..", ".", and separators before the length is measured.
            string fullPath = Path.GetFullPath(path);

            if (fullPath.Length >= 260 && !fullPath.StartsWith(LongPathPrefix))
            {
                return fullPath.StartsWith("\\\\") ? LongPathPrefix + "UNC\\" + fullPath.Substring(2) : LongPathPrefix + fullPath;
            }

            return fullPath;
        }
    }
}
