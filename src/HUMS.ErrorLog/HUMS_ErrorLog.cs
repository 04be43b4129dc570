/*
 * Appends timestamped messages, optionally with exception details, to one log file opened when the
 * class is first used. The static constructor builds the path from app settings (folder defaulting
 * to .\log\, name to OBCU_SIM), deletes an existing file of 1 MiB or more, and opens an append
 * writer that LogMessage writes to and flushes on each call. Errors in setup and in writing are
 * swallowed.
 */
using System;
using System.Configuration;
using System.IO;
using System.Text;

namespace HUMS.ErrorLog
{
    public class HUMS_ErrorLog
    {
        protected static string logFileName;

        protected static StreamWriter logWriter;

        private static string LogPath
        {
            get
            {
                string path = ConfigurationManager.AppSettings["logpath"];
                if (string.IsNullOrEmpty(path))
                {
                    // Relative default, resolved against the process working directory.
                    path = ".\\log\\";
                }
                return path;
            }
        }
        private static string LogFilePrefix
        {
            get
            {
                return ConfigurationManager.AppSettings["logfileroot"];
            }
        }
        static HUMS_ErrorLog()
        {
            logFileName = string.Empty;
            logWriter = null;
            InitLogFile();
        }
        private static void InitLogFile()
        {
            try
            {
                string logPath = LogPath;
                string logFilePrefix = LogFilePrefix;
                // Does nothing when the folder already exists, so repeated starts are fine.
                Directory.CreateDirectory(logPath);
                StringBuilder stringBuilder = new StringBuilder(256);
                stringBuilder.Append(logPath);
                if (logFilePrefix != null)
                {
                    stringBuilder.Append(logFilePrefix);
                }
                else
                {
                    stringBuilder.Append("OBCU_SIM");
                }
                stringBuilder.Append(".log");
                logFileName = stringBuilder.ToString();
                if (File.Exists(logFileName))
                {
                    long logFileLength = new FileInfo(logFileName).Length;
                    // 1048576 bytes is 1 MiB; a file at or above this size is deleted so the log
                    // restarts empty instead of growing without bound.
                    if (logFileLength >= 1048576L)
                    {
                        File.Delete(logFileName);
                    }
                }
                // FileShare.Read lets other processes read the log while this writer holds it
                // open.
                logWriter = new StreamWriter(File.Open(logFileName, FileMode.Append, FileAccess.Write, FileShare.Read));
            }
            catch
            {
            }
        }
        public string LogMessage(Exception e, string message, params object[] list)
        {
            string formattedMessage = string.Empty;
            StringBuilder stringBuilder = new StringBuilder(1024);
            try
            {
                // If formatting throws, the catch leaves the builder empty and an empty string is
                // returned.
                formattedMessage = string.Format(message, list);
                stringBuilder.AppendFormat("{0} : {1}\r\n", DateTime.Now.ToString(), formattedMessage);
                if (e != null)
                {
                    string innerExceptionText = "None";
                    if (e.InnerException != null)
                    {
                        innerExceptionText = e.InnerException.Source + ": " + e.InnerException.Message;
                    }
                    stringBuilder.AppendFormat("Exception : {0}.\r\nSource: {1}.\r\nInner Exception: {2}\r\n", e.Message, e.Source, innerExceptionText);
                }
                // When the file could not be opened, logWriter is null; the write throws and is
                // swallowed, but the built text is still returned.
                logWriter.Write(stringBuilder.ToString());
                logWriter.Flush();
            }
            catch
            {
            }
            return stringBuilder.ToString();
        }
    }
}
