/*
 * Writes information and error entries to the Windows event log under a configurable source and
 * log name, and sets that log's size and overflow policy. Every write first registers the source
 * if it is missing. Every write swallows its failures, so logging never throws to callers. The
 * names are static and shared, so changing them affects every later entry from any caller.
 */
using System.Diagnostics;
using System;
using System.Linq;

namespace File_Transfer_Manager
{
    public class EventLogger
    {
        #region Declarations
        /// <summary>
        /// Default log and source names; ExportManager replaces them only when it is given
        /// non-empty values.
        /// </summary>
        private static string _log = "File Transfer Application";
        private static string _source = "FTA";

        public static string EventSourceName
        {
            get { return _source; }
            set { _source = value; }
        }

        public static string EventLogName
        {
            get { return _log; }
            set { _log = value; }
        }
        #endregion

        public static void ReportServiceStarted(string serviceName)
        {
            Information(string.Format("{0} service started", serviceName));
        }

        public static void ReportServiceStopped(string serviceName)
        {
            Information(string.Format("{0} service stopped", serviceName));
        }

        public static void ReportServiceStopping(string serviceName)
        {
            Information(string.Format("{0} stopping service", serviceName));
        }

        #region Writing
        public static void Information(string message)
        {
            try
            {
                // Creating a source needs administrative rights. If it fails, the empty catch
                // drops both the error and the message.
                if (!EventLog.SourceExists(_source))
                { EventLog.CreateEventSource(_source, _log); }

                EventLog.WriteEntry(_source, message, EventLogEntryType.Information);
            }
            catch { }
        }

        /// <summary>
        /// Writes an Error entry. This overload is chosen only when sendMessage is passed, as in
        /// ReportError(x, false); a one-argument call binds to the overload below.
        /// </summary>
        public static void Write(string message, bool sendMessage = true)
        {
            try
            {
                if (!EventLog.SourceExists(_source))
                { EventLog.CreateEventSource(_source, _log); }

                EventLog.WriteEntry(_source, message, EventLogEntryType.Error);
            }
            catch { }
        }

        public static void Write(string message)
        {
            try
            {
                if (!EventLog.SourceExists(_source))
                { EventLog.CreateEventSource(_source, _log); }

                EventLog.WriteEntry(_source, message, EventLogEntryType.Error);
            }
            catch { }
        }

        public static void ReportError(Exception x, bool sendMessage = true) { Write(string.Format("{0}{1}{2}", x.Message, Environment.NewLine, x.StackTrace), sendMessage); }

        public static void ReportError(Exception x) { Write(string.Format("{0}{1}{2}", x.Message, Environment.NewLine, x.StackTrace)); }

        /// <summary>
        /// The file name line is followed by a new line before the message and again before the
        /// stack trace, because {1} is used twice.
        /// </summary>
        public static void ReportError(string fileName, Exception x) { Write(string.Format("File {0} produced the following error:-{1}{2}{1}{3}", fileName, Environment.NewLine, x.Message, x.StackTrace)); }
        #endregion

        public static void CheckErrorLogSettings()
        {
            try
            {
                if (!EventLog.SourceExists(_source))
                { EventLog.CreateEventSource(_source, _log); }

                // First throws when no log has that display name, and the empty catch then skips
                // the size and policy changes.
                var log = EventLog.GetEventLogs().Where(x => x.LogDisplayName == _log).First();
                if (log != null)
                {
                    // 10240 KB is 10 MB; once the log reaches that size, old entries are
                    // overwritten as needed.
                    log.MaximumKilobytes = 10240;
                    log.ModifyOverflowPolicy(OverflowAction.OverwriteAsNeeded, 0);
                }
            }
            catch { }
        }
    }
}
