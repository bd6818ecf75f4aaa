/*
 * Checks that Enterprise Library log entries in the RI category come out as lines in
 * AnalyticsMonitorFactory.Log, a shared static list. Track counts the list before running the
 * writes and returns only the lines added afterwards, so lines from earlier tests are excluded.
 * The tests pin which tag messages are translated, which are dropped, and that nothing is recorded
 * after Stop.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EQATEC.Analytics.Monitor;
using Microsoft.Practices.EnterpriseLibrary.Logging;
using Xunit;

namespace Tests.Logging
{
    /// <summary>
    /// Shares an xUnit collection with the other class that reads shared logging output, so tests
    /// of the two classes do not run in parallel.
    /// </summary>
    [Collection("Logging")]
    public class RITraceListenerTests
    {
        private static List<string> Track(Action log)
        {
            int before;
            // The list is read under a lock on the list itself, because it is shared across tests.
            lock (AnalyticsMonitorFactory.Log)
            {
                before = AnalyticsMonitorFactory.Log.Count;
            }

            log();
            lock (AnalyticsMonitorFactory.Log)
            {
                return AnalyticsMonitorFactory.Log.Skip(before).ToList();
            }
        }

        [Fact]
        public void RiEntriesReachTheAnalyticsMonitorThroughTheConfiguredListener()
        {
            // Only RI entries between Start and Stop are expected to produce lines. The
            // non-numeric value, the three-part value, the General entry and the write after Stop
            // produce no line.
            var lines = Track(() =>
            {
                Logger.Write("[Start]", "RI");
                Logger.Write("[Track:Save]", "RI");
                Logger.Write("[TrackValue:Size,42]", "RI");
                Logger.Write("[TrackValue:Size,abc]", "RI");
                Logger.Write("[TrackValue:a,b,c]", "RI");
                Logger.Write("[TrackTimingStart:Update]", "RI");
                Logger.Write("[TrackTimingStop:Update]", "RI");
                Logger.Write("[TrackTimingCancel:Update]", "RI");
                Logger.Write("[Track:Other]", "General");
                // The line for this exception entry joins its Description with the exception
                // message.
                var entry = new LogEntry { Message = "[Exception]" };
                entry.Categories.Add("RI");
                entry.ExtendedProperties["Exception"] = new InvalidOperationException("boom");
                entry.ExtendedProperties["Description"] = "while saving";
                Logger.Write(entry);
                Logger.Write("[Stop]", "RI");
                Logger.Write("[Track:AfterStop]", "RI");
            });

            Assert.Equal(new[]
            {
                "Start",
                "Feature Save",
                "FeatureValue Size=42",
                "FeatureStart Update",
                "FeatureStop Update",
                "FeatureCancel Update",
                "Exception while saving: boom",
                "Stop"
            }, lines);
        }

        [Fact]
        public void ARepeatedStartKeepsOneMonitorAndAnExceptionWithoutDescriptionIsDropped()
        {
            var lines = Track(() =>
            {
                // The second Start adds no line, so exactly one Start is expected.
                Logger.Write("[Start]", "RI");
                Logger.Write("[Start]", "RI");
                var entry = new LogEntry { Message = "[Exception]" };
                entry.Categories.Add("RI");
                entry.ExtendedProperties["Exception"] = new InvalidOperationException("boom");
                Logger.Write(entry);
                Logger.Write("[Stop]", "RI");
            });

            Assert.Equal(new[] { "Start", "Stop" }, lines);
        }
    }
}
