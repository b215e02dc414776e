/*
 * Appends one tab-separated line per entry to a log file whose path is read from the Pilot setting
 * "logFile" on every write. A single shared instance is exposed through SystemEventLog, and a
 * static lock keeps writes from different threads from interleaving. The WriteException overloads
 * format the exception, prefixed by any context, and log it through WriteMessage as an Error
 * entry, except the last overload, which keeps the type the caller passes.
 */
using System;
using System.Diagnostics;
using System.IO;
using LandaLin.Core.Utility;

namespace LandaLin.Core.Logger
{
    /// <summary>
    /// The server's log. Entries go to the file named by the Pilot key "logFile", one line each:
    /// time, type, event id, category, source and message.
    /// </summary>
    public class Logger
    {
        private static readonly Logger systemEventLog = new Logger();
        private static readonly object fileLock = new object();

        public static Logger SystemEventLog
        {
            get { return systemEventLog; }
        }

        public void WriteMessage(string source, string message, EventLogEntryType type, int eventId = 0, short category = 0)
        {
            // Carriage returns are dropped and each line feed gets a tab after it, so "a\r\nb" is
            // written as "a\n\tb" and continuation lines stay indented under the entry.
            string line = string.Format("{0:yyyy-MM-dd HH:mm:ss.fff}\t{1}\t{2}\t{3}\t{4}\t{5}",
                DateTime.Now, type, eventId, category, source, message.Replace("\r", "").Replace("\n", "\n\t"));
            lock (fileLock)
            {
                string path = Pilot.Access["logFile"];
                // File.AppendAllText does not create missing folders, so the log file's directory
                // is created first.
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
                File.AppendAllText(path, line + Environment.NewLine);
            }
        }

        public void WriteException(string source, Exception ex, int eventId = 0, short category = 0)
        {
            WriteMessage(source, ex.ToString(), EventLogEntryType.Error, eventId, category);
        }

        public void WriteException(string source, string context, Exception ex, int eventId = 0, short category = 0)
        {
            WriteMessage(source, context + " " + ex, EventLogEntryType.Error, eventId, category);
        }

        public void WriteException(string source, string context, Exception ex, EventLogEntryType type)
        {
            // No event id or category is passed here, so the entry is logged with 0 for both.
            WriteMessage(source, context + " " + ex, type);
        }
    }
}
