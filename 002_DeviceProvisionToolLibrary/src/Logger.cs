using System;
using System.IO;

namespace DeviceProvisionToolLibrary
{
    public  class Logger
    {
        private static readonly object LockFile = new object();
        public string FilePath { get; set; }
        public string FileName { get; set; }
        public string LogPath { get; set; }
        private string logPath;
        private int logSize;
        public Logger()
        {

        }
        public Logger(string logPath)
        {
            LogPath = logPath;
        }

        public void LogEvent(string format, params object[] arg)
        {
            LogEvent(string.Format(format, arg));
        }

        public void LogEvent(string message)
        {

            try
            {
                // format log path
                if (string.IsNullOrEmpty(LogPath))
                {
                    LogPath = string.Format("{0}\\{0:yyyy}\\{0:MM}\\{0:yyyy-MM-dd}.txt", AppDomain.CurrentDomain.BaseDirectory,
                        DateTime.Now);
                }

                // create directory on demand
                var log = new FileInfo(LogPath);
                if (!log.Directory.Exists)
                {
                    log.Directory.Create();
                }

                // append message to log
                lock (LockFile)
                {
                    using (
                        var stream = new FileStream(LogPath, FileMode.Append, FileAccess.Write,
                            FileShare.ReadWrite))
                    {
                        using (var buffer = new StreamWriter(stream))
                        {
                            var log2L = string.Format("{0} {1}", DateTime.Now.ToString("o"), message) + Environment.NewLine;
                            buffer.WriteLine(log2L);
                        }
                        stream.Close();
                    }
                }
            }
            catch (Exception)
            {
            }
        }
        public void SetLogPath(string logPath)
        {
            System.Console.Write("Logger : SetLogPath");
            this.logPath = logPath;
        }

        public void SetLogSize(int logSize)
        {
            System.Console.Write("Logger : SetLogSize");
            this.logSize = logSize;
        }
    }
}
