using System;
using System.IO;

namespace MelviRix.Log
{
    /// <summary>
    /// Appends one time-stamped line per entry to a log file beside the program. Safe to call from
    /// several threads.
    /// </summary>
    public class LogWriter
    {
        private static readonly LogWriter instance = new LogWriter(Path.Combine(AppContext.BaseDirectory, "DAQEngine.log"));

        private readonly object lockObject = new object();
        private readonly string logFilePath;

        private LogWriter(string logFilePath)
        {
            this.logFilePath = logFilePath;
        }

        public static LogWriter Instance
        {
            get { return instance; }
        }

        public void WriteToLog(EventLogEntryType type, string message)
        {
            string line = String.Format("{0:yyyy-MM-dd HH:mm:ss.fff} [{1}] {2}", DateTime.Now, type, message);
            lock (this.lockObject)
            {
                try
                {
                    File.AppendAllText(this.logFilePath, line + Environment.NewLine);
                }
                catch (IOException)
                {
                    // A log that cannot be written must not stop the engine.
                }
                catch (UnauthorizedAccessException)
                {
                }
            }
        }

        public void WriteToLog(Exception e)
        {
            WriteToLog(EventLogEntryType.Warning, e.ToString());
        }
    }
}
