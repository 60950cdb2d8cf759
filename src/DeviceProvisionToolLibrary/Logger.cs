/*
 * Appends timestamped messages to a text file. The file is the fixed LogPath when one is set, or
 * otherwise a per-day file in year and month folders under the application base directory. One
 * static lock serializes writes from all instances, and the log directory is created on demand.
 * Any failure while resolving or writing the file is swallowed.
 */
using System;
using System.IO;

namespace DeviceProvisionToolLibrary
{
    public  class Logger
    {
        /// <summary>
        /// Static, so every Logger in the process shares this one lock rather than having one per
        /// instance.
        /// </summary>
        private static readonly object LockFile = new object();
        public string FilePath { get; set; }
        public string FileName { get; set; }
        public string LogPath { get; set; }
        private int logSize;
        public Logger()
        {

        }
        public Logger(string logPath)
        {
            LogPath = logPath;
        }

        /// <summary>
        /// The format string is expanded before the try block, so a format or argument mismatch
        /// throws to the caller instead of being swallowed.
        /// </summary>
        public void LogEvent(string format, params object[] arg)
        {
            LogEvent(string.Format(format, arg));
        }

        public void LogEvent(string message)
        {

            try
            {
                // format log path: without a set path, the day's file
                string path = LogPath;
                if (string.IsNullOrEmpty(path))
                {
                    // Without a LogPath the file is BaseDirectory\yyyy\MM\yyyy-MM-dd.txt for the
                    // current local date, which gives one file per day.
                    path = string.Format("{0}\\{1:yyyy}\\{1:MM}\\{1:yyyy-MM-dd}.txt", AppDomain.CurrentDomain.BaseDirectory,
                        DateTime.Now);
                }

                // create directory on demand
                var log = new FileInfo(path);
                if (!log.Directory.Exists)
                {
                    log.Directory.Create();
                }

                // append message to log
                lock (LockFile)
                {
                    // Each call opens and closes the file. FileShare.ReadWrite lets other readers
                    // and writers keep it open in the meantime.
                    using (
                        var stream = new FileStream(path, FileMode.Append, FileAccess.Write,
                            FileShare.ReadWrite))
                    {
                        using (var buffer = new StreamWriter(stream))
                        {
                            // Uses the round-trip "o" timestamp. Because logLine already ends in a
                            // newline and WriteLine adds another, each entry is followed by a
                            // blank line.
                            var logLine = string.Format("{0} {1}", DateTime.Now.ToString("o"), message) + Environment.NewLine;
                            buffer.WriteLine(logLine);
                        }
                        stream.Close();
                    }
                }
            }
            catch (Exception)
            {
            }
        }
        /// <summary>
        /// Takes effect on the next LogEvent call, since the path is read afresh on every call.
        /// </summary>
        public void SetLogPath(string logPath)
        {
            System.Console.Write("Logger : SetLogPath");
            LogPath = logPath;
        }

        public void SetLogSize(int logSize)
        {
            System.Console.Write("Logger : SetLogSize");
            this.logSize = logSize;
        }
    }
}
