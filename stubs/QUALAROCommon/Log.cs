// Replacement for the maker's QUALAROCommon.Log: a plain text log file, one line per entry.
using System;
using System.IO;

namespace QUALAROCommon
{
    public class Log
    {
        public enum LogKind { Debug, Info, Warn, Error }

        private readonly string path;
        private readonly bool debugMode;
        private readonly object sync = new object();

        /// <summary>
        /// The log file is mainLogFolder/logFolder/filename; the folders are created when missing.
        /// </summary>
        public Log(string mainLogFolder, string logFolder, string filename, bool debugMode)
        {
            string folder = Path.Combine(mainLogFolder ?? "", logFolder ?? "");
            if (folder.Length > 0) Directory.CreateDirectory(folder);
            path = Path.Combine(folder, filename);
            this.debugMode = debugMode;
        }

        /// <summary>
        /// Appends "time kind caller message"; Debug lines are written in debug mode only.
        /// </summary>
        public void AddLine(LogKind kind, string message, string caller)
        {
            if (kind == LogKind.Debug && !debugMode) return;
            string line = string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} {1,-5} [{2}] {3}{4}",
                DateTime.Now, kind, caller, message, Environment.NewLine);
            lock (sync)
                File.AppendAllText(path, line);
        }
    }
}
