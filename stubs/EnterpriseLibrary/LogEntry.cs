// Stand-in for Enterprise Library Logging (not served by any registry): the log entry that
// Logger hands to the configured trace listeners.
using System;
using System.Collections.Generic;

namespace Microsoft.Practices.EnterpriseLibrary.Logging
{
    public class LogEntry
    {
        public LogEntry()
        {
            this.Categories = new List<string>();
            this.ExtendedProperties = new Dictionary<string, object>();
            this.TimeStamp = DateTime.Now;
        }

        public string Message { get; set; }

        public ICollection<string> Categories { get; set; }

        public IDictionary<string, object> ExtendedProperties { get; set; }

        public DateTime TimeStamp { get; set; }

        /// <summary>
        /// The message alone, so that a listener without a formatter sees the text it was given.
        /// </summary>
        public override string ToString()
        {
            return this.Message;
        }
    }
}
