/*
 * Collects the message text of each log entry passed to TraceData into one static list shared by
 * all instances, and discards plain text writes.
 */
using System.Collections.Generic;
using System.Diagnostics;
using Microsoft.Practices.EnterpriseLibrary.Logging;
using Microsoft.Practices.EnterpriseLibrary.Logging.TraceListeners;

namespace Tests.Support
{
    /// <summary>
    /// Named in app.config for the "RI" category: keeps every message the Logger hands it.
    /// </summary>
    public class RecordingTraceListener : CustomTraceListener
    {
        /// <summary>
        /// Static, so tests can read it without the listener instance; nothing here clears it.
        /// </summary>
        public static readonly List<string> Messages = new List<string>();

        /// <summary>
        /// Deliberately empty: raw text is not recorded.
        /// </summary>
        public override void Write(string message)
        {
        }

        public override void WriteLine(string message)
        {
        }

        public override void TraceData(TraceEventCache eventCache, string source, TraceEventType eventType, int id, object data)
        {
            // Locks the shared list so concurrent log calls add entries one at a time.
            lock (Messages)
            {
                // Expects data to be a LogEntry; any other type throws InvalidCastException.
                Messages.Add(((LogEntry)data).Message);
            }
        }
    }
}
