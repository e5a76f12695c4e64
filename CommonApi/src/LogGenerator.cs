/*
 * Appends timestamped lines to a per-job file in the job's MigrationLogs folder, holding a named
 * mutex around each write so that writers using the same prefix do not interleave. The file is
 * chosen on the first write and replaced by a new timestamped one once it grows past 10 MiB. Every
 * failure is swallowed, so WriteLog never throws.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.AccessControl;
using System.Threading;

namespace CommonApi
{
    public class LogGenerator
    {
        Mutex m_objMutex;
        string m_FilePath = "";
        string m_FileName = "";
        string CurrentFilePath = "";
        const int m_MaxFileSize = 10 * 1024 * 1024;
        string m_JobId = "";
        public LogGenerator(string FileNamePrefix, string JobId)
        {         
            m_FileName = FileNamePrefix;
            // A named mutex is shared with other instances and processes that open the same name,
            // so all loggers with this prefix take turns.
            m_objMutex = new Mutex(false, "MTXF" + FileNamePrefix);
            m_JobId = JobId;
        }

        public void WriteLog(string text, [CallerLineNumber] int lineNumber = 0, [CallerMemberName] string FunName = "")
        {
            try
            {
                m_objMutex.WaitOne();
                int currentThread = Thread.CurrentThread.ManagedThreadId;

                string logEntry = string.Join(" : ", DateTime.Now.ToString("dd MM yy HH:mm:ss"), FunName, currentThread, lineNumber.ToString(), text);

                if (string.IsNullOrEmpty(CurrentFilePath))
                {
                    // string.Join uses the prefix as the separator, so the name is the timestamp,
                    // then the prefix, then ".txt". If GetLogFilePath returns an empty string, the
                    // write throws and is swallowed, and the next call tries again.
                    string fileName = string.Join(m_FileName, DateTime.Now.ToString("yyyyMMdd_HHmmss"), ".txt");
                    CurrentFilePath = PathHelper.GetLogFilePath(m_JobId, fileName);
                }
                FileInfo fileInfo = new FileInfo(CurrentFilePath);
                if (!File.Exists(CurrentFilePath))
                {
                    File.Create(CurrentFilePath).Close();
                }
                if (fileInfo.Length > m_MaxFileSize)
                {
                    string fileName = string.Join(m_FileName, DateTime.Now.ToString("yyyyMMdd_HHmmss"), ".txt");
                    CurrentFilePath = PathHelper.GetLogFilePath(m_JobId, fileName);
                }
                File.AppendAllText(CurrentFilePath, Environment.NewLine + logEntry);
                return;
            }
            catch (Exception)
            {
                return;
            }
            finally
            {
                // The release is wrapped because it throws when this thread does not own the
                // mutex, e.g. when WaitOne itself failed.
                try
                {
                    m_objMutex.ReleaseMutex();
                }
                catch (Exception)
                {
                }
            }
        }
    }
}
